/*
 * Describes one trading account by branch, account number, broker and product type, with helpers
 * to find an account by product type and to copy one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public class AccountDetail : ICloneable
    {
        public string BranchID { get; set; }
        public string AccountNo { get; set; }
        public Broker Broker { get; set; }
        public ProductType ProductType { get; set; }

        /// <summary>
        /// Text fields start empty rather than null.
        /// </summary>
        public AccountDetail()
        {
            BranchID = String.Empty;
            AccountNo = String.Empty;
            Broker = Broker.Unknow;
            ProductType = ProductType.Unknow;
        }

        /// <summary>
        /// Returns the first account of that product type, or null when none matches.
        /// </summary>
        public static AccountDetail GetAccountByType(List<AccountDetail> aTradeAccounts, ProductType aAccountType)
        {
            return aTradeAccounts.FirstOrDefault(x => x.ProductType == aAccountType);
        }
        /// <summary>
        /// Shows product type then account number, omitting branch and broker.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", ProductType,AccountNo);
        }

        #region General

        public object Clone()
        {
            AccountDetail tAccountDetail = new AccountDetail()
            {
                BranchID = this.BranchID,
                AccountNo = this.AccountNo,
                Broker = this.Broker,
                ProductType = this.ProductType
            };

            return tAccountDetail;
        }

        #endregion
    }
}
