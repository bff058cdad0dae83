/*
 * Declares settable product properties (display name, stock id, exchange, type, margin), which
 * iTradingPosition inherits.
 */
namespace Core
{
    public interface iTradingProduct
    {
        string DisplayName { get; set; }

        string StockId { get; set; }

        string StockExchange { get; set; }

        Core.ProductType ProductType { get; set; }

        Margin Margin { get; set; }
    }
}
