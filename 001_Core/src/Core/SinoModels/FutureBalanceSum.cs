/*
 * Parses a fixed-width futures balance reply into one FutureQueryHeader and a list of
 * FutureQueryRecord entries. Every character above code 128 is followed by an inserted space, so
 * each such character fills two columns. The constructor widens the text and lets the header take
 * its 208 columns. It then cuts 192-column records off the front until fewer than 192 remain and
 * drops any shorter tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Core.SinoModels
{
    public class FutureBalanceSum
    {
        public FutureQueryHeader FutureQueryHeader { get; set; }

        public List<FutureQueryRecord> FutureQueryRecordList { get; set; }

        public FutureBalanceSum(string aString)
        {
            StringBuilder b = new StringBuilder();
            // Widening makes the length match the column count the parsers use; for example, 10
            // characters that include two non-ASCII ones become 12 columns.
            foreach (char c in aString.ToCharArray())
            {
                b.Append(c);
                if (c > 128)
                {
                    b.Append(' ');
                }
            }
            string record = b.ToString();

            FutureQueryRecordList = new List<FutureQueryRecord>();

            //Parse header:
            int parseTextLength = 0;
            // The header parser gets the raw text because it widens the text itself. The length it
            // returns is in widened columns, which is why that length is cut from the widened
            // copy.
            FutureQueryHeader = FutureQueryHeader.Parse(aString, out parseTextLength);
            record = record.Substring(parseTextLength, record.Length - parseTextLength);
            // Each pass consumes exactly 192 columns, and Parse cannot throw here because at least
            // 192 widened columns remain.
            while (record.Length >= FutureQueryRecord.GetTextLength())
            {
                // record 已補寬，交給 Parse 前去掉補上的空白，免得 Parse 再補一次
                FutureQueryRecord queryRecord = FutureQueryRecord.Parse(Regex.Replace(record, @"([^\x00-\x80]) ", "$1"), out parseTextLength);
                // The code reaches the converter already trimmed, so the converter's
                // last-two-characters logic sees no padding.
                queryRecord.code = SinoIdToCapitalIdConverter.StockIdConvertBack(queryRecord.code);
                FutureQueryRecordList.Add(queryRecord);
                record = record.Substring(parseTextLength, record.Length - parseTextLength);
            }
        }
    }

    public class FutureQueryRecord
    {
        /// <summary>
        /// OrderArray and SizeArray are parallel by index; a new field needs its property name and
        /// its width at the same position in both.
        /// </summary>
        public static string[] OrderArray = { "account", "tdate", "code", "ord_no", "ord_bs", "ord_type", "currency", "fill", "vol", "avg_price",
                                                "set_prive", "price", "loss", "secu", "keep", "otamt", "mtamt" };
        public static int[] SizeArray = { 15, 8, 10, 6, 1, 2, 3, 3, 16, 16, 16, 16, 16, 16, 16, 16, 16 };

        public string account { get; set; }
        public string tdate { get; set; }
        public string code { get; set; }
        public string ord_no { get; set; }
        public string ord_bs { get; set; }
        public string ord_type { get; set; }
        public string currency { get; set; }
        public string fill { get; set; }
        public string vol { get; set; }
        public string avg_price { get; set; }
        public string set_prive { get; set; }
        public string price { get; set; }
        public string loss { get; set; }
        public string secu { get; set; }
        public string keep { get; set; }
        public string otamt { get; set; }
        public string mtamt { get; set; }

        /// <summary>
        /// Widens the input and throws ArgumentException when it is under 192 columns. Otherwise it
        /// sets each property to its trimmed slice, returns 192 through aIndex and leaves any later
        /// text to the caller.
        /// </summary>
        public static FutureQueryRecord Parse(string aString, out int aIndex)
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
                FutureQueryRecord queryRecord = new FutureQueryRecord();
                for (int i = 0; i < OrderArray.Length; i++)
                {
                    // GetProperty matches names case-sensitively; a name with no public property
                    // returns null, and SetValue then throws NullReferenceException.
                    queryRecord.GetType().GetProperty(OrderArray[i]).SetValue(queryRecord, record.Substring(index, SizeArray[i]).Trim(), null);
                    index = index + SizeArray[i];
                }
                aIndex = index;
                return queryRecord;
            }
        }

        public static int GetTextLength()
        {
            return SizeArray.Sum();
        }
    }
}
