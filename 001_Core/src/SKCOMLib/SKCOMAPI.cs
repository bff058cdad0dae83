/*
 * Declares managed forms of COM types from one type library: delegate signatures for COM event
 * callbacks, and structs exchanged with that library. Every type carries TypeIdentifier with the
 * same library GUID and its full COM name, so the runtime treats it as equivalent to any embedded
 * interop type with that identity. Structs use sequential layout with 8-byte packing, and their
 * strings are marshaled as BSTRs. Field order and widths therefore define the native memory
 * layout. Reordering, removing or retyping a field shifts every later offset.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SKCOMLib
{
	/// <summary>
	/// The message arrives as a COM BSTR, and [In] means data flows only from the event source into
	/// the handler.
	/// </summary>
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKOrderLibEvents_OnAsyncOrderEventHandler")]
	public delegate void _ISKOrderLibEvents_OnAsyncOrderEventHandler([In] int nThreaID, [In] int nCode, [In][MarshalAs(UnmanagedType.BStr)] string bstrMessage);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKQuoteLibEvents_OnConnectionEventHandler")]
	public delegate void _ISKQuoteLibEvents_OnConnectionEventHandler([In] int nKind, [In] int nCode);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKOSQuoteLibEvents_OnConnectEventHandler")]
	public delegate void _ISKOSQuoteLibEvents_OnConnectEventHandler([In] int nCode, [In] int nSocketCode);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKOSQuoteLibEvents_OnNotifyQuoteEventHandler")]
	public delegate void _ISKOSQuoteLibEvents_OnNotifyQuoteEventHandler([In] short sStockIdx);

	/// <summary>
	/// Date, time, close and quantity arrive as plain ints; nothing here parses or scales them.
	/// </summary>
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKOSQuoteLibEvents_OnNotifyTicksEventHandler")]
	public delegate void _ISKOSQuoteLibEvents_OnNotifyTicksEventHandler([In] short sStockIdx, [In] int nPtr, [In] int nDate, [In] int nTime, [In] int nClose, [In] int nQty);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKCenterLibEvents_OnTimerEventHandler")]
	public delegate void _ISKCenterLibEvents_OnTimerEventHandler([In] int nTime);

	/// <summary>
	/// COM passes event arguments by position, so these eleven parameters must match the library's
	/// event in count, order and type.
	/// </summary>
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKQuoteLibEvents_OnNotifyHistoryTicksEventHandler")]
	public delegate void _ISKQuoteLibEvents_OnNotifyHistoryTicksEventHandler([In] short sMarketNo, [In] short sStockIdx, [In] int nPtr, [In] int nDate, [In] int nTimehms, [In] int nTimemillismicros, [In] int nBid, [In] int nAsk, [In] int nClose, [In] int nQty, [In] int nSimulate);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKQuoteLibEvents_OnNotifyServerTimeEventHandler")]
	public delegate void _ISKQuoteLibEvents_OnNotifyServerTimeEventHandler([In] short sHour, [In] short sMinute, [In] short sSecond, [In] int nTotal);

	/// <summary>
	/// The twenty-seven parameters are market and index, then five bid price/quantity pairs plus an
	/// extend pair, the same for asks, and a final flag. Any mismatch in count or order breaks
	/// binding.
	/// </summary>
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKQuoteLibEvents_OnNotifyBest5EventHandler")]
	public delegate void _ISKQuoteLibEvents_OnNotifyBest5EventHandler([In] short sMarketNo, [In] short sStockIdx, [In] int nBestBid1, [In] int nBestBidQty1, [In] int nBestBid2, [In] int nBestBidQty2, [In] int nBestBid3, [In] int nBestBidQty3, [In] int nBestBid4, [In] int nBestBidQty4, [In] int nBestBid5, [In] int nBestBidQty5, [In] int nExtendBid, [In] int nExtendBidQty, [In] int nBestAsk1, [In] int nBestAskQty1, [In] int nBestAsk2, [In] int nBestAskQty2, [In] int nBestAsk3, [In] int nBestAskQty3, [In] int nBestAsk4, [In] int nBestAskQty4, [In] int nBestAsk5, [In] int nBestAskQty5, [In] int nExtendAsk, [In] int nExtendAskQty, [In] int nSimulate);

	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib._ISKQuoteLibEvents_OnNotifyQuoteEventHandler")]
	public delegate void _ISKQuoteLibEvents_OnNotifyQuoteEventHandler([In] short sMarketNo, [In] short sStockIdx);

	/// <summary>
	/// Sequential layout with Pack = 8 keeps fields in declared order, each aligned to its own size
	/// up to 8 bytes. On 64-bit, ten BSTR pointers take 80 bytes and six shorts add 12, so nQty
	/// lands at offset 92, already 4-aligned.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.OVERSEAFUTUREORDER")]
	public struct OVERSEAFUTUREORDER
	{
		/// <summary>
		/// Each BStr field is marshaled as a length-prefixed COM string, and a null string becomes
		/// a null BSTR.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrFullAccount;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrExchangeNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrYearMonth;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrYearMonth2;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrOrder;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrOrderNumerator;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrTrigger;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrTriggerNumerator;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStrikePrice;
		/// <summary>
		/// These six fields are 2 bytes wide; changing any of them to int would move nQty.
		/// </summary>
		public short sBuySell;
		public short sNewClose;
		public short sDayTrade;
		public short sTradeType;
		public short sSpecialTradeType;
		public short sCallPut;
		public int nQty;
	}

	/// <summary>
	/// The two shorts and one int fill exactly 8 bytes, so the first BSTR pointer needs no padding
	/// on 64-bit.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.SKFOREIGN")]
	public struct SKFOREIGN
	{
		public short sStockIdx;
		public short sDecimal;
		public int nDenominator;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrMarketNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrExchangeNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrExchangeName;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockName;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrCallPut;
		/// <summary>
		/// Price and quantity fields are raw ints; sDecimal sits beside them, but nothing in this
		/// struct applies it.
		/// </summary>
		public int nOpen;
		public int nHigh;
		public int nLow;
		public int nClose;
		public int nSettlePrice;
		public int nTickQty;
		public int nRef;
		public int nBid;
		public int nBc;
		public int nAsk;
		public int nAc;
		public int nTQty;
		public int nStrikePrice;
		public int nTradingDay;
	}

	/// <summary>
	/// On 64-bit, nine BSTR pointers take 72 bytes and five shorts bring the offset to 82. Two
	/// padding bytes then put nQty at 84.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.FUTUREORDER")]
	public struct FUTUREORDER
	{
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrFullAccount;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo2;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrPrice;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrPrice2;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrTrigger;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrTrigger2;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrMovingPoint;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrDealPrice;
		public short sTradeType;
		public short sBuySell;
		public short sBuySell2;
		public short sDayTrade;
		public short sNewClose;
		public int nQty;
		/// <summary>
		/// This short sits between two ints, so two padding bytes follow it before nTimeFlag at 92
		/// on 64-bit. Removing it would shift nTimeFlag and every later field.
		/// </summary>
		public short sReserved;
		public int nTimeFlag;
		public int nOrderPriceType;
		/// <summary>
		/// nOrderPriceType ends at offset 100, so four padding bytes align this pointer to 104 on
		/// 64-bit.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrCIDTandem;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrOrderSign;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrSettlementMonth;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStrikePrice;
		public int nCallPut;
		public int nCurrency;
		public int nTriggerDirection;
		public int nFlag;
	}

	/// <summary>
	/// On 64-bit, two pointers and four shorts total 24 bytes, so bstrPrice needs no padding, and
	/// the three ints follow it directly.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.STOCKORDER")]
	public struct STOCKORDER
	{
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrFullAccount;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		public short sPrime;
		public short sPeriod;
		public short sFlag;
		public short sBuySell;
		/// <summary>
		/// The price travels as a string rather than a number, so its formatting is set by whoever
		/// fills the struct.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrPrice;
		public int nQty;
		public int nTradeType;
		public int nSpecialTradeType;
	}

	/// <summary>
	/// Two ints after the account pointer fill 8 bytes, which keeps every later BSTR pointer
	/// 8-aligned. Dates and other values here are all strings.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.TSPROFITLOSSGWQUERY")]
	public struct TSPROFITLOSSGWQUERY
	{
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrFullAccount;
		public int nTPQueryType;
		public int nFunc;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrTradeType;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStartDate;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrEndDate;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrBookNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrSeqNo;
	}

	/// <summary>
	/// On 64-bit, three shorts occupy 6 bytes, so two padding bytes come before bstrMarketNo at
	/// offset 8. Adding or removing a short changes that padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("75aad71c-8f4f-4f1f-9aee-3d41a8c9ba5e", "SKCOMLib.SKSTOCK")]
	public struct SKSTOCK
	{
		public short sStockIdx;
		public short sDecimal;
		public short sTypeNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrMarketNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockNo;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrStockName;
		/// <summary>
		/// Twenty consecutive ints follow with no padding between them. All are raw integers, and
		/// no scaling is applied here.
		/// </summary>
		public int nOpen;
		public int nHigh;
		public int nLow;
		public int nClose;
		public int nTickQty;
		public int nRef;
		public int nBid;
		public int nBc;
		public int nAsk;
		public int nAc;
		public int nTBc;
		public int nTAc;
		public int nFutureOI;
		public int nTQty;
		public int nYQty;
		public int nUp;
		public int nDown;
		public int nSimulate;
		public int nDayTrade;
		public int nTradingDay;
	}

}
