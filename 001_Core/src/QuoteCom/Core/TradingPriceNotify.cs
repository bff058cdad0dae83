using System;

namespace Core
{
    /// <summary>
    /// 報價通知(成交價、量)
    /// </summary>
    public class TradingPriceNotify
    {
        public int Index { get; set; }

        public DateTime Time { get; set; }

        public iTradingProductDetail Product { get; set; }

        public decimal Close { get; set; }

        public int Quantity { get; set; }

        public bool Simulative { get; set; }

        public DayTradingType DayTradingType { get; set; }

        public string Message { get; set; } = string.Empty;

        public override string ToString()
        {
            return string.Format("{0} {1:HH:mm:ss.fff} {2} {3} {4}", this.Product?.StockId, this.Time, this.Close, this.Quantity, this.Message);
        }
    }
}
