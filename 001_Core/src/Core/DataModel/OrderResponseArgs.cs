/*
 * Event data that carries an order result, its response type and a TradingResponse. ToString
 * summarises the result model itself, not this object's own fields.
 */
using System;

namespace Core
{
	public class OrderResponseArgs : EventArgs
	{
		public OrderResultModel OrderResultModel { get; set; }
		public OrderRespondType OrderRespondType { get; set; }
		public TradingResponse TradingResponse { get; set; }
		public OrderResponseArgs(OrderResultModel aOrderResultModel, OrderRespondType aOrderRespondType, TradingResponse aTradingResponse)
		{
			this.OrderResultModel = aOrderResultModel;
			this.OrderRespondType = aOrderRespondType;
			this.TradingResponse = aTradingResponse;
		}
		public override string ToString()
		{
			// Reads RespondType from the result model rather than this object's OrderRespondType,
			// and throws if OrderResultModel is null.
			return string.Format("OrderKey:{0} {1}-{2} Qty:{3}  ",
				this.OrderResultModel.OrderKey,
				this.OrderResultModel.RespondType,
				this.OrderResultModel.StockId,
				this.OrderResultModel.Quantity);
		}
	}
}
