/*
 * Adds market and index numbers, decimal places, tick size, unit value, currency, and lower and
 * upper limits to a product contract.
 */
namespace Core
{
    public interface iTradingProductDetail : iTradingProduct
    {
        short MarketNo { get; set; }

        short Index { get; set; }

        short Decimal { get; set; }

        decimal TickSize { get; set; }

        decimal UnitValue { get; set; }

        Currency Currency { get; set; }

        decimal DownLimit { get; set; }

        decimal UpLimit { get; set; }
    }
}
