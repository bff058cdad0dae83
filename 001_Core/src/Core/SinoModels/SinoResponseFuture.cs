/*
 * Parses one fixed-width futures order reply of 27 fields into string properties; the reply covers
 * 184 columns, with every character above code 128 counted as two. Unlike SinoResponseEvent,
 * slices are stored untrimmed, so values keep their padding and the space inserted after each such
 * character.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.SinoModels
{
    public class SinoResponseFuture
    {
        /// <summary>
        /// Parallel by index to SizeArray; a name with no matching public property makes
        /// GetProperty return null, and SetValue then throws.
        /// </summary>
        public static string[] OrderArray = new string[] { "trade_type", "account", "f_futopt", "stock_id", "f_callput", "ord_bs", "ord_price", "price_type", "ord_qty", "ord_no", "ord_seq", "ord_type", "f_octype",
            "f_mttype", "f_composit", "c_futopt", "c_code", "c_callput", "c_buysell", "c_price", "c_quantity", "ord_date", "preord_date", "ord_time", "type", "err_code", "msg" };

        /// <summary>
        /// Widths sum to 184; msg is the last 60 columns, starting at column 124.
        /// </summary>
        public static int[] SizeArray = new int[] { 2, 15, 1, 10, 1, 1, 12, 3, 4, 6, 6, 3, 1, 1, 2, 1, 10, 1, 1, 12, 4, 8, 8, 6, 1, 4, 60 };

        public string trade_type { get; set; }
        public string account { get; set; }
        public string f_futopt { get; set; } //A1
        public string stock_id { get; set; }// A10
        public string f_callput { get; set; }
        public string ord_bs { get; set; }
        public string ord_price { get; set; }
        public string price_type { get; set; }// A3
        public string ord_qty { get; set; }
        public string ord_no { get; set; }// A6
        public string ord_seq { get; set; }// A6
        public string ord_type { get; set; }
        public string f_octype { get; set; } // 1 A1
        public string f_mttype { get; set; } // 1 A1
        public string f_composit { get; set; } // 2 A2
        public string c_futopt { get; set; } //A1
        public string c_code { get; set; }// A10
        public string c_callput { get; set; }
        public string c_buysell { get; set; }
        public string c_price { get; set; }
        public string c_quantity { get; set; }
        public string ord_date { get; set; }
        public string preord_date { get; set; }
        public string ord_time { get; set; }
        public string type { get; set; }
        public string err_code { get; set; }
        public string msg { get; set; }

        /// <summary>
        /// Throws ArgumentException on text under 184 widened columns; anything past 184 is
        /// ignored.
        /// </summary>
        public static SinoResponseFuture Parse(string aString)
        {
            int aStringLength = SizeArray.Sum();
            StringBuilder b = new StringBuilder();
            foreach (char c in aString.ToCharArray())
            {
                b.Append(c);
                if (c > 128)
                {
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
                SinoResponseFuture responseFuture = new SinoResponseFuture();
                for (int i = 0; i < OrderArray.Length; i++)
                {
                    // No Trim here: a stock_id shorter than 10 characters comes back filled out to
                    // all 10 columns, so callers must trim before comparing.
                    responseFuture.GetType().GetProperty(OrderArray[i]).SetValue(responseFuture, record.Substring(index, SizeArray[i]), null);
                    index = index + SizeArray[i];
                }
                return responseFuture;
            }
        }
    }
}
