/*
 * Parses a comma-separated stock holding reply into StockBalanceDetailItem rows, then derives the
 * total quantity and average price. The first token holds the item count. The tokens after it are
 * read 31 at a time into items by reflection, and the two tokens that follow the last item are the
 * status code and message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Core.SinoModels
{
    public class StockBalanceDetail
    {
        public int itemSize { get; set; }

        public string statusCode { get; set; }

        public string statusMessage { get; set; }

        /// <summary>
        /// 取自 StockBalanceDetailItem，以符合統一架構 (2014/5/2)
        /// </summary>
        public List<StockBalanceDetailItem> ItemList { get; set; }

        public decimal AvePrice { get; set; }

        public int Qty { get; set; }

        /// <summary>
        /// 取自 StockBalanceDetailItem，以符合統一架構 (2014/5/2)
        /// </summary>
        public StockBalanceDetail(string aString)
        {
            ItemList = new List<StockBalanceDetailItem>();
            Parse(aString, this);
        }

        /// <summary>
        /// Appends to ItemList and adds to Qty without clearing either first; a non-numeric mamt or
        /// bqty throws FormatException.
        /// </summary>
        public static void Parse(string aString, StockBalanceDetail aStockBalanceDetail)
        {
            string[] restoreData = aString.Split(',');
            decimal totalMamt = 0;
            // Cuts the first and last character of the first token, so "[3]" gives 3; the loop
            // below does not use this count.
            aStockBalanceDetail.itemSize = Int32.Parse(restoreData[0].Substring(1, restoreData[0].Length - 2));
            // Leaves out the count token and the two status tokens; for example, 65 tokens leave
            // 62, read as two items of 31.
            int count = restoreData.Length - 3;
            int index = 1;
            while (count >= StockBalanceDetailItem.iOrderArray.Length)
            {
                StockBalanceDetailItem item = new StockBalanceDetailItem();
                for (int i = 0; i < StockBalanceDetailItem.iOrderArray.Length; i++)
                {
                    item.GetType().GetProperty(StockBalanceDetailItem.iOrderArray[i]).SetValue(item, restoreData[index], null);
                    ++index;
                }
                aStockBalanceDetail.ItemList.Add(item);
                totalMamt += Decimal.Parse(item.mamt);
                aStockBalanceDetail.Qty += Int32.Parse(item.bqty);
                count -= StockBalanceDetailItem.iOrderArray.Length;
            }
            if (aStockBalanceDetail.Qty > 0)
            {
                // Average cost per share, made positive: mamt of -1000 and -500 with bqty of 10
                // and 5 gives 1500 / 15 = 100. A Qty of 0 skips this and leaves AvePrice at 0.
                aStockBalanceDetail.AvePrice = Math.Abs(totalMamt / aStockBalanceDetail.Qty);
            }
            aStockBalanceDetail.statusCode = restoreData[index++];
            aStockBalanceDetail.statusMessage = restoreData[index];
        }
    }
}
