/*
 * Names trading commands, including order modification, cancellation and Unknow.
 */
namespace Core
{
    public enum TradingCommand
    {
        Long,
        Short,
        CoverLong,
        CoverShort,
        Unknow,
        ModifyOrder,
        CancelOrder
    }
}
