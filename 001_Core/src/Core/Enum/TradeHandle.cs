/*
 * Lists order handling modes, numbered from zero in declared order.
 */
namespace Core
{
    public enum TradeHandle
    {
        Ordinary,
        IceMountain,
        IceMountain3,
        IceMountainV88,
        CloseLimit,
        OneTickLimit
    }
}
