/*
 * Holds one snapshot of the best bid and ask levels for a product: parallel price and quantity
 * arrays, a simulation flag, a message and a creation time. ToString prints them on one line, and
 * IntArray2String turns null arrays into empty fields.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    public class TradingBest5
    {
        public iTradingProductDetail Product { get; set; }

        public int[] Bid { get; set; }//Bid委買最多揭示 5 檔價格，由高到低排序 Stock 委買行情，揭示成交目前最高 5 檔之委買價格

        public int[] BidQueue { get; set; }//Queue: 尚未撮合委買總數量 Bid委買最多揭示 5 檔價格，由高到低排序 Stock 委買行情，揭示成交目前最高 5 檔之委買數量整數

        public int[] Ask { get; set; }// Ask委賣最多揭示 5 檔價格，由低到高排序 Stock 委賣行情，揭示成交目前最低 5 檔之委賣價格

        public int[] AskQueue { get; set; }//Queue: 尚未撮合委賣總數量 Ask委賣最多揭示 5 檔價格，由低到高排序 Stock 委賣行情，揭示成交目前最低 5 檔之委賣數量

        public Boolean Simulative { get; set; }

        public DateTime Time { get; set; }

        public String Message { get; set; }

        public TradingBest5()
        {
            // Stamps the local clock when the object is built; the two-argument constructor chains
            // here, so both constructors set the time.
            Time = DateTime.Now;
        }

        public TradingBest5(iTradingProductDetail aProduct, Boolean aSimulative) : this()
        {
            Product = aProduct;
            Simulative = aSimulative;
        }

        /// <summary>
        /// Only the exact value int.MinValue + 1 counts as a market price; any other value,
        /// int.MinValue included, returns false.
        /// </summary>
        public static Boolean IsMarketPrice(int aPrice)
        {
            return (aPrice == int.MinValue + 1);
        }

        public override string ToString()
        {
            return String.Format("{0}: {1} Bid:{2} BidQueue:{3} Ask:{4} AskQueue:{5}",
                                  this.Time.ToString("yyyyMMdd HH:mm:ss.fff"),
                                  this.Product,
                                  IntArray2String(this.Bid),
                                  IntArray2String(this.BidQueue),
                                  IntArray2String(this.Ask),
                                  IntArray2String(this.AskQueue));
        }

        /// <summary>
        /// A null array gives an empty string, and {100, 99, 98} gives "100,99,98".
        /// </summary>
        public static string IntArray2String(int[] aIntArray)
        {
            String aString = String.Empty;
            if (aIntArray != null)
            {
                aString = String.Join(",", aIntArray);
            }
            return aString;
        }

    }
}
