/*
 * Lists trade quantity units, numbered zero to three as declared.
 */
namespace Core
{
    public enum TradeUnit
    {
        張數,
        口數,
        萬,
        千
    }
}
