/*
 * Process-wide account list, created empty by the static constructor and replaceable via its
 * setter.
 */
using System.Collections.Generic;

namespace Core
{
    public static class JSunAccount
    {
        static JSunAccount()
        {
            JSunAccounts = new List<AccountDetail>();
        }

        public static List<AccountDetail> JSunAccounts { get; set; }
    }
}
