/*
 * Parses one fixed-width order event line of 26 fields into string properties. Columns are counted
 * after a space is inserted behind every character above code 128, so the line must reach 223
 * columns. Each property gets its slice trimmed at the ends, and spaces inserted inside a value
 * stay.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.SinoModels
{
    /// <summary>
    /// OrderNo => 交易所線序號, 對帳單上的"線"序號
    /// </summary>
    public class SinoResponseEvent
    {
        /// <summary>
        /// Property names in field order, parallel by index to SizeArray; each must match a public
        /// property exactly for reflection to find it.
        /// </summary>
        public static string[] OrderArray = { "Seqnence", "Branch", "Account", "OrderNo", "OrderSenq", "Code", "Trade_type", "Trade_class", "PlacingPrice", "MatchedPrice",
                                                    "Ordknd", "Qty", "Trans_time", "StatusMsg", "ErrorCode", "ErrorMSG", "Web_id", "Account_s", "Oct", "Ord_time", "Agent_id", "price_type", "trf_fld",
                                              "MatchedSeqn", "FuncSeqn", "MarketPriceFlag" };

        /// <summary>
        /// Widths sum to 223; StatusMsg starts at column 88, and ErrorMSG, 60 wide, starts at
        /// column 112.
        /// </summary>
        public static int[] SizeArray = { 12, 8, 7, 5, 6, 10, 3, 2, 10, 10, 3, 6, 6, 20, 4, 60, 3, 15, 1, 6, 6, 1, 4, 8, 6, 1 };

        public string Seqnence { get; set; }

        public string Branch { get; set; }

        public string Account { get; set; }

        public string OrderNo { get; set; }

        public string OrderSenq { get; set; }

        public string Code { get; set; }// 商品代號

        public string Trade_type { get; set; }

        public string Trade_class { get; set; }

        public string PlacingPrice { get; set; }

        public string MatchedPrice { get; set; }

        public string Ordknd { get; set; }

        public string Qty { get; set; }// 委託口數

        public string Trans_time { get; set; }

        public string StatusMsg { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMSG { get; set; }

        public string Web_id { get; set; }

        public string Account_s { get; set; }

        public string Oct { get; set; }

        public string Ord_time { get; set; }

        public string Agent_id { get; set; }

        public string price_type { get; set; }

        public string trf_fld { get; set; }

        public string MatchedSeqn { get; set; }

        public string FuncSeqn { get; set; }

        public string MarketPriceFlag { get; set; }

        /// <summary>
        /// Throws ArgumentException carrying the raw text when it is under 223 widened columns;
        /// text past column 223 is ignored.
        /// </summary>
        public static SinoResponseEvent Parse(string aString)
        {
            int aStringLength = SizeArray.Sum();
            StringBuilder b = new StringBuilder();
            foreach (char c in aString.ToCharArray())
            {
                b.Append(c);
                if (c > 128)
                {
                    // Two non-ASCII characters in StatusMsg take four of its 20 columns, which
                    // keeps every later field aligned.
                    b.Append(' ');
                }
            }
            string record = b.ToString();
            int index = 0;
            if (record.Length < aStringLength)
            {
                throw new ArgumentException(aString);
            }
            else
            {
                SinoResponseEvent responseEvent = new SinoResponseEvent();
                for (int i = 0; i < OrderArray.Length; i++)
                {
                    responseEvent.GetType().GetProperty(OrderArray[i]).SetValue(responseEvent, record.Substring(index, SizeArray[i]).Trim(), null);
                    index = index + SizeArray[i];
                }
                return responseEvent;
            }
        }
    }
}
