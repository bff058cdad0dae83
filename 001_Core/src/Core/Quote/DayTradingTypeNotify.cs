/*
 * Pairs a stock id with a DayTradingType value; the constructor fills both, and both stay settable
 * afterwards.
 */
namespace Core
{
    public class DayTradingTypeNotify
    {
        public string StockId { get; set; }
        public DayTradingType DayTradingType { get; set; }

        public DayTradingTypeNotify(string aStockId, DayTradingType aDayTradingType)
        {
            this.StockId = aStockId;
            this.DayTradingType = aDayTradingType;
        }
    }
}
