/*
 * Ways a balance can be shown: money, percentage, point or hidden.
 */
namespace Core
{
    public enum BalanceStyle { Money, Percentage, Point, Hide }
}
