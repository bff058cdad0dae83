/*
 * Holds the app features parsed from a feature string at construction, plus a login list that
 * starts empty.
 */
using System.Collections.Generic;

namespace Core
{
    public class AuthInformation
    {
        public List<LoginInfo> iLoginInfoList;
        public List<AppFeature> Features;

        public AuthInformation(string aFeatures)
        {
            this.Features = UtilityFeature.ParseAppFeatureList(aFeatures);
            this.iLoginInfoList = new List<LoginInfo>();
        }
    }
}
