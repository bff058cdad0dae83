/*
 * Parses the fixed-width header of a futures balance reply: sixteen fields over 208 columns, where
 * each character above code 128 counts as two columns.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.SinoModels
{
    public class FutureQueryHeader
    {
        /// <summary>
        /// Parallel to SizeArray by index: four 4-column fields, then twelve 16-column fields, 208
        /// columns in all.
        /// </summary>
        public static string[] OrderArray = { "flag", "leng", "next", "prev", "vol_total", "set_total", "price_total", "loss_total", "secu_total", "keep_total",
                                                "balance", "statistic", "risk", "otamt_total", "mtamt_total", "count" };
        public static int[] SizeArray = { 4, 4, 4, 4, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16 };

        public string flag { get; set; }
        public string leng { get; set; }
        public string next { get; set; }
        public string prev { get; set; }
        public string vol_total { get; set; } //N16
        public string set_total { get; set; } //N16
        public string price_total { get; set; }// N16
        public string loss_total { get; set; } //N16
        public string secu_total { get; set; }  //N16
        public string keep_total { get; set; }  //N16
        public string balance { get; set; }
        public string statistic { get; set; }
        public string risk { get; set; }   //N16
        public string otamt_total { get; set; }
        public string mtamt_total { get; set; }
        public string count { get; set; }

        /// <summary>
        /// Widens the text and throws ArgumentException when it is under 208 columns. Otherwise it
        /// fills each property by reflection with its slice, trimmed at the ends while inner
        /// inserted spaces stay.
        /// </summary>
        public static FutureQueryHeader Parse(string aString, out int aIndex)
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
            aIndex = index;
            if (record.Length < aStringLength)
            {
                throw new ArgumentException(aString);
            }
            else
            {
                FutureQueryHeader queryHeader = new FutureQueryHeader();
                for (int i = 0; i < OrderArray.Length; i++)
                {
                    queryHeader.GetType().GetProperty(OrderArray[i]).SetValue(queryHeader, record.Substring(index, SizeArray[i]).Trim(), null);
                    index = index + SizeArray[i];
                    // aIndex moves along with index, so it ends at 208 and tells FutureBalanceSum
                    // where the records begin.
                    aIndex = index;
                }
                return queryHeader;
            }
        }
    }
}
