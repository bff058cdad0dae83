/*
 * Keeps a rolling window of up to ten recent candles for one stock and picks a master candle from
 * it. Update pushes each candle into the window, averages quantity, selects a high-volume candle,
 * and marks the new candle as top or bottom when it sets the window's extreme with a
 * reversal-style close. The later-marked of those two becomes the master.
 */
using System;
using System.Collections.Generic;
using System.Linq; 


namespace Core
{
    public class KLineValumn
    {
        public string stockNo;
        public bool isOversea;
        public short sIndex;
        public short sDecimal;
        public Candlestick closeKLine;
        public Candlestick masterKLine;
        public Candlestick kLineOfTopDown;
        public Candlestick kLineOfValumn;

        /// <summary>
        /// closeKQueue holds the five newest candles, and closeKQueuePart2 holds up to five older
        /// ones that Update moves out of the first queue.
        /// </summary>
        public Queue<Candlestick> closeKQueue;
        public Queue<Candlestick> closeKQueuePart2;

        public decimal closeTQty;
        public decimal pastTQty;
        decimal totalValumn;
        public decimal sum7of15minsKLine;
        public decimal sum21of15minsKLine;
        public decimal sum64of15minsKLine;

        public KLineValumn(string stockNo,short sIndex,short sDecimal, DateTime tickTime, bool oversea)
        {
            this.stockNo = stockNo;
            this.sIndex = sIndex;
            this.isOversea = oversea;
            this.sDecimal = sDecimal;
            this.masterKLine = null;
            this.kLineOfTopDown = null;
            this.kLineOfValumn = null;
            this.closeKQueue = new Queue<Candlestick>();
            this.closeKQueuePart2 = new Queue<Candlestick>();
            this.closeTQty = 0;
            this.pastTQty = 9999999;
             
        }

        /// <summary>
        /// Returns whole minutes since 03:56 when that is 1 to 5, otherwise 0. For example,
        /// 03:59:30 gives 3, while 04:02 gives 6, which becomes 0.
        /// </summary>
        public virtual int During5MinsAfter0900(DateTime checkDate)
        {
            int during = 0;
            TimeSpan tStart = new TimeSpan(03, 56, 00);
            during = (int)checkDate.TimeOfDay.Subtract(tStart).TotalMinutes;
            if (during>5)  //在一定时间内
               during = 0;
            if (during <= 0) //不在一定时间内
               during = 0;
            Console.WriteLine(checkDate);
            Console.WriteLine(during);  
            return during;

        }
        
        public void Update(Candlestick aCandlestick)
        {
            // All later time comparisons, including the choice of master candle, use this shifted
            // time.
            aCandlestick.Time = aCandlestick.Time.AddMinutes(1);  //向前+1分类是的better,earlier;

            this.closeKQueue.Enqueue(aCandlestick);
            // Hitting six moves the oldest candle into the older queue. The older queue is
            // likewise trimmed back to five, so the window holds at most ten.
            if (this.closeKQueue.Count == 6)
                this.closeKQueuePart2.Enqueue(this.closeKQueue.Dequeue());
            if (this.closeKQueuePart2.Count == 6)
                this.closeKQueuePart2.Dequeue();

            totalValumn = 0;
            foreach(Candlestick candlestick in closeKQueue)
            {
                totalValumn = totalValumn + candlestick.Quantity;
            }
            foreach (Candlestick candlestick in closeKQueuePart2)
            {
                totalValumn = totalValumn + candlestick.Quantity;
            }
        
            decimal averageValumn = totalValumn / (this.closeKQueue.Count +this.closeKQueuePart2.Count);
            // The search starts from the oldest candle in the newer queue. Any candle at or above
            // the average, and not smaller than the current pick, replaces it, so the pick ends on
            // the newest of the largest quantities.
            this.kLineOfValumn = closeKQueue.Peek();
            int checkValumn = 0;
            int checkHigh = 0;
            int checkLow = 0;
            foreach (Candlestick candlestick in closeKQueue)
            {
              
       

                if((decimal)candlestick.Quantity>=averageValumn
                    &&candlestick.Quantity == Math.Max(candlestick.Quantity, this.kLineOfValumn.Quantity))
                {
                
                    this.kLineOfValumn = candlestick;
                    this.kLineOfValumn.commond = "量";
                    checkValumn++;
                  
                }  
                // The new candle is itself in the window and always counts. checkHigh reaches the
                // window size only if its high ties or beats every other candle.
                if ( aCandlestick.High >= candlestick.High)
                    checkHigh++;
                      
                if (aCandlestick.Low <= candlestick.Low)
                        checkLow++;
           

            }
            foreach (Candlestick candlestick in closeKQueuePart2)
            {



                // The older queue supplies the volume candle only when no newer candle reached the
                // average.
                if (checkValumn == 0 && (decimal)candlestick.Quantity >= averageValumn
                    && candlestick.Quantity == Math.Max(candlestick.Quantity, this.kLineOfValumn.Quantity))
                {
                  
                    this.kLineOfValumn = candlestick;
                    this.kLineOfValumn.commond = "量";

                }
                if ( aCandlestick.High >= candlestick.High)
                    checkHigh++;
               
                if ( aCandlestick.Low <= candlestick.Low)
                        checkLow++;
                

            }

            //MaxHigh, min low, bigger body
            if (checkHigh == closeKQueue.Count +closeKQueuePart2.Count)
            {
                // With a high of 110 and a low of 95, thirdDown is 100. A close of 100 or lower,
                // or a close not above the open, marks a top.
                decimal thirdDown = aCandlestick.Low + (aCandlestick.High - aCandlestick.Low) / 3;
                if (aCandlestick.Close <= thirdDown || aCandlestick.Close <= aCandlestick.Open)
                {
                   this.kLineOfTopDown = aCandlestick;
                   this.kLineOfTopDown.commond = "天";
                } 
            }
            if (checkLow == closeKQueue.Count + closeKQueuePart2.Count)
            {
                // With the same numbers, thirdUp is 105. Because this check runs second, the
                // bottom label wins when both checks pass.
                decimal thirdUp = aCandlestick.High - (aCandlestick.High - aCandlestick.Low) / 3;
                if (aCandlestick.Close >= thirdUp || aCandlestick.Close >= aCandlestick.Open)
                {
                    this.kLineOfTopDown = aCandlestick;
                    this.kLineOfTopDown.commond = "地";
                }
            }
           

            // Nothing ever resets kLineOfTopDown, so after the first mark this branch is skipped
            // and the last marked candle is compared instead.
            if (kLineOfTopDown == null)
            {
                /*if 地天量 並不競爭最高最低冠軍, 則此K棒為,所謂的成交K棒, 表示價格停留時間, 因此高低點值得趁價格和緩時下單
                 * 地, 成交K棒為一般K棒也無妨
                 * 天, 成交K棒為一般K棒也無妨
                 * 量  成交K棒為一般K棒也有專屬於他的成交量*/
                this.masterKLine = this.kLineOfValumn; //全市場競爭最高最低冠軍

            }
           else if (DateTime.Compare(this.kLineOfValumn.Time, this.kLineOfTopDown.Time) > 0)
            {
                // The volume candle wins only when its time is strictly later; equal times fall
                // through to the top or bottom candle.
                this.masterKLine = this.kLineOfValumn;
                /* 地, 非成交K棒for多單
                 * 天, 非成交K棒for空單
                 * 量  成交K棒為一般K棒也外, 他是最重要的K棒, 因為X量出現, 最好搭上X量的尾巴!!!!
                 * 為何說X量要搭上X量的尾巴呢, 為一交易必然對應有買賣雙方概念, X量有如瞎子摸象"探詢價格", "摸到極限"
                 * 無論丟棄行為, 或機構惡意"探詢價格"或單純對K棒沒興趣, 已瞎子摸象概念, 存在極低可能形成一個若不立即處理
                 * 瞎子將面臨傾倒一側的風險, 假設探詢價格也"埋伏單"或"阻止行情再走","閃現K棒"等概念!                  
                 * */
            }
            else
            {
                this.masterKLine = kLineOfTopDown;
            }
        }

     



    }
}
