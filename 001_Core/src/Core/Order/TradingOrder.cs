/*
 * Order sent to a broker. The base constructor copies the product details from the given product,
 * and the order fields (side, price, quantity, restriction, command, creation time) start at their
 * defaults and are set afterwards.
 */
using System;

namespace Core
{
    /// <summary>
    /// 送往券商的委託單
    /// </summary>
    public class TradingOrder : TradingProduct, iTradingOrder
    {
        public TradingWay TradingWay { get; set; }

        public decimal Price { get; set; }

        public int Quantity { get; set; }

        public DateTime CreateTime { get; set; }

        public TradingRestriction Restriction { get; set; }

        public TradingCommand Command { get; set; }

        public TradingOrder(iTradingProductDetail aTradingProduct) : base(aTradingProduct)
        {
        }
    }
}
