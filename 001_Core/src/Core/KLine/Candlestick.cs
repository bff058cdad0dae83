/*
 * Plain holder for one candlestick bar of a product: its time, the open, high, low and close
 * prices, and the traded quantity, with no logic of its own.
 */
using System;

namespace Core
{
    /// <summary>
    /// K棒
    /// </summary>
    public class Candlestick
    {
        public string StockId { get; set; }

        public DateTime Time { get; set; }

        public decimal Open { get; set; }

        public decimal High { get; set; }

        public decimal Low { get; set; }

        public decimal Close { get; set; }

        public int Quantity { get; set; }

        public string commond { get; set; } = string.Empty;
    }
}
