/*
 * Holds just two members; default(TradingWay) is Buy, with value zero.
 */
namespace Core
{
    // 單子方向
    public enum TradingWay
    {
        Buy,
        Sell
    }
}
