/*
 * Converts futures symbols between a two-digit month suffix and a suffix of month letter plus year
 * digit; symbols that OrderResultModel.IsOption accepts pass back unchanged.
 */
using System;

namespace Core.SinoModels
{
    public class SinoIdToCapitalIdConverter
    {
        /// <summary>
        ///  Convert Sino futures ID (month number) To Capital Id (month letter and year digit)
        /// </summary>
        public static TradingOrder OrderConverter(TradingOrder aTradingOrder)
        {
            TradingOrder order = aTradingOrder;
            // Only 期貨 orders are rewritten; every other product type is returned as given.
            if (aTradingOrder.ProductType == ProductType.期貨)
            {
                // Throws when StockId is shorter than two characters or its last two characters
                // are not digits.
                int monthNumber = int.Parse(aTradingOrder.StockId.Substring(aTradingOrder.StockId.Length - 2, 2));
                // A month that has already passed this year rolls into next year. Example: suffix
                // 03 while the current month is 5 picks next year, so ABC03 becomes ABCC plus the
                // last digit of that year.
                DateTime monthDate = new System.DateTime((DateTime.Now.Month > monthNumber ? DateTime.Now.Year + 1 : DateTime.Now.Year), monthNumber, 1);
                string letter = MonthNumberToLetter(monthDate.Month);
                int year = (monthDate.Year % 10);
                order.StockId = string.Format("{0}{1}{2}", aTradingOrder.StockId.Substring(0, aTradingOrder.StockId.Length - 2), letter, year);
            }
            return order;
        }

        public static string MonthNumberToLetter(int aMonthNumber)
        {
            // Adds 64 to the month number, so 1 gives A and 12 gives L.
            return string.Empty + System.Convert.ToChar(aMonthNumber + 64).ToString();
        }

        public static string StockIdConvertBack(string aStockId)
        {
            string result = string.Empty;
            if (OrderResultModel.IsOption(aStockId))
            {
                result = aStockId;
            }
            else
            {
                // Drops the month letter and year digit; MXFC5 keeps MXF, which
                // SpecialCaseConvertBack turns into MTX. The value LetterToMonth returns for C is
                // then appended as two digits.
                result = aStockId.Substring(0, aStockId.Length - 2);
                int month = OrderResultModel.LetterToMonth(aStockId.Substring(aStockId.Length - 2, 1));
                result = SpecialCaseConvertBack(result) + month.ToString("D2");
            }
            return result;
        }

        private static string SpecialCaseConvertBack(string aSubStockId)
        {
            if (aSubStockId == "MXF")
            {
                return "MTX";
            }
            else
            {
                return aSubStockId;
            }
        }
    }
}
