/*
 * Parses one fixed-width stock order reply of 21 fields into untrimmed string properties; the
 * reply covers 149 columns, with every character above code 128 counted as two.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.SinoModels
{
    public class SinoResponseStock
    {
        /// <summary>
        /// Parallel by index to SizeArray; both arrays must stay 21 long and in the same order, or
        /// every later field shifts.
        /// </summary>
        public static string[] OrderArray = { "trade_type", "account", "stock_id", "ord_price", "ord_qty", "ord_seq", "ord_date", "effective_date", "ord_time", "ord_no", "web_id", "org_ord_seq", "ord_bs",
                                                "ord_type1", "ord_type2", "market_id", "price_type", "ord_status", "msg", "mprice_flag","ord_knd"};
        /// <summary>
        /// Widths sum to 149; msg takes columns 87 to 146, then mprice_flag and ord_knd take one
        /// column each.
        /// </summary>
        public static int[] SizeArray = { 2, 15, 6, 9, 6, 6, 8, 8, 6, 5, 3, 6, 1, 1, 1, 1, 1, 2, 60, 1,1 };

        public string trade_type { get; set; }

        public string account { get; set; }

        public string stock_id { get; set; }

        public string ord_price { get; set; }

        public string ord_qty { get; set; }

        public string ord_seq { get; set; } // A6

        public string ord_date { get; set; }

        public string effective_date { get; set; }

        public string ord_time { get; set; }

        public string ord_no { get; set; } //A5

        public string web_id { get; set; }//A3

        public string org_ord_seq { get; set; } //A6

        public string ord_bs { get; set; }

        public string ord_type1 { get; set; } // A1

        public string ord_type2 { get; set; }// A1

        public string market_id { get; set; }// A1

        public string price_type { get; set; } // A1

        public string ord_status { get; set; } //A2

        public string msg { get; set; }//A60

        public string mprice_flag { get; set; } // A1

        public string ord_knd { get; set; } // A1

        /// <summary>
        /// Throws ArgumentException carrying the raw text when it is under 149 widened columns;
        /// longer text is cut at 149.
        /// </summary>
        public static SinoResponseStock Parse(string aString)
        {
            int aStringLength = SizeArray.Sum();
            StringBuilder b = new StringBuilder();
            foreach (char c in aString.ToCharArray())
            {
                b.Append(c);
                if (c > 128)
                {
                    // Inserted spaces stay in the stored values; a msg of three non-ASCII
                    // characters reads back with a space after each of them.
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
                SinoResponseStock responeStock = new SinoResponseStock();
                for (int i = 0; i < OrderArray.Length; i++)
                {
                    // Slices keep their padding, so a stock_id of four characters comes back
                    // filled out to six with spaces.
                    responeStock.GetType().GetProperty(OrderArray[i]).SetValue(responeStock, record.Substring(index, SizeArray[i]), null);
                    index = index + SizeArray[i];
                }
                return responeStock;
            }
        }
    }
}
