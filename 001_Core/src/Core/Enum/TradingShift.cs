/*
 * Names trading shifts; OFF is first, so it is the default zero.
 */
namespace Core
{
    public enum TradingShift
    {
        OFF,
        AM,
        PM
    }
}
