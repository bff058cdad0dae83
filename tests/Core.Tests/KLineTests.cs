/*
 * Drives a KLineValumn with twelve one-minute candles of one contract, fed through a shared
 * tUpdate lambda. After each step it checks which candle masterKLine points to and which marker
 * its commond holds. Volume, new-high and new-low candles each take over as master in turn, while
 * kLineOfValumn keeps the volume candle even after another candle becomes master. The tail checks
 * the sizes of the two close queues after twelve updates and probes During5MinsAfter0900 at two
 * early times.
 */
using System;
using Xunit;

namespace Core.Tests
{
    public class KLineTests
    {
        [Fact]
        public void UpdateMarksVolumeTopAndBottomCandlesAndPicksTheLatestAsMaster()
        {
            var tKLines = new KLineValumn("TX12", 0, 0, DateTime.Today, false);
            DateTime tStart = DateTime.Today.AddHours(9);
            // Each call builds a candle starting aMinute after 09:00 and feeds it to Update. It
            // returns the same object, so later asserts can compare by reference.
            Func<int, decimal, decimal, decimal, decimal, int, Candlestick> tUpdate = (aMinute, aOpen, aHigh, aLow, aClose, aQty) =>
            {
                var tCandle = new Candlestick { StockId = "TX12", Time = tStart.AddMinutes(aMinute), Open = aOpen, High = aHigh, Low = aLow, Close = aClose, Quantity = aQty };
                tKLines.Update(tCandle);
                return tCandle;
            };

            tUpdate(0, 10m, 12m, 8m, 10m, 10);
            Candlestick tVolume = tUpdate(1, 10m, 11m, 9m, 10.5m, 50);
            // Quantity 50 against the first candle's 10 makes this the volume candle. The stored
            // object is the one passed in, yet its Time now reads minute 2, one past the minute-1
            // value it was built with, so Update moves the candle's Time forward.
            Assert.Equal(("量", tStart.AddMinutes(2)), (tKLines.masterKLine.commond, tKLines.masterKLine.Time));
            Assert.Same(tVolume, tKLines.masterKLine);

            // High 13 tops the earlier highs of 12 and 11, so this candle becomes master with the
            // top marker, while the volume candle stays in kLineOfValumn.
            Candlestick tTop = tUpdate(2, 10.5m, 13m, 10m, 10.2m, 20);
            Assert.Equal(("天", tTop), (tKLines.masterKLine.commond, tKLines.masterKLine));
            Assert.Same(tVolume, tKLines.kLineOfValumn);

            // Low 7 undercuts the earlier lows of 8, 9 and 10, so the bottom marker takes over
            // even though this candle's quantity of 5 is the smallest yet.
            Candlestick tBottom = tUpdate(3, 10m, 10.5m, 7m, 10.4m, 5);
            Assert.Equal(("地", tBottom), (tKLines.masterKLine.commond, tKLines.masterKLine));

            // Quantity 200 beats the earlier peak of 50, so a volume candle is master again: the
            // latest qualifying candle wins, whatever its kind.
            Candlestick tNewVolume = tUpdate(4, 10.3m, 10.4m, 10.1m, 10.3m, 200);
            Assert.Equal(("量", tNewVolume), (tKLines.masterKLine.commond, tKLines.masterKLine));

            // Seven flat one-lot candles for minutes 5 to 11 bring the total to twelve, more than
            // either close queue is shown to hold.
            for (int tMinute = 5; tMinute < 12; tMinute++)
            {
                tUpdate(tMinute, 10.3m, 10.3m, 10.3m, 10.3m, 1);
            }
            Assert.Equal((5, 5), (tKLines.closeKQueue.Count, tKLines.closeKQueuePart2.Count));

            // At 04:00 the method returns 4 and at 07:58 it returns 0; only these two points are
            // pinned.
            Assert.Equal(4, tKLines.During5MinsAfter0900(DateTime.Today.AddHours(4)));
            Assert.Equal(0, tKLines.During5MinsAfter0900(DateTime.Today.AddHours(7).AddMinutes(58)));
        }
    }
}
