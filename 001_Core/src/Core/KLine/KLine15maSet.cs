/*
 * Holds per-stock state for tx_15mins records: an empty queue, a last record already tagged with
 * the stock name, and a flag that starts true.
 */
using System.Collections.Generic;

namespace Core
{ 
    public class KLine15maSet
    {
        public Queue<tx_15mins> KLine15ma;
        public tx_15mins theLast15mins;
        public string  stockName;
        public bool isNewKLine15ma;
        public KLine15maSet(string stockName)
        {
            this.isNewKLine15ma = true;
            this.stockName = stockName;
            KLine15ma = new Queue<tx_15mins>();
            this.theLast15mins = new tx_15mins();
            this.theLast15mins.stockName = stockName;
       
        }
    }
}
