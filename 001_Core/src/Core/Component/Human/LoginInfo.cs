/*
 * Holds one broker login of broker, personal ID and token; its text form shows broker and ID but
 * leaves the token out.
 */
using System;

namespace Core
{
    public class LoginInfo
    {
        public Broker Broker { get; set; } = Broker.Unknow;
        public string PersonalID { get; set; } = String.Empty;
        public string PersonalToken { get; set; } = String.Empty;

        public LoginInfo(Broker aBroker, string aPersonalID, string aPersonalToken)
        {
            Broker = aBroker;
            this.PersonalID = aPersonalID;
            this.PersonalToken = aPersonalToken;
        }
        public override string ToString()
        {
            return string.Format("{0}:{1}",Broker,PersonalID);
        }
    }
}
