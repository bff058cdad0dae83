/*
 * Finalizes an order before it is sent. FinalCheck adjusts the price restriction from the
 * day-trade and simulation flags, picks the quantity according to the command, and stores the
 * trade handle. When a limit restriction is chosen from None, MarketToUpDownPriceConverter
 * replaces the price with the up or down limit, so UpLimit and DownLimit must already be set.
 */
using System;

namespace Core
{
    public class TradingFullOrder : TradingOrderRecord
    {
        public TradeHandle TradeHandle { get; set; }

        public TradingFullOrder(iTradingProductDetail aTradingProduct) : base(aTradingProduct)
        {
        }

        public void FinalCheck(Boolean aDayTradeEnable, Boolean aIsSimulate, int aQtyOfOrderCommand, int aQtyOfOpenPosition, TradeHandle aTradeHandle)
        {
            // From None, both flags give LimitPriceDayTrade with a converted price. Day-trade
            // alone gives MarketPriceDayTrade with the price untouched, simulation alone gives
            // LimitPrice with a converted price, and neither flag leaves None. From LimitPrice,
            // the day-trade flag raises it to LimitPriceDayTrade without touching the price. Other
            // restrictions pass through unchanged.
            switch (Restriction)
            {
                case TradingRestriction.None:
                    if (aDayTradeEnable && aIsSimulate)
                    {
                        Restriction = TradingRestriction.LimitPriceDayTrade;
                        this.MarketToUpDownPriceConverter();
                    }
                    else
                    {
                        if (aDayTradeEnable)
                        {
                            Restriction = TradingRestriction.MarketPriceDayTrade;
                        }
                        else if (aIsSimulate)
                        {
                            Restriction = TradingRestriction.LimitPrice;
                            this.MarketToUpDownPriceConverter();
                        }
                    }
                    break;
                case TradingRestriction.LimitPrice:
                    if (aDayTradeEnable)
                    {
                        Restriction = TradingRestriction.LimitPriceDayTrade;
                    }
                    break;
            }

            // Opening commands take the commanded quantity and covering commands take the
            // open-position quantity; any other command keeps its existing Quantity.
            switch (Command)
            {
                case TradingCommand.Long:
                case TradingCommand.Short:
                    Quantity = aQtyOfOrderCommand;
                    break;
                case TradingCommand.CoverLong:
                case TradingCommand.CoverShort:
                    Quantity = aQtyOfOpenPosition;
                    break;
            }
            this.TradeHandle = aTradeHandle;
        }

        /// <summary>
        /// Long and CoverShort take the upper limit, and Short and CoverLong the lower one; any
        /// other command keeps its price.
        /// </summary>
        public void MarketToUpDownPriceConverter()
        {
            switch (Command)
            {
                case TradingCommand.Long:
                case TradingCommand.CoverShort:
                    Price = this.UpLimit;
                    break;
                case TradingCommand.Short:
                case TradingCommand.CoverLong:
                    Price = this.DownLimit;
                    break;
            }
        }
    }
}
