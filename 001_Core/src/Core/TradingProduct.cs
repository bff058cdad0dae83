/*
 * Tradable product that adds quote details to the thin product's identity: market number, index,
 * decimals, tick size, unit value, currency and price limits. The copy constructor copies another
 * product detail field by field, and TradingOrder's constructor uses it to take over a product's
 * details. A null argument throws on the first read.
 */
namespace Core
{
    /// <summary>
    /// 可交易的商品，含報價所需的細節
    /// </summary>
    public class TradingProduct : ThinProduct, iTradingProductDetail
    {
        public short MarketNo { get; set; }

        public short Index { get; set; }

        public short Decimal { get; set; }

        public decimal TickSize { get; set; }

        public decimal UnitValue { get; set; }

        public Currency Currency { get; set; }

        public decimal DownLimit { get; set; }

        public decimal UpLimit { get; set; }

        public TradingProduct()
        {
        }

        public TradingProduct(iTradingProductDetail aTradingProductDetail)
        {
            this.DisplayName = aTradingProductDetail.DisplayName;
            this.StockId = aTradingProductDetail.StockId;
            this.StockExchange = aTradingProductDetail.StockExchange;
            this.ProductType = aTradingProductDetail.ProductType;
            this.Margin = aTradingProductDetail.Margin;
            this.MarketNo = aTradingProductDetail.MarketNo;
            this.Index = aTradingProductDetail.Index;
            this.Decimal = aTradingProductDetail.Decimal;
            this.TickSize = aTradingProductDetail.TickSize;
            this.UnitValue = aTradingProductDetail.UnitValue;
            this.Currency = aTradingProductDetail.Currency;
            this.DownLimit = aTradingProductDetail.DownLimit;
            this.UpLimit = aTradingProductDetail.UpLimit;
        }
    }
}
