/*
 * Turns dash-separated feature names into AppFeature lists and answers whether a list enables a
 * given feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public static class UtilityFeature
    {
        public static AppFeature ParseAppFeature(string aAppFeature)
        {
            AppFeature result = AppFeature.None;
            try
            {
                // Enum.Parse is case-sensitive and also accepts numbers, so "3" gives MtUsr; null
                // or unknown names throw and fall back to None.
                result = (AppFeature)Enum.Parse(typeof(AppFeature), aAppFeature);
            }
            catch (Exception)
            {
                result = AppFeature.None;
            }
            return result;
        }

        public static List<AppFeature> ParseAppFeatureList(string aAppFeatureList)
        {
            List<AppFeature> result = new List<AppFeature>();
            // A null string yields an empty list. For "Best5-Tick2File-Foo" the result is Best5
            // and Tick2File; duplicates are kept and None entries are dropped.
            if (aAppFeatureList != null)
            {
                foreach (string appFeature in aAppFeatureList.Split(new char[] { '-' }))
                {
                    AppFeature feature = UtilityFeature.ParseAppFeature(appFeature);
                    if (feature != AppFeature.None)
                    {
                        result.Add(feature);
                    }
                }
            }
            return result;
        }

        public static bool FeatureContains(List<AppFeature> aList, AppFeature aAppFeature)
        {
            if (aList == null)
            {
                return false;
            }
            // All in the list grants any request, even a request for None.
            if (aList.Contains(AppFeature.All))
            {
                return true;
            }
            foreach (AppFeature feature in aList)
            {
                if (feature == aAppFeature)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
