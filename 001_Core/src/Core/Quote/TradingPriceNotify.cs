/*
 * Quote notification that carries a product's last price and volume. It is built either empty or
 * from a Capital domestic SKSTOCK or overseas SKFOREIGN snapshot. Both snapshot constructors scale
 * the integer close price by the snapshot's decimal count. They stamp Time with the local clock at
 * construction, not with an exchange time. Only the domestic snapshot fills Simulative and
 * DayTradingType.
 */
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

        public TradingPriceNotify()
        {
        }

        /// <summary>
        /// 群益國內報價快照：價格為整數除以 10 的 sDecimal 次方
        /// </summary>
        public TradingPriceNotify(iTradingProductDetail aProduct, SKCOMLib.SKSTOCK aSKStock)
        {
            this.Time = DateTime.Now;
            this.Product = aProduct;
            // Example: nClose 58350 with sDecimal 2 gives 58350 / 100 = 583.50. Math.Pow returns a
            // double, which is cast to decimal before the division.
            this.Close = aSKStock.nClose / (decimal)Math.Pow(10, aSKStock.sDecimal);
            this.Quantity = aSKStock.nTQty;
            // Any nSimulate value other than 1 counts as a real trade.
            this.Simulative = aSKStock.nSimulate == 1;

            // 當沖註記：0 不可當沖，1 僅可先買後賣，2 可雙向當沖
            switch (aSKStock.nDayTrade)
            {
                case 1:
                    this.DayTradingType = DayTradingType.BuyThanSell;
                    break;

                case 2:
                    this.DayTradingType = DayTradingType.Available;
                    break;

                // Codes other than 1 and 2, including unknown ones, are treated as not
                // day-tradable.
                default:
                    this.DayTradingType = DayTradingType.Unavailable;
                    break;
            }
        }

        /// <summary>
        /// 群益海外報價快照：價格為整數除以 10 的 sDecimal 次方
        /// </summary>
        public TradingPriceNotify(iTradingProductDetail aProduct, SKCOMLib.SKFOREIGN aSKForeign)
        {
            this.Time = DateTime.Now;
            this.Product = aProduct;
            this.Close = aSKForeign.nClose / (decimal)Math.Pow(10, aSKForeign.sDecimal);
            // Simulative and DayTradingType keep their default values for overseas quotes.
            this.Quantity = aSKForeign.nTQty;
        }

        public override string ToString()
        {
            // Product is read with ?., so a notification without a product prints an empty id
            // instead of throwing.
            return string.Format("{0} {1:HH:mm:ss.fff} {2} {3} {4}", this.Product?.StockId, this.Time, this.Close, this.Quantity, this.Message);
        }
    }
}
