/*
 * Margin kinds; MarginDayTrade is pinned to 5, so 3 and 4 have no name.
 */
namespace Core
{
    public enum Margin
    {
        None,
        MarginTrading,
        ShortSelling,
        MarginDayTrade = 5
    }
}
