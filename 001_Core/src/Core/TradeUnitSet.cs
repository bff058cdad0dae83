/*
 * Groups a trade unit with display unit, order quantity and a focus flag; setting TradeUnit keeps
 * the replaced value privately.
 */
namespace Core
{
    public class TradeUnitSet
    {
        private TradeUnit _TradeUnit;
        private TradeUnit _TradeUnitPost;

        public TradeUnit TradeUnit { get { return _TradeUnit; } set { _TradeUnitPost = _TradeUnit; _TradeUnit = value; } }

        public decimal DisplayUnit { get; set; }
        public decimal QtyOfOrder { get; set; }
        public bool FocusStyle { get; set; }

        public TradeUnitSet() { }

    }
}
