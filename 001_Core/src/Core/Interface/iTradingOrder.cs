/*
 * Combines position, product and product-detail contracts with a restriction and command.
 */
namespace Core
{
    public interface iTradingOrder : iTradingPosition, iTradingProduct, iTradingProductDetail
    {
        TradingRestriction Restriction { get; set; }

        TradingCommand Command { get; set; }
    }
}
