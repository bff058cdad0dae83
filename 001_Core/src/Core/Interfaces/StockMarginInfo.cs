/*
 * Describes one tradable stock with its exchange, product type and margin kind; MarginQty and
 * ShortQty start as empty strings, not null.
 */
namespace Core.Interfaces
{
    public class StockMarginInfo : iTradingProduct
    {
        public string DisplayName { get; set; }
        public string StockId { get; set; }
        public string StockExchange { get; set; }
        public ProductType ProductType { get; set; }
        public Margin Margin { get; set; }
        public string MarginQty { get; set; } = string.Empty;
        public string ShortQty { get; set; } = string.Empty;
    }
}
