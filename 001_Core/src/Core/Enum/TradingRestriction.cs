/*
 * Lists price restrictions; None comes last, so its value is four.
 */
namespace Core
{
    public enum TradingRestriction
    {
        MarketPrice,
        LimitPrice,
        MarketPriceDayTrade,
        LimitPriceDayTrade,
        None
    }
}
