/*
 * Parses a comma-separated stock summary reply into StockBalanceSumItem rows plus one summary row,
 * and defines the item types that both balance parsers fill. A count token comes first, then
 * blocks of tokens in each item type's iOrderArray order, set by reflection. The status code and
 * message follow the blocks. The last full 24-token block becomes Summary instead of a list item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Core.SinoModels
{
    public class StockBalanceSum
    {
        public int itemSize { get; set; }

        public string statusCode { get; set; }

        public string statusMessage { get; set; }

        /// <summary>
        /// 取自 StockBalanceSumItem，以符合統一架構 (2014/5/2)
        /// </summary>
        public List<StockBalanceSumItem> ItemList { get; set; }

        public StockBalanceSumItem Summary { get; set; }

        /// <summary>
        /// 取自 StockBalanceSumItem，以符合統一架構 (2014/5/2)
        /// </summary>
        public StockBalanceSum(string aString)
        {
            ItemList = new List<StockBalanceSumItem>();
            Parse(aString, this);
        }

        public static void Parse(string aString, StockBalanceSum aStockBalanceSum)
        {
            string[] restoreData = aString.Split(',');
            // The first and last characters are cut before Int32.Parse, and the value does not
            // limit the loop.
            aStockBalanceSum.itemSize = Int32.Parse(restoreData[0].Substring(1, restoreData[0].Length - 2));
            int count = restoreData.Length - 3;
            int index = 1;
            // Requires two blocks to remain, so the final block is held back for Summary. Example:
            // 75 tokens give a count of 72, two items are read, 24 tokens are left for Summary,
            // and the status is at tokens 73 and 74.
            while (count >= StockBalanceSumItem.iOrderArray.Length * 2)
            {
                StockBalanceSumItem stockBalanceSumItem = new StockBalanceSumItem();
                for (int i = 0; i < StockBalanceSumItem.iOrderArray.Length; i++)
                {
                    stockBalanceSumItem.GetType().GetProperty(StockBalanceSumItem.iOrderArray[i]).SetValue(stockBalanceSumItem, restoreData[index], null);
                    index++;
                }
                aStockBalanceSum.ItemList.Add(stockBalanceSumItem);
                count -= StockBalanceSumItem.iOrderArray.Length;
            }
            // With a single block the list stays empty and only Summary is set; with fewer than 24
            // tokens Summary stays null and the status is read starting at token 1.
            if (count >= StockBalanceSumItem.iOrderArray.Length)
            {
                StockBalanceSumItem stockBalanceSumItem = new StockBalanceSumItem();
                for (int i = 0; i < StockBalanceSumItem.iOrderArray.Length; i++)
                {
                    stockBalanceSumItem.GetType().GetProperty(StockBalanceSumItem.iOrderArray[i]).SetValue(stockBalanceSumItem, restoreData[index], null);
                    index++;
                }
                aStockBalanceSum.Summary = stockBalanceSumItem;
            }
            aStockBalanceSum.statusCode = restoreData[index++];
            aStockBalanceSum.statusMessage = restoreData[index];
        }
    }

    /// <summary>
    /// One holding row of 31 string fields, filled in iOrderArray order by
    /// StockBalanceDetail.Parse, which reads mamt as a decimal and bqty as an int, so both must
    /// hold numeric text.
    /// </summary>
    public class StockBalanceDetailItem
    {
        public string tdate { get; set; }

        public string ttype { get; set; }

        public string ttypename { get; set; }

        public string stock { get; set; }

        public string stockname { get; set; }

        public string dseq { get; set; }

        public string qty { get; set; }

        public string bqty { get; set; }

        public string price { get; set; }

        /// <summary>
        /// 成交金額：庫存股數 * 單位成本 = 成交金額，負數代表買賣方向，"+"代表賣出"-"代表買進
        /// </summary>
        public string mamt { get; set; }

        public string cramt { get; set; }

        public string bcramt { get; set; }

        public string dnamt { get; set; }

        public string bdnamt { get; set; }

        public string gtamt { get; set; }

        public string bgtamt { get; set; }

        public string fee { get; set; }

        public string tax { get; set; }

        public string nothing { get; set; }

        public string interest { get; set; }

        public string dlfee { get; set; }

        public string dbfee { get; set; }

        public string cost { get; set; }

        public string wtype { get; set; }

        public string seqno { get; set; }

        public string keeprate { get; set; }

        public string nowamt { get; set; }

        public string unreal { get; set; }

        public string currency { get; set; }

        public string currnm { get; set; }

        public string ioflag { get; set; }

        public StockBalanceDetailItem() { }

        /// <summary>
        /// Token order of one detail row; its length of 31 is the block size, and each entry must
        /// name a public property exactly.
        /// </summary>
        public static string[] iOrderArray = new string[] {"tdate","ttype","ttypename","stock","stockname","dseq","qty","bqty","price","mamt","cramt","bcramt",
                                                             "dnamt","bdnamt","gtamt","bgtamt","fee","tax","nothing","interest","dlfee","dbfee","cost","wtype",
                                                        "seqno","keeprate","nowamt","unreal","currency","currnm","ioflag"};
    }

    /// <summary>
    /// One summary row of 24 string fields, used both for list items and for the Summary row.
    /// </summary>
    public class StockBalanceSumItem
    {
        public string no { get; set; }

        public string ttype { get; set; }

        public string ttypename { get; set; }

        public string stock { get; set; }

        public string stockname { get; set; }

        public string real_qty { get; set; }

        public string qty { get; set; }

        public string bqty { get; set; }

        public string sqty { get; set; }

        public string cost { get; set; }

        public string avgprice { get; set; }

        public string nowamt { get; set; }

        public string unreal { get; set; }

        public string urratio { get; set; }

        public string lastprice { get; set; }

        public string holdingpercent { get; set; }

        public string bcramt { get; set; }

        public string bdnamt { get; set; }

        public string bgtamt { get; set; }

        public string interest { get; set; }

        public string AD { get; set; }

        public string ADR { get; set; }

        public string currency { get; set; }

        public string currnm { get; set; }

        public StockBalanceSumItem() { }

        /// <summary>
        /// Token order of one summary row; its 24 entries set the block size in
        /// StockBalanceSum.Parse and must match property names exactly.
        /// </summary>
        public static string[] iOrderArray = new string[] { "no", "ttype", "ttypename", "stock", "stockname", "real_qty", "qty", "bqty", "sqty", "cost", "avgprice", "nowamt", "unreal",
                                                                "urratio", "lastprice", "holdingpercent", "bcramt", "bdnamt", "bgtamt", "interest", "AD", "ADR", "currency", "currnm" };
        public static int[] iSizeArray = new int[] { 2, 15, 6, 9, 6, 6, 8, 8, 6, 5, 3, 6, 1, 1, 1, 1, 1, 2, 60, 1, 1 };
    }
}
