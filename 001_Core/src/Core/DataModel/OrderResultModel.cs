/*
 * Models one order or fill record and folds successive records into a net position per key. Static
 * helpers classify product codes by prefix and derive display names, tick sizes, rounding,
 * multipliers, balances and fees. MergeIntoList clones each incoming record, then either inserts
 * it into a shared ConcurrentDictionary under RecordId or nets it into the stored record through
 * MergeOrderResult. Entries that reach zero quantity are removed. GetRoundValue depends on
 * GetIncrement, which depends on the IsStock, IsStockFuture and IsOption prefix tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Core
{
	public class OrderResultModel : ThinProduct, iTradingPosition, ICloneable
	{
		/// <summary>
		/// 委託書號
		/// </summary>
		public String OrderNo { get; set; } = string.Empty;
		/// <summary>
		/// 委託的 Unique ID
		/// </summary>
		public String OrderKey { get; set; } = string.Empty;
		/// <summary>
		/// 回報的 ID
		/// </summary>
		public String MsgNo { get; set; } = string.Empty;

		/// <summary>
		/// 成交序號
		/// </summary>
		public String ExecutionNo { get; set; } = string.Empty;
		public TradingWay TradingWay { get; set; }
		public decimal Price { get; set; }
		public int Quantity { get; set; }

		public string AccountNo { get; set; }
		public DateTime CreateTime { get; set; }
		public DateTime TradeDate { get; set; }

		/// <summary>
		/// 資料的來源， deal or order.... etc.
		/// </summary>
		public OrderRespondType RespondType { get; set; }
		public string Agent { get; set; }
		/// <summary>
		/// 股票有信用交易別時，以 StockId_Margin 當 key，其餘以 StockId 當 key
		/// </summary>
		public string RecordId
		{
			get
			{
				// A null StockId gives an empty key. Only ProductType.股票 with a Margin other than
				// None gets a suffix, e.g. 1234 with MarginTrading gives "1234_MarginTrading", so
				// a stock's cash and margin holdings are separate entries.
				string recordID = StockId ?? ""; ;
				// 股票才調整下去
				if (this.ProductType == ProductType.股票 && this.Margin != Margin.None)
				{
					recordID = string.Format("{0}_{1}", StockId, this.Margin);
				}
				return recordID;
			}
		}

		/// <summary>
		/// Applies the same key rule as RecordId, taken from an iTradingOrder; the two must stay
		/// identical for lookups to hit stored entries.
		/// </summary>
		public static string GetRecordId(iTradingOrder aTradingOrder)
		{
			string recordID = aTradingOrder.StockId ?? ""; ;
			// 股票才調整下去
			if (aTradingOrder.ProductType == ProductType.股票 && (aTradingOrder.Margin != Margin.None))
			{
				recordID = string.Format("{0}_{1}", aTradingOrder.StockId, aTradingOrder.Margin);
			}
			return recordID;
		}

		public string PositionType
		{
			get
			{
				// The direction text comes first, with Sell for anything but Buy. Stocks then get
				// a Margin prefix, while MarginDayTrade replaces the text with a fixed label per
				// direction.
				String tmp = string.Empty;

				if (this.TradingWay == TradingWay.Buy)
					tmp = "買";
				else
					tmp = "賣";

				if (this.ProductType == ProductType.股票)
				{
					switch (Margin)
					{
						case Margin.None:
							tmp = "現" + tmp;
							break;
						case Margin.MarginTrading:
							tmp = "資" + tmp;
							break;
						case Margin.ShortSelling:
							tmp = "券" + tmp;
							break;
						case Margin.MarginDayTrade:
							if (this.TradingWay == TradingWay.Buy)
								tmp = "資沖";
							else
								tmp = "券沖";
							break;
					}
				}

				return tmp;
			}
		}

		public OrderResultModel()
		{
			this.DisplayName = "";
			this.StockId = "";
			this.Price = 0;
			this.Quantity = 0;
			this.OrderNo = "";
		}

		public OrderResultModel(iTradingProduct Source)
		{
			// A null Source gives the same empty record as the parameterless constructor;
			// otherwise only product identity is copied.
			if (Source != null)
			{
				this.DisplayName = Source.DisplayName;
				this.StockId = Source.StockId;
				this.StockExchange = Source.StockExchange;
				this.ProductType = Source.ProductType;
			}
			else
			{
				this.DisplayName = "";
				this.StockId = "";
				this.Price = 0;
				this.Quantity = 0;
				this.OrderNo = "";
			}
		}

		public OrderResultModel(iTradingPosition aTradingPosition)
		{
			this.DisplayName = aTradingPosition.DisplayName;
			this.StockId = aTradingPosition.StockId;
			this.StockExchange = aTradingPosition.StockExchange;
			this.ProductType = aTradingPosition.ProductType;
			
			this.TradingWay = aTradingPosition.TradingWay;
			this.Price = aTradingPosition.Price;
			this.Quantity = aTradingPosition.Quantity;
			this.Margin = aTradingPosition.Margin;
			this.CreateTime = aTradingPosition.CreateTime;
			this.TradeDate = this.CreateTime;	
		}

		public OrderResultModel(string stockNoOfOrder, TradingWay tradeWay, decimal priceOfOrder, int quenityOfOrder)
		{
			this.DisplayName = OrderResultModel.StockNoParse(stockNoOfOrder);
			this.StockId = stockNoOfOrder;
			this.TradingWay = tradeWay;
			this.Price = priceOfOrder;
			this.Quantity = quenityOfOrder;
		}

		public OrderResultModel(string stockChineseName, string stockNoOfOrder, TradingWay tradeWay, decimal priceOfOrder, int quenityOfOrder)
		{
			this.DisplayName = stockChineseName;
			this.StockId = stockNoOfOrder;
			this.TradingWay = tradeWay;
			this.Price = priceOfOrder;
			this.Quantity = quenityOfOrder;
		}

		public static OrderResultModel MergeIntoList(ConcurrentDictionary<String, OrderResultModel> aTargetOrderDic, OrderResultModel aResultOrderResult)
		{
			OrderResultModel aCurrentOrderResult = null;
			// Working on a clone means the caller's object is neither stored nor changed here. The
			// clone's Margin may be changed below, which for stocks changes its RecordId.
			OrderResultModel aCopyOfResultOrderResult = aResultOrderResult.Clone() as OrderResultModel;
			if (aTargetOrderDic.TryGetValue(aCopyOfResultOrderResult.RecordId, out aCurrentOrderResult))
			{
				// False means the stored record is MarginTrading or ShortSelling and the copy,
				// created today, has just been set to MarginDayTrade, so the recursive call looks
				// it up again under its new key.
				if (MergeOrderResult(aCopyOfResultOrderResult, aCurrentOrderResult))
				{
					// A record netted to zero quantity is removed. Otherwise the stored object,
					// already changed in place, is written back under its key and returned.
					if (aCurrentOrderResult.Quantity == 0)
					{
						aTargetOrderDic.TryRemove(aCopyOfResultOrderResult.RecordId, out aCurrentOrderResult);
					}
					else
					{
						aTargetOrderDic.TryUpdate(aCopyOfResultOrderResult.RecordId, aCurrentOrderResult, aCurrentOrderResult);
					}
					return aCurrentOrderResult;
				}
				else
				{
					// 委託時段變化
					if (aCopyOfResultOrderResult.Margin == Margin.MarginDayTrade)
					{
						// 再次呼叫 recursive 來 Merge
						return MergeIntoList(aTargetOrderDic, aCopyOfResultOrderResult);
					}
				}
			}
			else
			{
				// A MarginTrading or ShortSelling record created today is filed as MarginDayTrade.
				// Dates are compared as yyyyMMdd text against local DateTime.Today.
				if (aCopyOfResultOrderResult.CreateTime.ToString("yyyyMMdd").Equals(DateTime.Today.ToString("yyyyMMdd")))
				{
					if (aCopyOfResultOrderResult.Margin == Margin.MarginTrading || aCopyOfResultOrderResult.Margin == Margin.ShortSelling)
					{
						aCopyOfResultOrderResult.Margin = Margin.MarginDayTrade;
					}
				}

				// TryAdd fails when the key exists, e.g. when the Margin change above moved a
				// stock onto a day-trade key that is already stored, or when another thread added
				// it meanwhile; the retry then merges.
				if (aTargetOrderDic.TryAdd(aCopyOfResultOrderResult.RecordId, aCopyOfResultOrderResult))
				{
					return aCopyOfResultOrderResult;
				}
				else
				{
					// 委託時段變化
					return MergeIntoList(aTargetOrderDic, aCopyOfResultOrderResult);
				}
			}

			throw new TradingResponse("MergeOrderResult Failure", 999);
		}
		/// <summary>
		/// 合併2個OrderResult  
		/// </summary>
		/// <param name="aTargetOrderResult">被合併的物件</param>
		/// <param name="aResultOrderResult">留存的物件，合併後的結果寫回此物件</param>
		public static bool MergeOrderResult(OrderResultModel aTargetOrderResult, OrderResultModel aResultOrderResult)
		{
			int aQty = 0;
			decimal aPrice = 0;
			TradingWay aTradingWay = TradingWay.Buy;

			// 相同股票才可以相加
			if (!aTargetOrderResult.StockId.Equals(aResultOrderResult.StockId))
			{
				throw new ArgumentException();
			}

			// 買進相加
			if (aResultOrderResult.TradingWay == aTargetOrderResult.TradingWay)
			{
				// Same direction: quantities add and the price becomes the quantity-weighted
				// average, e.g. 2 at 100 plus 3 at 110 gives 5 at (200 + 330) / 5 = 106.
				aTradingWay = aResultOrderResult.TradingWay;
				aQty = aTargetOrderResult.Quantity + aResultOrderResult.Quantity;
				// Returning here avoids dividing by a zero total and leaves the stored record
				// unchanged.
				if (aQty == 0)
				{
					return true;
				}

				//當日的資券單轉資沖
				if (aResultOrderResult.Margin == Margin.MarginTrading || aResultOrderResult.Margin == Margin.ShortSelling)
				{
					// An add into a MarginTrading or ShortSelling record from a record created
					// today is not merged. The incoming record becomes MarginDayTrade, and false
					// sends MergeIntoList to that key.
					if (aTargetOrderResult.CreateTime.ToString("yyyyMMdd").Equals(DateTime.Today.ToString("yyyyMMdd")))
					{
						aTargetOrderResult.Margin = Margin.MarginDayTrade;
						// 長度與時段不同
						return false;
					}
				}

				aPrice = ((aTargetOrderResult.Price * aTargetOrderResult.Quantity) + (aResultOrderResult.Price * aResultOrderResult.Quantity)) / aQty;
			}
			// 反向且數量較少，保留原方向
			else if (aResultOrderResult.Quantity < aTargetOrderResult.Quantity)
			{
				// Opposite direction with the stored quantity smaller: direction, remainder and
				// price all come from the incoming record, e.g. stored Buy 2 at 100 with incoming
				// Sell 5 at 98 becomes Sell 3 at 98.
				aTradingWay = aTargetOrderResult.TradingWay;
				aQty = aTargetOrderResult.Quantity - aResultOrderResult.Quantity;
				aPrice = aTargetOrderResult.Price;
			}
			// 反向且數量相同，全部沖銷
			else if (aResultOrderResult.Quantity == aTargetOrderResult.Quantity){
				// Equal opposite quantities flatten the record to zero, which makes MergeIntoList
				// remove it.
				aTradingWay = aResultOrderResult.TradingWay;
				aQty = 0;
				aPrice = 0;
			}
			// 反向且數量較多，轉為 aResultOrderResult 的方向
			else
			{
				// Stored quantity larger: the stored direction and price stay, e.g. stored Buy 5
				// at 100 with incoming Sell 2 becomes Buy 3 at 100.
				aTradingWay = aResultOrderResult.TradingWay;
				aQty = aResultOrderResult.Quantity - aTargetOrderResult.Quantity;
				aPrice = aResultOrderResult.Price;
			}

			aResultOrderResult.TradingWay = aTradingWay;
			aResultOrderResult.Quantity = aQty;
			aResultOrderResult.Price = aPrice;
			return true;
		}

		public static void CopyOrderResult(OrderResultModel targetOrderResult, OrderResultModel copyFromOrderResult)
		{
			targetOrderResult.StockId = copyFromOrderResult.StockId;
			targetOrderResult.TradingWay = copyFromOrderResult.TradingWay;
			targetOrderResult.Price = copyFromOrderResult.Price;
			targetOrderResult.Quantity = copyFromOrderResult.Quantity;

			targetOrderResult.OrderNo = copyFromOrderResult.OrderNo;
		}

		public override string ToString()
		{
			return string.Format("{0}-{1}-{2} Qty:{3}  OrderKey:{4} OrderNo:{5} MsgNo:{6}  Price:{7} ExecutionNo:{8} Account:{9} TradeDate:{10} CreateTime:{11} {12}",
				RespondType,StockId, 
				TradingWay, Quantity,
				OrderKey, OrderNo, MsgNo,
				Math.Round(Price, 2), ExecutionNo,
				AccountNo, TradeDate.ToString("yyyy-MM-dd"), 
				CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
				Agent);
		}

		public static string StockNoParse(string stockNo)
		{
			string stockNoParsed = stockNo;
			// Prefixes are tested in order, so TXO and TXF are caught before the shorter TX. A
			// code matching none, such as a stock number, comes back unchanged.
			if (stockNoParsed.StartsWith("TXO"))
			{
				stockNoParsed = "台指權 ";
				// Fields are read by position: index 9 is the year digit, and index 8 is a letter
				// giving both month and Call or Put. The five characters from index 3 are kept,
				// e.g. "TXO18000L4" gives year 14, month 12, 18000 and Call. Codes under ten
				// characters throw ArgumentOutOfRangeException.
				stockNoParsed = stockNoParsed + numberToYear(stockNo.Substring(9, 1)) + " ";
				stockNoParsed = stockNoParsed + numberToMonth(stockNo.Substring(8, 1)) + " ";
				stockNoParsed = stockNoParsed + stockNo.Substring(3, 5) + " ";
				stockNoParsed = stockNoParsed + numberToCallPut(stockNo.Substring(8, 1)) + " ";
			}
			else if (stockNoParsed.StartsWith("TXF"))
			{
				stockNoParsed = "大台 ";
				stockNoParsed = stockNoParsed + numberToYear(stockNo.Substring(4, 1)) + " ";
				stockNoParsed += numberToMonth(stockNo.Substring(3, 1));
			}
			else if (stockNoParsed.StartsWith("TX"))
			{
				// For codes of up to five characters, the two characters after TX are the month,
				// so at least four characters are needed. Longer codes follow the TXO layout and
				// also keep the character at index 2.
				if (stockNoParsed.Length <= 5)
				{
					stockNoParsed = "大台 ";
					stockNoParsed = stockNoParsed + stockNo.Substring(2, 2) + "月 ";
				}
				else
				{
					stockNoParsed = "台指權W";
					stockNoParsed = stockNoParsed + stockNo.Substring(2, 1) + " ";
					stockNoParsed = stockNoParsed + numberToYear(stockNo.Substring(9, 1)) + " ";
					stockNoParsed = stockNoParsed + numberToMonth(stockNo.Substring(8, 1)) + " ";
					stockNoParsed = stockNoParsed + stockNo.Substring(3, 5) + " ";
					stockNoParsed = stockNoParsed + numberToCallPut(stockNo.Substring(8, 1)) + " ";
				}
			}
			else if (stockNoParsed.StartsWith("MTX"))
			{
				stockNoParsed = "小台 ";
				stockNoParsed = stockNoParsed + stockNo.Substring(3, 2) + "月 ";
			}
			else if (stockNoParsed.StartsWith("MXF"))
			{
				stockNoParsed = "小台 ";
				stockNoParsed = stockNoParsed + numberToYear(stockNo.Substring(4, 1)) + " ";
				stockNoParsed += numberToMonth(stockNo.Substring(3, 1));
			}

			return stockNoParsed;
		}

		public static Boolean IsOption(string stockNo)
		{
			string stockNoParsed = stockNo;
			if (stockNoParsed.StartsWith("TXO"))
			{
				return true;
			}
			else if (stockNoParsed.StartsWith("TX") && stockNoParsed.Length > 5)
			{
				return true;
			}

			return false;
		}

		public static Boolean IsOptionOrFuture(string stockNo)
		{
			return (stockNo.Contains("TX") || stockNo.StartsWith("MXF"));
		}
		public static Boolean IsStockFuture(string stockNo)
		{
			// Requires exactly five characters with F at index 2 and no TX or MX prefix, e.g.
			// "ABF24" passes and "MXF24" does not.
			if (stockNo.Length == 5 
				&& stockNo.Substring(2, 1).Equals("F") && !stockNo.StartsWith("TX") && !stockNo.StartsWith("MX"))
			{
				return true;
			}
			return false;
		}
		public static Boolean IsStock(string stockNo)
		{
			int aIntValue;
			// Any code whose first four characters parse as an Int32 counts, e.g. "1234A".
			if (stockNo.Length >= 4 && Int32.TryParse(stockNo.Substring(0, 4), out aIntValue))
			{
				return true;
			}
			return false;
		}

		private static string numberToYear(String yearStr)
		{
			return "1" + yearStr;
		}

		public static string numberToMonth(string aLetter)
		{
			string tMonthText = string.Empty;			
			// Letters before M count from A and the rest from M, so C and O both give month 3. An
			// empty string throws IndexOutOfRangeException.
			int c = aLetter[0];
			if (c < 'M')
			{
				tMonthText = tMonthText + (c - 'A' + 1).ToString() + "月 ";
			}
			else
			{
				tMonthText = tMonthText + (c - 'M' + 1).ToString() + "月 ";
			}
			return tMonthText;
		}

		/// <summary>
		/// 轉換期別代碼為月份, A~L 與 M~X 各對應 1~12 月
		/// </summary>
		/// <param name="aLetter"></param>
		/// <returns></returns>
		public static int LetterToMonth(string aLetter)
		{
			string tMonthText = string.Empty;
			int c = aLetter[0];
			if (c < 'M')
			{
				tMonthText += (c - 'A' + 1).ToString();
			}
			else
			{
				tMonthText += (c - 'M' + 1).ToString();
			}
			return Int32.Parse(tMonthText);
		}

		public static string numberToMonthYuanta(string strMonth)
		{
			string tMonthCode = string.Empty;
			// Months 1 to 12 map to A to L, the first half that numberToMonth reads, e.g. "3"
			// gives "C".
			int intMonth= Int32.Parse(strMonth);
			return tMonthCode + ((char)(intMonth + 'A' - 1)); 
		}


		public static String numberToCallPut(string aLetter)
		{
			string tCallPut = string.Empty;
			if (aLetter[0] < 'M')
			{
				tCallPut = "Call ";
			}
			else
			{
				tCallPut = "Put  ";
			}
			return tCallPut;
		}

		/// <summary>
		/// Multiplies the signed price difference by direction, GetUnitValueByProdct and quantity,
		/// e.g. a stock bought at 50 now at 52, quantity 3, gives 2 × 1000 × 3 = 6000. Other
		/// TradingWay values give zero.
		/// </summary>
		public static decimal AccountBalance(iTradingProduct aTradingProduct, TradingWay tradingWay, decimal marketValue, decimal openIntrestValue, decimal qtyOfOpenIntrest)
		{

			decimal currentBalance = 0;
			switch (tradingWay)
			{
				case TradingWay.Buy:
					currentBalance = marketValue - openIntrestValue;
					break;
				case TradingWay.Sell:
					currentBalance = openIntrestValue - marketValue;
					break;
				default:
					break;
			}
			return currentBalance * GetUnitValueByProdct(aTradingProduct) * qtyOfOpenIntrest;
		}

		static decimal FindWealthOfTickByStockNo(string aStockNo)
		{
			decimal wealthOfTick = 1;   
			if (IsStock(aStockNo))
			{
				wealthOfTick = 1000;  
			}
			else if (IsStockFuture(aStockNo))
			{
				wealthOfTick = 2000;
			}
			else if (aStockNo.StartsWith("TXO"))
			{
				wealthOfTick = 50;
			}
			else if (aStockNo.StartsWith("TXF"))
			{
				wealthOfTick = 200;
			}
			else if (aStockNo.StartsWith("TX"))
			{
				if (aStockNo.Length <= 5)
				{
					wealthOfTick = 200;
				}
				else
				{
					wealthOfTick = 50;
				}
			}
			else if (aStockNo.StartsWith("MTX"))
			{
				wealthOfTick = 50;
			}
			else if (aStockNo.StartsWith("MXF"))
			{
				wealthOfTick = 50;
			}
			return wealthOfTick;
		}

		public static decimal GetUnitValueByProdct(iTradingProduct aTradingProduct)
		{
			decimal wealthOfTick = 1;
			// The value is chosen by ProductType: stocks 1000, options 50, and ProductType.海期 and
			// unlisted types 1. Futures go by code, testing stock futures first, and unmatched
			// codes stay at 1.
			switch (aTradingProduct.ProductType)
			{
				case ProductType.股票:
					wealthOfTick = 1000;
					break;
				case ProductType.海期:
					break;
				case ProductType.期貨:
					if (IsStockFuture(aTradingProduct.StockId))
					{
						wealthOfTick = 2000;
					}
					else if (aTradingProduct.StockId.StartsWith("TX"))
					{
						wealthOfTick = 200;
					}
					else if (aTradingProduct.StockId.StartsWith("MTX") || aTradingProduct.StockId.StartsWith("MXF"))
					{
						wealthOfTick = 50;
					}
					break;
				case ProductType.選擇權:
					wealthOfTick = 50 ;
					break;
			}
			return wealthOfTick;
		}
		
		public static Boolean IsNoLimitETF(iTradingProduct aTradingProduct)
		{
			iTradingProductDetail aProduct = aTradingProduct as iTradingProductDetail;
			if (aProduct != null && aProduct.DownLimit <= 0.01M && aProduct.UpLimit >= 9999.95m)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the tick size for a price level. Stock and stock-future codes use the bands
		/// below, or a 0.01/0.05 split at 50 when IsNoLimitETF accepts the product. Option codes
		/// use their own bands, and anything else, including a null product, gets 1. Each band
		/// includes its lower bound, e.g. 50 gives 0.1 for a stock and 1 for an option.
		/// </summary>
		public static decimal GetIncrement(iTradingProduct aTradingProduct,decimal aValue)
		{
			decimal aReturnIncrement;

			if(aTradingProduct == null)
			{
				return 1;
			}

			if (IsStock(aTradingProduct.StockId) || IsStockFuture(aTradingProduct.StockId))
			{		
				if (IsNoLimitETF(aTradingProduct))
				{
					if (aValue < 50)
					{
						aReturnIncrement = 0.01m;
					}
					else
					{
						aReturnIncrement = 0.05m;
					}
				}
				else
				{
					// 現股、融資融券、全額交割的最低升降單位
					if (aValue < 10)
					{
						// 新台幣10元以下，每一檔為0.01元
						aReturnIncrement = 0.01m;
					}
					else if (aValue < 50)
					{
						// 新台幣10元至未滿50元，每一檔為0.05元
						aReturnIncrement = 0.05m;
					}
					else if (aValue < 100)
					{
						//新台幣50元至未滿100元，每一檔為0.1元
						aReturnIncrement = 0.1m;
					}
					else if (aValue < 500)
					{
						//新台幣100元至未滿500元，每一檔為0.5元
						aReturnIncrement = 0.5m;

					}
					else if (aValue < 1000)
					{
						//新台幣500元至未滿1000元，每一檔為1元
						aReturnIncrement = 1m;
					}
					else
					{
						//新台幣1000元以上，每一檔為5元	
						aReturnIncrement = 5m;
					}
				}
			}
			else if (IsOption(aTradingProduct.StockId))
			{
				// 選擇權的最低升降單位
				if (aValue < 10)
				{
					aReturnIncrement = 0.1m;
				}
				else if (aValue < 50)
				{
					aReturnIncrement = 0.5m;
				}
				else if (aValue < 500)
				{
					aReturnIncrement = 1m;

				}
				else if (aValue < 1000)
				{
					aReturnIncrement = 5m;
				}
				else
				{
					aReturnIncrement = 10m;
				}
			}
			else
			{
				aReturnIncrement = 1;
			}
			return aReturnIncrement;
		}

		public static decimal GetPercentIncrement(decimal aValue)
		{
			decimal aReturnIncrement;
			// Paired with GetPercentDecimalPlaces: below 0.1 the step is 0.001 and the format P1,
			// otherwise 0.01 and P0, so one shown percent digit equals one step.
			if (aValue < 0.1m)
			{
				aReturnIncrement = 0.001m;
			}
			else
			{
				aReturnIncrement = 0.01m;
			}

			return aReturnIncrement;
		}

		public static string GetPercentDecimalPlaces(decimal aValue)
		{
			string aReturnString;
			if (aValue < 0.1m)
			{
				aReturnString = "P1";
			}
			else
			{
				aReturnString = "P0";
			}
			return aReturnString;
		}


		public static int GetDecimalPlaces(decimal aIncrement)
		{
			// Trailing zeros count, since the scale is as stored: 0.05m and 0.50m give 2, and 1m
			// gives 0.
			int[] bits = decimal.GetBits(aIncrement);
			// is a 1 byte value that represents the sign and scale. 
			// The number of digits to the right of the decimal point is specified by the scale.
			return BitConverter.GetBytes(bits[3])[2];
		}

		public static string GetFormatString(decimal aIncrement)
		{
			return string.Format("F{0}", GetDecimalPlaces(aIncrement));
		}

		public static decimal GetRoundValue(iTradingProduct aTradingProduct, decimal aTargetValue)
		{
			return GetRoundValue(aTradingProduct, aTargetValue, aTargetValue);
		}
		public static decimal GetRoundValue(iTradingProduct aTradingProduct, decimal aTargetValue, decimal aBaseValue)
		{
			decimal aValue;
			// Subtracting the remainder truncates toward zero to a multiple of the increment
			// picked for aBaseValue, and rounding then trims extra scale. For example, a stock
			// target of 123.7 uses 0.5 and gives 123.5.
			decimal aIncrement = OrderResultModel.GetIncrement(aTradingProduct, aBaseValue);
			int tDecimalPlaces = GetDecimalPlaces(aIncrement);
			if (aIncrement != 0)
			{
				aValue = (aTargetValue - (aTargetValue % aIncrement));
			}
			else
			{
				aValue = aTargetValue;
			}

			return Math.Round(aValue, tDecimalPlaces);
		}

		public static decimal GetRoundValue(decimal aIncrement, decimal aTargetValue)
		{
			decimal aValue;
			byte tDecimalPlaces = BitConverter.GetBytes(decimal.GetBits(aIncrement)[3])[2];
			if (aIncrement != 0)
			{
				aValue = (aTargetValue - (aTargetValue % aIncrement));
			}
			else
			{
				aValue = aTargetValue;
			}
			return Math.Round(aValue, tDecimalPlaces);
		}

		public static decimal TradingFee(string aStockNo, TradingWay aTradingWay, decimal aMarketValue,decimal aOpenIntrestValue, decimal aQtyOfOpenIntrest)
		{
			decimal tradingFee = 0;
			decimal intstFee = 0;
			// Adds two parts chosen by prefix in StockNoParse order, in most branches one
			// proportional to value times quantity and one per unit of quantity. The sum is
			// rounded half to even to whole units, and unmatched codes cost zero.
			decimal orgMarketPrice = aMarketValue * aQtyOfOpenIntrest ; 

			//股票手續費
			if (IsStock(aStockNo))
			{
				intstFee =orgMarketPrice  * 1.5M ;

				tradingFee = orgMarketPrice * 1.425m * 0.6m;
				// For stocks the second part is also value-based, but a result below 40 becomes 40
				// times the quantity.
				if (tradingFee < 40)
				{
					tradingFee = aQtyOfOpenIntrest * 40; 
				}
			}
			//股期
			else if (IsStockFuture(aStockNo))
			{
				intstFee = orgMarketPrice * 0.001M;  
				tradingFee = aQtyOfOpenIntrest * 70;
			}
			// 大小台
			else if (aStockNo.StartsWith("TXO"))
			{
				intstFee =orgMarketPrice * 0.001M;
				tradingFee = aQtyOfOpenIntrest * 40 ;
			}
			else if (aStockNo.StartsWith("TXF"))
			{
				intstFee = orgMarketPrice * 0.00002M;
				tradingFee = aQtyOfOpenIntrest * 120;
			}
			else if (aStockNo.StartsWith("TX"))
			{
				if (aStockNo.Length <= 5)
				{
					intstFee =orgMarketPrice * 0.00002M ;
					tradingFee = aQtyOfOpenIntrest * 120;
				}
				else
				{
					intstFee = orgMarketPrice * 0.00002M;
					tradingFee = aQtyOfOpenIntrest * 50;
				}
			}
			else if (aStockNo.StartsWith("MTX"))
			{
				intstFee = orgMarketPrice * 0.00002M;
				tradingFee = aQtyOfOpenIntrest * 50;
			}
			else if (aStockNo.StartsWith("MXF"))
			{
				intstFee = orgMarketPrice * 0.00002M;
				tradingFee = aQtyOfOpenIntrest * 50;
			}

			return Math.Round(intstFee + tradingFee , 0);
		}

		public static string Decimal2ToString(decimal aDecimal)
		{
			return aDecimal.ToString("0.##");
		}

		#region ICloneable 成員

		public object Clone()
		{
			// MergeIntoList relies on this shallow copy so that relabelling and merging touch the
			// copy, not the caller's record.
			return this.MemberwiseClone() as OrderResultModel;
		}

		#endregion
	}
}
