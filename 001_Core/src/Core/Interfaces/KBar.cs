/*
 * Holds one price bar's open, high, low and close together with its time of day, and compares bars
 * by those values.
 */
using System;

namespace Core.Interfaces
{
    public class KBar : iKBar
    {
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public TimeSpan TimeSpan { get; set; }

        public KBar(decimal open, decimal high, decimal low, decimal close, TimeSpan aTimeSpan)
        {
            Open = open;
            High = high;
            Low = low;
            Close = close;
            TimeSpan = aTimeSpan;
        }

        /// <summary>
        /// Accepts any iKBar, not only KBar. Prices must match exactly, and only the hours, minutes
        /// and seconds of TimeSpan are compared, so days and milliseconds never affect equality.
        /// </summary>
        public override bool Equals(object aIKBar)
        {
            var tKBar = aIKBar as iKBar;
            if (tKBar != null)
            {
                if (tKBar.Open == this.Open && tKBar.High == this.High && tKBar.Low == this.Low && tKBar.Close == this.Close)
                {
                    if (tKBar.TimeSpan.Hours == this.TimeSpan.Hours && tKBar.TimeSpan.Minutes == this.TimeSpan.Minutes && tKBar.TimeSpan.Seconds == this.TimeSpan.Seconds)
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Adds the four prices to the time in seconds and rounds to even, so bars that are
            // equal hash alike. Example: prices 10, 12, 9 and 11 at 09:01:30 give 42 + 32490 =
            // 32532.
            return (int)Math.Round(this.Open + this.High + this.Low + this.Close + this.TimeSpan.Hours * 3600 + this.TimeSpan.Minutes * 60 + this.TimeSpan.Seconds);
        }
    }
}
