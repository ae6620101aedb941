/*
 * Bridges a REST brokerage service to a COM host through ITS_APIInterface, turning accounts,
 * positions, instruments, streamed prices, candles, orders and transactions into OEC structures
 * raised through the class's events. Initialize stores the connect parameters and creates the REST
 * client; Connect then calls CheckCreated to build the log, the shared tables, the tick buffer and
 * the timer, authorises if needed, and loads the account and instrument lists. Most later work
 * runs on a 50 ms Windows Forms timer, OnTimedEvent: it completes login, replays state, pushes
 * pending symbol subscriptions, polls flagged accounts, flushes buffered ticks as one
 * OnPriceChanged array and watches heartbeats for a lost connection. REST callbacks write into
 * shared hashtables such as CurPrices, LastTrans, PrevPositions and LastOrderStates, which the
 * order and position code reads back. Host order IDs and broker order IDs are linked by
 * IntOrderIDToOriginalID and OriginalIDToIntOrderID.
 */
namespace OBNOVEX
{
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

using System.Net;

[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
[ComSourceInterfaces(typeof(ITS_APIEvents))]
[Guid("389FFB72-A325-4780-BDC0-A4BBDCC453B3")]
public sealed class OBNOVEXClass : ITS_APIInterface
{
	const double INVALID_PRICE = 0;
	const int INVALID_ORDER_ID = -1;
	const int INVALID_INDEX_ID = -1;
	const int INVALID_QUERY_ID = -1;
	const int INVALID_ACCOUNT_ID = -1;
	const double NO_PRICE = -1;
	const int INVALID_REQUEST_ID = -1;
	/// <summary>
	/// RES_OK and RES_FAIL are the integer results of the public interface methods, and the results
	/// of REST helper calls are compared against them.
	/// </summary>
	const int RES_OK = 1;
	const int RES_FAIL = 0;

	/// <summary>
	/// Used two ways: as the seconds without a heartbeat before OnTimedEvent declares the
	/// connection lost, and as the number of timer ticks CheckNeedReplay waits for
	/// RequestAccountList before replaying anyway.
	/// </summary>
	const int REPLAY_TIMEOUT = 20;

	/// <summary>
	/// Matches every instrument in RequestContractList and is refused by RequestContracts.
	/// </summary>
	const string SYMLIST_ALL = "*";

	const string ORDER_TAG_INT_ID = "INT_ID";
	const string ORDER_TAG_CONTR_NAME = "CONTR_NAME";
	const string CONN_ERROR = "CONNECTION ERROR";
	const string API_NOT_STARTED = "API CANNOT BE STARTED";
	const string API_DATA_UNAVAIL = "NOT ENABLED FOR RETRIEVING DATA";
	const string API_ALREADY_STARTED = "ALREADY LOGGED IN";

	const long NO_VAL = (long)Int32.MaxValue+1;
	const long NO_VAL1 = (long)Int32.MinValue;
	/// <summary>
	/// Initial length of the buffered real-time arrays and the step by which ExpRTArr grows them;
	/// UpdateRT shrinks the buffer back to this length once it passes 5000 slots.
	/// </summary>
	const long UPDATE_TICK_COUNT = 1000;

	public event OnConnectedDelegate OnConnected;
	public event OnConnectFailedDelegate OnConnectFailed;
	public event OnDisconnectedDelegate OnDisconnected;
	public event OnAccountListDelegate OnAccountList;
	public event OnPriceChangedDelegate OnPriceChanged;
	public event OnTicksReceivedDelegate OnTicksReceived;
	public event OnBarsReceivedDelegate OnBarsReceived;
	public event OnErrorDelegate OnError;
	public event OnContractDataDelegate OnContractData;
	public event OnOrderStateDelegate OnOrderState;
	public event OnOrderFilledDelegate OnOrderFilled;
	public event OnAvgPositionChangedDelegate OnAvgPositionChanged;
	public event OnDOMChangedDelegate OnDOMChanged;
	public event OnContractStatusDelegate OnContractStatus;

	private bool m_ErrorStatus;

	private bool m_bRemotingClosed;

	bool bOptListRequested;

	OECConnectParams ConnParams;

	/// <summary>
	/// These tables are static, so every instance in the process shares them; CheckCreated creates
	/// each one only when it is null, so their contents survive Disconnect and a later Connect.
	/// </summary>
	static Hashtable ActiveOrderParams;
	static Hashtable PrevSessOrderParams;

	static Hashtable IntOrderIDToGWID;
	static Hashtable CancellingOrderList;
	static Hashtable ModifyingOrderList;
	static Hashtable OrderOriginalIDs;
	/// <summary>
	/// IntOrderIDToOriginalID maps a host order ID to its primary broker ID, while
	/// OriginalIDToIntOrderID maps each broker ID back to the host ID and can hold several broker
	/// IDs for one host order (see AddBrokerOrderID).
	/// </summary>
	static Hashtable IntOrderIDToOriginalID;
	static Hashtable OriginalIDToIntOrderID;
	static Hashtable ExternalOrderIDs;

	static Hashtable QueryOpenOrdersIDs;
	static Hashtable QueryClosedOrdersIDs;
	static Hashtable InModifStateOrdersIDs;
	static Hashtable InProcOrderIDs;
	/// <summary>
	/// Last tick per display name, written by PriceCallback, read for open P/L in position updates,
	/// resent by SendCurrentPrices and cleared when the connection is declared lost.
	/// </summary>
	static Hashtable CurPrices;
	static Hashtable CurDOMPrices;
	static Hashtable DOMContr;
	static Hashtable PosContr;
	static Hashtable ReqContrsToFullNames;
	/// <summary>
	/// Display name to instrument record, filled by UpdateInstrumentList, read by
	/// GetContractByString and cleared by CancelRTSubscriptions.
	/// </summary>
	static Hashtable ReqContrsToInstruments;
	static Hashtable NeedSubscribeContrs;

	static Hashtable ReqFullNamesToContrs;
	static Hashtable ReqFullNamesToRTContrs;
	/// <summary>
	/// Symbols that still need an OnContractStatus(true); TryResolve raises it and removes them
	/// once login has completed.
	/// </summary>
	static Hashtable ReqInfoContrs;

	static Hashtable HistReqIDs;
	static Hashtable IncorrectContrs;
	static Hashtable ExpiredContrs;

	static Hashtable PosChangedEvents;
	static Hashtable FilledOrders;
	static Hashtable LastOrderStates;
	static Hashtable DOMInstrs;

	/// <summary>
	/// Account ID to a Hashtable keyed by broker instrument name holding the last position records;
	/// used to spot positions that have disappeared and to recompute open P/L between account
	/// polls.
	/// </summary>
	static Hashtable PrevPositions;
	/// <summary>
	/// Account ID to the last account event from AccountDetailsCallback; UpdatePrevPositions takes
	/// cash and currency from it.
	/// </summary>
	static Hashtable PrevAccounts;
	/// <summary>
	/// Account ID to the last transaction ID already turned into order events; the next fetch
	/// starts at this value plus one, and a stored 0 makes UpdateAccountList fetch it again.
	/// </summary>
	static Hashtable LastTrans;
	/// <summary>
	/// Set of account IDs whose details, positions and transactions UpdateAllEvents must request on
	/// its next pass.
	/// </summary>
	static Hashtable NeedUpdateAccounts;
	/// <summary>
	/// Broker order ID to account ID for orders seen in transactions but not yet matched to a known
	/// order; drained by UpdateOrderInList.
	/// </summary>
	static Hashtable NeedUpdateOrders;

	/// <summary>
	/// Display name to exchange and currency for symbols listed in InitSymbolSettings; any other
	/// symbol reports exchange "FOREX".
	/// </summary>
	static Hashtable SpecSymbolSettings;
	
	private bool bLoginCompleted;

	private bool bTradingConnLost;
	/// <summary>
	/// Connect only sets this flag; the next timer tick calls OnLoginComplete and
	/// UpdateAccountList(true) and clears it.
	/// </summary>
	private bool bNeedSendConnected;

	private Hashtable MPReqs;
	private bool ContrInfoRequested;

	/// <summary>
	/// The three replay flags are set by StartReplay and consumed, then cleared, by
	/// CheckNeedReplay.
	/// </summary>
	private bool bNeedReplayPnL;
	private bool bNeedReplayOrders;
	private bool bNeedReplayClosedOrders;
  
  /// <summary>
  /// While its year is above 1, CheckNeedReplay replays open orders once DateTime.Now passes it and
  /// then resets it.
  /// </summary>
  private DateTime dtNeedReplayAfterTime;

	private bool bAccountListRequested;

	/// <summary>
	/// Countdown in timer ticks, set by StartReplay; CheckNeedReplay replays without waiting for
	/// RequestAccountList once it reaches zero.
	/// </summary>
	private long ReplayTimeout;
	
	/// <summary>
	/// Makes a second Connect return at once while one is in progress; cleared on failure, by
	/// OnLoginComplete and by Disconnect.
	/// </summary>
	private bool bConnecting;

	private static bool bOrderQueryStart;
	private static bool bClosedOrderQueryStart;

	private bool bNotAllowedBrand;

	/// <summary>
	/// Parallel arrays that buffer ticks between timer flushes; m_CurRTIndex is the next free slot,
	/// and both are read and written only under rt_lock.
	/// </summary>
	OECRTDataArr m_RTData;
	int m_CurRTIndex;

	/// <summary>
	/// A Windows Forms timer, so its ticks run on the thread that pumps messages; CheckCreated sets
	/// the 50 ms interval.
	/// </summary>
	System.Windows.Forms.Timer m_RTTimer;

	/// <summary>
	/// Counts timer ticks; at 50 ms, work gated on every 10th tick runs about every 0.5 s and every
	/// 200th about every 10 s.
	/// </summary>
	static int timer_n = 0;

	static string NOT_ALLOWED_REG_VALUE = "NotAllowedBrand";

	private StreamWriter m_LogFile;

	private object rt_lock = new object();
	
	/// <summary>
	/// Stops a tick from running while another is still inside OnTimedEvent, which a Windows Forms
	/// timer allows if a handler pumps messages.
	/// </summary>
	private static bool bInTimer = false;
  private static DateTime m_LastOrderStateTime;
	private static DateTime m_LastUpdateOrderStates;
	private static DateTime m_LastOrderPlaceTime;
	private System.Action<string> _oneTimePasswordCallback;
	
	/// <summary>
	/// REST client created in Initialize; acc_list and instr_list are the lists loaded by the last
	/// Connect.
	/// </summary>
	private RestApi.Rest rest_api;
	private List<RestApi.DataTypes.Account> acc_list;
	private List<RestApi.DataTypes.Instrument> instr_list;
	/// <summary>
	/// History request ID to its OECHistoryRequestParams, kept from RequestHistory until
	/// HistoryCallback handles the answer.
	/// </summary>
	static Hashtable HTReqs;
	/// <summary>
	/// Broker instrument names currently streamed, joined with "%2C" (a URL-encoded comma); the
	/// whole list is sent on each subscribe.
	/// </summary>
	private string rt_symbols;
	private RestApi.DataTypes.Heartbeat last_hbeat;
	/// <summary>
	/// Local time of the last heartbeat; a default value (zero ticks) means none has been seen
	/// since connect or since the last detected loss.
	/// </summary>
	private DateTime last_hbeat_time;
	private SubscribeTask subscr_task;

	/// <summary>
	/// Pending stream changes for TryResolve; an empty string means nothing is pending, and each
	/// string is cleared only after its REST call returns RES_OK, so failures are retried on later
	/// passes.
	/// </summary>
	public class SubscribeTask
	{
		public SubscribeTask()
		{
			unsubscribe_symbols = "";
			subscribe_symbols = "";
		}

		public string unsubscribe_symbols {get; set;}
		public string subscribe_symbols {get; set;}
	}

	/// <summary>
	/// Converts each streamed price into an OECRTData tick with zero volumes and Last set to the
	/// bid/ask midpoint, e.g. bid 1.1000 and ask 1.1002 give 1.1001; nothing is stored, CurPrices
	/// included, while no OnPriceChanged handler is attached.
	/// </summary>
	public void PriceCallback(List<RestApi.DataTypes.Price> pr)
	{
		if(null != OnPriceChanged)
		{
			foreach(var p in pr)
			{
				OECRTData rt;
				rt = new OECRTData();
				rt.m_Ask = p.tick.ask;
				rt.m_AskVol = 0;
				rt.m_Bid = p.tick.bid;
				rt.m_BidVol = 0;
				rt.m_Last = (rt.m_Ask + rt.m_Bid) / 2;
				rt.m_LastVol = 0;
				rt.m_LastTime = p.tick.time;
				rt.m_LastTimeLocal = System.DateTime.Now;
				rt.m_RTTick = true;
				rt.m_Interval = 0;

				// If the broker name is not in instr_list the name stays empty and the tick is
				// cached and buffered under an empty contract name.
				string ContrName = "";
				GetSymbolDisplayName(p.tick.instrument, ref ContrName);
				rt.m_ContractID = ContrName;
				rt.m_SubscrType = OECSubscrType.SubscrType_Tick;
				CurPrices[ContrName] = rt;

				// Only buffers the tick; UpdateRT sends the batch on the next timer tick.
				OnRTTick(ref rt);
			}
		}
	}

	/// <summary>
	/// Counts the synthetic ticks one candle expands into: open, then low and high only where they
	/// differ from both open and close, then close. Example: open 10, high 12, low 9, close 11
	/// gives 4; a flat candle gives 1; open 10, high 12, low 10, close 10 gives 3.
	/// </summary>
	private int GetSecBarTickCount(Candle bar)
	{
		int res = 1;
		
		if(bar.open != bar.low && bar.close != bar.low)
			res++;

		if(bar.open != bar.high && bar.close != bar.high)
			res++;
		
		if(((bar.open != bar.close) || res > 1))
			res++;

		return res;
	}

	 /// <summary>
	 /// Returns the price of synthetic tick num in the order open, interior low, interior high,
	 /// close. For open 10, high 12, low 9, close 11 the indexes 0..3 give 10, 9, 12, 11; with only
	 /// an interior high, index 1 is the high and index 2 the close.
	 /// </summary>
	 private double GetSecBarPrice(Candle bar, int num)
	{
		switch(num)
		{
			case 0:
				return bar.open;
			case 1:
				if(bar.open != bar.low && bar.close != bar.low)
					return bar.low;
				else if(bar.open != bar.high && bar.close != bar.high)
					return bar.high;
				else
					return bar.close;
			case 2:
				// Reached when the low was not emitted at index 1, so index 1 was already the high
				// and index 2 must be the close.
				if((bar.open == bar.low || bar.close == bar.low) && bar.open != bar.high && bar.close != bar.high)
					return bar.close;
				if(bar.open != bar.high && bar.close != bar.high)
					return bar.high;
				return bar.close;
			case 3:
			default:
				return bar.close;
		}
	}

	/// <summary>
	/// Sizes the arrays in a first pass with GetSecBarTickCount and fills them in a second; every
	/// synthetic tick carries the candle's time and its full, undivided volume.
	/// </summary>
	private OECTickData GetTicksData(ref List<Candle> ht)
	{
		int sz = 0;
		foreach(Candle tick in ht)
		{
			sz += GetSecBarTickCount(tick);
		}

		OECTickData ohd;
		ohd = new OECTickData();
		ohd.m_Time = new DateTime[sz];
		ohd.m_Price = new double[sz];
		ohd.m_Size = new int[sz];

		int i=0;
		int n;
		int num;
		foreach(Candle tick in ht)
		{
			n = GetSecBarTickCount(tick);
			for (num = 0; num < n; num++)
			{
				ohd.m_Time[i] = tick.time;
				ohd.m_Size[i] = (int)(tick.volume);
				ohd.m_Price[i] = GetSecBarPrice(tick, num);
				i++;
			}
		}
		return ohd;
	}

	/// <summary>
	/// Copies candles one to one; up volume is set equal to the total, down volume and all tick
	/// counts are left at zero.
	/// </summary>
	private OECBarData GetBarsData(ref List<Candle> ht)
	{
		OECBarData obd;
		obd = new OECBarData();
		obd.m_Time = new DateTime[ht.Count];
		obd.m_Open = new double[ht.Count];
		obd.m_High = new double[ht.Count];
		obd.m_Low = new double[ht.Count];
		obd.m_Close = new double[ht.Count];
		obd.m_Volume = new double[ht.Count];
		obd.m_UpVolume = new double[ht.Count];
		obd.m_DownVolume = new double[ht.Count];
		obd.m_Ticks = new int[ht.Count];
		obd.m_UpTicks = new int[ht.Count];
		obd.m_DownTicks = new int[ht.Count];
		
		int i=0;
		foreach(Candle bar in ht)
		{
			obd.m_Time[i] = bar.time;
			obd.m_Open[i] = bar.open;
			obd.m_High[i] = bar.high;
			obd.m_Low[i] = bar.low;
			obd.m_Close[i] = bar.close;
			obd.m_UpVolume[i] = obd.m_Volume[i] = (double)(bar.volume);
			obd.m_DownVolume[i] = 0;
			obd.m_Ticks[i] = obd.m_UpTicks[i] = obd.m_DownTicks[i] = 0;
			i++;
		}
		return obd;
	}

	/// <summary>
	/// Uses the midpoint open, high, low and close; GetAskCandles and GetBidCandles below take the
	/// ask or bid side of the bid/ask candles instead.
	/// </summary>
	private void GetTradeCandles(ref List<RestApi.DataTypes.CandleTrade> _bars, ref List<Candle> bars)
	{
		Candle bar;
		foreach(RestApi.DataTypes.CandleTrade cb in _bars)
		{	
			bar = new Candle();
			bar.time = cb.time;
			bar.open = cb.openMid;
			bar.high = cb.highMid;
			bar.low = cb.lowMid;
			bar.close = cb.closeMid;
			bar.volume = cb.volume;
			bar.complete = cb.complete;
			bars.Add(bar);
		}
	}

	private void GetAskCandles(ref List<RestApi.DataTypes.CandleAskBid> _bars, ref List<Candle> bars)
	{
		Candle bar;
		foreach(RestApi.DataTypes.CandleAskBid cb in _bars)
		{
			bar = new Candle();
			bar.time = cb.time;
			bar.open = cb.openAsk;
			bar.high = cb.highAsk;
			bar.low = cb.lowAsk;
			bar.close = cb.closeAsk;
			bar.volume = cb.volume;
			bar.complete = cb.complete;
			bars.Add(bar);
		}
	}

	private void GetBidCandles(ref List<RestApi.DataTypes.CandleAskBid> _bars, ref List<Candle> bars)
	{
		Candle bar;
		foreach(RestApi.DataTypes.CandleAskBid cb in _bars)
		{
			bar = new Candle();
			bar.time = cb.time;
			bar.open = cb.openBid;
			bar.high = cb.highBid;
			bar.low = cb.lowBid;
			bar.close = cb.closeBid;
			bar.volume = cb.volume;
			bar.complete = cb.complete;
			bars.Add(bar);
		}
	}

	/// <summary>
	/// Answers a pending RequestHistory; IDs not in HTReqs are ignored, and the entry is removed
	/// after dispatch, so a second answer for the same ID is dropped.
	/// </summary>
	public void HistoryCallback(int id, List<RestApi.DataTypes.CandleTrade> _ht, List<RestApi.DataTypes.CandleAskBid> _ht_ask_bid)
	{
		if(HTReqs.ContainsKey(id))
		{
			OECHistoryRequestParams oecHRP = (OECHistoryRequestParams)HTReqs[id];
			OECDataInfo rti;
			rti = new OECDataInfo();
			rti.m_Type = oecHRP.m_Type;
			rti.m_Contract = oecHRP.m_Contract;
			rti.m_bUpdatable = false;
			rti.m_StartRange = oecHRP.m_StartTime;
			rti.m_EndRange = oecHRP.m_FinishTime;
			rti.m_ID = id;

			List<Candle> ht = new List<Candle>();
			switch(oecHRP.m_Type)
			{
				case OECHistoryType.TickHistory:
				case OECHistoryType.MinuteHistory:
				case OECHistoryType.DayHistory:
					GetTradeCandles(ref _ht, ref ht);
					// m_Field is set per price side: trade-type histories get 201, ask histories
					// 202 and bid histories 200.
					rti.m_Field = 201;
					break;
				case OECHistoryType.AskTickHistory:
				case OECHistoryType.AskMinuteHistory:
				case OECHistoryType.AskDayHistory:
					GetAskCandles(ref _ht_ask_bid, ref ht);
					rti.m_Field = 202;
					break;
				case OECHistoryType.BidTickHistory:
				case OECHistoryType.BidMinuteHistory:
				case OECHistoryType.BidDayHistory:
					GetBidCandles(ref _ht_ask_bid, ref ht);
					rti.m_Field = 200;
					break;
			}

			Log("CANDLES SIZE= " + ht.Count + " ID= " + id);
			// Tick histories are requested as 5-second candles (see RequestHistory), so the ticks
			// sent here are synthesised from candles by GetTicksData.
			if(OECHistoryType.TickHistory == oecHRP.m_Type || oecHRP.m_Type == OECHistoryType.AskTickHistory || oecHRP.m_Type == OECHistoryType.BidTickHistory)
			{
				OECTickData hd2 = GetTicksData(ref ht);
				OnTicksReceived(rti, hd2);
			}
			else
			{
				OECBarData bd = GetBarsData(ref ht);
				OnBarsReceived(rti, bd);
			}
			HTReqs.Remove(id);
		}
	}

	/// <summary>
	/// Once need_reconnect is set on the stored heartbeat, later heartbeats are ignored until
	/// OnTimedEvent handles the loss and clears the flag; otherwise the stored time feeds the
	/// timer's silence check.
	/// </summary>
	public void HeartbeatCallback(RestApi.DataTypes.Heartbeat hbeat)
	{
		if(!last_hbeat.need_reconnect)
		{
			last_hbeat = hbeat;
			last_hbeat_time = DateTime.Now;
			Log("Heartbeat");
		}
	}

	/// <summary>
	/// Streamed transactions produce no order events here; each only flags its account so
	/// UpdateAllEvents fetches transactions from LastTrans plus one.
	/// </summary>
	public void TransactionCallback(List<RestApi.DataTypes.Transaction> tr)
	{
		foreach(RestApi.DataTypes.Transaction t in tr)
		{
			Log("TRANSACTION_RT: AID= " + t.accountId + " s= " + t.instrument + " type= " + t.type);
			NeedUpdateAccount(t.accountId);
		}
	}

	/// <summary>
	/// Applies only to accounts in acc_list; the event is stored in PrevAccounts so
	/// UpdatePrevPositions can reuse its cash and currency, and the currency defaults to "USD" when
	/// the account has none.
	/// </summary>
	public void AccountDetailsCallback(int account, RestApi.DataTypes.AccountDetails data)
	{
		if(null != data)
		{
			foreach(var a in acc_list)
			{
				if(a.accountId == account)
				{
					OECAvgPositionChangedEvent opcEvent;
					opcEvent = new OECAvgPositionChangedEvent();
					InitAccountValue(ref opcEvent, data);
					opcEvent.m_Currency = (a.accountCurrency != null ? a.accountCurrency : "USD");
					PrevAccounts[account] = opcEvent;
					OnAvgPositionChanged(opcEvent);
					break;
				}
			}
		}
	}

	/// <summary>
	/// A null response or missing list is treated as no positions, so UpdatePositions reports every
	/// previously known position for the account as closed.
	/// </summary>
	public void AccountPositionsCallback(int account, RestApi.Communications.PositionsResponse data)
	{
		List<RestApi.DataTypes.Position> positions;
		positions = new List<RestApi.DataTypes.Position>();
		if(null != data)
		{
			if(null != data.positions && data.positions.Count > 0)
			{
				positions.AddRange(data.positions);
			}
		}
		UpdatePositions(account, positions);
	}

	/// <summary>
	/// Runs only for accounts with a stored last transaction ID. Element 0 is taken as the newest
	/// ID and the list is reversed so states are raised oldest first: IDs 105, 104, 103 are
	/// processed as 103, 104, 105 and 105 is stored. An empty list leaves LastTrans unchanged.
	/// </summary>
	public void AccountTransactionsCallback(int account, RestApi.Communications.TransactionsResponse data)
	{
		List<RestApi.DataTypes.Transaction> transactions;
		transactions = new List<RestApi.DataTypes.Transaction>();
		if(null != data)
		{
			if(null != data.transactions && data.transactions.Count > 0)
			{
				transactions.AddRange(data.transactions);
			}
		}

		if(null != transactions && LastTrans.ContainsKey(account))
		{
			if(transactions.Count > 0)
			{
				Log("UpdateOrderEvents Start id= " + ((int)LastTrans[account] + 1));
				int last_trans_id = transactions[0].id;
				Log("UpdateOrderEvents: last_trans_id= " + last_trans_id + " size= " + transactions.Count);
				transactions.Reverse();
				foreach(RestApi.DataTypes.Transaction tr in transactions)
				{
					LogTransaction(tr);
					OnNewOrderState(tr);
				}
				LastTrans[account] = last_trans_id;
				Log("UpdateOrderEvents Finish id= " + last_trans_id);
			}
		}
	}

	/// <summary>
	/// Fills the exchange and currency table read by GetExchange and GetSymbolCurrency; it is
	/// called from each CheckCreated and overwrites the same keys.
	/// </summary>
	private void InitSymbolSettings()
	{
		if(null != SpecSymbolSettings)
		{
			SpecSymbolSettings["Australia 200"] = new SymbolSpecSettings("ASX", "AUD");
			SpecSymbolSettings["UK 100"] = new SymbolSpecSettings("EUX", "GBP");
			SpecSymbolSettings["UK 10Y Gilt"] = new SymbolSpecSettings("EUX", "GBP");
			SpecSymbolSettings["Europe 50"] = new SymbolSpecSettings("EUREX", "EUR");
			SpecSymbolSettings["Bund"] = new SymbolSpecSettings("EUREX", "EUR");
			SpecSymbolSettings["Germany 30"] = new SymbolSpecSettings("EUREX", "EUR");
			SpecSymbolSettings["France 40"] = new SymbolSpecSettings("EUX", "EUR");
			SpecSymbolSettings["Netherlands 25"] = new SymbolSpecSettings("EUX", "EUR");
			SpecSymbolSettings["Swiss 20"] = new SymbolSpecSettings("EUREX", "CHF");
			SpecSymbolSettings["Hong Kong 33"] = new SymbolSpecSettings("HKEX", "HKD");
			SpecSymbolSettings["US 10Y T-Note"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["US 2Y T-Note"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["US 5Y T-Note"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["US T-Bond"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["US Wall St 30"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["Corn"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["Soybeans"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["Wheat"] = new SymbolSpecSettings("CBOT", "USD");
			SpecSymbolSettings["US Nas 100"] = new SymbolSpecSettings("CME", "USD");
			SpecSymbolSettings["US SPX 500"] = new SymbolSpecSettings("CME", "USD");
			SpecSymbolSettings["Japan 225"] = new SymbolSpecSettings("CME", "USD");
			SpecSymbolSettings["Natural Gas"] = new SymbolSpecSettings("NYMEX", "USD");
			SpecSymbolSettings["West Texas Oil"] = new SymbolSpecSettings("NYMEX", "USD");
			SpecSymbolSettings["Copper"] = new SymbolSpecSettings("NYMEX", "USD");
			SpecSymbolSettings["Palladium"] = new SymbolSpecSettings("NYMEX", "USD");
			SpecSymbolSettings["Platinum"] = new SymbolSpecSettings("NYMEX", "USD");
			SpecSymbolSettings["Brent Crude Oil"] = new SymbolSpecSettings("ICE", "USD");
			SpecSymbolSettings["Sugar"] = new SymbolSpecSettings("ICEUS", "USD");
			SpecSymbolSettings["US Russ 2000"] = new SymbolSpecSettings("ICEUS", "USD");
			SpecSymbolSettings["Singapore 30"] = new SymbolSpecSettings("SGX", "SGD");
		}
	}

	/// <summary>
	/// Must be called before Connect, which uses rest_api and ConnParams. The ServicePointManager
	/// settings are process-wide and apply to every HttpWebRequest-based connection in the process.
	/// </summary>
	public int Initialize(OECConnectParams ConnectParams)
	{
		int res = RES_FAIL;

        ServicePointManager.UseNagleAlgorithm = true;
        ServicePointManager.Expect100Continue = true;
        ServicePointManager.CheckCertificateRevocationList = true;
        ServicePointManager.DefaultConnectionLimit = 10;
		
		rest_api = new RestApi.Rest();
		ConnParams = ConnectParams;
		res = RES_OK;
		return res;
	}

	/// <summary>
	/// Closes the persistent log; later Log calls fall back to opening and closing a file per
	/// message.
	/// </summary>
	public int UnInitialize()
	{
		Log("UnInitialize Start");
		GC.Collect();
		GC.WaitForPendingFinalizers();
		Log("UnInitialize Finish");
		if(m_LogFile != null)
		{
			m_LogFile.Close();
			m_LogFile = null;
		}
		return RES_OK;
	}


	/// <summary>
	/// Seven-character names with '_' at index 3 return the part after the underscore, e.g.
	/// "EUR_USD" gives "USD"; names containing "_XAU" or "_XAG", and all other shapes, go to
	/// GetSymbolCurrency.
	/// </summary>
	private string GetCurrency(string instr_name)
	{
		if(7 == instr_name.Length && -1 == instr_name.IndexOf ("_XAU") && -1 == instr_name.IndexOf("_XAG") && '_' == instr_name[3])
		{
			return instr_name.Substring(4);
		}
		return GetSymbolCurrency(instr_name);
	}

	/// <summary>
	/// Builds a position event with a signed size (a side of "buy" is positive, anything else
	/// negative); open P/L is left at 0 for the caller to compute from a cached price.
	/// </summary>
	private OECAvgPositionChangedEvent GetPosInfo(int account, RestApi.DataTypes.Position oda_pos)
	{
		OECAvgPositionChangedEvent posInfo;
		posInfo = new OECAvgPositionChangedEvent();
		GetSymbolDisplayName(oda_pos.instrument, ref posInfo.m_Contract);
		
		posInfo.m_Size = (oda_pos.side == "buy" ? oda_pos.units : -oda_pos.units);
		posInfo.m_OpenPL = 0;
		posInfo.m_Currency = GetCurrency(oda_pos.instrument);
		posInfo.m_Account = account.ToString();
		posInfo.m_AvgOpenFillPrice = oda_pos.avgPrice;

		return posInfo;
	}

	private void UpdatePositions(int account)
	{
		List<RestApi.DataTypes.Position> positions;
		positions = RestApi.Rest.GetPositions(account);
		if(null != positions)
		{
			UpdatePositions(account, positions);
		}
	}

	/// <summary>
	/// Raises an event for each position that has a cached price; the others are subscribed through
	/// NewInstrument so later ticks supply one. Positions held in the previous snapshot but missing
	/// now get an event with only account, currency and contract set, which reports them closed.
	/// The new snapshot then replaces the old.
	/// </summary>
	private void UpdatePositions(int account, List<RestApi.DataTypes.Position> positions)
	{
		OECAvgPositionChangedEvent posInfo;
		posInfo = new OECAvgPositionChangedEvent();

		Hashtable _new = new Hashtable();

		foreach(var t in positions)
		{
			posInfo = GetPosInfo(account, t);
			NewInstrument(posInfo.m_Contract);
			if(CurPrices.ContainsKey(posInfo.m_Contract))
			{
				OECRTData RTData = (OECRTData)CurPrices[posInfo.m_Contract];
				// Shorts are valued at the ask and longs at the bid: long 1000 at 1.1000 with bid
				// 1.1010 gives 1.0; short -1000 at 1.1000 with ask 1.0990 also gives 1.0.
				posInfo.m_OpenPL = (posInfo.m_Size < 0 ? (RTData.m_Ask - posInfo.m_AvgOpenFillPrice) * posInfo.m_Size :
															(RTData.m_Bid - posInfo.m_AvgOpenFillPrice) * posInfo.m_Size);
				OnAvgPositionChanged(posInfo);
			}
		    _new[t.instrument] = t;
		}
		if(PrevPositions.ContainsKey(account))
		{
			Hashtable _old = (Hashtable)PrevPositions[account];
			foreach(string c in _old.Keys)
			{
				if(!_new.ContainsKey(c))
				{
					OECAvgPositionChangedEvent posInfo1;
					posInfo1 = new OECAvgPositionChangedEvent();
					posInfo1.m_Account = account.ToString();
					posInfo1.m_Currency = GetCurrency(c);

					GetSymbolDisplayName(c, ref posInfo1.m_Contract);
					OnAvgPositionChanged(posInfo1);
				}
			}
		}
		PrevPositions[account] = _new;
	}

	/// <summary>
	/// Revalues the last position snapshot against current prices without a REST call and totals
	/// the open P/L into an account event; that event is sent only when PrevAccounts has the
	/// account. Example: cash 10000 with open P/L of 1 and -3 gives net liquidation 9998.
	/// </summary>
	private void UpdatePrevPositions(int account)
	{
		OECAvgPositionChangedEvent posInfo;
		posInfo = new OECAvgPositionChangedEvent();

		if(!PrevPositions.ContainsKey(account))
		{
			return;
		}

		Hashtable _old = (Hashtable)PrevPositions[account];

		OECAvgPositionChangedEvent accEvent;
		accEvent = new OECAvgPositionChangedEvent();
		
		if(PrevAccounts.ContainsKey(account))
		{
			accEvent.m_Account = account.ToString();
			accEvent.m_AccountCash = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_AccountCash;
			accEvent.m_AccountOpenPL = 0;
			accEvent.m_Currency = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_Currency;
		}
		foreach(string instr_name in _old.Keys)
		{
			posInfo = GetPosInfo(account, (RestApi.DataTypes.Position)_old[instr_name]);
			NewInstrument(posInfo.m_Contract);
			if(CurPrices.ContainsKey(posInfo.m_Contract))
			{
				OECRTData RTData = (OECRTData)CurPrices[posInfo.m_Contract];
				posInfo.m_OpenPL = (posInfo.m_Size < 0 ? (RTData.m_Ask - posInfo.m_AvgOpenFillPrice) * posInfo.m_Size :
														(RTData.m_Bid - posInfo.m_AvgOpenFillPrice) * posInfo.m_Size);
				accEvent.m_AccountOpenPL += posInfo.m_OpenPL;
				OnAvgPositionChanged(posInfo);
			}
		}
		accEvent.m_AccountNetLiq = accEvent.m_AccountCash + accEvent.m_AccountOpenPL;
		if(PrevAccounts.ContainsKey(account))
			OnAvgPositionChanged(accEvent);
	}

	/// <summary>
	/// Each of these loops over acc_list and applies the per-account method to every account.
	/// </summary>
	private void UpdatePrevPositions()
	{
		foreach(var a in acc_list)
		{
			UpdatePrevPositions(a.accountId);
		}
	}

	private void UpdatePositions()
	{
		foreach(var a in acc_list)
		{
			UpdatePositions(a.accountId);
		}
	}

	/// <summary>
	/// Net liquidation is balance plus unrealised P/L.
	/// </summary>
	private void InitAccountValue(ref OECAvgPositionChangedEvent pos_event, RestApi.DataTypes.AccountDetails accDetails)
	{
		pos_event.m_Account = accDetails.accountId.ToString();
		pos_event.m_AccountCash = accDetails.balance;
		pos_event.m_AccountOpenPL = accDetails.unrealizedPl;
		pos_event.m_AccountNetLiq = pos_event.m_AccountCash + pos_event.m_AccountOpenPL;
	}

	/// <summary>
	/// A synchronous fetch of account details; the currency argument defaults to "USD" when null.
	/// </summary>
	private void UpdateAccounts(int account, string currency)
	{
		RestApi.DataTypes.AccountDetails accDetails = RestApi.Rest.GetAccountDetails(account);
		if(null != accDetails)
		{
			OECAvgPositionChangedEvent posInfo;
			posInfo = new OECAvgPositionChangedEvent();
			InitAccountValue(ref posInfo, accDetails);
			posInfo.m_Currency = (currency != null ? currency : "USD");
			OnAvgPositionChanged(posInfo);		
		}
	}

	private void UpdateAccounts()
	{
		foreach(var a in acc_list)
		{
			UpdateAccounts(a.accountId, a.accountCurrency);
		}
	}

	/// <summary>
	/// Flags every account so the next UpdateAllEvents refetches all of them; does nothing when no
	/// accounts are loaded.
	/// </summary>
	private void NeedUpdateAllAccounts()
	{
		if(null != acc_list && acc_list.Count > 0)
		{
			foreach(var a in acc_list)
			{
				NeedUpdateAccount(a.accountId);
			}
		}
	}

	/// <summary>
	/// Returns RES_FAIL without raising OnAccountList when there are no accounts. With
	/// bOnLoginComplete it also flags each account for refresh and then fetches positions and open
	/// orders synchronously.
	/// </summary>
	private int UpdateAccountList(bool bOnLoginComplete)
	{
		int res = RES_FAIL;
		if(acc_list.Count > 0)
		{
			string[] AccIDs = new string[acc_list.Count];
			string[] AccNames = new string[acc_list.Count];
			int k = 0;
			foreach(var a in acc_list)
			{
				Log("ACCOUNT ID= " + a.accountId + " NAME= " + a.accountName);
				AccIDs[k] = a.accountId.ToString();
				AccNames[k] = a.accountName;
				if(bOnLoginComplete)
				{
					NeedUpdateAccount(a.accountId);
				}
				k++;
			}
			OnAccountList(AccIDs, AccNames);
			if(bOnLoginComplete)
			{
				UpdatePositions();
				UpdateOrderList();
			}
			res = RES_OK;
		}
		return res;
	}

	private void UnsubscribeAccounts()
	{
	}

	/// <summary>
	/// Rebuilds order parameters from event data for orders first learned from the broker;
	/// m_bModify is always false here.
	/// </summary>
	private OECOrderParams GetOrderParams(OECOrderBaseData OrdBaseData)
	{
		OECOrderParams p = new OECOrderParams();
		p.m_AddParams.m_Account = OrdBaseData.m_Account;
		p.m_AddParams.m_Flags = OrdBaseData.m_Flags;
		p.m_AddParams.m_Expiry = OrdBaseData.m_Expiry;

		p.m_bBuy = OrdBaseData.m_IsBuy;
		p.m_bEntry = OrdBaseData.m_IsEntry;
		p.m_bModify = false;
		p.m_IntOrderID = OrdBaseData.m_IntOrderID;
		p.m_Price1 = OrdBaseData.m_Price;
		p.m_Price2 = OrdBaseData.m_Price2;
		p.m_Quantity = OrdBaseData.m_TotalQuantity;
		p.m_Type = OrdBaseData.m_Type;
		return p;
	}

	private static bool IsFinalState(OECOrderState state)
	{
		switch(state)
		{
			case OECOrderState.OrderCompleted:
			case OECOrderState.OrderCancelled:
			case OECOrderState.OrderRejected:
				return true;
			default:
				return false;
		}
	}


	/// <summary>
	/// Acts only on orders with a recorded state. The order is removed from the active, cancelling
	/// and last-state tables before the event is raised, so a later update for this ID finds no
	/// stored params and passes IsNoChangesState as new.
	/// </summary>
	private bool SendFinalStatus(int ID, OECOrderState _state)
	{
		bool res = false;
		if(LastOrderStates.ContainsKey(ID))
		{
			Log("SendFinalStatus Start ID= " + ID);
			OECOrderStateEvent osEvent = (OECOrderStateEvent)LastOrderStates[ID];
			osEvent.m_OldOrderState = osEvent.m_OrderState;
			osEvent.m_OrderState = _state;
			ActiveOrderParams.Remove(ID);
			CancellingOrderList.Remove(ID);
			LastOrderStates.Remove(ID);
			OnOrderState(osEvent);
			res = true;
			Log("SendFinalStatus Finish ID= " + ID);
		}
		return res;
	}

	/// <summary>
	/// Returns true when a stored state exists and is either final, which suppresses every later
	/// update for that order, or matches the new event in state, filled and total quantity, average
	/// price and both prices. Callers pass ID equal to the event's own IntOrderID.
	/// </summary>
	private bool IsNoChangesState(int ID, ref OECOrderStateEvent StateEvent)
	{
		bool res = false;
		if(LastOrderStates.ContainsKey(ID))
		{
			OECOrderStateEvent osEvent = (OECOrderStateEvent)LastOrderStates[StateEvent.m_BaseData.m_IntOrderID];
			res = (IsFinalState(osEvent.m_OrderState) ||
				(osEvent.m_OrderState == StateEvent.m_OrderState &&
				osEvent.m_BaseData.m_FilledQuantity == StateEvent.m_BaseData.m_FilledQuantity &&
				osEvent.m_BaseData.m_AvgPrice == StateEvent.m_BaseData.m_AvgPrice &&
				osEvent.m_BaseData.m_TotalQuantity == StateEvent.m_BaseData.m_TotalQuantity &&
				osEvent.m_BaseData.m_Price == StateEvent.m_BaseData.m_Price &&
				osEvent.m_BaseData.m_Price2 == StateEvent.m_BaseData.m_Price2));
		}
		return res;	
	}


	/// <summary>
	/// Returns false when no state is stored for ID.
	/// </summary>
	private bool IsNewOrderState(int ID, ref OECOrderState State)
	{
		bool res = false;
		if(LastOrderStates.ContainsKey(ID))
		{
			res = !(((OECOrderStateEvent)LastOrderStates[ID]).m_OrderState == State);
		}
		return res;
	}
	
	/// <summary>
	/// Setting the flag lets CheckNeedReplay replay at once instead of waiting for ReplayTimeout to
	/// run down.
	/// </summary>
	public int RequestAccountList()
	{
		int res = UpdateAccountList(false);
		bAccountListRequested = true;
		return res;
	}

	/// <summary>
	/// The flag is what IsConnectionClosed and IsConnOK report afterwards.
	/// </summary>
	private void OnRemotingClosed(bool bNotAllowedBrand)
	{
		m_bRemotingClosed = true;
		OnError("REMOTING APPLICATION CLOSED" + (bNotAllowedBrand ? " : NOT ALLOWED BRAND" : ""));
	}


	private void SubscribeEvents()
	{
	}

	private void UnsubscribeEvents()
	{
	}

	/// <summary>
	/// Under rt_lock, marks the end of the batch with an empty contract ID in the slot after the
	/// last tick, sends the whole array and resets the index. Example: ticks at slots 0–2 leave
	/// slot 3 blank. AddRTTick keeps one slot free so this write stays in bounds.
	/// </summary>
	private void UpdateRT()
	{
		lock(rt_lock)
		  {
			if(m_CurRTIndex > 0)
			{
				m_RTData.m_ContractID[m_CurRTIndex] = "";
				OnPriceChanged(m_RTData);
				m_CurRTIndex = 0;

				// Shrinks the buffer back to UPDATE_TICK_COUNT after a burst has grown it past
				// 5000 slots.
				if(GetRTArrLength() > 5000)
				{
					CreateRTArr(UPDATE_TICK_COUNT);
				}
			}
		  }
	}

	/// <summary>
	/// Year 1 is the value CheckNeedReplay reads as no scheduled order replay.
	/// </summary>
	private void ResetReplayAfterTime()
	{
    dtNeedReplayAfterTime = new DateTime(1, 1, 1); // can't be set to NULL, but year==1 must work
	}

	/// <summary>
	/// For orders first seen from the broker, the broker ID is used as the host ID too and is
	/// registered in both ID maps.
	/// </summary>
	private void AddOrderOnEvent(OECOrderStateEvent StateEvent)
	{
		OECOrderParams OrderParams = GetOrderParams(StateEvent.m_BaseData);
		ActiveOrderParams[StateEvent.m_BaseData.m_BrokerOrderID] = new SOrderInfo(StateEvent.m_BaseData.m_Contract, OrderParams);
		AddOrder(StateEvent.m_BaseData.m_BrokerOrderID,StateEvent.m_BaseData.m_BrokerOrderID);
	}

	/// <summary>
	/// Fetches open orders for every account, registers any unknown ones, then reports stop orders
	/// as OrderSent and all others as OrderAccepted; repeated identical states are filtered by
	/// IsNoChangesState.
	/// </summary>
	private void UpdateOrderList()
	{
		Log("UpdateOrderList Start");
		var accounts = acc_list;
		foreach(var a in accounts)
		{
			List<RestApi.DataTypes.Order> ol;
			ol = RestApi.Rest.GetOrderList(a.accountId);
			foreach(RestApi.DataTypes.Order o in ol)
			{
				if(!OriginalIDToIntOrderID.ContainsKey(o.id))
				{
					OECOrderStateEvent osEvent;
					osEvent = GetOrderState(a.accountId, o);
					AddOrderOnEvent(osEvent);
				}
				OnNewOrderState(a.accountId, o, ("stop" == o.type ? OECOrderState.OrderSent : OECOrderState.OrderAccepted), OECOrderState.OrderUnknown, "");
			}
		}
		Log("UpdateOrderList Finish");
	}

	private void NeedUpdateOrder(int AID, int OID)
	{
		NeedUpdateOrders[OID] = AID;
	}

	/// <summary>
	/// Inverts the pending set to group it by account so each account's open orders are fetched
	/// once; only pending IDs are reported, and the set is cleared afterwards whether or not each
	/// order was still open.
	/// </summary>
	private void UpdateOrderInList()
	{
		Hashtable na = new Hashtable();
		foreach(int o_id in NeedUpdateOrders.Keys)
		{
			na[NeedUpdateOrders[o_id]] = o_id;
		}

		foreach(int a_id in na.Keys)
		{
			List<RestApi.DataTypes.Order> ol;
			ol = RestApi.Rest.GetOrderList(a_id);
			foreach(RestApi.DataTypes.Order o in ol)
			{
				if(NeedUpdateOrders.ContainsKey(o.id))
				{
					Log("UpdateOrderInList ID= " + o.id);
					if(!OriginalIDToIntOrderID.ContainsKey(o.id))
					{
						OECOrderStateEvent osEvent;
						osEvent = GetOrderState(a_id, o);
						AddOrderOnEvent(osEvent);
					}
					OnNewOrderState(a_id, o, ("stop" == o.type ? OECOrderState.OrderSent : OECOrderState.OrderAccepted), OECOrderState.OrderUnknown, "");
				}
			}
		}
		NeedUpdateOrders.Clear();
	}

	/// <summary>
	/// Always republishes the account list; only the Orders and All types also resend open orders.
	/// </summary>
	private bool Replay(OECReplayType ReplayType)
	{
		UpdateAccountList(false);
		if(OECReplayType.ReplayType_All == ReplayType || OECReplayType.ReplayType_Orders == ReplayType)
		{
			UpdateOrderList();
		}
		return true;
	}

	/// <summary>
	/// After login, waits until RequestAccountList has been called or ReplayTimeout ticks (20
	/// ticks, about 1 s) have passed, then runs any requested replays; UpdateOrderInList runs on
	/// every tick once past the wait.
	/// </summary>
	private void CheckNeedReplay()
	{
		if(bLoginCompleted)
		{
			if(bAccountListRequested || ReplayTimeout <= 0)
			{
				if(bNeedReplayPnL)
				{
					bNeedReplayPnL = false;
					Replay(OECReplayType.ReplayType_PnL);
				}
				// A year of 1 means no time-based replay is scheduled.
				bool bTime = (dtNeedReplayAfterTime.Year > 1 ? (DateTime.Now > dtNeedReplayAfterTime) : false);
				if(bNeedReplayOrders || bTime)
				{
					bNeedReplayOrders = false;
					bTime = false;
					ResetReplayAfterTime();
					Replay(OECReplayType.ReplayType_Orders);
				}
				UpdateOrderInList();
				if(bNeedReplayClosedOrders)
				{
					bNeedReplayClosedOrders = false;
					Replay(OECReplayType.ReplayType_ClosedOrders);
				}
			}
			else
			{
				ReplayTimeout--;
			}
		}
	}

	/// <summary>
	/// Runs every 200th tick; for orders still listed as in process, drops the stored state so
	/// their next update is reported, then republishes the account list.
	/// </summary>
	private void CheckNotProcOrders()
	{
		if(bLoginCompleted && InProcOrderIDs.Count > 0)
		{
			foreach(int OrdID in InProcOrderIDs.Keys)
			{
				LastOrderStates.Remove(OrdID);
				Log("!!!WAIT ORDER ID= " + OrdID);
			}
			InProcOrderIDs.Clear();
			UpdateAccountList(false);	
		}
	}

	/// <summary>
	/// The steps run in a fixed order each tick. An exception skips the rest of that tick, but the
	/// tick counter still advances and the reentry guard is released.
	/// </summary>
	private void OnTimedEvent(Object source, EventArgs e)
	{
		if (bInTimer)
			return;
		
		bInTimer = true;

		try
		{
			CheckNeedReplay();
			if(timer_n % 10 == 0)
			{
				TryResolve();
				UpdateAllEvents();
			}
			if(timer_n % 200 == 0)
			{
				CheckNotProcOrders();
			}
			UpdateRT();
			if(bNeedSendConnected)
			{
				bNeedSendConnected = false;
				OnLoginComplete();	// Need for subscription again
				UpdateAccountList(true);
			}
			else if(bLoginCompleted)
			{
				DateTime cur = DateTime.Now;
				// If the clock moved backwards the stored time is pulled to now, so the gap is not
				// measured against a future time.
				if(cur < last_hbeat_time)
				{
					last_hbeat_time = cur;
				}
				else if(last_hbeat_time.Ticks > 0)
				{
					// More than REPLAY_TIMEOUT (20) seconds of silence, or a heartbeat asking for
					// reconnection, counts as a lost connection: prices are cleared,
					// OnDisconnected(true) is raised and every account is flagged for a full
					// refresh.
					if(cur - last_hbeat_time > new TimeSpan(0, 0, REPLAY_TIMEOUT) || last_hbeat.need_reconnect)
					{
						last_hbeat.need_reconnect = false;
						last_hbeat_time = new DateTime();
						Log("CONNECTION_LOST");
						CurPrices.Clear();
						OnDisconnected(true);
						NeedUpdateAllAccounts();
						rest_api.UnadviseAccounts();
					}
				}
			}
		}
		catch(Exception /*ex*/) {}
		timer_n++;
		bInTimer = false;
	}

	/// <summary>
	/// Returns "Account;Contract", e.g. "123;EUR/USD", or only the account when the contract is
	/// empty.
	/// </summary>
	private string GetPosKey(string Contr, string Account)
	{
		if(Contr.Length == 0)
		{
			return Account;
		}
		return Account + ";" + Contr;
	}

	private string GetPosKey(OECAvgPositionChangedEvent PositionChangedEvent)
	{
		return GetPosKey(PositionChangedEvent.m_Contract, PositionChangedEvent.m_Account);
	}

	/// <summary>
	/// Reloads accounts and, for each account without a stored last transaction ID, stores the most
	/// recent ID so history before connect is not turned into order events. A negative result is
	/// stored as 0, which the next call treats as wrong and fetches again.
	/// </summary>
	private void UpdateAccountList()
	{
		acc_list = RestApi.Rest.GetAccountList();
		if(null == acc_list)
		{
			Log("NULL acc_list");
			return;
		}
		Log("UpdateAccountList size= " + acc_list.Count);
		foreach(var a in acc_list)
		{
			if(LastTrans.ContainsKey(a.accountId) && 0 == (int)LastTrans[a.accountId])
			{
				// incorrectly updated transaction list
				Log("EMPTY TRANS LIST AID= " + a.accountId);
				LastTrans.Remove(a.accountId);
			}
			if(!LastTrans.ContainsKey(a.accountId))
			{
				Log("UpdateAccountList11");
				Log("UpdateAccountList a.accountId= " + a.accountId);
				int last_trans_id = RestApi.Rest.GetMostRecentTransactionId(a.accountId);
				if(last_trans_id < 0)
					last_trans_id = 0;
				Log("UpdateAccountList LastTransID= " + last_trans_id);
				LastTrans[a.accountId] = last_trans_id;
			}
		}
	}

	/// <summary>
	/// The logging helpers below write one line per trade, transaction or order response and return
	/// nothing.
	/// </summary>
	private void LogTrade(string sTitle, ref RestApi.DataTypes.TransactionTrade trade)
	{
		Log(sTitle + ": ID= " + trade.id + " SIZE= " + trade.units + " PL= " + trade.pl);
	}

	private void LogTransaction(RestApi.DataTypes.Transaction t)
	{
		Log("==================================");
		Log("TRANSACTION: ID= " + t.id + " ORDER_ID= " + t.orderId + " AID= " + t.accountId + " s= " + t.instrument + " SIZE= " + t.units + " type= " + t.type + " TIME= " + t.time + " PRICE= " + t.price + " PL= " + t.pl + " expiry= " + t.expiry);
		if(null != t.tradeOpened)
		{
			LogTrade("TRADE_OPENED", ref t.tradeOpened);
		}
		if(null != t.tradeReduced)
		{
			LogTrade("TRADE_REDUCED", ref t.tradeReduced);
		}
	}

	private void LogTrade(string sTitle, RestApi.Communications.OrderTrade trade)
	{
		Log(sTitle + ": ID= " + trade.id + " side= " + trade.side + " SIZE= " + trade.units);
	}

	private void LogOrderResponse(ref RestApi.Communications.OrderResponse o_resp)
	{
		Log("==================================");
		Log("ORDER_RESPONSE: s= " + o_resp.instrument + " price= " + o_resp.price + " time= " + o_resp.time);

		if(null != o_resp.tradeOpened)
		{
			LogTrade("TRADE_OPENED", o_resp.tradeOpened);
		}
		if(null != o_resp.tradeReduced)
		{
			LogTrade("TRADE_REDUCED", o_resp.tradeReduced);
		}
		if(null != o_resp.tradesClosed)
		{
			foreach(RestApi.Communications.OrderTrade t in o_resp.tradesClosed)
			{
				LogTrade("TRADE_CLOSED", t);
			}
		}
	}

	/// <summary>
	/// Runs every 10th tick and skips accounts whose asynchronous update is still outstanding.
	/// Unflagged accounts get a local P/L refresh; flagged ones get one request for details,
	/// positions and transactions from LastTrans plus one (0 when none is stored). The flag is
	/// removed when the request is issued, not when its callbacks arrive.
	/// </summary>
	void UpdateAllEvents()
	{
		if(null == acc_list)
			return;

		foreach(var a in acc_list)
		{
			if(!rest_api.IsWaitingForAccount(a.accountId))
			{
				if(!NeedUpdateAccounts.ContainsKey(a.accountId))
				{
					UpdatePrevPositions(a.accountId);
					continue;
				}

				int next_trans_id = 0;
				if(LastTrans.ContainsKey(a.accountId))
				{
					next_trans_id = (int)LastTrans[a.accountId] + 1;
				}
			    Log("UpdateAllEvents Start AID= " + a.accountId + " next_trans_id= " + next_trans_id);
				RestApi.AccountCallbacks acc_callbacks = new RestApi.AccountCallbacks();
				acc_callbacks.account_details_callback = new RestApi.AccountDetailsCallback(this.AccountDetailsCallback);
				acc_callbacks.account_positions_callback = new RestApi.AccountPositionsCallback(this.AccountPositionsCallback);
				acc_callbacks.account_transactions_callback = new RestApi.AccountTransactionsCallback(this.AccountTransactionsCallback);

				rest_api.UpdateAccount(a.accountId, next_trans_id, acc_callbacks);
				NeedUpdateAccounts.Remove(a.accountId);
				Log("UpdateAllEvents Finish next_trans_id= " + next_trans_id);
			}
		}
	}

	/// <summary>
	/// Synchronous form of AccountTransactionsCallback: element 0 is taken as the newest ID, the
	/// list is processed oldest first and the newest ID is stored.
	/// </summary>
	private void UpdateOrderEvents()
	{
		foreach(var a in acc_list)
		{
			if(LastTrans.ContainsKey(a.accountId))
			{
				List<RestApi.DataTypes.Transaction> te_set;
				te_set = RestApi.Rest.GetTransactionListFromID(a.accountId, (int)LastTrans[a.accountId] + 1);
				if(te_set.Count > 0)
				{
					Log("UpdateOrderEvents Start id= " + ((int)LastTrans[a.accountId] + 1));
					int last_trans_id = te_set[0].id;
					Log("UpdateOrderEvents: last_trans_id= " + last_trans_id + " size= " + te_set.Count);
					te_set.Reverse();
					foreach(RestApi.DataTypes.Transaction tr in te_set)
					{
						LogTransaction(tr);
						OnNewOrderState(tr);
					}
					LastTrans[a.accountId] = last_trans_id;
					Log("UpdateOrderEvents Finish id= " + last_trans_id);
				}
			}
		}
	}

	/// <summary>
	/// Loads instruments for the first account and indexes them by display name.
	/// </summary>
	private void UpdateInstrumentList()
	{
		instr_list = RestApi.Rest.GetInstruments(GetAccountID());
		if(null == instr_list)
		{
			Log("NULL instr_list");
			return;
		}
		foreach(RestApi.DataTypes.Instrument instr in instr_list)
		{
			ReqContrsToInstruments[instr.displayName] = instr;
			Log("Symbol= " + instr.displayName + " pip= " + instr.pip);
		}
	}

	private string GetExchange(RestApi.DataTypes.Instrument r)
	{
		if(SpecSymbolSettings.ContainsKey(r.displayName))
		{
			SymbolSpecSettings symbSet = (SymbolSpecSettings)SpecSymbolSettings[r.displayName];
			return symbSet.m_Exchange;
		}
		return "FOREX";
	}

	/// <summary>
	/// Uses the text after the last '_' when it is three characters, e.g. "USD_JPY" gives "JPY";
	/// otherwise the symbol table, otherwise "USD".
	/// </summary>
	private string GetSymbolCurrency(string name)
	{
		int p = name.LastIndexOf('_');
		if(-1 != p)
		{
			string res = name.Substring(p+1);
			if(3 == res.Length)
				return res;
		}
		if(SpecSymbolSettings.ContainsKey(name))
		{
			SymbolSpecSettings symbSet = (SymbolSpecSettings)SpecSymbolSettings[name];
			return symbSet.m_Currency;
		}
		return "USD";
	}

	/// <summary>
	/// Reports every instrument as a forex contract expiring today. Price scale comes from the pip
	/// string: "0.0001" (length 6, leading '0') gives 5 and a tick size of 0.00001; a pip without
	/// '.' gives 0 and a tick size of 1. Any exception returns false.
	/// </summary>
	private bool GetContrData(RestApi.DataTypes.Instrument r, ref OECContractData ContractData)
	{
		try
		{
			ContractData.m_Symbol = r.displayName;
			ContractData.m_BaseSymbol = ContractData.m_Symbol;
			ContractData.m_Type = OECContractType.ForexContract;
			ContractData.m_Description = ContractData.m_Symbol;
			ContractData.m_ExpDate = DateTime.Today;
			ContractData.m_Exchange = GetExchange(r);
			ContractData.m_PriceScale = (r.pip.Contains(".") ? (r.pip.Length > 2 ? (r.pip[0] == '0' ? r.pip.Length-1 : 1) : 5 ) : 0);
			ContractData.m_TickSize = 1/Math.Pow(10, ContractData.m_PriceScale);
			ContractData.m_ContrSize = 1;
			ContractData.m_Strike = 0;
			ContractData.m_bPut = false;
			ContractData.m_ID = 0;
			return true;
		}
		catch(Exception /*ex*/) {}
		return false;
	}

	/// <summary>
	/// CheckCreated runs first and also resets rt_symbols and the pending subscription task, so a
	/// reconnect starts with no streamed symbols. Success requires non-empty account and instrument
	/// lists; OnConnected itself is raised later from the timer.
	/// </summary>
	public int Connect()
	{
		int res = 0;
		if(!CheckCreated())
		{
			return 0;
		}
		Log("Connect");
		if(bConnecting)
		{
			return 1;
		}
		rest_api.UnadviseAccounts();
		if(m_RTTimer != null)
		{
			m_RTTimer.Tick -= new System.EventHandler(this.OnTimedEvent);
			// Removing before adding leaves exactly one handler registered on repeated Connect
			// calls.
			m_RTTimer.Tick += new System.EventHandler(this.OnTimedEvent);
			m_RTTimer.Enabled = true;
		}
		try
		{
			bConnecting = true;
			// Any server value other than "0" selects demo mode.
			bool bDemoMode = "0" != ConnParams.m_Server;
			if(!RestApi.Rest.IsAuthorized())
			{
				string auth_url = RestApi.Rest.GetAuthURL(bDemoMode);
				// The modal form supplies the access token; a cancelled or failed form ends with
				// OnConnectFailed and a return of 0.
				AuthForm form = new AuthForm(auth_url);
				form.ShowDialog();
				string auth_key = "";
				bool getres = form.GetAccessToken(ref auth_key);
				form.Dispose();
				if(!getres)
				{
					bConnecting = false;
					OnConnectFailed("AUTH FAILED");
					return 0;
				}

				RestApi.Rest.SetAccessToken(auth_key, bDemoMode);
			}

			Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> Logon START  bDemoMode= " + bDemoMode);

			Log("UpdateAccountList Start");
			UpdateAccountList();
			Log("UpdateAccountList Finish");

			Log("UpdateInstrumentList Start");
			UpdateInstrumentList();
			Log("UpdateInstrumentList Finish");
			Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> Logon FINISH");
			res = IsConnected();
			if(RES_OK == res)
			{
				bNeedSendConnected = true;
			}
			else
			{
				bConnecting = false;
				OnRemotingClosed(false);
				return RES_FAIL;
			}
		}
		catch(Exception ex)
		{
			bConnecting = false;
			if(null != OnError)
			{
				OnError("Connect failed: " + ex.Message);
			}
			Log("=============== CONNECT ERR: " + ex.Message);
			OnDisconnected(true);
		}
		return res;
	}

	bool IsConnOK()
	{
		return !m_ErrorStatus && !m_bRemotingClosed;
	}

	/// <summary>
	/// Linear search of instr_list by display name; returns 1 and sets the name on a match,
	/// otherwise returns 0 and leaves the ref argument unchanged. GetSymbolDisplayName below does
	/// the reverse lookup.
	/// </summary>
	int GetSymbolInternalName(string strContract, ref string strInternalName)
	{
		int res = 0;
		foreach(RestApi.DataTypes.Instrument instr in instr_list)
		{
			if(instr.displayName == strContract)
			{
				strInternalName = instr.instrument;
				res = 1;
				break;
			}
		}
		return res;
	}

	int GetSymbolDisplayName(string strInternalName, ref string strContract)
	{
		int res = 0;
		foreach(RestApi.DataTypes.Instrument instr in instr_list)
		{
			if(instr.instrument == strInternalName)
			{
				strContract = instr.displayName;
				res = 1;
				break;
			}
		}
		return res;
	}

	/// <summary>
	/// Known contracts get contract data and a true status; unknown ones are requested (unless
	/// already pending) and get a false status with an empty name. Always returns RES_OK.
	/// </summary>
	public int IsContractReady(string strContract)
	{
		RestApi.DataTypes.Instrument r = null;
		if(RES_OK == GetContractByString(strContract, ref r))
		{
			OECContractData ContractData;
			ContractData = new OECContractData();
			if(GetContrData(r, ref ContractData))
			{
				OnContractData(ContractData);
			}
			OnContractStatus(strContract, strContract, true);
		}
		else
		{
			if(!ReqInfoContrs.ContainsKey(strContract))
			{
				RequestContracts(strContract);
			}
			Log("OnContractStatusFALSE strContract= " + strContract);
			OnContractStatus(strContract, "", false);
		}
		return RES_OK;
	}

	/// <summary>
	/// Returns the text between the last two dots, e.g. "A.B.C" gives "B"; with fewer than two dots
	/// the whole name is returned.
	/// </summary>
	private string GetRootByName(string contr_name)
	{
		string root = contr_name;
		int n = contr_name.LastIndexOf('.');
		if(-1 != n)
		{
			int nn = contr_name.LastIndexOf('.', n-1);
			if(-1 != nn)
			{
				root = contr_name.Substring(nn+1, n-nn-1);
			}
		}
		return root;
	}

	/// <summary>
	/// Joins the last two dot-separated parts, e.g. "A.B.C" gives "BC" and "A.C" gives "C".
	/// </summary>
	private string GetMCContrName(string contr_name)
	{
		string McContrName = contr_name;
		int d = contr_name.LastIndexOf('.');
		if(-1 != d)
		{
			McContrName = contr_name.Substring(d+1);
			int dd = contr_name.LastIndexOf('.', d-1);
			if(-1 != dd)
			{
				McContrName = contr_name.Substring(dd+1, d-dd-1) + McContrName;
			}
		}
		return McContrName;
	}

	/// <summary>
	/// Returns everything up to and including the second-to-last dot, e.g. "A.B.C" gives "A."; with
	/// fewer than two dots the whole name is returned.
	/// </summary>
	private string GetSymbolPrefix(string contr_name)
	{
		string prefix = contr_name;
		int d = contr_name.LastIndexOf('.');
		if(-1 != d)
		{
			d = contr_name.LastIndexOf('.', d-1);
			if(-1 != d)
			{
				prefix = contr_name.Substring(0, d+1);
			}
		}
		return prefix;
	}

	/// <summary>
	/// Registers the subscription key and the joined contract name under the instrument's display
	/// name in two nested tables; exceptions are swallowed.
	/// </summary>
	private void AddSubscrKey(string strKey, string strContract, string strFullName)
	{
		try
		{
			if(!ReqFullNamesToRTContrs.ContainsKey(strFullName))
			{
				ReqFullNamesToRTContrs[strFullName] = new Hashtable();
				Log("AddFullNamesToRTContrs: Instrument.FullName= " + strFullName + " strKey= " + strKey);
			}
			((Hashtable)ReqFullNamesToRTContrs[strFullName])[strKey] = strKey;
			if(!ReqFullNamesToContrs.ContainsKey(strFullName))
			{
				ReqFullNamesToContrs[strFullName] = new Hashtable();
			}
			string McContrName = GetMCContrName(strContract);
			((Hashtable)ReqFullNamesToContrs[strFullName])[McContrName] = McContrName;
		}
		catch(Exception /*ex*/) {}
	}

	/// <summary>
	/// Appends "\tD" for depth-of-market subscriptions and "\tS" for all others, so the two kinds
	/// for one contract get distinct keys.
	/// </summary>
	private string GetSubscrKey(OECDataInfo SubscrInfo)
	{
		return SubscrInfo.m_Contract + (OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType ? "\tD" : "\tS");
	}

	private string GetStatusSubscrKey(string ContrName, OECSubscrType SubscrType)
	{
		return ContrName + (OECSubscrType.SubscrType_DOM == SubscrType ? "\tD" : "\tS");
	}

	private void AddExpiredContr(string strContract, string strFullName)
	{
		ExpiredContrs[strContract] = strFullName;
		Log("Expired Symbol " + strFullName + " " + strContract);
	}

	private bool IsIncorrectContract(string strContract)
	{
		return IncorrectContrs.ContainsKey(strContract);
	}

	private bool IsExpiredContract(string strContract)
	{
		return ExpiredContrs.ContainsKey(strContract);
	}

	/// <summary>
	/// Contracts flagged as incorrect or expired are refused by Subscribe and PlaceOrder and
	/// reported by RequestContracts.
	/// </summary>
	private bool IsNoRTContract(string strContract)
	{
		return (IsIncorrectContract(strContract) || IsExpiredContract(strContract));
	}

	public int GetContractByString(string strContract, ref RestApi.DataTypes.Instrument c)
	{
		int res = RES_FAIL;
	
		if(!ReqContrsToInstruments.ContainsKey(strContract))
		{
			return RES_FAIL;
		}
		try
		{
			c = (RestApi.DataTypes.Instrument)ReqContrsToInstruments[strContract];
			if(null != c)
			{
				res = RES_OK;
			}
		}
		catch(Exception /*ex*/) {}
		return res;
	}

	/// <summary>
	/// Runs every 10th tick after login. The old symbol list is unsubscribed before the full new
	/// list is subscribed, because the stream takes the whole list at once; then every pending
	/// contract gets a true status.
	/// </summary>
	void TryResolve()
	{
		if(bLoginCompleted)
		{
			if(subscr_task.unsubscribe_symbols.Length > 0)
			{
				Log("subscr_task.unsubscribe_symbols= " + subscr_task.unsubscribe_symbols);
				if(rest_api.UnsubscribeSymbolRT(GetAccountID(), subscr_task.unsubscribe_symbols) == RES_OK)
				{
					subscr_task.unsubscribe_symbols = "";
				}
			}
			
			if(subscr_task.subscribe_symbols.Length > 0)
			{
				Log("subscr_task.subscribe_symbols= " + subscr_task.subscribe_symbols);
				if(rest_api.SubscribeSymbolRT(GetAccountID(), subscr_task.subscribe_symbols, new RestApi.DataTypes.PriceCallback(PriceCallback), new RestApi.DataTypes.HeartbeatCallback(HeartbeatCallback)) == RES_OK)
				{
					subscr_task.subscribe_symbols = "";
				}
			}

			// Iterates over a clone so entries can be removed from the live table inside the loop.
			Hashtable rhtreqs = (Hashtable)ReqInfoContrs.Clone();
			foreach(string ContrName in rhtreqs.Keys)
			{
				if(ReqInfoContrs.ContainsKey(ContrName))
				{
					OnContractStatus(ContrName, ContrName, true);
					ReqInfoContrs.Remove(ContrName);
				}
			}
		}
	}

	/// <summary>
	/// Subscriptions, instrument lists and history requests all use the first account; -1 when no
	/// account is loaded.
	/// </summary>
	int GetAccountID()
	{
		return (acc_list.Count > 0 ? acc_list[0].accountId : INVALID_ACCOUNT_ID);
	}

	/// <summary>
	/// Adds the symbol's broker name to the streamed list and queues both an unsubscribe of the old
	/// list and a subscribe of the new one for TryResolve. Example: with "EUR_USD" streamed, adding
	/// "USD_JPY" queues unsubscribe "EUR_USD" and subscribe "EUR_USD%2CUSD_JPY". Returns true only
	/// when a symbol was added.
	/// </summary>
	bool NewInstrument(string strSymbol)
	{
		if("" == strSymbol)
		{
			return false;
		}
		bool res = false;
		try
		{
			string result = "";
			if(RES_OK == GetSymbolInternalName(strSymbol, ref result) && !rt_symbols.Contains(result))
			{
				Log("Subscribe " + strSymbol);
				if(rt_symbols.Length > 0)
				{
					subscr_task.unsubscribe_symbols = rt_symbols;
					rt_symbols += "%2C";
					rt_symbols += result;
				}
				else
				{
					rt_symbols = result;
				}
				Log("Subscribe InternalName= " + result + " Symbols= " + rt_symbols);
				subscr_task.subscribe_symbols = rt_symbols;
				ReqInfoContrs[strSymbol] = strSymbol;
				res = true;
			}
		}
		catch(Exception ex)
		{
			Log("NewInstrument ex= " + ex.Message);
		}
		return res;
	}

	/// <summary>
	/// Contract data is raised for known instruments unless the contract was flagged in
	/// NeedSubscribeContrs, and the flag is then removed. Returns RES_OK only when NewInstrument
	/// queued a new stream symbol.
	/// </summary>
	public int Subscribe(OECDataInfo SubscrInfo)
	{
		int res = RES_FAIL;

		Log("----> Subscribe " + SubscrInfo.m_Contract + " Type= " + SubscrInfo.m_SubscrType);
		RestApi.DataTypes.Instrument c;
		if(IsNoRTContract(SubscrInfo.m_Contract))
		{
			return RES_FAIL;
		}
		bool bDOM = OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType;
		if(bDOM)
		{
			Log("New DOM " + SubscrInfo.m_Contract);
			DOMContr[SubscrInfo.m_Contract] = SubscrInfo.m_Contract;
		}
		bool bNeedSubscr = NeedSubscribeContrs.ContainsKey(SubscrInfo.m_Contract);
		c = null;
		if(!bNeedSubscr && RES_OK == GetContractByString(SubscrInfo.m_Contract, ref c))
		{
			AddSubscrKey(GetSubscrKey(SubscrInfo), SubscrInfo.m_Contract, c.displayName);
			OECContractData ContractData;
			ContractData = new OECContractData();
			if(GetContrData(c, ref ContractData))
			{
				OnContractData(ContractData);
			}
		}
		NeedSubscribeContrs.Remove(SubscrInfo.m_Contract);
		Log("NewInstrument " + SubscrInfo.m_Contract + " bNeedSubscribe= " + bNeedSubscr);
		if(NewInstrument(SubscrInfo.m_Contract))
		{
			res = RES_OK;
		}
		return res;
	}

	/// <summary>
	/// Stream subscriptions are left in place; only the DOM entry is removed, and the result only
	/// reports whether the symbol is known.
	/// </summary>
	public int Unsubscribe(OECDataInfo SubscrInfo)
	{
		int res = RES_FAIL;

		Log("----> UnSubscribe " + SubscrInfo.m_Contract + " Type= " + SubscrInfo.m_SubscrType);
		bool bDOM = OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType;
		if(bDOM)
		{
			Log("Unsubscribe DOM " + SubscrInfo.m_Contract);
			DOMContr.Remove(SubscrInfo.m_Contract);
		}
		string ContrName = GetSubscrKey(SubscrInfo);

		string result = "";
		if(RES_OK == GetSymbolInternalName(SubscrInfo.m_Contract, ref result))
		{
			res = RES_OK;
		}
		return res;
	}

	/// <summary>
	/// Tick, minute and day histories map to the "S5", "M1" and "D" granularities; trade types ask
	/// for midpoint candles and ask/bid types for bid/ask candles. The request is stored before the
	/// call so HistoryCallback can find it and is removed if the call fails.
	/// </summary>
	public int RequestHistory(OECHistoryRequestParams HistoryRequestParams)
	{
		int res = RES_FAIL;
		
		Log("SubscribeSymbolHT_START: id= " + HistoryRequestParams.m_ID);
		string sGran = "";
		switch(HistoryRequestParams.m_Type)
		{
			case OECHistoryType.TickHistory:
			case OECHistoryType.AskTickHistory:
			case OECHistoryType.BidTickHistory:
				sGran = "S5";
				break;
			case OECHistoryType.MinuteHistory:
			case OECHistoryType.AskMinuteHistory:
			case OECHistoryType.BidMinuteHistory:
				sGran = "M1";
				break;
			case OECHistoryType.DayHistory:
			case OECHistoryType.AskDayHistory:
			case OECHistoryType.BidDayHistory:
				sGran = "D";
				break;
		}

		string price_comp = "";
		switch(HistoryRequestParams.m_Type)
		{
			case OECHistoryType.TickHistory:
			case OECHistoryType.MinuteHistory:
			case OECHistoryType.DayHistory:
				price_comp = "midpoint";
				break;
			default:
				price_comp = "bidask";
				break;
		}

		string result = "";
		if(RES_OK == GetSymbolInternalName(HistoryRequestParams.m_Contract, ref result))
		{
			HTReqs[HistoryRequestParams.m_ID] = HistoryRequestParams;
			if(RES_OK == rest_api.SubscribeSymbolHT(HistoryRequestParams.m_ID, result, GetAccountID(), sGran, HistoryRequestParams.m_StartTime, HistoryRequestParams.m_FinishTime, price_comp, new RestApi.DataTypes.HistoryCallback(this.HistoryCallback)))
			{
				Log("SubscribeSymbolHT: id= " + HistoryRequestParams.m_ID + " strInternalName= " + result + " AID= " + GetAccountID() + " granularity= " + sGran + " start= " + HistoryRequestParams.m_StartTime + " finish= " + HistoryRequestParams.m_FinishTime);
				res = RES_OK;
			}
			else
			{
				Log("SubscribeSymbolHT_ERR: id= " + HistoryRequestParams.m_ID);
				HTReqs.Remove(HistoryRequestParams.m_ID);
			}
		}
		else
		{
			Log("SubscribeSymbolHT_SYMBOL_ERR: id= " + HistoryRequestParams.m_ID);
		}

		return res;
	}

	/// <summary>
	/// Returns RES_OK without requesting anything.
	/// </summary>
	public int RequestSymbolList()
	{
		int res = RES_FAIL;
		res = RES_OK;
		return res;
	}

	/// <summary>
	/// Reports the symbol as a base contract and then sends a false status with an empty name.
	/// </summary>
	private void OnIncorrectSymbol(string Symbl)
	{
		Log("OnIncorrectSymbol " + Symbl);
		OECContractData ContractData;
		ContractData = new OECContractData();
		ContractData.m_BaseSymbol = ContractData.m_Symbol = Symbl;
		ContractData.m_Type = OECContractType.BaseContract;
		OnContractData(ContractData);
		OnContractStatus(Symbl, "", false);
	}

	/// <summary>
	/// "*" and empty names are refused. While not connected, the symbol is queued in ReqInfoContrs
	/// for TryResolve. Otherwise known contracts get data, flagged ones are reported as incorrect,
	/// and the rest go to NewInstrument.
	/// </summary>
	private bool RequestContracts(string strSymbol)
	{
		bool res = false;

		if(SYMLIST_ALL == strSymbol || strSymbol.Length == 0)
		{
			return false;
		}
		if(1 != IsConnected())
		{
			ReqInfoContrs[strSymbol] = strSymbol;
			return false;
		}

		RestApi.DataTypes.Instrument c = null;
		if(RES_OK == GetContractByString(strSymbol, ref c))
		{
			OECContractData ContractData;
			ContractData = new OECContractData();
			if(GetContrData(c, ref ContractData))
			{
				OnContractData(ContractData);
			}
			return true;
		}
		if(IsNoRTContract(strSymbol))
		{
			OnIncorrectSymbol(strSymbol);
			return true;
		}

		res = NewInstrument(strSymbol);
		return res;
	}

	/// <summary>
	/// Case-insensitive substring match on display names, or every instrument for "*"; returns
	/// RES_OK if at least one contract was sent.
	/// </summary>
	public int RequestContractList(OECContractData ContractData)
	{
		int res = RES_FAIL;

		if(1 == IsConnected())
		{
			foreach(RestApi.DataTypes.Instrument instr in instr_list)
			{
				string instrCaption = "";
				GetSymbolDisplayName(instr.instrument, ref instrCaption);
				instrCaption = instrCaption.ToUpper();
				if(SYMLIST_ALL == ContractData.m_Symbol || instrCaption.Contains(ContractData.m_Symbol.ToUpper()))
				{
					OECContractData rContractData;
					rContractData = new OECContractData();
					if(GetContrData(instr, ref rContractData))
					{
						OnContractData(rContractData);
						res = RES_OK;
					}
				}
			}
		}
		return res;
	}

	/// <summary>
	/// Returns false and leaves the parameters unchanged.
	/// </summary>
	private bool ConvertOrderParams(string strContract, ref OECOrderParams NewOrderParams)
	{
		bool res = false;
		return res;
	}

	/// <summary>
	/// Stop and stop-limit orders use Price1 as the stop; other types give 0.
	/// </summary>
	private double GetStopPrice(OECOrderParams OrderParams)
	{
		double res = 0.0;
		switch(OrderParams.m_Type)
		{
		case OECOrderType.StopOrder:
		case OECOrderType.StopLimitOrder:
			res = OrderParams.m_Price1;
			break;
		case OECOrderType.MarketOrder:
		case OECOrderType.LimitOrder:
			break;
		}
		return res;
	}

	/// <summary>
	/// Limit orders use Price1 and stop-limits Price2; other types give 0.
	/// </summary>
	private double GetLimitPrice(OECOrderParams OrderParams)
	{
		double res = 0.0;
		switch(OrderParams.m_Type)
		{
		case OECOrderType.LimitOrder:
			res = OrderParams.m_Price1;
			break;
		case OECOrderType.StopLimitOrder:
			res = OrderParams.m_Price2;
			break;
		case OECOrderType.MarketOrder:
			break;
		}
		return res;
	}

	void OnOrderPlace()
	{
		m_LastOrderPlaceTime = DateTime.Now;
	}

	void ResetOrderPlaceTime()
	{
		m_LastOrderPlaceTime = new DateTime();
	}

	/// <summary>
	/// An SOrderInfo built with an empty contract stands for not found; callers check
	/// IsInitailized.
	/// </summary>
	SOrderInfo GetOrderInfoByIntID(int ID)
	{
		if(ActiveOrderParams.ContainsKey(ID))
		{
			return (SOrderInfo)ActiveOrderParams[ID];
		}
		return new SOrderInfo("");
	}

	/// <summary>
	/// Resolves a broker ID through the reverse map, so any broker ID registered by
	/// AddBrokerOrderID finds the host order.
	/// </summary>
	SOrderInfo GetOrderInfoByBrokerID(int ID)
	{
		if(OriginalIDToIntOrderID.ContainsKey(ID))
		{
			return GetOrderInfoByIntID((int)OriginalIDToIntOrderID[ID]);
		}
		return new SOrderInfo("");
	}

	private static bool IsBuyOrder(string side)
	{
		return (side == "buy");
	}

	/// <summary>
	/// "marketIfTouched" is treated as a limit order, and any unrecognised type as a market order.
	/// </summary>
	private OECOrderType GetOrderType(string type)
	{
		if(type == "market")
		{
			return OECOrderType.MarketOrder;
		}
		else if(type == "stop")
		{
			return OECOrderType.StopOrder;
		}
		else if(type == "limit" || type == "marketIfTouched")
		{
			return OECOrderType.LimitOrder;
		}
		return OECOrderType.MarketOrder;
	}

	/// <summary>
	/// Creation types map to accepted, except stop creation, which maps to sent; ORDER_UPDATE gives
	/// sent unless the order is a limit; fill and close types give completed; ORDER_CANCEL and
	/// every unlisted type give cancelled.
	/// </summary>
	private OECOrderState GetOrderStateByTransType(string trans_type, OECOrderType OType)
	{
		if(trans_type == "MARKET_ORDER_CREATE")
		{
			return OECOrderState.OrderAccepted;
		}
		else if(trans_type == "STOP_ORDER_CREATE")
		{
			return OECOrderState.OrderSent;
		}
		else if(trans_type == "LIMIT_ORDER_CREATE" || trans_type == "MARKET_IF_TOUCHED_ORDER_CREATE")
		{
			return OECOrderState.OrderAccepted;
		}
		else if(trans_type == "ORDER_UPDATE")
		{
			return ((OECOrderType.LimitOrder != OType) ? OECOrderState.OrderSent : OECOrderState.OrderAccepted);
		}
		else if(trans_type == "ORDER_FILLED" || trans_type == "STOP_LOSS_FILLED" ||
		        trans_type == "TAKE_PROFIT_FILLED" || trans_type == "TRAILING_STOP_FILLED" ||
		        trans_type == "TRADE_CLOSE" || trans_type == "MIGRATE_TRADE_CLOSE" ||
		        trans_type == "MIGRATE_TRADE_OPEN" || trans_type == "MARGIN_CLOSEOUT")
		{
			return OECOrderState.OrderCompleted;
		}
		else if(trans_type == "ORDER_CANCEL")
		{
			return OECOrderState.OrderCancelled;
		}
		return OECOrderState.OrderCancelled;
	}

	/// <summary>
	/// Recognises only creation types and TRADE_CLOSE; for anything else it returns false and
	/// leaves order_type unchanged.
	/// </summary>
	private bool GetOrderType(string trans_type, ref OECOrderType order_type)
	{
		if(trans_type == "MARKET_ORDER_CREATE" ||
		   trans_type == "TRADE_CLOSE")
		{
			order_type = OECOrderType.MarketOrder;
			return true;
		}
		else if(trans_type == "STOP_ORDER_CREATE")
		{
			order_type = OECOrderType.StopOrder;
			return true;
		}
		else if(trans_type == "LIMIT_ORDER_CREATE" || trans_type == "MARKET_IF_TOUCHED_ORDER_CREATE")
		{
			order_type = OECOrderType.LimitOrder;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the transaction price only when a trade ID is found, checked in the order tradeId,
	/// tradeReduced.id, tradeOpened.id; otherwise 0.
	/// </summary>
	private double GetFillPrice(ref RestApi.DataTypes.Transaction trans)
	{
		int tr_id = (0 != trans.tradeId ? trans.tradeId : (null != trans.tradeReduced && 0 != trans.tradeReduced.id)? trans.tradeReduced.id : 
			(null != trans.tradeOpened && 0 != trans.tradeOpened.id ? trans.tradeOpened.id : 0));
		if(0 == tr_id)
		{
			return 0.0;
		}

		Log("GetFillPrice: AID= " + trans.accountId + " TRADE_ID= " + tr_id + " PRICE= " + trans.price);
		return trans.price;
	}

	/// <summary>
	/// Null or empty gives the default DateTime; anything else is parsed with DateTime.Parse, which
	/// throws on an unreadable string.
	/// </summary>
	private DateTime GetExpDate(string sExp)
	{
		if(null == sExp)
			return new DateTime();
		if(0 == sExp.Length)
			return new DateTime();
		return DateTime.Parse(sExp);
	}

	/// <summary>
	/// For a known order, the host ID, account, contract, type, price and quantity come from the
	/// stored parameters and the fill data from the transaction. For an unknown order only creation
	/// and close types are built, with the broker ID as host ID; any other type leaves IntOrderID
	/// at 0, which OnNewOrderState uses to queue a lookup.
	/// </summary>
	private OECOrderStateEvent GetOrderState(RestApi.DataTypes.Transaction trans)
	{
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();
		osEvent.m_BaseData.m_BrokerOrderID = trans.GetID();
		SOrderInfo order_info = GetOrderInfoByBrokerID(osEvent.m_BaseData.m_BrokerOrderID);
		if(order_info.IsInitailized())
		{
			osEvent.m_BaseData.m_IntOrderID = order_info.m_OrderParams.m_IntOrderID;
			osEvent.m_BaseData.m_Account = order_info.m_OrderParams.m_AddParams.m_Account;
			osEvent.m_BaseData.m_Contract = order_info.m_strContract;
			osEvent.m_BaseData.m_IsBuy = IsBuyOrder(trans.side);
			osEvent.m_BaseData.m_FilledQuantity = trans.GetFilledSize();
			osEvent.m_BaseData.m_AvgPrice = (osEvent.m_BaseData.m_FilledQuantity > 0 ? GetFillPrice(ref trans) : 0.0);
			osEvent.m_BaseData.m_Flags = OECOrderTIF.OrderGTD;
			osEvent.m_BaseData.m_Type = order_info.m_OrderParams.m_Type;
			osEvent.m_BaseData.m_IsEntry = false;
			osEvent.m_BaseData.m_Price = order_info.m_OrderParams.m_Price1;
			osEvent.m_BaseData.m_Price2 = 0.0;
			osEvent.m_BaseData.m_TotalQuantity = order_info.m_OrderParams.m_Quantity;
			osEvent.m_BaseData.m_Expiry = GetExpDate(trans.expiry);
			osEvent.m_Text = "";
			osEvent.m_OrderState = GetOrderStateByTransType(trans.type, osEvent.m_BaseData.m_Type);
			osEvent.m_OldOrderState = OECOrderState.OrderUnknown;
		}
		else
		{
			if(GetOrderType(trans.type, ref osEvent.m_BaseData.m_Type))
			{
				osEvent.m_BaseData.m_IntOrderID = osEvent.m_BaseData.m_BrokerOrderID;
				osEvent.m_BaseData.m_Account = trans.accountId.ToString();
				GetSymbolDisplayName(trans.instrument, ref osEvent.m_BaseData.m_Contract);
				osEvent.m_BaseData.m_IsBuy = IsBuyOrder(trans.side);
				osEvent.m_BaseData.m_FilledQuantity = trans.GetFilledSize();
				osEvent.m_BaseData.m_AvgPrice = (osEvent.m_BaseData.m_FilledQuantity > 0 ? GetFillPrice(ref trans) : 0.0);
				osEvent.m_BaseData.m_Flags = OECOrderTIF.OrderGTD;
				osEvent.m_BaseData.m_IsEntry = false;
				osEvent.m_BaseData.m_Price = GetFillPrice(ref trans);
				osEvent.m_BaseData.m_Price2 = 0.0;
				osEvent.m_BaseData.m_TotalQuantity = (int)trans.units;
				osEvent.m_BaseData.m_Expiry = GetExpDate(trans.expiry);
				osEvent.m_Text = "";
				osEvent.m_OrderState = GetOrderStateByTransType(trans.type, osEvent.m_BaseData.m_Type);
				osEvent.m_OldOrderState = OECOrderState.OrderUnknown;
			}
		}
		return osEvent;
	}

	/// <summary>
	/// The broker ID falls back to the host ID when the response has none.
	/// </summary>
	private OECOrderStateEvent GetOrderState(OECOrderParams OrderParams, RestApi.Communications.OrderResponse order_resp)
	{
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();
		osEvent.m_BaseData.m_BrokerOrderID = order_resp.GetID();
		if(0 == osEvent.m_BaseData.m_BrokerOrderID)
			osEvent.m_BaseData.m_BrokerOrderID = OrderParams.m_IntOrderID;
		osEvent.m_BaseData.m_Account = OrderParams.m_AddParams.m_Account;
		GetSymbolDisplayName(order_resp.instrument, ref osEvent.m_BaseData.m_Contract);
		osEvent.m_BaseData.m_IsBuy = order_resp.IsBuyOrder();
		osEvent.m_BaseData.m_FilledQuantity = order_resp.GetFilledSize(OrderParams.m_Quantity);
		osEvent.m_BaseData.m_AvgPrice = ((osEvent.m_BaseData.m_FilledQuantity > 0) ? order_resp.price : 0.0);
		osEvent.m_BaseData.m_Flags = OECOrderTIF.OrderGTD;
		osEvent.m_BaseData.m_Type = OrderParams.m_Type;
		osEvent.m_BaseData.m_IsEntry = OrderParams.m_bEntry;
		osEvent.m_BaseData.m_Price = OrderParams.m_Price1;
		osEvent.m_BaseData.m_Price2 = OrderParams.m_Price2;
		osEvent.m_BaseData.m_TotalQuantity = OrderParams.m_Quantity;
		osEvent.m_BaseData.m_Expiry = OrderParams.m_AddParams.m_Expiry;
		osEvent.m_Text = "";
		// A full fill is completed, a partial fill working and no fill sent; e.g. quantity 1000
		// with 400 filled gives OrderWorking.
		osEvent.m_OrderState = ((osEvent.m_BaseData.m_FilledQuantity >= osEvent.m_BaseData.m_TotalQuantity) ? OECOrderState.OrderCompleted : ((osEvent.m_BaseData.m_FilledQuantity > 0) ? OECOrderState.OrderWorking : OECOrderState.OrderSent));
		osEvent.m_OldOrderState = OECOrderState.OrderUnknown;
		return osEvent;
	}

	/// <summary>
	/// Both branches build the same event and differ only in where the host ID and account come
	/// from. Filled quantity is 0 and the state is OrderSent, which callers overwrite.
	/// </summary>
	private OECOrderStateEvent GetOrderState(int accountID, RestApi.DataTypes.Order order)
	{
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();

		osEvent.m_BaseData.m_BrokerOrderID = order.id;
		SOrderInfo order_info = GetOrderInfoByBrokerID(osEvent.m_BaseData.m_BrokerOrderID);
		if(order_info.IsInitailized())
		{
			osEvent.m_BaseData.m_IntOrderID = order_info.m_OrderParams.m_IntOrderID;
			osEvent.m_BaseData.m_Account = order_info.m_OrderParams.m_AddParams.m_Account;
			GetSymbolDisplayName(order.instrument, ref osEvent.m_BaseData.m_Contract);
			osEvent.m_BaseData.m_IsBuy = IsBuyOrder(order.side);
			osEvent.m_BaseData.m_AvgPrice = 0.0;
			osEvent.m_BaseData.m_FilledQuantity = 0;
			osEvent.m_BaseData.m_Flags = OECOrderTIF.OrderGTD;
			osEvent.m_BaseData.m_Type = GetOrderType(order.type);
			osEvent.m_BaseData.m_IsEntry = false;
			osEvent.m_BaseData.m_Price = order.price;
			osEvent.m_BaseData.m_Price2 = 0.0;
			osEvent.m_BaseData.m_TotalQuantity = order.units;
			osEvent.m_BaseData.m_Expiry = order.expiry;
			osEvent.m_Text = "";
			osEvent.m_OrderState = OECOrderState.OrderSent;
			osEvent.m_OldOrderState = OECOrderState.OrderUnknown;
		}
		else
		{
			osEvent.m_BaseData.m_IntOrderID = osEvent.m_BaseData.m_BrokerOrderID;
			osEvent.m_BaseData.m_Account = accountID.ToString();

			GetSymbolDisplayName(order.instrument, ref osEvent.m_BaseData.m_Contract);
			osEvent.m_BaseData.m_IsBuy = IsBuyOrder(order.side);
			osEvent.m_BaseData.m_AvgPrice = 0.0;
			osEvent.m_BaseData.m_FilledQuantity = 0;
			osEvent.m_BaseData.m_Flags = OECOrderTIF.OrderGTD;
			osEvent.m_BaseData.m_Type = GetOrderType(order.type);
			osEvent.m_BaseData.m_IsEntry = false;
			osEvent.m_BaseData.m_Price = order.price;
			osEvent.m_BaseData.m_Price2 = 0.0;
			osEvent.m_BaseData.m_TotalQuantity = order.units;
			osEvent.m_BaseData.m_Expiry = order.expiry;
			osEvent.m_Text = "";
			osEvent.m_OrderState = OECOrderState.OrderSent;
			osEvent.m_OldOrderState = OECOrderState.OrderUnknown;		
		}
		return osEvent;
	}

	/// <summary>
	/// Keeps the latest order time seen.
	/// </summary>
	private void UpdateLastOrderStateTime(RestApi.DataTypes.Order order)
	{
		DateTime UpdateTime = order.time;
		if(UpdateTime > m_LastOrderStateTime)
		{
			m_LastOrderStateTime = UpdateTime;
		}
	}

	private void LogOrderEvent(RestApi.DataTypes.Order order, string EventName, string sAddInfo)
	{
		Log(EventName + ": OriginalID= " + order.id + " PRICE= " + order.price + " UNITS= " + order.units + " EXPIRY= " + order.expiry + " " + sAddInfo);
	}

	private void LogOrderEvent(RestApi.DataTypes.Transaction tr, string EventName, string sAddInfo)
	{
		Log(EventName + ": TransID= " + tr.id + " " + tr + ". " + sAddInfo);
	}

	/// <summary>
	/// Working-after-accepted transitions are dropped. Otherwise the order leaves the cancelling
	/// list, and the event is stored and raised only when IsNoChangesState finds a difference.
	/// </summary>
	private void OnNewOrderState(int accountID, RestApi.DataTypes.Order order, OECOrderState NewOrderState, OECOrderState OldOrderState, string sText)
	{
		ResetOrderPlaceTime();
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();
		osEvent = GetOrderState(accountID, order);
		UpdateLastOrderStateTime(order);
		osEvent.m_OrderState = NewOrderState;
		osEvent.m_OldOrderState = OldOrderState;
		osEvent.m_Text = sText;

		LogOrderEvent(order, "OnNewOrderState", "IntOrderID= " + osEvent.m_BaseData.m_IntOrderID + " NewState= " + NewOrderState.ToString() + " OldOrderState= " + OldOrderState.ToString() + " Text= " + osEvent.m_Text);
		if(OECOrderState.OrderWorking == NewOrderState && OECOrderState.OrderAccepted == OldOrderState)
		{
			return;
		}

		CancellingOrderList.Remove(osEvent.m_BaseData.m_IntOrderID);
		if(!IsNoChangesState(osEvent.m_BaseData.m_IntOrderID, ref osEvent))
		{
			LastOrderStates[osEvent.m_BaseData.m_IntOrderID] = osEvent;
			OnOrderState(osEvent);
		}
	}

	private void LogOrderEvent(RestApi.Communications.OrderResponse order, string EventName, string sAddInfo)
	{
		Log(EventName + ": OriginalID= " + order.GetID() + " PRICE= " + order.price + "  FILL_PRICE= " + order.GetFillPrice() + sAddInfo);
	}

	/// <summary>
	/// A sent state becomes accepted for limit orders. The host ID is taken from the ID map when
	/// the broker ID is registered. The event is stored and raised without the change filter.
	/// </summary>
	private void OnNewOrderState(int accountID, ref OECOrderParams OrderParams, RestApi.Communications.OrderResponse order)
	{
		ResetOrderPlaceTime();
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();
		osEvent = GetOrderState(OrderParams, order);
		if(OECOrderState.OrderSent == osEvent.m_OrderState)
		{
			osEvent.m_OrderState = (OECOrderType.LimitOrder == osEvent.m_BaseData.m_Type ? OECOrderState.OrderAccepted : OECOrderState.OrderSent);
		}
		osEvent.m_OldOrderState = OECOrderState.OrderUnknown;
		osEvent.m_Text = "";
		osEvent.m_BaseData.m_IntOrderID = OrderParams.m_IntOrderID;
		SOrderInfo oi = GetOrderInfoByBrokerID(osEvent.m_BaseData.m_BrokerOrderID);
		if(oi.IsInitailized())
		{
			osEvent.m_BaseData.m_IntOrderID = oi.m_OrderParams.m_IntOrderID;
		}
		LastOrderStates[osEvent.m_BaseData.m_IntOrderID] = osEvent;

		LogOrderEvent(order, "OnNewOrderState", "IntOrderID= " + osEvent.m_BaseData.m_IntOrderID);
		OnOrderState(osEvent);
	}

	/// <summary>
	/// Turns a broker transaction into an order state. Events with a host ID are raised only when
	/// changed and when both the broker ID and the contract are known.
	/// </summary>
	private void OnNewOrderState(RestApi.DataTypes.Transaction tr)
	{
		ResetOrderPlaceTime();
		OECOrderStateEvent osEvent;
		osEvent = new OECOrderStateEvent();
		osEvent = GetOrderState(tr);
		// workaround
		if(0 < osEvent.m_BaseData.m_FilledQuantity && osEvent.m_BaseData.m_FilledQuantity < osEvent.m_BaseData.m_TotalQuantity)
		{
			// A transaction filling part of the order merges with the stored fill unless the
			// stored state is already fully filled, in which case it is ignored.
			osEvent.m_OrderState = OECOrderState.OrderWorking;
			if(LastOrderStates.ContainsKey(osEvent.m_BaseData.m_IntOrderID))
			{
				OECOrderStateEvent prior = (OECOrderStateEvent)LastOrderStates[osEvent.m_BaseData.m_IntOrderID];
				if(prior.m_BaseData.m_FilledQuantity >= prior.m_BaseData.m_TotalQuantity)
				{
					return;
				}
				// Volume-weighted average of the new and stored fills: 200 at 1.20 after 300 at
				// 1.10 gives (240 + 330) / 500 = 1.14, and the filled quantity becomes min(500,
				// total), which is completed when the total is 500.
				osEvent.m_BaseData.m_AvgPrice = (osEvent.m_BaseData.m_AvgPrice * osEvent.m_BaseData.m_FilledQuantity +
					prior.m_BaseData.m_AvgPrice * prior.m_BaseData.m_FilledQuantity) / (osEvent.m_BaseData.m_FilledQuantity + prior.m_BaseData.m_FilledQuantity);
				osEvent.m_BaseData.m_FilledQuantity = Math.Min(osEvent.m_BaseData.m_FilledQuantity + prior.m_BaseData.m_FilledQuantity,
					osEvent.m_BaseData.m_TotalQuantity);
				if(osEvent.m_BaseData.m_FilledQuantity >= osEvent.m_BaseData.m_TotalQuantity)
				{
					osEvent.m_OrderState = OECOrderState.OrderCompleted;
				}
				Log("NEW_FILL: ID= " + osEvent.m_BaseData.m_IntOrderID + " AVG_PRICE= " + osEvent.m_BaseData.m_AvgPrice + " FILLED_QTY= " + osEvent.m_BaseData.m_FilledQuantity
					+ " TOTAL_QTY= " + osEvent.m_BaseData.m_TotalQuantity + " STATE= " + osEvent.m_OrderState);
			}
		}
		// A host ID of 0 means the transaction matched no known order; unless tr.id is already a
		// registered broker ID, it is queued for UpdateOrderInList.
		if(0 == osEvent.m_BaseData.m_IntOrderID)
		{
			if(!IsBrokerOrderID(tr.id))
			{
				NeedUpdateOrder(tr.accountId, tr.id);
			}
		}
		else
		{
			if((!IsNoChangesState(osEvent.m_BaseData.m_IntOrderID, ref osEvent)) && osEvent.m_BaseData.m_BrokerOrderID != 0 && osEvent.m_BaseData.m_Contract.Length > 0)
			{
				LogOrderEvent(tr, "OnNewOrderState", "IntOrderID= " + osEvent.m_BaseData.m_IntOrderID);
				LastOrderStates[osEvent.m_BaseData.m_IntOrderID] = osEvent;
				OnOrderState(osEvent);
			}
		}
	}

	/// <summary>
	/// Formats as yyyy-MM-ddTHH%3Amm%3AssZ, with colons URL-encoded; callers pass UTC times.
	/// </summary>
	private static string GetDateStr(DateTime dt)
	{
		return dt.ToString("yyyy-MM-dd") + "T" + dt.ToString("HH") + "%3A" + dt.ToString("mm") + "%3A" + dt.ToString("ss") + "Z";
	}

	private bool IsBrokerOrderID(int BrokerID)
	{
		bool res = OriginalIDToIntOrderID.ContainsKey(BrokerID);
		return res;
	}

	/// <summary>
	/// Writes both directions; AddBrokerOrderID writes only the reverse map, so extra broker IDs
	/// resolve to the host order while GetBrokerIDByIntID still returns the primary one.
	/// </summary>
	private void AddOrder(int IntOrderID, int BrokerID)
	{
		Log("AddOrder: IntOrderID= " + IntOrderID + " BrokerID= " + BrokerID);
		IntOrderIDToOriginalID[IntOrderID] = BrokerID;
		OriginalIDToIntOrderID[BrokerID] = IntOrderID;
	}

	private void AddBrokerOrderID(int IntOrderID, int BrokerID)
	{
		OriginalIDToIntOrderID[BrokerID] = IntOrderID;
	}

	/// <summary>
	/// Fetches the current broker state of a known order and reports it; the account is parsed from
	/// the stored parameters with int.Parse.
	/// </summary>
	private bool UpdateOrderState(int IntOrderID)
	{
		bool bUpdate = false;
		int id = GetBrokerIDByIntID(IntOrderID);
		if(INVALID_ORDER_ID != id)
		{
			SOrderInfo order_info = GetOrderInfo(IntOrderID);
			if(order_info.IsInitailized())
			{
				int AID = int.Parse(order_info.m_OrderParams.m_AddParams.m_Account);
				RestApi.DataTypes.Order order = RestApi.Rest.GetOrderInfo(AID, id);
				if(null != order)
				{
					OnNewOrderState(AID, order, ("stop" == order.type ? OECOrderState.OrderSent : OECOrderState.OrderAccepted), OECOrderState.OrderUnknown, "");
					bUpdate = true;
				}
			}
		}
		return bUpdate;
	}

	/// <summary>
	/// Shifts dt by the local-to-UTC offset in effect at the moment of the call.
	/// </summary>
	private DateTime ConvertTZ(DateTime dt, bool bGMTToLocal)
	{
		DateTime dtnowGMT = DateTime.UtcNow;
		DateTime dtnowLocal = DateTime.Now;
		if(bGMTToLocal)
			return dt + (dtnowLocal - dtnowGMT);
		else
			return dt + (dtnowGMT - dtnowLocal);
	}

	private void NeedUpdateAccount(int AID)
	{
		NeedUpdateAccounts[AID] = AID;
	}

	/// <summary>
	/// Modifies an order whose host ID is already active, refuses stop-limit orders and modify
	/// requests for unknown IDs, and otherwise posts a new order. The account is flagged for
	/// refresh before any request.
	/// </summary>
	public int PlaceOrder(string strContract, OECOrderParams OrderParams)
	{
		int res = 0;

		Log("PlaceOrder: Symbol= " + strContract + " Price1= " + OrderParams.m_Price1 + " Price2= " + OrderParams.m_Price2 + " Qty= " + OrderParams.m_Quantity + " IntID= " + OrderParams.m_IntOrderID + " TIF= " + OrderParams.m_AddParams.m_Flags + " Expiry= " + OrderParams.m_AddParams.m_Expiry + " bModify= " + OrderParams.m_bModify);

		if(IsNoRTContract(strContract))
		{
			return RES_FAIL;
		}

		if(OECOrderType.StopLimitOrder == OrderParams.m_Type)
		{
			return RES_FAIL;
		}

		res = RES_FAIL;

		int OrderID = OrderParams.m_IntOrderID;
		OECOrderParams NewOrderParams;
		NewOrderParams = OrderParams;
		ConvertOrderParams(strContract, ref NewOrderParams);

		Dictionary<string, string> order_params = new Dictionary<string, string>();
		int AID = int.Parse(OrderParams.m_AddParams.m_Account);
		NeedUpdateAccount(AID);
		
		Log("PlaceOrderStart: IntID= " + OrderParams.m_IntOrderID);
		if(ActiveOrderParams.ContainsKey(OrderID))
		{
			order_params.Add("units", OrderParams.m_Quantity.ToString());
			switch(OrderParams.m_Type)
			{
				case OECOrderType.LimitOrder:
				case OECOrderType.StopOrder:
					order_params.Add("price", (OrderParams.m_Price1).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
					break;
			}

			int BrokerID = GetBrokerIDByIntID(OrderID);
			if(INVALID_ORDER_ID != BrokerID)
			{
				// Dropping the stored state makes the post-modify state pass IsNoChangesState and
				// be reported.
				LastOrderStates.Remove(OrderID);
				Log("ModifyOrder Start BrokerID= " + BrokerID + " account= " + OrderParams.m_AddParams.m_Account + " order_params: ");
				foreach(string par in order_params.Keys)
				{
					Log(" par= " + par + " val= " + order_params[par]);
				}
				RestApi.DataTypes.Order order = RestApi.Rest.ModifyOrder(int.Parse(OrderParams.m_AddParams.m_Account), BrokerID, order_params);
				Log("ModifyOrder Finish BrokerID= " + BrokerID);
				if(null != order)
				{
					ActiveOrderParams[OrderID] = new SOrderInfo(strContract, NewOrderParams);
					res = RES_OK;
				}
				else
				{
					Log("GetOrderInfo Start BrokerID= " + BrokerID);
					order = RestApi.Rest.GetOrderInfo(int.Parse(OrderParams.m_AddParams.m_Account), BrokerID);
					Log("GetOrderInfo Finish BrokerID= " + BrokerID);
				}
				if(null != order)
				{
					Log("SendState BrokerID= " + BrokerID);
					OnNewOrderState(int.Parse(OrderParams.m_AddParams.m_Account), order, ("stop" == order.type ? OECOrderState.OrderSent : OECOrderState.OrderAccepted), OECOrderState.OrderUnknown, "");
					Log("SendState Finish BrokerID= " + BrokerID);
				}
			}
			return res;
		}
		else if(OrderParams.m_bModify)
		{
			Log("!!!Modify on Place ID= " + OrderID);
			return RES_FAIL;
		}
		DateTime dt_res = DateTime.UtcNow;
		DateTime dt = dt_res;
		// GTC becomes 20 days from now in UTC; GTD with a real future date is converted to UTC; a
		// past GTD date and every other case become one day from now.
		if(OECOrderTIF.OrderGTC == OrderParams.m_AddParams.m_Flags)
		{
			dt = dt.AddDays(20);
		}
		else if(1899 != OrderParams.m_AddParams.m_Expiry.Year && OECOrderTIF.OrderGTD == OrderParams.m_AddParams.m_Flags)
		{
			if(OrderParams.m_AddParams.m_Expiry > DateTime.Now)
			{
				dt = ConvertTZ(OrderParams.m_AddParams.m_Expiry, false);
			}
			else
			{
				Log("BAD EXPIRY!!! = " + OrderParams.m_AddParams.m_Expiry);
				dt = dt.AddDays(1);
			}
		}
		else
		{
			dt = dt.AddDays(1);
		}
		// The stored parameters keep the expiry in local time, while the request string uses UTC;
		// e.g. a local 18:00 expiry at UTC+2 is sent as 16%3A00%3A00Z.
		NewOrderParams.m_AddParams.m_Expiry = ConvertTZ(dt, true);
		string expiry = GetDateStr(dt);

		Log("PlaceOrder: IntID= " + OrderParams.m_IntOrderID + " ExpStr= " + expiry);

		// Stored before posting so the state built from the response can find the order's
		// parameters through the ID maps.
		ActiveOrderParams[OrderID] = new SOrderInfo(strContract, NewOrderParams);

		string instrumentName = "";
		GetSymbolInternalName(strContract, ref instrumentName);
		order_params.Add("instrument", instrumentName);
		order_params.Add("units", OrderParams.m_Quantity.ToString());
		order_params.Add("side", (OrderParams.m_bBuy ? "buy" : "sell"));
		

		// Only limit and stop orders carry a price and an expiry.
		switch (OrderParams.m_Type)
		{
			case OECOrderType.MarketOrder:
				order_params.Add("type", "market");
				break;
			case OECOrderType.LimitOrder:
				order_params.Add("type", "limit");
				order_params.Add("price", (OrderParams.m_Price1).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
				order_params.Add("expiry", expiry);
				break;
			case OECOrderType.StopOrder:
				order_params.Add("type", "stop");
				order_params.Add("price", (OrderParams.m_Price1).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
				order_params.Add("expiry", expiry);
				break;
		}
		Log("PlaceOrderStart2: IntID= " + OrderParams.m_IntOrderID);

		// On success the primary ID and every extra trade ID in the response are mapped to the
		// host order before the first state is raised.
		RestApi.Communications.OrderResponse order_init = RestApi.Rest.PostMarketOrder(int.Parse(OrderParams.m_AddParams.m_Account), order_params);
		if(null != order_init)
		{
			LogOrderResponse(ref order_init);
			int order_id = order_init.GetID();
			List<int> ids = order_init.GetIDs();
			if(0 != order_id)
			{
				AddOrder(OrderID, order_id);
			}
			foreach(int id in ids)
			{
				AddBrokerOrderID(OrderID, id);
			}
			OnOrderPlace();
			OnNewOrderState(int.Parse(OrderParams.m_AddParams.m_Account), ref NewOrderParams, order_init);
			res = RES_OK;
		}
		else
		{
			Log("PlaceOrder: IntID= " + OrderParams.m_IntOrderID + " REJECT!!");
		}
		return res;
	}

	/// <summary>
	/// Clears the instrument map, so GetContractByString fails until the next Connect reloads it,
	/// and synchronously unsubscribes every streamed symbol.
	/// </summary>
	private void CancelRTSubscriptions()
	{
		PosContr.Clear();
		Hashtable rht = (Hashtable)ReqContrsToInstruments.Clone();
		ReqContrsToInstruments.Clear();
		if(rt_symbols.Length > 0)
		{
			Log("CancelRTSubscriptions Start symbols= " + rt_symbols);
			rest_api.UnsubscribeSymbolRT(GetAccountID(), rt_symbols);
			Log("CancelRTSubscriptions Finish symbols= " + rt_symbols);
			rt_symbols = "";
		}
	}

	/// <summary>
	/// Stops the timer first so no tick runs during teardown, clears the heartbeat time and always
	/// returns RES_OK.
	/// </summary>
	public int Disconnect()
	{	
		bConnecting = false;
		bAccountListRequested = false;
		last_hbeat_time = new DateTime();
		if(m_RTTimer != null) {
			m_RTTimer.Enabled = false;
			m_RTTimer.Tick -= new System.EventHandler(this.OnTimedEvent);
		}
		Log("Disconnect Start");
		CancelRTSubscriptions();
		UnsubscribeAccounts();
		UnsubscribeEvents();
		rest_api.UnsubscribeOrders();
		rest_api.UnadviseAccounts(); 
		try
		{
			if(IsConnOK())
			{
				Log("Before Shutdown");
			}
			Log("After Shutdown");
		}
		catch(Exception /*ex*/) {}
		try
		{
			if(1 == IsConnected())
			{
				Log("Before Logoff");
				Log("After Logoff");
			}
			Log("After Stop");
		}
		catch(Exception /*ex*/) {}

		Log("After WaitForPendingFinalizers");
		ResetConnStatus();
		Log("Disconnect Finish");
		return RES_OK;
	}

	/// <summary>
	/// Returns 0 without placing anything.
	/// </summary>
	public int PlaceOrderColl(string strContract, OECOrderCollParams OrderCollParams)
	{
		int res = 0;
		return res;
	}

	SOrderInfo GetOrderInfo(int ID)
	{
		if(ActiveOrderParams.ContainsKey(ID))
		{
			return (SOrderInfo)ActiveOrderParams[ID];
		}
		return new SOrderInfo("");
	}

	/// <summary>
	/// Returns -1 when the order info is not initialised; otherwise parses the stored account with
	/// int.Parse.
	/// </summary>
	int GetAccountID(ref SOrderInfo order_info)
	{
		int AID = INVALID_ACCOUNT_ID;
		if(order_info.IsInitailized())
		{
			AID = int.Parse(order_info.m_OrderParams.m_AddParams.m_Account);
		}
		return AID;
	}

	private int GetBrokerIDByIntID(int IntOrderID)
	{
		if(IntOrderIDToOriginalID.ContainsKey(IntOrderID))
		{
			return (int)IntOrderIDToOriginalID[IntOrderID];
		}
		return INVALID_ORDER_ID;
	}

	/// <summary>
	/// Unknown host IDs return RES_FAIL with no action. A successful cancel is reported as
	/// cancelled at once; a failed cancel, including one with no broker ID, fetches and reports the
	/// order's actual state instead. The account is flagged for refresh either way.
	/// </summary>
	public int CancelOrder(int IntOrderID)
	{
		int res = RES_FAIL;
		SOrderInfo info = GetOrderInfoByIntID(IntOrderID);
		if(info.IsInitailized())
		{
			int id = GetBrokerIDByIntID(IntOrderID);
			Log("CancelOrder ID= " + id);
			int AID = GetAccountID(ref info);
			if(INVALID_ORDER_ID != id)
			{
				res = RestApi.Rest.CancelOrder(AID, id);
			}
			Log("CancelOrder ID= " + id + " res= " + res);
        	if(RES_OK != res) {
        		bool updated = UpdateOrderState(IntOrderID);
        		Log("CancelOrder ID= " + id + " updated= " + updated);
			}
			else
			{
				SendFinalStatus(IntOrderID, OECOrderState.OrderCancelled);
			}
			NeedUpdateAccount(AID);
		}
		return res;
	}

	/// <summary>
	/// Returns RES_FAIL without a request.
	/// </summary>
	public int RequestPositionInfo(string strContract)
	{
		int res = RES_FAIL;
		return res;
	}

	/// <summary>
	/// Rebuffers every cached tick; they are sent on the next UpdateRT flush.
	/// </summary>
	public int SendCurrentPrices()
	{
		OECRTData rt;
		foreach(OECRTData t in CurPrices.Values)
		{
			rt = t;
			AddRTTick(ref rt);			
		}
		return RES_OK;
	}

	/// <summary>
	/// Runs from the timer after a successful Connect: it raises OnConnected, sends a true status
	/// for every instrument and subscribes to the transaction stream for the first account only.
	/// </summary>
	void OnLoginComplete()
	{
		Log(">>>>>>>>>>>>>>> OnLoginComplete Start");
		m_LastUpdateOrderStates = DateTime.UtcNow;
		m_LastUpdateOrderStates = m_LastUpdateOrderStates.AddSeconds(60);
		bLoginCompleted = true;
		bConnecting = false;

		OnConnected();
		foreach(RestApi.DataTypes.Instrument instr in instr_list)
		{
			OnContractStatus(instr.displayName, instr.displayName, true);
			ReqInfoContrs.Remove(instr.displayName);
		}

		rest_api.SubscribeOrders(GetAccountID(), new RestApi.DataTypes.TransactionCallback(this.TransactionCallback), new RestApi.DataTypes.HeartbeatCallback(HeartbeatCallback));
		Log(">>>>>>>>>>>>>>> OnLoginComplete Finish");
	}

	/// <summary>
	/// Returns an empty value for every name.
	/// </summary>
	public int GetConfigValue(string Name, ref string Value)
	{
		Value = "";
		return RES_OK;
	}

	/// <summary>
	/// RES_OK only when both account and instrument lists are loaded and non-empty.
	/// </summary>
	int IsConnected()
	{
		return (null != acc_list && acc_list.Count > 0 && instr_list.Count > 0 ? RES_OK : RES_FAIL);
	}

	/// <summary>
	/// Clearing LastOrderStates for an order replay makes every replayed state pass
	/// IsNoChangesState and reach the host.
	/// </summary>
	public int StartReplay(OECReplayType ReplayType)
	{
		Log("StartReplay: ReplayType= " + ReplayType);
		ReplayTimeout = REPLAY_TIMEOUT;
		if(OECReplayType.ReplayType_PnL == ReplayType || OECReplayType.ReplayType_All == ReplayType)
		{
			bNeedReplayPnL = true;
		}
		if(OECReplayType.ReplayType_Orders == ReplayType || OECReplayType.ReplayType_All == ReplayType)
		{
			LastOrderStates.Clear();
			bNeedReplayOrders = true;
		}
		return RES_OK;
	}

	public int SetReconnectPeriod(int ReconnectPeriod)
	{
		return RES_OK;
	}

	public int IsRemoteHostingEnabled()
	{
		return 0;
	}

	/// <summary>
	/// RES_OK only after OnRemotingClosed; otherwise RES_FAIL.
	/// </summary>
	public int IsConnectionClosed()
	{
		Log("IsConnectionClosed");
		if(m_bRemotingClosed) {
			Log("IsConnectionClosed OK");
			return RES_OK;
		}
		if(bConnecting) {
			return RES_FAIL;
		}
		return RES_FAIL;		
	}

	int GetRTArrLength()
	{
		return m_RTData.m_ContractID.Length;
	}

	/// <summary>
	/// Grows the buffer by UPDATE_TICK_COUNT slots; CreateRTArr replaces m_RTData, so the old
	/// arrays are held in cpyArr and copied back before the slot after them is blanked. Called
	/// under rt_lock from AddRTTick.
	/// </summary>
	bool ExpRTArr()
	{
		OECRTDataArr cpyArr;
		cpyArr = m_RTData;
		int SrcSize = GetRTArrLength();
		if(!CreateRTArr(SrcSize + UPDATE_TICK_COUNT))
		{
			return false;
		}
		Log("ExpRTArr len= " + GetRTArrLength());
		for(int i=0; i<SrcSize; i++)
		{
			m_RTData.m_ContractID[i] = cpyArr.m_ContractID[i];
			m_RTData.m_Ask[i] = cpyArr.m_Ask[i];
			m_RTData.m_Bid[i] = cpyArr.m_Bid[i];
			m_RTData.m_Last[i] = cpyArr.m_Last[i];
			m_RTData.m_AskVol[i] = cpyArr.m_AskVol[i];
			m_RTData.m_BidVol[i] = cpyArr.m_BidVol[i];
			m_RTData.m_LastVol[i] = cpyArr.m_LastVol[i];
			m_RTData.m_Change[i] = cpyArr.m_Change[i];
			m_RTData.m_ChangePercent[i] = cpyArr.m_ChangePercent[i];
			m_RTData.m_Open[i] = cpyArr.m_Open[i];
			m_RTData.m_High[i] = cpyArr.m_High[i];
			m_RTData.m_Low[i] = cpyArr.m_Low[i];
			m_RTData.m_Prev[i] = cpyArr.m_Prev[i];
			m_RTData.m_TotalVol[i] = cpyArr.m_TotalVol[i];
			m_RTData.m_LastTime[i] = cpyArr.m_LastTime[i];
			m_RTData.m_LastTimeLocal[i] = cpyArr.m_LastTimeLocal[i];
			m_RTData.m_OpenInt[i] = cpyArr.m_OpenInt[i];
		}
		m_RTData.m_ContractID[SrcSize] = "";
		return true;
	}

	/// <summary>
	/// Grows the buffer when the index reaches the last slot, which keeps one slot free for
	/// UpdateRT's end marker; with length 1000, slots 0–998 fill and the next tick triggers growth
	/// to 2000.
	/// </summary>
	void AddRTTick(ref OECRTData RTData)
	{
		lock(rt_lock)
		{
			if(m_CurRTIndex >= GetRTArrLength()-1)
			{
				if(!ExpRTArr())
					return;
			}
			m_RTData.m_ContractID[m_CurRTIndex] = RTData.m_ContractID;
			m_RTData.m_Ask[m_CurRTIndex] = RTData.m_Ask;
			m_RTData.m_Bid[m_CurRTIndex] = RTData.m_Bid;
			m_RTData.m_Last[m_CurRTIndex] = RTData.m_Last;
			m_RTData.m_AskVol[m_CurRTIndex] = RTData.m_AskVol;
			m_RTData.m_BidVol[m_CurRTIndex] = RTData.m_BidVol;
			m_RTData.m_LastVol[m_CurRTIndex] = RTData.m_LastVol;
			m_RTData.m_Change[m_CurRTIndex] = RTData.m_Change;
			m_RTData.m_ChangePercent[m_CurRTIndex] = RTData.m_ChangePercent;
			m_RTData.m_Open[m_CurRTIndex] = RTData.m_Open;
			m_RTData.m_High[m_CurRTIndex] = RTData.m_High;
			m_RTData.m_Low[m_CurRTIndex] = RTData.m_Low;
			m_RTData.m_Prev[m_CurRTIndex] = RTData.m_Prev;
			m_RTData.m_TotalVol[m_CurRTIndex] = RTData.m_TotalVol;
			m_RTData.m_LastTime[m_CurRTIndex] = RTData.m_LastTime;
			m_RTData.m_LastTimeLocal[m_CurRTIndex] = RTData.m_LastTimeLocal;
			m_RTData.m_OpenInt[m_CurRTIndex] = RTData.m_OpenInt;

			m_CurRTIndex++;
		}
	}

	private void OnRTTick(ref OECRTData RTData)
	{
		AddRTTick(ref RTData);
	}

	private void ResetDOMRow(ref OECDOMRowArr rows, int r)
	{
		rows.Ask[r] = 0.0;
		rows.AskSize[r] = 0;
		rows.Bid[r] = 0.0;
		rows.BidSize[r] = 0;
		rows.MarketMaker[r] = "";
		rows.bDepthL2[r] = 0;
	}

	/// <summary>
	/// Values of 1 or more return their integer part; smaller values count decimals from their
	/// string form, e.g. 0.01 gives 2 and 1E-05 gives 5.
	/// </summary>
	private int GetNumDigits(double MinTick)
	{
		if(MinTick >= 1)
			return (int)MinTick;

		string s = MinTick.ToString();
		int p = s.IndexOf("E-");
		if(-1 != p)
			return int.Parse(s.Substring(p + 2));
		return s.Length-2;
	}

	/// <summary>
	/// Scales, rounds and unscales, e.g. 1.23456 with 3 digits gives 1.235; Math.Round with no mode
	/// rounds exact midpoints to even.
	/// </summary>
	double _Round(double n, int nd)
	{
		double m = Math.Pow(10, nd);
		return Math.Round(n * m) / m;
	}

	double GetPrice(double price, int num_digs)
	{
		double new_price = _Round(price, num_digs);
		return new_price;
	}


	/// <summary>
	/// Directory.CreateDirectory creates every missing level and does nothing when the folder
	/// exists.
	/// </summary>
	private static string EnsurePathExists(string s)
	{
		Directory.CreateDirectory(s);
		return s;
	}

    /// <summary>
    /// Allocates every parallel array at the same length; an exception such as running out of
    /// memory returns false.
    /// </summary>
    bool CreateRTArr(long Count)
    {
        try
        {
            m_RTData = new OECRTDataArr();
            m_RTData.m_ContractID = new string[Count];
            m_RTData.m_Ask = new double[Count];
            m_RTData.m_Bid = new double[Count];
            m_RTData.m_Last = new double[Count];
            m_RTData.m_AskVol = new int[Count];
            m_RTData.m_BidVol = new int[Count];
            m_RTData.m_LastVol = new int[Count];
            m_RTData.m_Change = new double[Count];
            m_RTData.m_ChangePercent = new double[Count];
            m_RTData.m_Open = new double[Count];
            m_RTData.m_High = new double[Count];
            m_RTData.m_Low = new double[Count];
            m_RTData.m_Prev = new double[Count];
            m_RTData.m_TotalVol = new int[Count];
            m_RTData.m_LastTime = new DateTime[Count];
            m_RTData.m_LastTimeLocal = new DateTime[Count];
            m_RTData.m_OpenInt = new int[Count];
            return true;
        }
        catch(Exception /*ex*/) {}
        return false;
    }

	/// <summary>
	/// Only resets flags; the tables, log and timer are created later by CheckCreated when Connect
	/// runs.
	/// </summary>
	public OBNOVEXClass()
	{
		bOptListRequested = false;
		m_RTTimer = null;
		m_CurRTIndex = 0;
		ContrInfoRequested = false;
		bLoginCompleted = false;
		bTradingConnLost = false;
		bNeedSendConnected = false;
		bNeedReplayPnL = false;
		bNeedReplayOrders = false;
		bNeedReplayClosedOrders = false;
		bAccountListRequested = false;
		ReplayTimeout = 0;
		bConnecting = false;
		m_ErrorStatus = false;
		m_bRemotingClosed = false;
		ResetConnStatus();
		bOrderQueryStart = false;
		bClosedOrderQueryStart = false;
		bNotAllowedBrand = false;
	}

	private void ResetConnStatus()
	{
	}

	/// <summary>
	/// Tries up to ten log names, adding suffixes _1 to _9 when an earlier file cannot be opened.
	/// Creates each shared table once, resets the streamed symbol list and pending task on every
	/// call, and sets the current directory to the host executable's folder.
	/// </summary>
	private bool CheckCreated()
	{
		if(m_LogFile == null)
		{
			for(int i = 0; i<10; i++)
			{
				String fileName = GetLogFileName("odaserverproxy", i);
				try
				{
					m_LogFile = new StreamWriter(fileName);
					m_LogFile.AutoFlush = true;
				}
				catch(Exception /*ex*/)
				{
					continue;
				}
				break;
			}
		}
		rt_symbols = "";
		if (IntOrderIDToGWID == null) {
			IntOrderIDToGWID = new Hashtable ();
		}
		if (OrderOriginalIDs == null) {
			OrderOriginalIDs = new Hashtable ();
		}
		if (IntOrderIDToOriginalID == null) {
			IntOrderIDToOriginalID = new Hashtable ();
		}
		if (OriginalIDToIntOrderID == null) {
			OriginalIDToIntOrderID = new Hashtable ();
		}
		
		if (InModifStateOrdersIDs == null) {
			InModifStateOrdersIDs = new Hashtable ();
		}
		if (ExternalOrderIDs == null) {
			ExternalOrderIDs = new Hashtable ();
		}
		if (CancellingOrderList == null) {
			CancellingOrderList = new Hashtable ();
		}
		if (ModifyingOrderList == null) {
			ModifyingOrderList = new Hashtable ();
		}
		
		if (QueryOpenOrdersIDs == null) {
			QueryOpenOrdersIDs = new Hashtable ();
		}
		if (QueryClosedOrdersIDs == null) {
			QueryClosedOrdersIDs = new Hashtable ();
		}
		if (InProcOrderIDs == null) {
			InProcOrderIDs = new Hashtable ();
		}
		if (MPReqs == null) {
			MPReqs = new Hashtable ();
		}
		if (CurPrices == null) {
			CurPrices = new Hashtable ();
		}
		if (CurDOMPrices == null) {
			CurDOMPrices = new Hashtable ();
		}

		if (IncorrectContrs == null) {
			IncorrectContrs = new Hashtable ();
		}
		if (ExpiredContrs == null) {
			ExpiredContrs = new Hashtable ();
		}
		if (DOMContr == null) {
			DOMContr = new Hashtable ();
		}
		if (PosContr == null) {
			PosContr = new Hashtable ();
		}
		if (ReqContrsToFullNames == null) {
			ReqContrsToFullNames = new Hashtable ();
		}
		if (ReqContrsToInstruments == null) {
			ReqContrsToInstruments = new Hashtable ();
		}
		if (NeedSubscribeContrs == null) {
			NeedSubscribeContrs = new Hashtable ();
		}
		
		if (ReqFullNamesToContrs == null) {
			ReqFullNamesToContrs = new Hashtable ();
		}
		if (ReqFullNamesToRTContrs == null) {
			ReqFullNamesToRTContrs = new Hashtable ();
		}
		if (ReqInfoContrs == null) {
			ReqInfoContrs = new Hashtable ();
		}
		if (HistReqIDs == null) {
			HistReqIDs = new Hashtable ();
		}
		if (ActiveOrderParams == null) {
			ActiveOrderParams = new Hashtable ();
		}
		if (PrevSessOrderParams == null) {
			PrevSessOrderParams = new Hashtable ();
		}
		if (PosChangedEvents == null) {
			PosChangedEvents = new Hashtable ();
		}
		if (FilledOrders == null) {
			FilledOrders = new Hashtable ();
		}
		if (LastOrderStates == null) {
			LastOrderStates = new Hashtable ();
		}
		if (DOMInstrs == null) {
			DOMInstrs = new Hashtable ();
		}
		if (HTReqs == null) {
			HTReqs = new Hashtable ();
		}

		if(null == last_hbeat) {
			last_hbeat = new RestApi.DataTypes.Heartbeat();
		}

		if(PrevPositions == null) {
			PrevPositions = new Hashtable();
		}

		if(PrevAccounts == null) {
			PrevAccounts = new Hashtable();
		}

		if(LastTrans == null) {
			LastTrans = new Hashtable();
		}

		if(NeedUpdateAccounts == null) {
			NeedUpdateAccounts = new Hashtable();
		}

		if(NeedUpdateOrders == null) {
			NeedUpdateOrders = new Hashtable();
		}

		if(null == SpecSymbolSettings) {
			SpecSymbolSettings = new Hashtable ();
		}

		InitSymbolSettings();
			
		subscr_task = new SubscribeTask();

		CreateRTArr(UPDATE_TICK_COUNT);

		if (m_RTTimer == null) {
			m_RTTimer = new System.Windows.Forms.Timer ();
			m_RTTimer.Interval = 50;
			SubscribeEvents ();
		}

		Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
		return true;
	}

    /// <summary>
    /// The folder comes from a value under the current user's Software\TS Support\BugSlayer key, or
    /// LocalApplicationData when that is missing or empty, followed by the host's company, product
    /// and version. The file name adds a UTC timestamp and, for i above 0, a numeric suffix.
    /// </summary>
    private string GetLogFileName(string Name, int i)
    {
        String sLogDir = null;
        try
        {
            using(RegistryKey local = Registry.CurrentUser.OpenSubKey("Software", true))
            using(RegistryKey SubKey = local.OpenSubKey("TS Support\\BugSlayer"))
            {
                sLogDir = (String)SubKey.GetValue("BugSlayer\\Log Directory");
            }
        }
        catch(Exception /*e*/) {}
        String s_myDLL_After_ProgramFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

        if(sLogDir == null)
            sLogDir = s_myDLL_After_ProgramFiles;
        else if(sLogDir.Length == 0)
            sLogDir = s_myDLL_After_ProgramFiles;

        sLogDir = sLogDir.TrimEnd(('\\'));

        sLogDir = sLogDir + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.CompanyName + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductName + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion + @"\Logs\" + Name;
        EnsurePathExists(sLogDir);
        DateTime utcdt = DateTime.UtcNow;
        String sDateTime = utcdt.ToString("MMddyyyy HH_mm_ss");
        String s = sLogDir + @"\" + Name + "_" + sDateTime + (0 == i ? "" : "_" + i) + ".log";
        return s;
    }

    /// <summary>
    /// With no persistent log open, each message opens the "odaserver" file in append mode, writes
    /// and closes it again; all exceptions are swallowed so logging cannot throw into callers.
    /// </summary>
    private void Log(string msg)
    {
        try
        {
			bool bCreatedTmpFile = false;
            if(m_LogFile == null)
			{
				string logName = GetLogFileName("odaserver", 0);
				try
				{
					m_LogFile = new StreamWriter(logName, true);
					m_LogFile.AutoFlush = true;
					bCreatedTmpFile = true;
				}
				catch(Exception)
				{}
			}
			DateTime utcdt = DateTime.UtcNow;
            if(m_LogFile != null)
                m_LogFile.WriteLine(utcdt + "." + utcdt.Millisecond + ": " + msg);
			if(bCreatedTmpFile)
			{
				m_LogFile.Close();
				m_LogFile = null;
			}
        }
        catch(Exception /*ex*/) {}
    }

}
}
