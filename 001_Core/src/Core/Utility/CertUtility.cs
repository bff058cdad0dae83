/*
 * Searches the current user's personal certificate store for a certificate whose subject has a CN
 * equal to the user ID and an OU equal to the given unit, succeeding only if such a certificate is
 * unexpired and passes chain verification. If none passes, the last recorded failure is thrown, or
 * a not-installed error when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Core
{
    public class CertUtility
    {
        /// <summary>
        /// Example: "CN=A, OU=B, X" split on ',' and '=' gives (CN, A) and (OU, B); "X" has no
        /// separator and is dropped.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParsePairList(string aString, char aSplitChar, char aSubSplitChar)
        {
            var tList = new List<KeyValuePair<string, string>>();

            foreach (var tKeyValue in aString.Split(new char[] { aSplitChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                int tIndex = tKeyValue.IndexOf(aSubSplitChar);

                // Pieces whose first separator sits at the start or end are skipped; trimming
                // happens after this check, so "k= " still yields an empty value.
                if (tIndex > 0 && tIndex < tKeyValue.Length - 1)
                {
                    string tKey = tKeyValue.Substring(0, tIndex).Trim();
                    string tValue = tKeyValue.Substring((tIndex + 1)).Trim();
                    tList.Add(new KeyValuePair<string, string>(tKey, tValue));
                }
            }

            return tList;
        }

        public static void CheckCertificates(string aUserId, string aOU)
        {
            var tStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            tStore.Open(OpenFlags.ReadOnly);

            var tVerify = false;

            Exception tException = null;

            foreach (X509Certificate2 tCertificate in tStore.Certificates)
            {
                var tSubject = tCertificate.Subject;
                Console.WriteLine(tSubject);

                var tPairList = ParsePairList(tSubject, ',', '=');

                // Matching is exact and case-sensitive on the trimmed key and value.
                var tCNList = tPairList.Where(pair => (pair.Key == "CN") && (pair.Value == aUserId));
                var tOUList = tPairList.Where(pair => (pair.Key == "OU") && (pair.Value == aOU));

                // 驗證簽章
                if (tCNList.Any() && tOUList.Any())
                {
                    // An expired or unverified match only records an error; the loop keeps
                    // looking, so a later valid certificate still succeeds.
                    if (DateTime.Now > tCertificate.NotAfter)
                    {
                        tException = new Exception(String.Format("{0}憑證已過期{1}", aOU, tCertificate.NotAfter));
                    }
                    else
                    {
                        if (tCertificate.Verify())
                        {
                            tVerify = true;
                            break;
                        }
                        else
                        {
                            tException = new Exception(String.Format("{0}憑證驗證錯誤{1}", aOU, tCertificate.Verify()));
                        }
                    }
                }
            }

            tStore.Close();

            if (!tVerify)
            {
                if (tException != null)
                {
                    throw tException;
                }
                throw new Exception("無" + aOU + "憑證，請確認憑證已安裝，");
            }
        }
    }

}
