/*
 * Holds one monitored position as an OrderResultModel extended with display settings, an AI
 * threshold and a base value, and notifies listeners through plain Action fields. Assigning
 * Quantity through this type raises QuantityUpdate. The setting setters, SetBaseValue,
 * MergeOrderResult, SetOrderResult and Reset raise PropertyUpdate. SetBaseValue recomputes
 * Distance and BalancePercentage against Price and may fire AiEnable.
 */
using NLog;
using System;
using System.ComponentModel;

namespace Core
{
	public class PositionUnit: OrderResultModel
	{
		public Action PropertyUpdate;
		public Action QuantityUpdate;
		public Action<decimal> AiEnable;

		private static Logger iLogger = LogManager.GetLogger("MonitorUnit");

		public int QtyOfOrderCommand { get; set; } = 1;

		private string _decimalPlaces = "F1";
		private decimal _increment = 1M;
		private bool _tradingFeeDisplay = true;
		private MonitorSetting _monitorSettingMode = MonitorSetting.IndirectMode;
		private BalanceStyle _balanceStyle;

		private int iWindowNo { get; set; }
		public MonitorPosition MonitorPosition { get; set; }
		public TimeSpan OrderPeroid { get; set; } = TimeSpan.FromSeconds(3);
		public TradeHandle TradeHandle { get; set; }

		/// <summary>
		/// Declared new, not override, so writes made through an OrderResultModel reference skip
		/// this setter and raise no QuantityUpdate.
		/// </summary>
		new public int Quantity
		{
			get
			{
				return base.Quantity;
			}
			set
			{
				base.Quantity = value;
				OnQuantityUpdate();
			}
		}

		public string DecimalPlaces { get { return _decimalPlaces; } set {		_decimalPlaces = value;	} }
		public decimal Increment { get { return _increment; } set { _increment = value;	} }
		public bool TradingFeeDisplay { get { return _tradingFeeDisplay; } set { _tradingFeeDisplay = value; OnPropertyUpdate(); } }
		public MonitorSetting MonitorSettingMode { get { return _monitorSettingMode; } set { _monitorSettingMode = value; OnPropertyUpdate(); } }
		public BalanceStyle BalanceStyle { get { return _balanceStyle; } set { _balanceStyle = value; OnPropertyUpdate(); } }
		public decimal AiThresholdPercentage { get; set; } = 1m;
		public decimal AiShiftValuePercentage { get; set; } = 0m;

		public decimal BalancePercentage { get; set; }
		
		public decimal Distance { get; set; }
		public decimal BaseValue { get; set; } = 1M;
		
		public PositionUnit()
		{
			this.iWindowNo = 0;
			// An empty handler keeps AiEnable non-null for the unchecked call in SetBaseValue.
			this.AiEnable += (ele) => { };
		}
		private bool iQuantityIncrement;
		public bool IsQuantityIncrement() { return this.iQuantityIncrement; }

		public Boolean SetWindowNo(int aWindowNo, MonitorPosition aMonitorPosition)
		{
			this.iWindowNo = aWindowNo;
			this.MonitorPosition = aMonitorPosition;
			return true;
		}

		private decimal GetRoundValue(decimal aTargetValue)
		{
			return GetRoundValue(aTargetValue, aTargetValue);
		}
		/// <summary>
		/// An empty StockId returns the value unrounded. ProductType.海期 uses the increment-based
		/// overload, and other types use the product-based one, with aBaseValue choosing the band.
		/// </summary>
		private decimal GetRoundValue(decimal aTargetValue, decimal aBaseValue)
		{
			if (String.IsNullOrEmpty(this.StockId))
			{
				return aTargetValue;
			}
			if (ProductType == ProductType.海期)
			{
				return OrderResultModel.GetRoundValue(GetIncrement(aTargetValue), aTargetValue);
			}
			return GetRoundValue(this, aTargetValue, aBaseValue);
		}

		private decimal GetIncrement(decimal aValue)
		{
			if (String.IsNullOrEmpty(this.StockId))
			{
				return 1;
			}
			switch (ProductType)
			{
				case ProductType.海期:
				default:
					return OrderResultModel.GetIncrement(this, aValue);
			}
		}

		public void ChangeBalanceStyle()
		{
			switch (BalanceStyle)
			{
				case BalanceStyle.Money:
					BalanceStyle = BalanceStyle.Percentage;
					break;
				case BalanceStyle.Percentage:
					BalanceStyle = BalanceStyle.Point;
					break;
				case BalanceStyle.Point:
					BalanceStyle = BalanceStyle.Hide;
					break;
				case BalanceStyle.Hide:
					BalanceStyle = BalanceStyle.Money;
					break;
			}
		}
		/// <summary>
		/// For example, Buy at Price 100 with base 103 gives Distance 3 and BalancePercentage 0.03.
		/// Above AiThresholdPercentage, with a non-zero shift, AiEnable fires and the threshold
		/// returns to 1, so at 1 it needs Distance greater than Price. A zero base is rejected, and
		/// a zero Price skips the percentage.
		/// </summary>
		public bool SetBaseValue(decimal aBaseValue)
		{
			if (aBaseValue == 0)
			{
				return false;
			}
			BaseValue = aBaseValue;

			if (TradingWay == TradingWay.Buy)
			{
				Distance = BaseValue - Price;
			}
			else
			{
				Distance = Price - BaseValue;
			}
			if (Price != 0)
			{
				BalancePercentage = Distance / Price;
				if (BalancePercentage > this.AiThresholdPercentage)
				{
					if (AiShiftValuePercentage != 0)
					{
						AiEnable(AiShiftValuePercentage);
						AiThresholdPercentage = 1m;
					}
				}
			}
			this.OnPropertyUpdate();

			return true;
		}

		public bool MergeOrderResult(OrderResultModel aOrderResultModel)
		{
			BaseValue = aOrderResultModel.Price;
			// The caller's record is overwritten with this position's identity, so the StockId
			// check in the static merge passes whenever StockId is set.
			aOrderResultModel.StockId = this.StockId;
			aOrderResultModel.StockExchange = this.StockExchange;
			aOrderResultModel.ProductType = this.ProductType;
			int aOldQty = Quantity;
			// The static merge writes Quantity through the base type, so QuantityUpdate does not
			// fire here; only PropertyUpdate below reports the change.
			OrderResultModel.MergeOrderResult(aOrderResultModel, this);
			if (aOldQty < Quantity)
				this.iQuantityIncrement = true;
			else
				this.iQuantityIncrement = false;
			this.OnPropertyUpdate();
			return true;

		}
		public Boolean SetOrderResult(OrderResultModel aSource)
		{
			// A zero price is rejected before any field changes.
			if (aSource.Price == 0)
			{
				return false;
			}

			this.BaseValue = aSource.Price;

			this.ProductType = aSource.ProductType;
			this.StockId = aSource.StockId;
			this.TradingWay = aSource.TradingWay;
			this.Price = aSource.Price;
			this.Quantity = aSource.Quantity;
			this.OrderNo = aSource.OrderNo;

			this.Margin = aSource.Margin;
			this.OnPropertyUpdate();
			return true;
		}

		public Boolean ResetProduct(iTradingProduct aSource)
		{
			this.DisplayName = aSource.DisplayName;
			this.StockId = aSource.StockId;
			this.StockExchange = aSource.StockExchange;
			this.ProductType = aSource.ProductType;

			this.Reset();

			return true;
		}
		/// <summary>
		/// Keeps identity, direction and Margin. BaseValue returns to its initial 1, and
		/// QuantityUpdate fires from the Quantity setter before PropertyUpdate.
		/// </summary>
		public void Reset()
		{
			this.Price = 0;
			this.Quantity = 0;
			this.OrderNo = string.Empty;

			this.BaseValue = 1M;

			this.OnPropertyUpdate();
		}

		public void OnQuantityUpdate()
		{
			if (QuantityUpdate != null)
				QuantityUpdate();
		}
		public void OnPropertyUpdate()
		{
			if (PropertyUpdate != null)
				PropertyUpdate();
		}
		public override string ToString()
		{
			return string.Format("{0}-{1} Qty:{2} Price:{3}", 
				StockId, this.TradingWay, 
				Quantity, Math.Round(Price, 2));
		}
	}
}
