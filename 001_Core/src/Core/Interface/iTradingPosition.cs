/*
 * Extends the product contract with a position's direction, price, quantity and creation time.
 */
using System;

namespace Core
{
    public interface iTradingPosition : iTradingProduct
    {
        TradingWay TradingWay { get; set; }

        decimal Price { get; set; }

        int Quantity { get; set; }

        DateTime CreateTime { get; set; }
    }
}
