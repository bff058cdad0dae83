/*
 * Day-trading availability states: Available, Unavailable or BuyThanSell.
 */
namespace Core
{
    public enum DayTradingType { Available, Unavailable, BuyThanSell }
}
