/*
 * Supplies an order-control view model with no behaviour of its own: its constructor passes all
 * five arguments unchanged to OrderControlViewModel's constructor.
 */
using Caliburn.Micro;
using Core;

namespace TeldeVio.ViewModels
{
    public class OrderControlKViewModel : OrderControlViewModel
    {
        #region .ctors

        public OrderControlKViewModel(IWindowManager aWindowManager, object parentModelView, OrderService orderService, QueryService queryService, int aWindowNo) : base(aWindowManager, parentModelView, orderService, queryService, aWindowNo)
        {
        }

        #endregion
    }
}
