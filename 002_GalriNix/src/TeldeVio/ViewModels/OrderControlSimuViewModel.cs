/*
 * Adds a simulation mode to the order control: the user edits a price and pushes it as a synthetic
 * price tick through the query service. The edited price also follows real ticks for the selected
 * stock.
 */
using Caliburn.Micro;
using Core;
using System;

namespace TeldeVio.ViewModels
{
    public class OrderControlSimuViewModel : OrderControlViewModel
    {
        #region Styles Properties

        private decimal _manipulationPrice;
        public decimal ManipulationPrice
        {
            get { return _manipulationPrice; }
            set
            {
                _manipulationPrice = value;
                NotifyOfPropertyChange(() => ManipulationPrice);
            }
        }

        #endregion //Styles Properties

        #region .ctors

        public OrderControlSimuViewModel(IWindowManager aWindowManager, object parentModelView, OrderService orderService, QueryService queryService, int aWindowNo) : base(aWindowManager, parentModelView, orderService, queryService, aWindowNo)
        {

        }

        #endregion

        #region Interactions

        /// <summary>
        /// Builds a tick for the selected stock with the current time, the edited price as Close,
        /// zero quantity and index 0, marks it with IsSimulate, and raises it in tick mode.
        /// </summary>
        public void ManipulatingPrice()
        {
            var aTradingPriceNotify = new TradingPriceNotify()
            {
                Index = 0,
                Time = DateTime.Now,
                Product = SelectedStock,
                Close = ManipulationPrice,
                Quantity = 0,
                Simulative = IsSimulate
            };
            iQueryService.OnQueryStockUpdateEvent(aTradingPriceNotify, true);
        }

        public override void QueryStockUpdateHandle(TradingPriceNotify aTradingPriceNotify, bool aTickMode)
        {
            // Base handling runs first. The edit box then mirrors the latest close only for ticks
            // whose StockId matches the selected stock.
            base.QueryStockUpdateHandle(aTradingPriceNotify, aTickMode);
            if (SelectedStock.StockId.Equals(aTradingPriceNotify.Product.StockId))
            {
                this.ManipulationPrice = aTradingPriceNotify.Close;
            }
        }

        public void SimulativeChange()
        {
            // Later ManipulatingPrice ticks carry this flag in their Simulative field.
            this.IsSimulate = !this.IsSimulate;
        }

        #endregion //Interactions
    }
}
