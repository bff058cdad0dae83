/*
 * Fills in a trading order record: SetOrder stores command, price, quantity, restriction and
 * motive, stamps the creation time and derives the buy or sell side from the command. For ETF
 * products whose down or up limit falls outside 70% to 130% of the given market value, a
 * market-price restriction is turned into its limit-price form and the price is replaced by 109%
 * of market value for buys or 91% for sells, passed through OrderResultModel.GetRoundValue.
 */
using System;

namespace Core
{
    public class TradingOrderRecord : TradingOrder
    {
        ////////////////////////////////////////////////////
        // Constructor
        ////////////////////////////////////////////////////
        ///
        public TradingOrderRecord(iTradingProductDetail aTradingProduct):base(aTradingProduct)
        {
        }

        #region InterFace
        public void SetOrder( TradingCommand aCommand,
                       decimal aMarketStockValue,
                       decimal aPrice, int aQuantity,
                       TradingRestriction aRestriction,
                       OrderMotive aOrderMotive)
        {
            // Command Handle
            this.Command = aCommand;

            // Issue Order
            this.Price = aPrice;

            this.Quantity = aQuantity;

            this.Restriction = aRestriction;
            this.Motive = aOrderMotive;

            // Local clock time, not UTC.
            this.CreateTime = DateTime.Now;

            // Long and CoverShort buy; Short, CoverLong and any unlisted command sell.
            switch (aCommand)
            {
                case TradingCommand.Long:
                case TradingCommand.CoverShort:
                    this.TradingWay = TradingWay.Buy;
                    break;
                case TradingCommand.Short:
                case TradingCommand.CoverLong:
                default:
                    this.TradingWay = TradingWay.Sell;
                    break;
            }
            // Specail check
            if (this.ProductType == ProductType.ETF)
            {
                decimal tStockValue = 0M;
                // Example: a market value of 100.00 gives a band of 70.00 to 130.00, so a
                // DownLimit of 69 or an UpLimit of 131 leads into the restriction update.
                decimal tMaxStockValue = Math.Round(1.3M * aMarketStockValue, 2);
                decimal tMinStockValue = Math.Round(0.7M * aMarketStockValue, 2);

                // ETF + special restriction
                if ( ( this.DownLimit < tMinStockValue ) || ( this.UpLimit > tMaxStockValue ) )
                {
                    bool tHasModified = false;

                    // Only market-price orders are changed; a limit-price order keeps the caller's
                    // price even when the limits leave the band.
                    this.Restriction = UpdateETFTradingRestriction(this.Restriction, out tHasModified);

                    if ( tHasModified )
                    {
                        switch (this.TradingWay)
                        {
                            case TradingWay.Buy:
                                // Example: a market value of 50 becomes 54.5 for a buy or 45.5 for
                                // a sell before GetRoundValue.
                                tStockValue = aMarketStockValue * 1.09M;
                                break;
                            case TradingWay.Sell:
                                tStockValue = aMarketStockValue * 0.91M;
                                break;
                        }

                        this.Price = OrderResultModel.GetRoundValue(this, tStockValue, tStockValue);
                        
                    }
                }
            }
            
        }
        #endregion

        #region Global Function

        /// <summary>
        /// Maps MarketPrice to LimitPrice and MarketPriceDayTrade to LimitPriceDayTrade, setting
        /// aIsModified; any other restriction comes back unchanged with aIsModified false.
        /// </summary>
        private static TradingRestriction UpdateETFTradingRestriction(TradingRestriction aTradingRestriction, out bool aIsModified)
        {
            switch (aTradingRestriction)
            {
                case TradingRestriction.MarketPrice:
                    aIsModified = true;
                    return TradingRestriction.LimitPrice;

                case TradingRestriction.MarketPriceDayTrade:
                    aIsModified = true;
                    return TradingRestriction.LimitPriceDayTrade;

                default:
                    aIsModified = false;
                    break;
            }

            return aTradingRestriction;
        }
        #endregion

        public OrderMotive Motive { get; set; }
        public int SoldQuantity { get; set; }
        public string OrderKey { get; set; } = String.Empty;

        public override string ToString()
        {
            return String.Format("{0} {1} {2} {3} {4}", DisplayName, Command, Price, Quantity, Restriction);
        }
    }
}
