/*
 * Connects a host trading application, reached through COM, to a REST brokerage API. It logs in,
 * loads accounts and instruments, streams prices, serves history requests, and places, modifies
 * and cancels orders, answering the host through its events. A 50 ms Windows Forms timer drives
 * nearly all the work: OnTimedEvent runs replay checks, subscription changes, account polling and
 * history requests on fixed tick multiples, and flushes buffered price ticks on every tick. REST
 * callbacks are marshalled with Invoke onto the thread that created a hidden Control; the timer
 * and that Control are both created in CheckCreated, so the handlers and the timer share one
 * thread. Most state lives in static tables that CheckCreated allocates, so Connect must run
 * before the timer or any callback reads them. Orders are tracked by the host's internal ids and
 * the broker's ids through paired maps, and per-order state events are suppressed unless something
 * changed.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using RestApi20;
using RestApi20.DataTypes;
using RestApi20.Communications;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ProductPathInfo;

namespace OBNOVEX
{
    /// <summary>
    /// The class is exposed to COM with no generated class interface, so COM clients work through
    /// ITS_APIInterface and receive events through the ITS_APIEvents source interface named in
    /// ComSourceInterfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("D7BA8802-D9C4-4714-B7C7-559F0169D55C")]
    [ComSourceInterfaces(typeof(ITS_APIEvents))]
    [ClassInterface(ClassInterfaceType.None)]

    public sealed class MELDADEX20_APIClass : ITS_APIInterface
    {
        /// <summary>
        /// A contract symbol of "*" matches every instrument in RequestContractList, and
        /// RequestContracts refuses it.
        /// </summary>
        private const string SYMLIST_ALL = "*";
        /// <summary>
        /// Counts timer ticks since load. OnTimedEvent uses its remainder to run work every 10, 15,
        /// 200 and 305 ticks. It is static, so every instance in the process shares it.
        /// </summary>
        private static int timer_n = 0;
        /// <summary>
        /// Counts the periodic position and order-list refreshes. After five of them the refresh
        /// period in OnTimedEvent drops from every 30 ticks to every 10.
        /// </summary>
        private static int numPosReqs = 0;
        /// <summary>
        /// Total history subscriptions started since load. While it is below ten, StartHTReqs
        /// starts only one request per call.
        /// </summary>
        private static int numHTReq = 0;
        /// <summary>
        /// Once at least ten history requests have been started, StartHTReqs stops a call after
        /// more than this many starts, so at most seven start per call.
        /// </summary>
        private const int maxHTReqCount = 6;
        private const int INVALID_ACCOUNT_ID = -1;
        private const int INVALID_TRANS_ID = -1;
        private const double INVALID_PRICE = 0.0;
        /// <summary>
        /// Starting capacity of the tick buffer and the step by which ExpRTArr grows it. UpdateRT
        /// recreates the buffer at this size once it has grown past 5000 entries.
        /// </summary>
        private const long UPDATE_TICK_COUNT = 1000;

        /// <summary>
        /// Equals 2^31, one more than Int32.MaxValue. It is written into the account
        /// net-liquidation and open-P/L fields of events where this code supplies no figure.
        /// </summary>
        private const Int64 NO_VAL = 2147483648;
        private const Int64 NO_VAL1 = Int32.MinValue;
        private const Int64 INVALID_ORDER_ID = -1;
        private const int INVALID_INDEX_ID = -1;
        private const int INVALID_QUERY_ID = -1;
        private const double NO_PRICE = -1.0;
        private const int INVALID_REQUEST_ID = -1;

        /// <summary>
        /// The number of timer ticks CheckNeedReplay waits after StartReplay for RequestAccountList
        /// before replaying anyway. At the 50 ms interval this is about one second.
        /// </summary>
        private const int REPLAY_TIMEOUT = 20;

        private const string ORDER_TAG_INT_ID = "INT_ID";
        private const string ORDER_TAG_CONTR_NAME = "CONTR_NAME";
        private const string TRANS_TYPE_UPDATE = "ORDER_UPDATE";
        /// <summary>
        /// Sent as positionFill in every new order body that GetOrderRequestBody builds.
        /// </summary>
        private const string POSITION_FILL_TYPE = "REDUCE_FIRST";
        /// <summary>
        /// Prices are sent with at most five decimals and no trailing zeros. For example, 1.234567
        /// becomes "1.23457" and 1.2 becomes "1.2".
        /// </summary>
        private const string PRICE_FORMAT_STR = "0.#####";
        /// <summary>
        /// The transaction page size. When a response holds exactly this many transactions,
        /// _AccountTransactionsCallback treats the history as possibly incomplete and asks for
        /// more.
        /// </summary>
        private const int MAX_REQ_TRANS_COUNT = 50;
        /// <summary>
        /// At most this many accounts get a full update, a position refresh or an order-list
        /// refresh in one pass. Any remaining accounts wait for later passes.
        /// </summary>
        private static readonly int MAX_ACCOUNT_REQ_COUNT = 2;
        /// <summary>
        /// At most this many accounts get an account-details-only request in one UpdateAllEvents
        /// pass.
        /// </summary>
        private static readonly int MAX_ACCOUNT_DETAILS_REQ_COUNT = 2;
        private static string NOT_ALLOWED_REG_VALUE = "NotAllowedBrand";

        /// <summary>
        /// These are the return codes of the COM interface. Many methods start from a local 0,
        /// which equals RES_FAIL, and set RES_OK only on success.
        /// </summary>
        public const int RES_OK = 1;
        public const int RES_FAIL = 0;

        private const string CONN_ERROR = "CONNECTION ERROR";
        private const string API_NOT_STARTED = "API CANNOT BE STARTED";
        private const string API_DATA_UNAVAIL = "NOT ENABLED FOR RETRIEVING DATA";
        private const string API_ALREADY_STARTED = "ALREADY LOGGED IN";

	    /// <summary>
	    /// CheckCreated opens this file and keeps it open. While it is null, Log opens a file,
	    /// writes one line and closes it again for each message.
	    /// </summary>
	    private StreamWriter m_LogFile;

        private static Hashtable PosChangedEvents = null;
        /// <summary>
        /// Maps an account id to a Hashtable of instrument internal name to Position_v2 from the
        /// last snapshot. UpdatePositions uses it to detect closed positions, and
        /// UpdatePrevPositions re-sends from it.
        /// </summary>
        private static Hashtable PrevPositions = null;

        private Hashtable MPReqs;
        /// <summary>
        /// Set by StartReplay for P/L or all replay types. CheckNeedReplay consumes it by reloading
        /// the account list.
        /// </summary>
        private bool bNeedReplayPnL;

        /// <summary>
        /// Collects paged transaction responses for one account, keyed and sorted by transaction
        /// id, until _AccountTransactionsCallback replays them. prev_trans_id is the id that paging
        /// must reach; it stays INVALID_TRANS_ID until the first page arrives.
        /// </summary>
        public class TransactionHistory
        {
            public TransactionHistory()
            {
                prev_trans_id = INVALID_TRANS_ID;
                trans = new SortedDictionary<long, Transaction_v2>();
            }
            public long prev_trans_id { get; set; }
            public SortedDictionary<long, Transaction_v2> trans { get; set; }
        }

        /// <summary>
        /// Holds the instruments from the last UpdateInstrumentList. Every lookup between display
        /// name and internal name scans this list from the start, and the first match wins.
        /// </summary>
        private List<Instrument_v2> instr_list;

        /// <summary>
        /// Maps a history request id to its OECHistoryRequestParams. An entry stays from
        /// RequestHistory until a response is delivered or the subscription call fails.
        /// </summary>
        private static Hashtable HTReqs = null;
        /// <summary>
        /// Holds the history request ids already sent to the REST layer, so StartHTReqs does not
        /// send them twice.
        /// </summary>
        private static Hashtable StartedHTReqs = null;
        /// <summary>
        /// Holds the history request ids whose response timed out or came back with no candle
        /// lists. StartHTReqs unsubscribes them and lets them be sent again.
        /// </summary>
        private static Dictionary<int, int> NeedResendHTReqs;

        /// <summary>
        /// Set by RequestAccountList. Until it is set, CheckNeedReplay counts down ReplayTimeout
        /// before doing any replay.
        /// </summary>
        private bool bAccountListRequested;

        /// <summary>
        /// Maps an account id to the last account event built from an account-details response.
        /// UpdatePrevPositions copies cash, open P/L and currencies from it.
        /// </summary>
        private static Hashtable PrevAccounts = null;
        /// <summary>
        /// Holds the accounts flagged for a full update (details, positions and transactions) on
        /// the next UpdateAllEvents pass. NeedUpdateAccount adds to it, and UpdateAllEvents removes
        /// an account once its request is sent.
        /// </summary>
        private static Hashtable NeedUpdateAccounts = null;
        /// <summary>
        /// Maps an account id to its TransactionHistory, which accumulates transaction pages across
        /// repeated requests.
        /// </summary>
        private static Dictionary<int, TransactionHistory> NeedUpdateAccountTrans = null;
        /// <summary>
        /// Holds the accounts that already got a full update in the current rotation.
        /// UpdateAllEvents clears it when every flagged account has been served, so the rotation
        /// starts over.
        /// </summary>
        private static Hashtable UpdatedAccounts = null;
        /// <summary>
        /// Holds the accounts that already got a details-only request in the current rotation. It
        /// is cleared when a pass sends no details request.
        /// </summary>
        private static Hashtable UpdatedDetailsAccounts = null;
        /// <summary>
        /// Holds the accounts already covered by UpdateOrderList since its last non-continuing
        /// call.
        /// </summary>
        private static Hashtable UpdatedOrderAccounts = null;
        /// <summary>
        /// Holds the accounts already covered by UpdatePositions since its last non-continuing
        /// call.
        /// </summary>
        private static Hashtable UpdatedPositionAccounts = null;

        /// <summary>
        /// Holds the accounts from the last GetAccountList call. GetAccountID uses the first
        /// account for instrument, price and history requests.
        /// </summary>
        private List<Account_v2> acc_list;
        /// <summary>
        /// Lists the internal names of the price-streamed instruments, joined by "%2C", which is
        /// the URL-encoded comma. It is empty when nothing is subscribed.
        /// </summary>
        private string rt_symbols;

        /// <summary>
        /// Holds the last price-stream heartbeat. Its need_reconnect flag is set by _ErrorCallback
        /// and consumed by OnTimedEvent.
        /// </summary>
        private Heartbeat last_hbeat;
        /// <summary>
        /// Holds the last order-stream heartbeat. Its need_reconnect flag triggers a full reconnect
        /// in OnTimedEvent.
        /// </summary>
        private Heartbeat last_order_hbeat;
        /// <summary>
        /// Local time at which the last price heartbeat arrived. OnTimedEvent declares the price
        /// stream lost when this is more than three minutes old.
        /// </summary>
        private DateTime last_hbeat_time;
        /// <summary>
        /// Local time at which the last order heartbeat arrived. OnTimedEvent declares the order
        /// connection lost when this is more than 30 seconds old.
        /// </summary>
        private DateTime last_order_hbeat_time;

        /// <summary>
        /// Holds pending stream changes that TryResolve carries out later. A non-empty unsubscribe
        /// list waits two seconds after update_time, so a burst of subscriptions is merged into one
        /// unsubscribe and one subscribe.
        /// </summary>
        public class SubscribeTask
        {
            public DateTime update_time;
            public SubscribeTask()
            {
                update_time = DateTime.UtcNow;
                unsubscribe_symbols = "";
                subscribe_symbols = "";
                need_resubscribe_orders = false;
            }
            public string unsubscribe_symbols { get; set; }
            public string subscribe_symbols { get; set; }
            public bool need_resubscribe_orders { get; set; }
        }
        /// <summary>
        /// Created once in CheckCreated. NewInstrument, ReSubscribeSymbols and ReSubscribeOrders
        /// fill it, and TryResolve empties it.
        /// </summary>
        private SubscribeTask subscr_task;

        /// <summary>
        /// Maps a display name to the last OECRTData tick. It is used for open P/L and by
        /// SendCurrentPrices, and StartReconnect clears it.
        /// </summary>
        private static Hashtable CurPrices = null;
        private static Hashtable CurDOMPrices = null;
        /// <summary>
        /// Holds the contracts with an active DOM subscription, added by Subscribe and removed by
        /// Unsubscribe.
        /// </summary>
        private static Hashtable DOMContr = null;
        private static Hashtable PosContr = null;
        private static Hashtable ReqContrsToFullNames = null;
        /// <summary>
        /// Maps a display name to its Instrument_v2, filled by UpdateInstrumentList.
        /// GetContractByString reads only this table, so after CancelRTSubscriptions clears it no
        /// contract resolves until the instrument list is loaded again.
        /// </summary>
        private static Hashtable ReqContrsToInstruments = null;
        /// <summary>
        /// When Subscribe finds a contract here, it skips the contract-data reply, and then removes
        /// the entry.
        /// </summary>
        private static Hashtable NeedSubscribeContrs = null;
        private static Hashtable ReqFullNamesToContrs = null;
        private static Hashtable ReqFullNamesToRTContrs = null;
        /// <summary>
        /// Holds the symbols waiting for a contract-status report. TryResolve reports and removes
        /// them. While it is non-empty, the price-heartbeat timeout check is also active.
        /// </summary>
        private static Hashtable ReqInfoContrs = null;

        private static Hashtable HistReqIDs = null;
        private static Hashtable IncorrectContrs = null;
        /// <summary>
        /// IsNoRTContract checks this table together with the incorrect-contract table; a symbol
        /// found in either is refused by Subscribe and PlaceOrder.
        /// </summary>
        private static Hashtable ExpiredContrs = null;
        private static Hashtable DOMInstrs = null;
        /// <summary>
        /// Maps an account id to the transaction ids already turned into state events from the
        /// real-time stream. _AccountTransactionsCallback skips each of these once and removes it.
        /// </summary>
        private static Dictionary<int, Dictionary<long, int>> HandledRTtransIDs;

        private bool ContrInfoRequested;
        /// <summary>
        /// A column-wise buffer of ticks waiting to be sent. UpdateRT sends it in one
        /// OnPriceChanged call per timer tick.
        /// </summary>
        private OECRTDataArr m_RTData;
        /// <summary>
        /// Guards m_RTData and m_CurRTIndex in AddRTTick and UpdateRT.
        /// </summary>
        private object rt_lock = new object();
        /// <summary>
        /// The index of the next free slot in m_RTData. It is reset to 0 after each flush.
        /// </summary>
        private int m_CurRTIndex = 0;
        /// <summary>
        /// The 50 ms timer that drives OnTimedEvent. Connect enables it and Disconnect disables it.
        /// </summary>
        private System.Windows.Forms.Timer m_RTTimer = null;

        private RealTimeCalcManager20 realTimeCalcManager = null;

        /// <summary>
        /// Maps an internal order id to an SOrderInfo (contract and order parameters). PlaceOrder
        /// treats an existing entry as a request to modify rather than place.
        /// </summary>
        private static Hashtable ActiveOrderParams = null;

        /// <summary>
        /// Maps an internal order id to a broker order id. GetBrokerIDByIntID reads it.
        /// </summary>
        private static Hashtable IntOrderIDToOriginalID = null;
        /// <summary>
        /// Maps an account id string to a table of broker order id to internal order id, so the
        /// same broker id can appear under different accounts.
        /// </summary>
        private static Dictionary<string, Dictionary<long, long>> OriginalIDToIntOrderID = null;

        /// <summary>
        /// Holds internal order ids that CheckNotProcOrders drops from LastOrderStates before
        /// reloading the account list.
        /// </summary>
        private static Hashtable InProcOrderIDs = null;
        /// <summary>
        /// Maps the new id from a client-extension modify transaction to the earlier client order
        /// id. GetOrderInfoByIntID uses it to find parameters stored under the old id.
        /// </summary>
        private static Dictionary<long, long> ExtClientModify = null;

        private static DateTime m_LastOrderStateTime;
        private static DateTime m_LastUpdateOrderStates;
        private static DateTime m_LastOrderPlaceTime;
        /// <summary>
        /// Maps an internal order id to the last OECOrderStateEvent sent to the host.
        /// IsNoChangesState compares against it, and SendFinalStatus removes the entry.
        /// </summary>
        private static Hashtable LastOrderStates = null;
        /// <summary>
        /// Maps an account id to the broker order ids seen in transactions that matched no known
        /// order. UpdateOrderInList fetches and reports them, then clears the table.
        /// </summary>
        private static Dictionary<int, Dictionary<long, int>> NeedUpdateOrders = null;

        /// <summary>
        /// Maps a display name to exchange, currency and candle-alignment settings for named
        /// non-forex instruments. InitSymbolSettings fills it.
        /// </summary>
        private static Hashtable SpecSymbolSettings = null;
        /// <summary>
        /// Maps an internal instrument name to a TransPLInfo that accumulates the realized P/L of
        /// fills.
        /// </summary>
        private static Hashtable ContrRealizedPL = null;

        /// <summary>
        /// Maps an account id to the last processed transaction id, which UpdateAllEvents sends as
        /// the starting point of the next account update. UpdateOrderList seeds it from the
        /// account's lastTransactionID.
        /// </summary>
        private static Hashtable LastTrans = null;
        private bool bNeedReplayOrders;
        private bool bNeedReplayClosedOrders;
        /// <summary>
        /// The local time after which CheckNeedReplay replays orders. A value with year 1 means no
        /// time is set.
        /// </summary>
        private DateTime dtNeedReplayAfterTime;
        /// <summary>
        /// The ticks left before CheckNeedReplay replays without waiting for RequestAccountList.
        /// </summary>
        private long ReplayTimeout;

        private static bool bOrderQueryStart;
        private static bool bClosedOrderQueryStart;

        /// <summary>
        /// Runs the re-authorization dialog off the timer thread. StopAuthThread replaces it with a
        /// fresh, unstarted Thread each time.
        /// </summary>
        private static Thread AuthThread = null;

        private Rest20 rest_api;

        private bool m_ErrorStatus;
        private bool m_bRemotingClosed;
        private OECConnectParams ConnParams;

        private bool bOptListRequested;
        private bool bLoginCompleted;
        private bool bTradingConnLost;
        private bool bNeedSendConnected;
        private bool bConnecting;
        private bool bNotAllowedBrand;

        /// <summary>
        /// A hidden control created in CheckCreated. Invoke on it runs each REST callback on the
        /// thread that created it and blocks the calling thread until the handler returns.
        /// </summary>
        private System.Windows.Forms.Control m_Events;
        /// <summary>
        /// A re-entry guard for OnTimedEvent. It is static, so it is shared by all instances.
        /// </summary>
        private static bool bInTimer = false;

        /// <summary>
        /// The next scheduled re-authorization time. DateTime.MinValue means that UpdateReAuthTime
        /// has not computed one yet.
        /// </summary>
        private DateTime ReAuthTime;

        /// <summary>
        /// Static, because the static AuthThreadFunc sets it from the auth thread after a
        /// successful re-login. The timer reads and clears it in CheckNeedReSubscribe.
        /// </summary>
        private static bool bNeedReSubscribe;
        private static bool bNeedOrderReSubscribe;

        /// <summary>
        /// The timer handler. Each piece of periodic work runs when timer_n is a multiple of its
        /// period. At the 50 ms interval these periods are about 0.5 s (resolve subscriptions and
        /// poll accounts), 0.75 s (history), 10 s (stale orders) and 15 s (real-time calcs,
        /// re-auth, resubscribe). Any exception from the body is swallowed.
        /// </summary>
        private void OnTimedEvent(Object source, EventArgs e)
        {
            // Skips this tick if the previous one has not finished. The flag is always cleared at
            // the end, because exceptions in the body are caught before that point.
            if (bInTimer)
            {
                return;
            }
            bInTimer = true;
            try
            {
                // Runs on every tick, so a replay requested through StartReplay starts at most one
                // tick after ReplayTimeout expires.
                CheckNeedReplay();

                // About every 500 ms: carries out pending stream changes, retries timed-out
                // history requests, and sends the next round of account updates.
                if ((timer_n % 10) == 0)
                {
                    TryResolve();

                    CheckTimeotedHTRequests();
                    UpdateAllEvents();
                }

                // About every 10 s: drops the cached states of orders stuck in processing and
                // reloads the account list.
                if ((timer_n % 200) == 0)
                {
                    CheckNotProcOrders();
                }

                if ((timer_n % 305) == 0)
                {
                    if (ConnParams.m_bCalcStatusLine)
                    {
                        UpdateRealTimeCalcs();
                    }

                    // When the scheduled re-auth time has passed, restarts the auth thread so the
                    // login dialog runs again. Otherwise it re-reads the schedule from the
                    // registry, where a change takes effect on a later pass.
                    if (UpdateReAuthTime())
                    {
                        StopAuthThread();
                        StartAuthThread();
                    }
                    else
                    {
                        UpdateReAuthTimeFromReg();
                    }

                    // Order resubscription is checked before symbol resubscription. Both wait
                    // until acc_list is loaded.
                    CheckNeedOrderReSubscribe();
                    CheckNeedReSubscribe();
                }

                // About every 750 ms, sends waiting history requests and resends timed-out ones.
                if ((timer_n % 15) == 0)
                {
                    StartHTReqs();
                }

                // Flushes the buffered ticks on every tick, so each price reaches the host within
                // about one timer interval.
                UpdateRT();

                // Set by Connect after a successful logon. The first tick after that publishes the
                // account list and flags every account for a full update, and the account
                // callbacks then complete the login.
                if (bNeedSendConnected)
                {
                    bNeedSendConnected = false;
                    UpdateAccountList(true);
                }
                else if (bLoginCompleted)
                {
                    DateTime curr_time = DateTime.Now;

                    // If the clock went back below either stored heartbeat time, both are reset to
                    // now. Otherwise the subtraction would give negative spans, and no loss would
                    // be detected until the clock caught up.
                    if (curr_time < last_hbeat_time || curr_time < last_order_hbeat_time)
                    {
                        last_order_hbeat_time = last_hbeat_time = curr_time;
                    }
                    else
                    {
                        // A price heartbeat gap of more than three minutes counts as a loss only
                        // while something is subscribed or waiting for contract info; an idle
                        // stream sends nothing to watch.
                        bool bConnLost = (rt_symbols.Length > 0 || ReqInfoContrs.Count > 0) && last_hbeat_time.Ticks > 0 && (curr_time - last_hbeat_time) > new TimeSpan(0, 0, 3 * 60);
                        // The order stream has a stricter limit: more than 30 seconds without a
                        // heartbeat counts as a lost connection.
                        bool bOrderConnLost = last_order_hbeat_time.Ticks > 0 && (curr_time - last_order_hbeat_time) > new TimeSpan(0, 0, 30);
                        // An order-stream loss tears everything down through StartReconnect, while
                        // a price-stream loss below only schedules a resubscription. The order
                        // case is checked first, so it wins when both happen.
                        if (bOrderConnLost || last_order_hbeat.need_reconnect)
                        {
                            ResetHeartbeatTime();
                            Log("CONNECTION_LOST");
                            StartReconnect();
                        }
                        else if (bConnLost || last_hbeat.need_reconnect)
                        {
                            last_hbeat.need_reconnect = false;
                            UpdateHeartbeatTime();
                            bNeedReSubscribe = true;
                            Log("NEED_RESUBSCR!!!");
                        }
                        else if ((timer_n % (numPosReqs < 5 ? 30 : 10)) == 0)
                        {
                            numPosReqs++;
                            UpdatePositions(true);
                            UpdateOrderList(true);
                        }
                    }
                }

            }
            catch (Exception) { }

            // Counts the tick even when the body threw, so the periodic schedule keeps moving.
            timer_n++;

            bInTimer = false;
        }

        /// <summary>
        /// Carries out a symbol resubscription requested by the auth thread or by the heartbeat
        /// check. While acc_list is null the flag stays set, so it runs on a later pass.
        /// </summary>
        private void CheckNeedReSubscribe()
        {
            if (bNeedReSubscribe)
            {
                if (acc_list != null)
                {
                    bNeedReSubscribe = false;
                    ReSubscribeSymbols();
                }
            }
        }
        /// <summary>
        /// Like CheckNeedReSubscribe, but for the order stream. It only marks subscr_task, and
        /// TryResolve does the actual resubscription.
        /// </summary>
        private void CheckNeedOrderReSubscribe()
        {
            if (bNeedOrderReSubscribe)
            {
                if (acc_list != null)
                {
                    bNeedOrderReSubscribe = false;
                    ReSubscribeOrders();
                }
            }
        }

        private void CheckTimeotedHTRequests()
        {
            if (rest_api != null)
            {
                rest_api.CheckTimeotedHTRequests();
            }
        }

        /// <summary>
        /// Sends account requests in rotation, so no pass sends more than two full updates or two
        /// details-only requests. A flagged account in NeedUpdateAccounts gets a full update with
        /// callbacks for details, positions and transactions, starting from its LastTrans id. An
        /// unflagged account gets at most a details request, and its cached positions are sent
        /// again. The outer loop runs at most twice: it repeats only when the first pass started
        /// nothing because every flagged account had already been served, and it clears
        /// UpdatedAccounts so those accounts can be served again.
        /// </summary>
        private void UpdateAllEvents()
        {
            if (acc_list == null)
            {
                return;
            }

            int updatedAccCount = 0;
            int updatedDetailsCount = 0;
            for (; ; )
            {
                foreach (Account_v2 a in acc_list)
                {
                    // Skips, for this pass, any account for which the REST layer's
                    // CheckTimeotedAndTryUpdate returns true.
                    if (rest_api.CheckTimeotedAndTryUpdate(a.id))
                    {
                        continue;
                    }
                    if (!NeedUpdateAccounts.ContainsKey(a.accountId))
                    {
                        // Details-only requests skip accounts already served by a full update or
                        // by a details request in this rotation, and are capped at two per pass.
                        if (updatedDetailsCount < MAX_ACCOUNT_DETAILS_REQ_COUNT && !UpdatedDetailsAccounts.ContainsKey(a.accountId) && !UpdatedAccounts.ContainsKey(a.accountId))
                        {
                            updatedDetailsCount++;
                            var callbacks = new AccountCallbacks();
                            callbacks.account_details_callback = AccountDetailsCallback;
                            rest_api.UpdateAccount(a.id, 0, callbacks);
                            UpdatedDetailsAccounts[a.accountId] = a.accountId;
                        }
                        // Re-sends the last known positions with fresh open P/L from CurPrices,
                        // even when no new data was requested.
                        UpdatePrevPositions(a.accountId);
                    }
                    else if (!UpdatedAccounts.ContainsKey(a.accountId))
                    {
                        updatedAccCount++;
                        // The third flagged account ends the foreach; it and any later ones keep
                        // their flag for the next pass.
                        if (updatedAccCount > MAX_ACCOUNT_REQ_COUNT)
                        {
                            break;
                        }
                        // An account with no LastTrans entry asks for updates starting from
                        // transaction id 0.
                        long last_transID = 0;
                        if (LastTrans.ContainsKey(a.accountId))
                        {
                            last_transID = (long)LastTrans[a.accountId];
                        }
                        Log("UpdateAllEvents Start AID= " + a.accountId + " next_trans_id= " + last_transID);
                        var callbacks = new AccountCallbacks();
                        callbacks.account_details_callback = AccountDetailsCallback;
                        callbacks.account_positions_callback = AccountPositionsCallback;
                        callbacks.account_transactions_callback = AccountTransactionsCallback;
                        callbacks.request_completed_callback = RequestCompletedCallback;
                        rest_api.UpdateAccount(a.id, last_transID, callbacks);
                        // The flag is removed as soon as the request is sent.
                        // _AccountTransactionsCallback sets it again if more transaction pages are
                        // needed.
                        NeedUpdateAccounts.Remove(a.accountId);
                        UpdatedAccounts[a.accountId] = a.accountId;
                        Log("UpdateAllEvents Finish next_trans_id= " + last_transID);
                    }
                }
                // When no full update was sent, an empty terminating position event is still sent
                // so the host sees the batch end.
                if (updatedAccCount == 0)
                {
                    SendMPsEnd();
                }
                if (updatedAccCount > 0 || UpdatedAccounts.Count == 0)
                {
                    break;
                }
                // Every flagged account was already served in this rotation, so the marker set is
                // cleared and the accounts are scanned again.
                UpdatedAccounts.Clear();
            }
            // Restarts the details rotation once every account has had its turn.
            if (updatedDetailsCount == 0)
            {
                UpdatedDetailsAccounts.Clear();
            }
        }

        /// <summary>
        /// Writes one transaction, with its order fields, to the log. A transaction without an
        /// order writes only its id, and an exception from the order accessors is logged instead of
        /// propagated.
        /// </summary>
        private void LogTransaction(Transaction_v2 t)
        {
            if (t.GetOrder() == null)
            {
                Log("ORDER_NULL!!!!! ID= " + t.id);
                return;
            }

            try
            {
                Log("==================================");
                Log("TRANSACTION: ID= " + t.id + " ORDER_ID= " + t.GetOrder().GetID() + " ORDER_INT_ID= " + t.GetOrder().GetIntID() + " AID= " + t.GetOrder().AccountID() + " s= " + t.GetOrder().Instrument() + " SIZE= " + t.GetOrder().Qty() + " type= " + t.type + " TIME= " + t.GetOrder().Time() + " PRICE= " + t.GetOrder().Price() + " QTY= " + t.GetOrder().Qty() + " AvgPrice= " + t.GetOrder().AvgPrice() + " FilledQty= " + t.GetOrder().FilledQty() + " expiry= " + t.GetOrder().GTDTime());
            }
            catch (Exception e)
            {
                Log("ORDER_LOG exc= " + e.Message);
            }
        }

        private void LogOrderResponse(IOrderProperties order_response)
        {
            Log("==================================");
            Log("ORDER_RESPONSE: s= " + order_response.Instrument() + " price= " + order_response.Price() + " qty= " + order_response.Qty() + " time= " + order_response.Time());
        }

        private void LogOrderEvent(IOrderProperties order, string EventName, string sAddInfo)
        {
            Log(EventName + ": OriginalID= " + order.GetID() + " PRICE= " + order.Price() + " UNITS= " + order.Qty() + " EXPIRY= " + order.GTDTime() + " " + sAddInfo);
        }
        private void LogOrderEvent(Order_v2 order, string EventName, string sAddInfo)
        {
            Log(EventName + ": OriginalID= " + order.id + " PRICE= " + order.GetPrice() + " UNITS= " + order.GetQty() + " EXPIRY= " + order.GetExpiry() + " " + sAddInfo);
        }
        /// <summary>
        /// Logs a transaction event. As with LogTransaction, a transaction without an order logs
        /// only its id.
        /// </summary>
        private void LogOrderEvent(Transaction_v2 tr, string EventName, string sAddInfo)
        {
            if (tr.GetOrder() == null)
            {
                Log("TRANS_ORDER_NULL!!!!! ID= " + tr.GetID());
                return;
            }

            try
            {
                Log(EventName + ": TransID= " + tr.GetID() + " ORDER_ID= " + tr.batchID + " PRICE= " + tr.GetOrder().Price() + " UNITS= " + tr.GetOrder().Qty() + " " + sAddInfo);
            }
            catch (Exception e)
            {
                Log("TRANS_ORDER_LOG exc= " + e.Message);
            }
        }
        private void LogOrderEvent(OrderResponse_v2 order, string EventName, string sAddInfo)
        {
            Log(EventName + ": OriginalID= " + order.order.id + " PRICE= " + order.order.GetPrice() + " " + sAddInfo);
        }

        /// <summary>
        /// Appends a line to the log with a UTC timestamp. The milliseconds are appended as a plain
        /// number, so 7 ms prints as ".7". Any failure is ignored, so logging never throws.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                bool bCreated = false;
                // When CheckCreated did not keep a file open, opens one just for this message in
                // append mode.
                if (m_LogFile == null)
                {
                    string LogFileName = GetLogFileName("odaserver", 0);
                    try
                    {
                        m_LogFile = new StreamWriter(LogFileName, true);
                        m_LogFile.AutoFlush = true;
                        bCreated = true;
                    }
                    catch (Exception) { }
                }
                DateTime DT = DateTime.UtcNow;
                if (m_LogFile != null)
                {
                    m_LogFile.WriteLine(DT + "." + DT.Millisecond + ": " + msg);
                }
                // Closes a file that this call opened, so no handle stays open between messages.
                if (bCreated)
                {
                    m_LogFile.Close();
                    m_LogFile = null;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing level and does nothing when the folder
        /// exists, so it can be called on every file name request.
        /// </summary>
        private static string EnsurePathExists(string s)
        {
            System.IO.Directory.CreateDirectory(s);
            return s;
        }

        /// <summary>
        /// Builds a log path of the form
        /// &lt;base&gt;\&lt;company&gt;\&lt;product&gt;\&lt;version&gt;\Logs\&lt;Name&gt;\&lt;Name&gt;_&lt;MMddyyyy
        /// HH_mm_ss&gt;[_i].log. The company, product and version come from the running
        /// executable's version info. The base folder comes from a registry value, or from
        /// LocalApplicationData when that value is missing, empty or unreadable. An index i of 0
        /// adds no suffix.
        /// </summary>
        private string GetLogFileName(string Name, int i)
        {
            string LogPath = null;

            try
            {
                using (RegistryKey RK = Registry.CurrentUser.OpenSubKey("Software", true))
                using (RegistryKey RKF = RK.OpenSubKey("IxteTo\\BugSlayer"))
                {
                    LogPath = (string)RKF.GetValue("BugSlayer\\Log Directory");
                }
            }
            catch (Exception) { }

            String LocalAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            if (LogPath == null)
            {
                LogPath = LocalAppDataPath;
            }
            else
            {
                if (LogPath.Length == 0)
                {
                    LogPath = LocalAppDataPath;
                }
            }
            // Trailing backslashes are removed so the joined path has no doubled separator.
            LogPath = LogPath.TrimEnd(new char[] { '\\' });
            String FullPath = LogPath
                  + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.CompanyName
                  + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductName
                  + @"\" + Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion
                  + @"\Logs\"
                  + Name;
            // Creates the log folder before a file is opened in it.
            EnsurePathExists(FullPath);

            String CurTime = DateTime.UtcNow.ToString("MMddyyyy HH_mm_ss");
            // Names include the time only to the second. Two calls in the same second with the
            // same index therefore give the same name, and Log's append mode shares that file.
            String FileName = FullPath + @"\" + Name + "_" + CurTime + (0 == i ? "" : "_" + i) + ".log";
            return FileName;
        }

        /// <summary>
        /// A seven-character name with '_' at position 3 is treated as a currency pair, and its
        /// quote currency is returned: "EUR_USD" gives "USD". Names containing "_XAU" or "_XAG" and
        /// all other names go to GetSymbolCurrency.
        /// </summary>
        private string GetCurrency(string instr_name)
        {
            if ((7 == instr_name.Length) && (-1 == instr_name.IndexOf("_XAU")) && (-1 == instr_name.IndexOf("_XAG")) && ('_' == instr_name[3]))
            {
                return instr_name.Substring(4);
            }
            return GetSymbolCurrency(instr_name);
        }
        /// <summary>
        /// Exchange from SpecSymbolSettings for the named instruments. Every other instrument
        /// reports "FOREX".
        /// </summary>
        private string GetExchange(Instrument_v2 c)
        {
            if (SpecSymbolSettings.ContainsKey(c.displayName))
            {
                return ((SymbolSpecSettings)SpecSymbolSettings[c.displayName]).m_Exchange;
            }
            else
            {
                return "FOREX";
            }
        }
        /// <summary>
        /// Daily candle alignment sent with history requests. Instruments without a
        /// SpecSymbolSettings entry use 17.
        /// </summary>
        private int GetDailyAlignment(string instr_name)
        {
            if (SpecSymbolSettings.ContainsKey(instr_name))
            {
                return ((SymbolSpecSettings)SpecSymbolSettings[instr_name]).m_dailyAlignment;
            }
            else
            {
                return 17;
            }
        }
        /// <summary>
        /// Alignment time zone sent with history requests. Instruments without a SpecSymbolSettings
        /// entry use -5.
        /// </summary>
        private int GetAlignmentTimezone(string instr_name)
        {
            if (SpecSymbolSettings.ContainsKey(instr_name))
            {
                return ((SymbolSpecSettings)SpecSymbolSettings[instr_name]).m_alignmentTimezone;
            }
            else
            {
                return -5;
            }
        }
        /// <summary>
        /// Uses the three-letter suffix after the last '_' when there is one, for example "ABC_EUR"
        /// gives "EUR". Otherwise it uses the SpecSymbolSettings currency, and otherwise "USD".
        /// </summary>
        private string GetSymbolCurrency(string c)
        {
            int n = c.LastIndexOf('_');
            if (-1 != n)
            {
                string currency = c.Substring(n + 1);
                if (3 == currency.Length)
                {
                    return currency;
                }
            }
            if (SpecSymbolSettings.ContainsKey(c))
            {
                return ((SymbolSpecSettings)SpecSymbolSettings[c]).m_Currency;
            }
            return "USD";
        }

        /// <summary>
        /// Fills contract data for the host from an instrument. Every instrument is reported as a
        /// forex contract with contract size 1 and today's date as expiry. Returns false only if an
        /// exception occurs, and the fields set before it stay set.
        /// </summary>
        private bool GetContrData(Instrument_v2 c, ref OECContractData ContractData)
        {
            try
            {
                ContractData.m_Symbol = c.displayName;
                ContractData.m_BaseSymbol = ContractData.m_Symbol;
                ContractData.m_Type = OECContractType.ForexContract;
                ContractData.m_Description = ContractData.m_Symbol;
                ContractData.m_ExpDate = DateTime.Today;
                ContractData.m_Exchange = GetExchange(c);
                // Price scale is one more digit than the absolute pip location. A pipLocation of
                // -4 gives scale 5 and tick size 1/10^5 = 0.00001.
                ContractData.m_PriceScale = Math.Abs(c.pipLocation) + 1;
                ContractData.m_TickSize = 1.0 / Math.Pow(10.0, ContractData.m_PriceScale);
                ContractData.m_ContrSize = 1.0;
                ContractData.m_Strike = 0;
                ContractData.m_bPut = false;
                ContractData.m_ID = 0;
                return true;
            }
            catch (Exception)
            {
                ;
            }
            return false;
        }
        /// <summary>
        /// Linear search by display name. Returns RES_OK and sets the internal name on a match, and
        /// returns 0 with the ref argument untouched otherwise.
        /// </summary>
        private int GetSymbolInternalName(string strContract, ref string strInternalName)
        {
            int iRet = 0;
            foreach (Instrument_v2 c in instr_list)
            {
                if (c.displayName == strContract)
                {
                    strInternalName = c.instrument;
                    iRet = RES_OK;
                    break;
                }
            }
            return iRet;
        }
        /// <summary>
        /// The reverse of GetSymbolInternalName. When no instrument matches, strContract keeps
        /// whatever the caller passed in, often "".
        /// </summary>
        private int GetSymbolDisplayName(string strInternalName, ref string strContract)
        {
            int iRet = 0;

            foreach (Instrument_v2 c in instr_list)
            {
                if (c.instrument == strInternalName)
                {
                    strContract = c.displayName;
                    iRet = RES_OK;
                    break;
                }
            }
            return iRet;
        }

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

        /// <summary>
        /// Answers a readiness query at once. A resolved contract gets contract data and a ready
        /// status. An unknown contract gets a not-ready status, and a lookup is queued unless one
        /// is already waiting, so TryResolve can later report it ready. Always returns RES_OK.
        /// </summary>
        public int IsContractReady(string strContract)
        {
            Instrument_v2 c = null;

            if (RES_OK == GetContractByString(strContract, ref c))
            {
                OECContractData ContractData = new OECContractData();

                if (GetContrData(c, ref ContractData))
                {
                    OnContractData(ContractData);
                }

                OnContractStatus(strContract, strContract, true);
            }
            else
            {
                if (!ReqInfoContrs.ContainsKey(strContract))
                {
                    RequestContracts(strContract);
                }
                Log("OnContractStatusFALSE strContract= " + strContract);
                OnContractStatus(strContract, "", false);
            }
            return RES_OK;
        }

        /// <summary>
        /// Returns the segment between the last two dots: "A.B.C" gives "B". With fewer than two
        /// dots the whole name comes back.
        /// </summary>
        private string GetRootByName(string contr_name)
        {
            string sRoot = contr_name;

            int lastPart = contr_name.LastIndexOf('.');
            if (-1 != lastPart)
            {
                int prevPart = contr_name.LastIndexOf('.', lastPart - 1);
                if (-1 != prevPart)
                {
                    sRoot = contr_name.Substring(prevPart + 1, lastPart - prevPart - 1);
                }
            }
            return sRoot;
        }
        /// <summary>
        /// Joins the last two dot-separated segments: "A.B.C" gives "BC". With one dot only the
        /// part after it is returned, and with none the name is returned unchanged.
        /// </summary>
        private string GetMCContrName(string contr_name)
        {
            string sRoot = contr_name;

            int lastPart = contr_name.LastIndexOf('.');
            if (-1 != lastPart)
            {
                sRoot = contr_name.Substring(lastPart + 1);
                int prevPart = contr_name.LastIndexOf('.', lastPart - 1);
                if (-1 != prevPart)
                {
                    sRoot = contr_name.Substring(prevPart + 1, lastPart - prevPart - 1) + sRoot;
                }
            }
            return sRoot;
        }
        /// <summary>
        /// Returns everything up to and including the second-to-last dot: "A.B.C" gives "A.". With
        /// fewer than two dots the whole name comes back.
        /// </summary>
        private string GetSymbolPrefix(string contr_name)
        {
            string sPrefix = contr_name;

            int lastPart = contr_name.LastIndexOf('.');
            if (-1 != lastPart)
            {
                int prevPart = contr_name.LastIndexOf('.', lastPart - 1);
                if (-1 != prevPart)
                {
                    sPrefix = contr_name.Substring(0, prevPart + 1);
                }
            }
            return sPrefix;
        }

        /// <summary>
        /// Looks up a contract only in ReqContrsToInstruments, which UpdateInstrumentList fills.
        /// Returns RES_OK only when a non-null instrument is stored under the name.
        /// </summary>
        public int GetContractByString(string strContract, ref Instrument_v2 c)
        {
            int iRet = 0; // not found

            if (!ReqContrsToInstruments.ContainsKey(strContract))
            {
                return RES_FAIL;// not found
            }
            try
            {
                c = (Instrument_v2)ReqContrsToInstruments[strContract];
                if (c != null)
                {
                    iRet = RES_OK;
                }
            }
            catch (Exception) { }

            return iRet;
        }

        public int RequestPositionInfo(string strContract)
        {
            int iRet = 0;
            return iRet;
        }

        /// <summary>
        /// Records what to replay; CheckNeedReplay does the work on later timer ticks after the
        /// ReplayTimeout wait. Orders replay also clears LastOrderStates, so every order is
        /// reported again even if unchanged.
        /// </summary>
        public int StartReplay(OECReplayType ReplayType)
        {
            Log("StartReplay: ReplayType= " + ReplayType);
            ReplayTimeout = REPLAY_TIMEOUT;
            if ((OECReplayType.ReplayType_PnL == ReplayType) || (OECReplayType.ReplayType_All == ReplayType))
            {
                bNeedReplayPnL = true;
            }
            if ((OECReplayType.ReplayType_Orders == ReplayType) || (OECReplayType.ReplayType_All == ReplayType))
            {
                LastOrderStates.Clear();
                bNeedReplayOrders = true;
            }
            return RES_OK;
        }

        /// <summary>
        /// Converts a broker position into a host position event. The size is the sum of long and
        /// short units. When both sides exist, the average price is their unit-weighted mean. A
        /// flat position keeps an average price of 0. Realized P/L comes from the position's
        /// resettable P/L.
        /// </summary>
        private OECAvgPositionChangedEvent GetPosInfo(int account, Position_v2 oda_pos)
        {
            OECAvgPositionChangedEvent PositionChangedEvent = new OECAvgPositionChangedEvent();
            GetSymbolDisplayName(oda_pos.instrument, ref PositionChangedEvent.m_Contract);
            if (oda_pos.longP != null)
            {
                PositionChangedEvent.m_Size += oda_pos.longP.units;
            }
            if (oda_pos.shortP != null)
            {
                PositionChangedEvent.m_Size += oda_pos.shortP.units;
            }
            PositionChangedEvent.m_OpenPL = oda_pos.unrealizedPL;
            PositionChangedEvent.m_Currency = GetCurrency(oda_pos.instrument);
            PositionChangedEvent.m_AccountCurrency = GetAccountCurrency(account);
            PositionChangedEvent.m_Account = GetAccountAliasByID(account);

            PositionChangedEvent.m_AvgOpenFillPrice = 0.0;
            if (PositionChangedEvent.m_Size != 0)
            {
                if (oda_pos.longP != null && oda_pos.shortP != null)
                {
                    // For example, long 100 units at 1.10 and short -50 units at 1.20 give size 50
                    // and an average of (110 - 60) / 50 = 1.0.
                    PositionChangedEvent.m_AvgOpenFillPrice = (oda_pos.longP.averagePrice * oda_pos.longP.units + oda_pos.shortP.averagePrice * oda_pos.shortP.units) / PositionChangedEvent.m_Size;
                }
                else if (oda_pos.longP != null)
                {
                    PositionChangedEvent.m_AvgOpenFillPrice = oda_pos.longP.averagePrice;
                }
                else if (oda_pos.shortP != null)
                {
                    PositionChangedEvent.m_AvgOpenFillPrice = oda_pos.shortP.averagePrice;
                }
            }

            PositionChangedEvent.m_RealizedPL = oda_pos.resettablePL;
            return PositionChangedEvent;
        }
        /// <summary>
        /// Fetches positions synchronously for one account and processes them. A null result leaves
        /// the cached snapshot unchanged.
        /// </summary>
        private void UpdatePositions(int account)
        {
            var positions = RestApi20.Rest20.GetPositions(GetAccountNameByID(account));
            if (positions != null)
            {
                UpdatePositions(account, positions);
            }
        }

        /// <summary>
        /// Sends one event per position, then zero-size events for instruments that were in the
        /// previous snapshot but are missing now. The new snapshot then replaces the old one. The
        /// terminating empty event is sent only when a previous snapshot existed, so the first load
        /// of an account sends none.
        /// </summary>
        private void UpdatePositions(int account, List<Position_v2> positions)
        {
            OECAvgPositionChangedEvent PositionChangedEvent = new OECAvgPositionChangedEvent();
            Hashtable oNew = new Hashtable();
            foreach (Position_v2 oda_pos in positions)
            {
                PositionChangedEvent = GetPosInfo(account, oda_pos);
                // Makes sure each held instrument is price-streamed, so later calls can compute
                // open P/L from CurPrices.
                NewInstrument(PositionChangedEvent.m_Contract);

                if (CurPrices.ContainsKey(PositionChangedEvent.m_Contract))
                {
                    OECRTData RTData = (OECRTData)CurPrices[PositionChangedEvent.m_Contract];
                    // Open P/L is marked to the side that would close the position. A long of 1000
                    // at 1.1000 with bid 1.1010 gives (1.1010 - 1.1000) × 1000 = 1.0, and a short
                    // uses the ask.
                    PositionChangedEvent.m_OpenPL = (PositionChangedEvent.m_Size < 0) ? ((RTData.m_Ask - PositionChangedEvent.m_AvgOpenFillPrice) * PositionChangedEvent.m_Size) : ((RTData.m_Bid - PositionChangedEvent.m_AvgOpenFillPrice) * PositionChangedEvent.m_Size);
                    OnAvgPositionChanged(PositionChangedEvent);
                }
                else if (PositionChangedEvent.m_Size == 0)
                {
                    PositionChangedEvent.m_OpenPL = 0;
                    OnAvgPositionChanged(PositionChangedEvent);
                }

                oNew[oda_pos.instrument] = oda_pos;
            }


            bool bSend = false;
            if (PrevPositions.ContainsKey(account))
            {
                bSend = true;
                Hashtable oOld = (Hashtable)PrevPositions[account];
                foreach (string s in oOld.Keys)
                {
                    // This instrument's position was closed since the last snapshot. A zero-size
                    // event carries the accumulated realized P/L from fills instead.
                    if (!oNew.ContainsKey(s))
                    {
                        OECAvgPositionChangedEvent posInfo = new OECAvgPositionChangedEvent();
                        posInfo.m_Account = GetAccountAliasByID(account);
                        posInfo.m_Currency = GetCurrency(s);
                        posInfo.m_AccountCurrency = GetAccountCurrency(account);
                        posInfo.m_RealizedPL = GetRealizedPL(s);
                        GetSymbolDisplayName(s, ref posInfo.m_Contract);
                        OnAvgPositionChanged(posInfo);
                    }
                }
            }
            PrevPositions[account] = oNew;
            if (bSend)
            {
                SendMPsEnd();
            }
        }
        /// <summary>
        /// Re-sends the account's cached positions with open P/L from the latest prices, followed
        /// by one account-level event. Nothing is sent for an account without a snapshot. Account
        /// fields are copied only when PrevAccounts has an entry.
        /// </summary>
        private void UpdatePrevPositions(int account)
        {
            OECAvgPositionChangedEvent PositionChangedEvent = new OECAvgPositionChangedEvent();
            if (!PrevPositions.ContainsKey(account))
            {
                return;
            }
            Hashtable oNew = (Hashtable)PrevPositions[account];
            OECAvgPositionChangedEvent accInfo = new OECAvgPositionChangedEvent();
            if (PrevAccounts.ContainsKey(account))
            {
                accInfo.m_Account = GetAccountAliasByID(account);
                accInfo.m_AccountCash = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_AccountCash;
                accInfo.m_AccountOpenPL = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_AccountOpenPL;
                accInfo.m_Currency = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_Currency;
                accInfo.m_AccountCurrency = ((OECAvgPositionChangedEvent)PrevAccounts[account]).m_AccountCurrency;
            }

            foreach (String oda_pos in oNew.Keys)
            {
                PositionChangedEvent = GetPosInfo(account, (Position_v2)oNew[oda_pos]);
                NewInstrument(PositionChangedEvent.m_Contract);

                if (CurPrices.ContainsKey(PositionChangedEvent.m_Contract))
                {
                    OECRTData RTData = (OECRTData)CurPrices[PositionChangedEvent.m_Contract];
                    PositionChangedEvent.m_OpenPL = (PositionChangedEvent.m_Size < 0) ? ((RTData.m_Ask - PositionChangedEvent.m_AvgOpenFillPrice) * PositionChangedEvent.m_Size) : ((RTData.m_Bid - PositionChangedEvent.m_AvgOpenFillPrice) * PositionChangedEvent.m_Size);
                    OnAvgPositionChanged(PositionChangedEvent);
                }
                else if (PositionChangedEvent.m_Size == 0)
                {
                    PositionChangedEvent.m_OpenPL = 0;
                    OnAvgPositionChanged(PositionChangedEvent);
                }
            }
            // Net liquidation and open P/L of the account event are both set to NO_VAL.
            accInfo.m_AccountNetLiq = accInfo.m_AccountOpenPL = NO_VAL;
            OnAvgPositionChanged(accInfo);
        }
        private void UpdatePrevPositions()
        {
            foreach (Account_v2 a in acc_list)
            {
                UpdatePrevPositions(a.accountId);
            }
        }
        /// <summary>
        /// Sends the event with empty account and contract and zero values that this code uses to
        /// end a batch of position updates.
        /// </summary>
        private void SendMPsEnd()
        {
            OECAvgPositionChangedEvent posInfo = new OECAvgPositionChangedEvent();

            posInfo.m_Account = "";
            posInfo.m_Contract = "";
            posInfo.m_Size = 0;
            posInfo.m_OpenPL = 0.0;
            posInfo.m_RealizedPL = 0.0;

            OnAvgPositionChanged(posInfo);
        }

        /// <summary>
        /// Refreshes positions for at most two accounts not yet covered. Passing false first clears
        /// the covered set. Once every account has been covered, later continuing calls only send
        /// the terminating event, until a call with false starts a new round.
        /// </summary>
        private void UpdatePositions(bool bContinue)
        {
            int updatedCount = 0;
            if (!bContinue)
            {
                UpdatedPositionAccounts.Clear();
            }
            foreach (Account_v2 a in acc_list)
            {
                if (!UpdatedPositionAccounts.ContainsKey(a.accountId))
                {
                    updatedCount++;
                    if (updatedCount > MAX_ACCOUNT_REQ_COUNT)
                    {
                        break;
                    }
                    Log("UpdatePositions AID= " + a.accountId);
                    UpdatedPositionAccounts[a.accountId] = a.accountId;
                    UpdatePositions(a.accountId);
                }
            }
            if (updatedCount == 0)
            {
                SendMPsEnd();
            }
        }

        /// <summary>
        /// Adds each ORDER_FILL transaction to its instrument's realized P/L. The total is reported
        /// when that position disappears from a snapshot. Other transaction types and transactions
        /// without an instrument are ignored.
        /// </summary>
        private void AddTransPL(Transaction_v2 t)
        {
            if (t.instrument != null)
            {
                if ("ORDER_FILL" == t.type)
                {
                    if (!ContrRealizedPL.ContainsKey(t.instrument))
                    {
                        ContrRealizedPL[t.instrument] = new TransPLInfo(0.0);
                    }
                    TransPLInfo c_pl = (TransPLInfo)ContrRealizedPL[t.instrument];
                    c_pl.AddTrans(t);
                    // The entry is written back after AddTrans, so the stored value is updated
                    // even if TransPLInfo is a value type.
                    ContrRealizedPL[t.instrument] = c_pl;
                    Log("ADD TRANS PL " + t.GetOrder().PL() + " s= " + t.instrument);
                }
            }
        }

        private double GetRealizedPL(string s)
        {
            double pl = 0.0;
            if (ContrRealizedPL.ContainsKey(s))
            {
                pl = ((TransPLInfo)ContrRealizedPL[s]).m_PL;
            }
            return pl;
        }

        /// <summary>
        /// Builds a key of the form "Account;Contract", or just the account when the contract is
        /// empty, for example "ACC1;EUR_USD".
        /// </summary>
        private string GetPosKey(string Contr, string Account)
        {
            if (Contr.Length == 0)
            {
                return Account;
            }
            else
            {
                return Account + ";" + Contr;
            }
        }

        private string GetPosKey(OECAvgPositionChangedEvent PositionChangedEvent)
        {
            return GetPosKey(PositionChangedEvent.m_Contract, PositionChangedEvent.m_Account);
        }

        /// <summary>
        /// Runs the handler on the thread that owns m_Events. Invoke blocks this stream thread
        /// until the handler returns.
        /// </summary>
        public void PriceCallback(List<Price_v2> pr)
        {
            m_Events.Invoke(new MethodInvoker(() => { _PriceCallback(pr); }));
        }

        /// <summary>
        /// Passes each price through the real-time calc manager, which returns zero or more ticks.
        /// The last tick becomes the cached price, and all of them are buffered for UpdateRT.
        /// Nothing is cached when no host is listening to OnPriceChanged.
        /// </summary>
        public void _PriceCallback(List<Price_v2> pr)
        {
            if (OnPriceChanged != null)
            {
                foreach (Price_v2 p in pr)
                {
                    string sSymbol = "";
                    GetSymbolDisplayName(p.instrument, ref sSymbol);
                    List<OECRTData> tickList = realTimeCalcManager.UpdateOnRealTime(sSymbol, p);
                    if (tickList.Count > 0)
                    {
                        CurPrices[sSymbol] = tickList.Last();
                        foreach (var tick in tickList)
                        {
                            OECRTData RTData = tick;
                            OnRTTick(ref RTData);
                        }
                    }
                }
            }
        }

        public void HistoryCallback(int id, List<CandleTrade> _ht, List<CandleAskBid> _ht_ask_bid, EHistoryRequestStatus status)
        {
            m_Events.Invoke(new MethodInvoker(() => { _HistoryCallback(id, _ht, _ht_ask_bid, status); }));
        }
        
        /// <summary>
        /// Finishes a history subscription. An ASYNC_COMPLETED status only tells the REST layer the
        /// request is done. A timeout, or a response with neither candle list, queues the id for
        /// StartHTReqs to resend. Otherwise the candles of the requested side are converted and
        /// delivered, and the request is dropped from both tables. Requests that belong to the
        /// real-time calc manager get the raw trade candles and raise no host event.
        /// </summary>
        public void _HistoryCallback(int id, List<CandleTrade> _ht, List<CandleAskBid> _ht_ask_bid, EHistoryRequestStatus status)
        {
            Log("HistoryCallback: id= " + id + " Status= " + status);
            if (EHistoryRequestStatus.ASYNC_COMPLETED == status)
            {
                Log("AsyncCompleted!!! id= " + id + " Status= " + status);
                rest_api.AddCompletedHTReq(id);
                return;
            }

            if (HTReqs.ContainsKey(id))
            {
                OECHistoryRequestParams HistoryRequestParams = (OECHistoryRequestParams)HTReqs[id];
                // The request stays in HTReqs and StartedHTReqs, so StartHTReqs can find and
                // resend it.
                if ((EHistoryRequestStatus.ASYNC_TIMEOUT == status) || ((_ht == null) && (_ht_ask_bid == null)))
                {
                    NeedResendHTReqs[id] = id;
                    return;
                }
                NeedResendHTReqs.Remove(id);
                var ht = new List<Candle>();
                OECDataInfo info = new OECDataInfo();
                info.m_Type = HistoryRequestParams.m_Type;
                info.m_Contract = HistoryRequestParams.m_Contract;
                info.m_bUpdatable = false;
                info.m_StartRange = HistoryRequestParams.m_StartTime;
                info.m_EndRange = HistoryRequestParams.m_FinishTime;
                info.m_ID = id;
                // Candles are taken from the midpoint fields for the plain history types, the ask
                // fields for Ask types, and the bid fields for Bid types, each with its own
                // m_Field code.
                switch (HistoryRequestParams.m_Type)
                {
                    case OECHistoryType.TickHistory:
                    case OECHistoryType.MinuteHistory:
                    case OECHistoryType.DayHistory:
                        GetTradeCandles(ref _ht, ref ht);
                        info.m_Field = 201;
                        break;
                    case OECHistoryType.AskTickHistory:
                    case OECHistoryType.AskMinuteHistory:
                    case OECHistoryType.AskDayHistory:
                        GetAskCandles(ref _ht_ask_bid, ref ht);
                        info.m_Field = 202;
                        break;
                    case OECHistoryType.BidTickHistory:
                    case OECHistoryType.BidMinuteHistory:
                    case OECHistoryType.BidDayHistory:
                        GetBidCandles(ref _ht_ask_bid, ref ht);
                        info.m_Field = 200;
                        break;
                }

                Log("CANDLES SIZE= " + ht.Count + " ID= " + id);
                if (realTimeCalcManager.IsCalcRequestID(id))
                {
                    Log("OnHistoryCallback id= " + id + " count= " + _ht.Count);
                    realTimeCalcManager.OnHistoryCallback(id, _ht);
                }
                else if (HistoryRequestParams.m_Type == OECHistoryType.TickHistory ||
                    HistoryRequestParams.m_Type == OECHistoryType.AskTickHistory ||
                    HistoryRequestParams.m_Type == OECHistoryType.BidTickHistory)
                {
                    // Tick requests are answered with several synthetic ticks per candle; see
                    // GetTicksData.
                    var oTickData = GetTicksData(ref ht);
                    OnTicksReceived(info, oTickData);
                }
                else
                {
                    var oBarData = GetBarsData(ref ht);
                    OnBarsReceived(info, oBarData);
                }
                HTReqs.Remove(id);
                StartedHTReqs.Remove(id);
            }
            else
            {
                Log("UNK HistoryCallback!!! id= " + id + " Status= " + status);
            }
        }

        public void HeartbeatCallback(Heartbeat hbeat)
        {
            m_Events.Invoke(new MethodInvoker(() => { _HeartbeatCallback(hbeat); }));
        }

        public void _HeartbeatCallback(Heartbeat hbeat)
        {
            // A heartbeat that arrives while need_reconnect is set is ignored. Replacing
            // last_hbeat would drop the flag before OnTimedEvent could act on it.
            if (hbeat != null && !last_hbeat.need_reconnect)
            {
                last_hbeat = hbeat;
                last_hbeat_time = DateTime.Now;
                Log("Heartbeat TIME= " + hbeat.heartbeat.time);
            }
        }
        public void OrderHeartbeatCallback(Heartbeat hbeat)
        {
            m_Events.Invoke(new MethodInvoker(() => { _OrderHeartbeatCallback(hbeat); }));
        }

        public void _OrderHeartbeatCallback(Heartbeat hbeat)
        {
            // The same guard as for price heartbeats, so a pending order-stream reconnect is not
            // lost.
            if (hbeat != null && !last_order_hbeat.need_reconnect)
            {
                last_order_hbeat = hbeat;
                last_order_hbeat_time = DateTime.Now;
                long last_transID = hbeat.heartbeat.last_trans_id;
                if (INVALID_TRANS_ID != last_transID && LastTrans.ContainsKey(hbeat.heartbeat.account))
                {
                    long prev_last_transID = (long)LastTrans[hbeat.heartbeat.account];
                }
                Log("OrderHeartbeat");
            }
        }

        public void LogCallback(string Text)
        {
            m_Events.Invoke(new MethodInvoker(() => { _LogCallback(Text); }));
        }
        public void _LogCallback(string Text)
        {
            Log(Text);
        }

        public void ErrorCallback(int ErrCode, string ErrText)
        {
            m_Events.Invoke(new MethodInvoker(() => { _ErrorCallback(ErrCode, ErrText); }));
        }

        /// <summary>
        /// Sorts REST errors by their text. Unauthorized errors clear the token and reconnect or
        /// fail the login. Rates-stream errors and connection errors only flag the matching
        /// heartbeat, so the timer can react. Only errors that fit none of these groups reach the
        /// host's OnError.
        /// </summary>
        public void _ErrorCallback(int ErrCode, string ErrText)
        {
            Log("ErrorCallback ErrCode= " + ErrCode + " ErrText= " + ErrText);
            if (IsUnauthError(ErrText))
            {
                bool bDemoMode = IsDemoMode(ConnParams);
                OnUnauthError(bDemoMode);
                return;
            }
            if (IsRatesError(ErrText))
            {
                last_hbeat.need_reconnect = true;
                return;
            }
            if (IsConnectionError(ErrText))
            {
                last_order_hbeat.need_reconnect = true;
                return;
            }
            if (OnError != null)
            {
                OnError(ErrText);
            }
        }

        public void TransactionCallback(List<Transaction_v2> tr)
        {
            m_Events.Invoke(new MethodInvoker(() => { _TransactionCallback(tr); }));
        }

        /// <summary>
        /// Handles real-time transactions. Every transaction adds its fill to realized P/L. A
        /// creation that produces a state event is remembered in HandledRTtransIDs, so the next
        /// transaction replay does not report it again. Any other transaction flags its account for
        /// a full update. An exception in one item skips only that item.
        /// </summary>
        public void _TransactionCallback(List<Transaction_v2> tr)
        {
            foreach (Transaction_v2 t in tr)
            {
                try
                {
                    // Transactions without an order carry nothing to report and are skipped.
                    if (t.GetOrder() == null)
                    {
                        continue;
                    }
                    int accountID = t.GetOrder().AccountID();

                    Log("TRANSACTION_RT: AID= " + accountID + " ID= " + t.GetOrder().GetID() + " s= " + t.GetOrder().Instrument() + " type= " + t.type + " PRICE= " + t.GetOrder().Price() + " UNITS= " + t.GetOrder().Qty() + " ORDER_ID= " + t.GetOrder().GetIntID());

                    AddTransPL(t);

                    if (t.IsCreated())
                    {
                        if (OnNewOrderState(t))
                        {
                            if (!HandledRTtransIDs.ContainsKey(accountID))
                            {
                                HandledRTtransIDs[accountID] = new Dictionary<long, int>();
                            }
                            if (HandledRTtransIDs.ContainsKey(accountID))
                            {
                                HandledRTtransIDs[accountID][t.GetID()] = accountID;
                            }
                        }
                    }
                    else
                    {
                        // Fills, cancels and other changes are not turned into events here. The
                        // account's next full update replays them through
                        // _AccountTransactionsCallback.
                        NeedUpdateAccount(t.account_Id());
                    }
                }
                catch (Exception) { }
            }
        }

        public void RequestCompletedCallback(string id)
        {
            m_Events.Invoke(new MethodInvoker(() => { _RequestCompletedCallback(id); }));
        }

        public void _RequestCompletedCallback(string id)
        {
            Log("RequestCompletedCallback: id= " + id);
            rest_api.AddCompletedAccountReq(id);
        }

        public void AccountDetailsCallback(string account, AccountResponse_v2 data)
        {
            m_Events.Invoke(new MethodInvoker(() => { _AccountDetailsCallback(account, data); }));
        }

        /// <summary>
        /// Stores and sends the account event for the account whose id matches the response's name.
        /// Receiving any account callback also completes the login when it is still pending.
        /// </summary>
        public void _AccountDetailsCallback(string account, AccountResponse_v2 data)
        {
            Log("AccountDetailsCallback: AID= " + account);
            CheckLoginCompleted();

            int aid = Account_v2.GetAccountIDByName(account);
            if (data != null)
            {
                foreach (var a in acc_list)
                {
                    if (a.id == account)   
                    {
                        OECAvgPositionChangedEvent accInfo = new OECAvgPositionChangedEvent();
                        InitAccountValue(ref accInfo, data.account);
                        // Accounts without a currency are reported in USD.
                        accInfo.m_Currency = a.currency != null ? a.currency : "USD";
                        accInfo.m_AccountCurrency = accInfo.m_Currency;
                        PrevAccounts[aid] = accInfo;
                        OnAvgPositionChanged(accInfo);
                        break;
                    }
                }
            }
        }

        public void AccountPositionsCallback(string account, PositionsResponse_v2 data)
        {
            m_Events.Invoke(new MethodInvoker(() => { _AccountPositionsCallback(account, data); }));
        }

        /// <summary>
        /// A null or empty positions response is treated as "no positions". Every instrument in the
        /// previous snapshot then gets a zero-size event.
        /// </summary>
        public void _AccountPositionsCallback(string account, PositionsResponse_v2 data)
        {
            Log("AccountPositionsCallback: AID= " + account);
            CheckLoginCompleted();

            int aid = Account_v2.GetAccountIDByName(account);
            var positions = new List<Position_v2>();
            if (data != null && data.positions != null && data.positions.Count > 0)
            {
                positions.AddRange(data.positions);
            }
            UpdatePositions(aid, positions);
        }

        public void AccountTransactionsCallback(string account, TransactionsResponse_v2 data)
        {
            m_Events.Invoke(new MethodInvoker(() => { _AccountTransactionsCallback(account, data); }));
        }

        /// <summary>
        /// Pages through an account's transactions and replays them in id order. Each page is
        /// merged into NeedUpdateAccountTrans. While a page comes back full, adds new ids, and
        /// still starts above the id to reach, the account is flagged again and the method returns
        /// to wait for the next page. Once paging ends, each stored transaction becomes a state
        /// event in ascending id order. Transactions already handled from the real-time stream and
        /// orders already mapped to internal ids are skipped.
        /// </summary>
        public void _AccountTransactionsCallback(string account, TransactionsResponse_v2 data)
        {
            Log("AccountTransactionsCallback: AID= " + account);
            CheckLoginCompleted();

            int aid = Account_v2.GetAccountIDByName(account);
            var trans = new List<Transaction_v2>();
            if (data != null && data.transactions != null && data.transactions.Count > 0)
            {
                trans.AddRange(data.transactions);
                // After the reversal, index 0 is treated as the newest id and the last index as
                // the oldest.
                trans.Reverse();
            }
            // Only accounts with a LastTrans entry are processed. UpdateOrderList creates that
            // entry, so a response that arrives before it does is dropped.
            if (trans != null && LastTrans.ContainsKey(aid))
            {
                long lastTransID = (long)LastTrans[aid] + 1;
                Log("UpdateOrderEvents LastTransID= " + lastTransID);
                if (!NeedUpdateAccountTrans.ContainsKey(aid))
                {
                    NeedUpdateAccountTrans[aid] = new TransactionHistory();
                }
                var history = NeedUpdateAccountTrans[aid].trans;
                Log("====================== UpdateOrderEvents AID= " + account);
                if (trans.Count > 0)
                {
                    long minTransID = lastTransID;
                    // The first page sets the id paging must reach (one past the old LastTrans)
                    // and moves LastTrans to the newest id, so the next request continues from
                    // there.
                    if (history.Count == 0)
                    {
                        NeedUpdateAccountTrans[aid].prev_trans_id = lastTransID;
                        LastTrans[aid] = trans[0].id;
                    }
                    else
                    {
                        long prev_trans_id = NeedUpdateAccountTrans[aid].prev_trans_id;
                        if (INVALID_TRANS_ID != prev_trans_id)
                        {
                            minTransID = prev_trans_id;
                        }
                    }
                    long lastTransIDFromResponse = trans[0].id;
                    long firstTransIDFromResponse = trans[trans.Count - 1].id;
                    bool bContinue = AddUpdateAccountTrans(aid, trans);
                    Log("UpdateOrderEvents: last_trans_id= " + lastTransIDFromResponse + " first_trans_id= " + firstTransIDFromResponse + " full_size= " + history.Count + " size= " + trans.Count + " MinTransID= " + minTransID);
                    // Example: with LastTrans 100, the target is 101. A first page of 50 new ids
                    // from 151 to 200 starts above 101, so another page is requested. A page with
                    // fewer than 50 ids, or one whose oldest id is at or below the target, ends
                    // paging.
                    if (bContinue && MAX_REQ_TRANS_COUNT == trans.Count && firstTransIDFromResponse > minTransID)
                    {
                        Log("CONTINUE_TRANS_REQ AID= " + aid);
                        NeedUpdateAccount(aid);
                        return;
                    }
                    // The history is copied and cleared before the replay, so an OnNewOrderState
                    // that triggers more account work starts from an empty buffer.
                    var sorted_trans = new SortedDictionary<long, Transaction_v2>(history);
                    history.Clear();
                    foreach (var t in sorted_trans.Values)
                    {
                        if (t.IsInitialized() && t.GetOrder() != null)
                        {
                            LogTransaction(t);
                            // Each real-time id is skipped once and then removed, so a later
                            // replay would process it again.
                            if (HandledRTtransIDs.ContainsKey(aid) && HandledRTtransIDs[aid].ContainsKey(t.GetID()))
                            {
                                HandledRTtransIDs[aid].Remove(t.GetID());
                                Log("Handled TransID= " + t.GetID());
                            }
                            else
                            {
                                // Transactions whose id is already mapped as a broker order id for
                                // the account are left to the order-list refresh.
                                if (IsBrokerOrderID(t.GetID(), "" + t.account_Id()))
                                {
                                    Log("Handled BrokerOrder ID= " + t.GetID());
                                    continue;
                                }
                                Log("OnNewOrderState START ID= " + t.GetID());
                                OnNewOrderState(t);
                                Log("OnNewOrderState FINISH ID= " + t.GetID());
                            }
                        }
                    }
                    LastTrans[account] = lastTransIDFromResponse;
                    Log("UpdateOrderEvents Finish id= " + lastTransIDFromResponse);
                }
            }
        }

        /// <summary>
        /// The first account callback after a connect finishes the login. It reloads the account
        /// list if none is held, and always reloads the instrument list.
        /// </summary>
        private void CheckLoginCompleted()
        {
            if (!bLoginCompleted)
            {
                OnLoginComplete();
                if (acc_list == null || acc_list.Count == 0)
                {
                    UpdateAccountList();
                }
                UpdateInstrumentList();
            }
        }

        public int RequestSymbolList(Int64 TransID, string strSymbol, string strExchange, OECContractType ContrType)
        {
            return RES_OK;
        }

        /// <summary>
        /// Reports contract data for every instrument whose upper-cased display name contains the
        /// requested symbol, or for all instruments when the symbol is "*". If nothing matched
        /// while instruments exist, the symbol gets a not-ready status. Returns 0 when disconnected
        /// or when nothing matched.
        /// </summary>
        public int RequestContractList(OECContractData ContractData)
        {
            int iRet = 0;
            if (RES_OK == IsConnected())
            {
                foreach (Instrument_v2 c in instr_list)
                {
                    string sDisplayName = "";
                    GetSymbolDisplayName(c.instrument, ref sDisplayName);
                    sDisplayName = sDisplayName.ToUpper();
                    // Matching is a case-insensitive substring test, so "usd" matches both
                    // "EUR/USD" and "USD/JPY"-style names.
                    if (SYMLIST_ALL == ContractData.m_Symbol || sDisplayName.Contains(ContractData.m_Symbol.ToUpper()))
                    {
                        OECContractData Contractinfo = new OECContractData();
                        bool bRet = GetContrData(c, ref Contractinfo);
                        if (bRet)
                        {
                            OnContractData(Contractinfo);
                            iRet = RES_OK;
                        }
                    }
                }
                if ((RES_OK != iRet) && (instr_list.Count > 0))
                {
                    OnContractStatus(ContractData.m_Symbol, ContractData.m_Symbol, false);
                }
            }
            return iRet;
        }

        /// <summary>
        /// Loads the fixed settings of the named non-forex instruments. GetExchange,
        /// GetSymbolCurrency, GetDailyAlignment and GetAlignmentTimezone read them back by display
        /// name. Calls before CheckCreated creates the table do nothing.
        /// </summary>
        private void InitSymbolSettings()
        {
            if (SpecSymbolSettings != null)
            {
                SpecSymbolSettings["Australia 200"] = new SymbolSpecSettings("ASX", "AUD", 17, -5);
                SpecSymbolSettings["UK 100"] = new SymbolSpecSettings("LSE", "GBP", 21, 0);
                SpecSymbolSettings["UK 10Y Gilt"] = new SymbolSpecSettings("LSE", "GBP", 18, 0);
                SpecSymbolSettings["Europe 50"] = new SymbolSpecSettings("EUREX", "EUR", 22, 1);
                SpecSymbolSettings["Bund"] = new SymbolSpecSettings("EUREX", "EUR", 22, 1);
                SpecSymbolSettings["Germany 30"] = new SymbolSpecSettings("EUREX", "EUR", 22, 1);
                SpecSymbolSettings["France 40"] = new SymbolSpecSettings("EUX", "EUR", 22, 1);
                SpecSymbolSettings["Netherlands 25"] = new SymbolSpecSettings("EUX", "EUR", 22, 1);
                SpecSymbolSettings["Swiss 20"] = new SymbolSpecSettings("EUREX", "CHF", 22, 1);
                SpecSymbolSettings["Hong Kong 33"] = new SymbolSpecSettings("HKEX", "HKD", 17, -5);
                SpecSymbolSettings["US 10Y T-Note"] = new SymbolSpecSettings("CBOT", "USD", 16, -6);
                SpecSymbolSettings["US 2Y T-Note"] = new SymbolSpecSettings("CBOT", "USD", 16, -6);
                SpecSymbolSettings["US 5Y T-Note"] = new SymbolSpecSettings("CBOT", "USD", 16, -6);
                SpecSymbolSettings["US T-Bond"] = new SymbolSpecSettings("CBOT", "USD", 16, -6);
                SpecSymbolSettings["US Wall St 30"] = new SymbolSpecSettings("CBOT", "USD", 16, -6);
                SpecSymbolSettings["Corn"] = new SymbolSpecSettings("CBOT", "USD", 14, -6);
                SpecSymbolSettings["Soybeans"] = new SymbolSpecSettings("CBOT", "USD", 14, -6);
                SpecSymbolSettings["Wheat"] = new SymbolSpecSettings("CBOT", "USD", 14, -6);
                SpecSymbolSettings["US Nas 100"] = new SymbolSpecSettings("CME", "USD", 17, -5);
                SpecSymbolSettings["US SPX 500"] = new SymbolSpecSettings("CME", "USD", 17, -5);
                SpecSymbolSettings["Japan 225"] = new SymbolSpecSettings("CME", "USD", 17, -5);
                SpecSymbolSettings["Natural Gas"] = new SymbolSpecSettings("NYMEX", "USD", 17, -5);
                SpecSymbolSettings["West Texas Oil"] = new SymbolSpecSettings("NYMEX", "USD", 17, -5);
                SpecSymbolSettings["Copper"] = new SymbolSpecSettings("NYMEX", "USD", 17, -5);
                SpecSymbolSettings["Palladium"] = new SymbolSpecSettings("NYMEX", "USD", 17, -5);
                SpecSymbolSettings["Platinum"] = new SymbolSpecSettings("NYMEX", "USD", 17, -5);
                SpecSymbolSettings["Brent Crude Oil"] = new SymbolSpecSettings("ICE", "USD", 18, -5);
                SpecSymbolSettings["Sugar"] = new SymbolSpecSettings("ICEUS", "USD", 17, -5);
                SpecSymbolSettings["US Russ 2000"] = new SymbolSpecSettings("ICEUS", "USD", 18, -5);
                SpecSymbolSettings["Singapore 30"] = new SymbolSpecSettings("SGX", "SGD", 17, -5);
            }
        }
        /// <summary>
        /// Reloads the instrument list for the first account and indexes it by display name.
        /// Entries are added or overwritten but never removed here. A null result keeps the old
        /// list out of instr_list and leaves the index untouched.
        /// </summary>
        private void UpdateInstrumentList()
        {
            instr_list = RestApi20.Rest20.GetInstruments(GetAccountID());
            if (instr_list == null)
            {
                Log("NULL instr_list");
                return;
            }
            foreach (Instrument_v2 c in instr_list)
            {
                ReqContrsToInstruments[c.displayName] = c;
                Log("Symbol= " + c.displayName + " pip= " + c.pipLocation);
            }
        }

        /// <summary>
        /// Resolves a symbol for the host. An empty symbol or "*" returns false. While disconnected
        /// the symbol is queued for TryResolve. A known symbol gets contract data. Expired or
        /// incorrect symbols, and symbols with no matching instrument, are reported as incorrect.
        /// The return value is true whenever the host has already been answered.
        /// </summary>
        private bool RequestContracts(string strSymbol)
        {
            bool bRes = false;
            if (((SYMLIST_ALL == strSymbol) || (strSymbol.Length == 0)))
            {
                return false;
            }
            if (RES_OK != IsConnected())
            {
                ReqInfoContrs[strSymbol] = strSymbol;
                return false;
            }
            Instrument_v2 Instr = null;
            if (RES_OK == GetContractByString(strSymbol, ref Instr))
            {
                OECContractData ContractData = new OECContractData();
                if (GetContrData(Instr, ref ContractData))
                {
                    OnContractData(ContractData);
                }
                return true;
            }
            if (IsNoRTContract(strSymbol))
            {
                OnIncorrectSymbol(strSymbol);
                return true;
            }
            bRes = NewInstrument(strSymbol);
            if (!bRes)
            {
                OnIncorrectSymbol(strSymbol);
                return true;
            }
            return bRes;
        }

        /// <summary>
        /// Only queues the request when the contract resolves to an internal name; StartHTReqs
        /// sends it later. A request with the same id replaces the earlier one.
        /// </summary>
        public int RequestHistory(OECHistoryRequestParams HistoryRequestParams)
        {
            int iRet = 0;

            Log("SubscribeSymbolHT_START: id= " + HistoryRequestParams.m_ID);
            string strInternalName = "";
            if (RES_OK == GetSymbolInternalName(HistoryRequestParams.m_Contract, ref strInternalName))
            {
                HTReqs[HistoryRequestParams.m_ID] = HistoryRequestParams;
                iRet = RES_OK;
            }
            else
            {
                Log("SubscribeSymbolHT_SYMBOL_ERR: id= " + HistoryRequestParams.m_ID);
            }
            return iRet;
        }

        /// <summary>
        /// Counts the synthetic ticks a candle expands into: one for the open, one each for a low
        /// and a high that differ from both open and close, and one for the close unless the candle
        /// is flat. O=1.0 H=1.3 L=0.9 C=1.2 gives 4, and O=H=L=C gives 1.
        /// </summary>
        private static int GetSecBarTickCount(Candle bar)
        {
            int num_tick = 1;
            if (bar.open != bar.low && bar.close != bar.low) num_tick++;
            if (bar.open != bar.high && bar.close != bar.high) num_tick++;
            if (bar.open != bar.close || num_tick>1) num_tick++;
            return num_tick;
        }
        /// <summary>
        /// Returns the price of synthetic tick num, consistent with GetSecBarTickCount. For O=1.0
        /// H=1.2 L=1.0 C=1.1 it gives three ticks: 1.0, then 1.2 (the low equals the open, so the
        /// high comes next), then 1.1.
        /// </summary>
        private static double GetSecBarPrice(Candle bar, int num)
        {
            switch (num)
            {
                case 0: return bar.open;
                case 1:
                    if (bar.open != bar.low && bar.close != bar.low)
                        return bar.low;
                    if (bar.open != bar.high && bar.close != bar.high)
                        return bar.high;
                    return bar.close;
                case 2:
                    if (bar.open == bar.low || bar.close == bar.low)
                        if (bar.open != bar.high && bar.close != bar.high)
                            return bar.close;
                    if (bar.open != bar.high && bar.close != bar.high)
                        return bar.high;
                    return bar.close;
                case 3:
                    return bar.close;
                default:
                    return bar.close;
            }
        }

        /// <summary>
        /// Expands every candle into its synthetic ticks in two passes: the first sizes the arrays
        /// and the second fills them. All ticks of a candle share its time, sizes are 0, and m_Type
        /// is left at its default.
        /// </summary>
        private static OECTickData GetTicksData(ref List<Candle> ht)
        {
            int iNum = 0;
            foreach (Candle b in ht)
                iNum += GetSecBarTickCount(b);
            var oTickData = new OECTickData();
            oTickData.m_Time = new System.DateTime[iNum];
            oTickData.m_Price = new double[iNum];
            oTickData.m_Size = new int[iNum];
            oTickData.m_Type = new int[iNum];
            int i = 0;
            foreach (Candle b in ht)
            {
                int num_tick = GetSecBarTickCount(b);
                for (int j = 0; j < num_tick; j++)
                {
                    oTickData.m_Time[i] = b.time;
                    oTickData.m_Size[i] = 0;
                    oTickData.m_Price[i] = GetSecBarPrice(b, j);
                    i++;
                }
            }
            return oTickData;
        }

        /// <summary>
        /// Copies candles into bar arrays. All volume fields are 0. The candle volume, truncated to
        /// int, goes into both m_Ticks and m_UpTicks, and m_DownTicks is 0.
        /// </summary>
        private static OECBarData GetBarsData(ref List<Candle> ht)
        {
            var oBarData = new OECBarData();
            oBarData.m_Time = new System.DateTime[ht.Count];
            oBarData.m_Open = new double[ht.Count];
            oBarData.m_High = new double[ht.Count];
            oBarData.m_Low = new double[ht.Count];
            oBarData.m_Close = new double[ht.Count];
            oBarData.m_Volume = new double[ht.Count];
            oBarData.m_UpVolume = new double[ht.Count];
            oBarData.m_DownVolume = new double[ht.Count];
            oBarData.m_Ticks = new int[ht.Count];
            oBarData.m_UpTicks = new int[ht.Count];
            oBarData.m_DownTicks = new int[ht.Count];
            int i = 0;
            foreach (Candle b in ht)
            {
                oBarData.m_Time[i] = b.time;
                oBarData.m_Open[i] = b.open;
                oBarData.m_High[i] = b.high;
                oBarData.m_Low[i] = b.low;
                oBarData.m_Close[i] = b.close;
                oBarData.m_UpVolume[i] = oBarData.m_Volume[i] = oBarData.m_DownVolume[i] = 0;
                oBarData.m_Ticks[i] = oBarData.m_UpTicks[i] = (int)b.volume;
                oBarData.m_DownTicks[i] = 0;
                i++;
            }

            return oBarData;
        }

        private static void GetTradeCandles(ref List<CandleTrade> _bars, ref List<Candle> bars)
        {
            foreach (CandleTrade b in _bars)
            {
                Candle bar = new Candle();
                bar.time = b.time;
                bar.open = b.openMid;
                bar.high = b.highMid;
                bar.low = b.lowMid;
                bar.close = b.closeMid;
                bar.volume = b.volume;
                bar.complete = b.complete;
                bars.Add(bar);
            }
        }

        private static void GetAskCandles(ref List<CandleAskBid> _bars, ref List<Candle> bars)
        {
            foreach (CandleAskBid b in _bars)
            {
                Candle bar = new Candle();
                bar.time = b.time;
                bar.open = b.openAsk;
                bar.high = b.highAsk;
                bar.low = b.lowAsk;
                bar.close = b.closeAsk;
                bar.volume = b.volume;
                bar.complete = b.complete;
                bars.Add(bar);
            }
        }

        private static void GetBidCandles(ref List<CandleAskBid> _bars, ref List<Candle> bars)
        {
            foreach (CandleAskBid b in _bars)
            {
                Candle bar = new Candle();
                bar.time = b.time;
                bar.open = b.openBid;
                bar.high = b.highBid;
                bar.low = b.lowBid;
                bar.close = b.closeBid;
                bar.volume = b.volume;
                bar.complete = b.complete;
                bars.Add(bar);
            }
        }

        /// <summary>
        /// Granularity codes for history requests: tick types use 5-second candles ("S5"), minute
        /// types "M1", and day types "D". Any other type gives "".
        /// </summary>
        private static string GetGranularity(OECHistoryType HTType)
        {
            string sGranularity = "";

            switch (HTType)
            {
                case OECHistoryType.TickHistory: 
                case OECHistoryType.AskTickHistory:
                case OECHistoryType.BidTickHistory:
                    sGranularity = "S5"; 
                    break;
                case OECHistoryType.MinuteHistory:
                case OECHistoryType.AskMinuteHistory:
                case OECHistoryType.BidMinuteHistory:
                    sGranularity = "M1"; 
                    break;
                case OECHistoryType.DayHistory:
                case OECHistoryType.AskDayHistory:
                case OECHistoryType.BidDayHistory:
                    sGranularity = "D"; 
                    break;
            }
            return sGranularity;
        }
        private static string GetCandleFmt(OECHistoryType HTType)
        {
            string sCandleFmt = "";

            switch (HTType)
            {
                case OECHistoryType.TickHistory:
                case OECHistoryType.MinuteHistory:
                case OECHistoryType.DayHistory:
                    sCandleFmt = "midpoint";
                    break;
                default:
                    sCandleFmt = "bidask";
                    break;
            }
            return sCandleFmt;
        }
        /// <summary>
        /// Candle format sent with history requests: "AB" for Ask and Bid types, "M" for the plain
        /// types, and "" otherwise.
        /// </summary>
        private static string GetCandleFmt2(OECHistoryType HTType)
        {
            string sCandleFmt = "";

            switch (HTType)
            {
                case OECHistoryType.AskTickHistory:
                case OECHistoryType.AskMinuteHistory:
                case OECHistoryType.AskDayHistory:
                    sCandleFmt = "AB";
                    break;
                case OECHistoryType.BidTickHistory:
                case OECHistoryType.BidMinuteHistory:
                case OECHistoryType.BidDayHistory:
                    sCandleFmt = "AB";
                    break;
                case OECHistoryType.TickHistory:
                case OECHistoryType.MinuteHistory:
                case OECHistoryType.DayHistory:
                    sCandleFmt = "M";
                    break;
            }
            return sCandleFmt;
        }

        /// <summary>
        /// Resends timed-out history requests and sends waiting ones. For each request it derives
        /// granularity, candle format and alignment, and clamps the end time to the server time of
        /// the last price heartbeat. A request the REST layer refuses is dropped from HTReqs
        /// without a reply to the host.
        /// </summary>
        private void StartHTReqs()
        {
            // Iterates over copies, so the tables can change inside the loop. Requests marked for
            // resend are unsubscribed and removed from the started set, and the second loop sends
            // them again.
            Dictionary<int, int> tmpReqs = new Dictionary<int, int>(NeedResendHTReqs);
            foreach (int id in tmpReqs.Keys)
            {
                Log("RESEND UNSUBSCRIBE START ID= " + id);
                rest_api.UnsubscribeSymbolHT(id);
                Log("RESEND AFTER UNSUBSCRIBE START ID= " + id);
                StartedHTReqs.Remove(id);
                Log("RESEND UNSUBSCRIBE FINISH ID= " + id);
            }

            Hashtable tmp_reqs = new Hashtable(HTReqs);
            int started_count = 0;
            foreach (int id in tmp_reqs.Keys)
            {
                if (StartedHTReqs.ContainsKey(id))
                {
                    continue;
                }
                OECHistoryRequestParams HistoryRequestParams = (OECHistoryRequestParams)tmp_reqs[id];
                string sGranularity = GetGranularity(HistoryRequestParams.m_Type);
                string strInternalName = "";
                if (RES_OK == GetSymbolInternalName(HistoryRequestParams.m_Contract, ref strInternalName))
                {
                    string candleFmt = GetCandleFmt2(HistoryRequestParams.m_Type);
                    int dailyAlignment = GetDailyAlignment(HistoryRequestParams.m_Contract);
                    int alignmentTimezone = GetAlignmentTimezone(HistoryRequestParams.m_Contract);
                    DateTime startTime = HistoryRequestParams.m_StartTime;
                    DateTime stopTime = HistoryRequestParams.m_FinishTime;
                    if (last_hbeat.heartbeat.IsTimeInited())
                    {
                        DateTime hbTime = last_hbeat.heartbeat.time.ToUniversalTime();
                        // The end time is only clamped when it lies past the heartbeat's server
                        // time.
                        if (stopTime > hbTime)
                        {
                            stopTime = hbTime;
                            TimeSpan hb_offs = DateTime.Now - last_hbeat_time;
                            int hb_offs_secs = hb_offs.Seconds;
                            // The heartbeat time is truncated to the minute (to the second for
                            // S5), and the seconds component of the time since that heartbeat
                            // arrived is added. Because TimeSpan.Seconds is 0 to 59, a heartbeat
                            // received 75 s ago at 10:15:42 gives 10:15:00 + 15 s = 10:15:15 for
                            // M1.
                            stopTime = new DateTime(stopTime.Year, stopTime.Month, stopTime.Day, stopTime.Hour, stopTime.Minute, "S5" == sGranularity ? stopTime.Second : 0).AddSeconds(hb_offs_secs);
                            if (stopTime <= startTime)
                            {
                                // Keeps the interval at least one second long when clamping moved
                                // the end to or before the start.
                                startTime = stopTime.AddSeconds(-1.0);
                            }
                            Log("SubscribeSymbolHT CORRECT_INTERVAL: id= " + HistoryRequestParams.m_ID + " Start= " + startTime + ", Finish= " + stopTime + " PrevStart= " + HistoryRequestParams.m_StartTime + " PrevFinish= " + HistoryRequestParams.m_FinishTime + " HBTime= " + hbTime + " hb_offs_secs= " + hb_offs_secs);
                        }
                    }
                    if (RES_OK == rest_api.SubscribeSymbolHT(HistoryRequestParams.m_ID, strInternalName, GetAccountID(), sGranularity, startTime, stopTime, candleFmt, dailyAlignment, alignmentTimezone, HistoryCallback))
                    {
                        Log("SubscribeSymbolHT: id= " + HistoryRequestParams.m_ID + " strInternalName= " + strInternalName + " AID= " + GetAccountID() + " granularity= " + sGranularity + " start= " + HistoryRequestParams.m_StartTime + " finish= " + HistoryRequestParams.m_FinishTime);
                        StartedHTReqs[id] = HistoryRequestParams;
                        numHTReq++;
                        started_count++;
                        // While fewer than ten history requests have been started since load, only
                        // one is sent per call.
                        if (numHTReq < 10)
                        {
                            break;
                        }
                        if (started_count > maxHTReqCount)
                        {
                            break;
                        }
                    }
                    else
                    {
                        Log("SubscribeSymbolHT_ERR: id= " + HistoryRequestParams.m_ID);
                        HTReqs.Remove(HistoryRequestParams.m_ID);
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the current account list to the host without flagging any updates, and marks
        /// the list as requested so CheckNeedReplay stops waiting.
        /// </summary>
        public int RequestAccountList()
        {
            int RetValue = UpdateAccountList(false);
            bAccountListRequested = true;
            return RetValue;
        }

        /// <summary>
        /// Returns the currency of the account with this numeric id, or "USD" when no account
        /// matches.
        /// </summary>
        public string GetAccountCurrency(int account)
        {
            Account_v2 a = GetAccountByNum(account);
            if (a != null)
            {
                return a.currency;
            }
            return "USD";
        }

        public Account_v2 GetAccountByNum(int account)
        {
            if (acc_list != null)
            {
                foreach (Account_v2 a in acc_list)
                {
                    if (a.accountId == account)
                    {
                        return a;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies alias, balance, unrealized P/L and resettable P/L into an account-level event,
        /// sets bit value 4 in its flags, and sets net liquidation to NO_VAL.
        /// </summary>
        private void InitAccountValue(ref OECAvgPositionChangedEvent pos_event, Account_v2 a)
        {
            pos_event.m_Account = a.alias;
            pos_event.m_AccountCash = a.balance;
            pos_event.m_AccountOpenPL = a.unrealizedPL;
            pos_event.m_RealizedPL = a.resettablePL;
            pos_event.m_Flags |= 4;
            pos_event.m_AccountNetLiq = NO_VAL;
        }

        /// <summary>
        /// Sends the account-level event for one account, using the given currency or "USD" when it
        /// is null.
        /// </summary>
        private void UpdateAccounts(int account, string currency)
        {
            Account_v2 a = GetAccountByNum(account);
            if (a != null)
            {
                OECAvgPositionChangedEvent accInfo = new OECAvgPositionChangedEvent();
                InitAccountValue(ref accInfo, a);
                accInfo.m_Currency = currency != null ? currency : "USD";
                accInfo.m_AccountCurrency = GetAccountCurrency(account);
                OnAvgPositionChanged(accInfo);
            }
        }

        private void UpdateAccounts()
        {
            foreach (Account_v2 a in acc_list)
            {
                UpdateAccounts(a.accountId, a.currency);
            }
        }

        /// <summary>
        /// Flags every loaded account for a full update. StartReconnect uses this, so the reconnect
        /// begins with complete account data.
        /// </summary>
        private void NeedUpdateAllAccounts()
        {
            if (acc_list != null && acc_list.Count > 0)
            {
                foreach (Account_v2 a in acc_list)
                {
                    NeedUpdateAccount(a.accountId);
                }
            }
        }

        /// <summary>
        /// Sends aliases (as both names and values) of all loaded accounts to the host. During the
        /// login step it also flags every account for a full update and starts fresh position and
        /// order-list rounds. Returns 0 when there are no accounts, and then sends nothing.
        /// </summary>
        private int UpdateAccountList(bool bOnLoginComplete)
        {
            int iRet = 0;

            if (acc_list.Count > 0)
            {
                string[] aRetNames = new string[acc_list.Count];
                string[] aRetValues = new string[acc_list.Count];
                int i = 0;
                foreach (Account_v2 r in acc_list)
                {
                    int id = r.accountId;
                    Log("ACCOUNT ID= " + id + " NAME= " + r.id + " ALIAS= " + r.alias);

                    aRetNames[i] = r.alias;
                    aRetValues[i] = r.alias;
                    if (bOnLoginComplete)
                    {
                        NeedUpdateAccount(id);
                    }
                    i++;
                }
                OnAccountList(aRetNames, aRetValues);
                if (bOnLoginComplete)
                {
                    UpdatePositions(false);
                    UpdateOrderList(false);
                }
                iRet = RES_OK;
            }
            return iRet;
        }

        private void UnsubscribeAccounts()
        {

        }

        /// <summary>
        /// Each of these lookups scans acc_list by numeric id or alias. When nothing matches, they
        /// return "" or 0.
        /// </summary>
        private string GetAccountNameByID(int AccountID)
        {
            if (acc_list != null)
            {
                foreach (Account_v2 a in acc_list)
                {
                    if (a.accountId == AccountID)
                    {
                        return a.id;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns 0 for an unknown alias. PlaceOrder then rejects the order through
        /// IsAccountExist, unless some account really has id 0.
        /// </summary>
        private int GetAccountIDByAlias(string AccountAlias)
        {
            if (acc_list != null)
            {
                foreach (Account_v2 a in acc_list)
                {
                    if (a.alias == AccountAlias)
                    {
                        return a.accountId;
                    }
                }
            }
            return 0;
        }

        private string GetAccountAliasByID(int AccountID)
        {
            if (acc_list != null)
            {
                foreach (Account_v2 a in acc_list)
                {
                    if (a.accountId == AccountID)
                    {
                        return a.alias;
                    }
                }
            }
            return "";
        }

        private bool IsAccountExist(int AccountID)
        {
            if (acc_list != null)
            {
                foreach (Account_v2 a in acc_list)
                {
                    if (a.accountId == AccountID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces acc_list with a fresh synchronous fetch. A null result sets acc_list to null,
        /// and IsConnected then reports disconnected.
        /// </summary>
        private void UpdateAccountList()
        {
            acc_list = RestApi20.Rest20.GetAccountList();
            if (acc_list == null)
            {
                Log("NULL acc_list");
                return;
            }
            Log("UpdateAccountList size= " + acc_list.Count);
        }

        /// <summary>
        /// The first account stands for the whole connection in instrument, price-stream and
        /// history requests.
        /// </summary>
        private string GetAccountID()
        {
            if (acc_list.Count <= 0)
            {
                return "";
            }
            return acc_list[0].id;
        }

        private int GetAccountNum()
        {
            if (acc_list.Count <= 0)
            {
                return INVALID_ACCOUNT_ID;
            }
            return acc_list[0].accountId;
        }

        private void NeedUpdateAccount(int AID)
        {
            NeedUpdateAccounts[AID] = AID;
        }
        /// <summary>
        /// Merges one page into the account's history by transaction id. Returns true only when at
        /// least one id was new: a page of ids 1..50 merged into a history already holding 1..50
        /// returns false, which ends paging.
        /// </summary>
        private bool AddUpdateAccountTrans(int AID, List<Transaction_v2> trans)
        {
            if (!NeedUpdateAccountTrans.ContainsKey(AID))
            {
                NeedUpdateAccountTrans[AID] = new TransactionHistory();
            }
            var history = NeedUpdateAccountTrans[AID].trans;
            var first_count = history.Count;
            foreach (Transaction_v2 t in trans)
            {
                history[t.id] = t;
            }
            return (first_count < history.Count);
        }

        /// <summary>
        /// Registers a price or DOM subscription. Expired or incorrect contracts fail at once. A
        /// resolved contract gets its subscription keys and contract data, and NewInstrument adds
        /// it to the price stream. Returns RES_OK only when the contract maps to an internal name.
        /// </summary>
        public int Subscribe(OECDataInfo SubscrInfo)
        {
            int iRet = 0;
            Log("----> Subscribe " + SubscrInfo.m_Contract + " Type= " + SubscrInfo.m_SubscrType);
            if (IsNoRTContract(SubscrInfo.m_Contract))
            {
                return RES_FAIL;
            }

            realTimeCalcManager.OnSubscribe(SubscrInfo.m_Contract);

            string strKey = GetSubscrKey(SubscrInfo);
            bool bIsDOM = (OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType);
            if (bIsDOM)
            {
                Log("New DOM " + SubscrInfo.m_Contract);
                DOMContr[SubscrInfo.m_Contract] = SubscrInfo.m_Contract;
            }

            bool bNeedSubscribe = NeedSubscribeContrs.ContainsKey(SubscrInfo.m_Contract);
            Instrument_v2 c = null;
            if (!bNeedSubscribe && RES_OK == GetContractByString(SubscrInfo.m_Contract, ref c))
            {
                AddSubscrKey(strKey, SubscrInfo.m_Contract, c.displayName);

                OECContractData ContractData = new OECContractData();
                if (GetContrData(c, ref ContractData))
                {
                    OnContractData(ContractData);
                }
            }
            NeedSubscribeContrs.Remove(SubscrInfo.m_Contract);

            Log("NewInstrument " + SubscrInfo.m_Contract + " bNeedSubscribe= " + bNeedSubscribe);
            if (NewInstrument(SubscrInfo.m_Contract))
            {
                iRet = RES_OK;
            }

            return iRet;
        }

        /// <summary>
        /// Removes the DOM flag only. The instrument stays in rt_symbols, so its prices keep
        /// streaming. Returns RES_OK when the contract maps to an internal name.
        /// </summary>
        public int Unsubscribe(OECDataInfo SubscrInfo)
        {
            int iRes = 0;
            Log("----> UnSubscribe " + SubscrInfo.m_Contract + " Type= " + SubscrInfo.m_SubscrType);
            bool bIsDOM = (OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType);
            if (bIsDOM)
            {
                Log("Unsubscribe DOM " + SubscrInfo.m_Contract);
                DOMContr.Remove(SubscrInfo.m_Contract);
            }

            string strKey = GetSubscrKey(SubscrInfo);
            {
                string strInternalName = "";
                if (RES_OK == GetSymbolInternalName(SubscrInfo.m_Contract, ref strInternalName))
                {
                    iRes = RES_OK;
                }
            }
            
            return iRes;
        }

        /// <summary>
        /// Sends all ticks buffered since the last flush in one OnPriceChanged call. An empty
        /// contract id marks the end of the valid entries. The buffer is then reset, and replaced
        /// by a fresh 1000-entry array once it has grown past 5000 entries.
        /// </summary>
        private void UpdateRT()
        {
            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.Enter(rt_lock, ref bLockTaken);

                // The terminator slot is always inside the array, because AddRTTick grows the
                // buffer when only one free slot is left.
                if (m_CurRTIndex > 0)
                {
                    // empty data in the end
                    m_RTData.m_ContractID[m_CurRTIndex] = "";
                    OnPriceChanged(m_RTData);
                    m_CurRTIndex = 0;
                    if (GetRTArrLength() > 5000)
                    {
                        CreateRTArr(UPDATE_TICK_COUNT);
                    }
                }
            }
            finally
            {
                // Ensure that the lock is released.
                if (bLockTaken)
                    System.Threading.Monitor.Exit(rt_lock);
            }

        }

        /// <summary>
        /// Marks every streamed symbol for unsubscribe and subscribe again. TryResolve performs
        /// both after its two-second wait. Returns false when nothing is streamed.
        /// </summary>
        private bool ReSubscribeSymbols()
        {
            bool res = false;
            try
            {
                if (rt_symbols.Length > 0)
                {
                    Log("ReSubscribeSymbols= " + rt_symbols);
                    subscr_task.update_time = DateTime.UtcNow;
                    subscr_task.unsubscribe_symbols = rt_symbols;
                    subscr_task.subscribe_symbols = rt_symbols;
                    res = true;
                }
            }
            catch (Exception e)
            {
                Log("ReSubscribeSymbols ex= " + e.Message);
            }
            return res;
        }

        /// <summary>
        /// Marks the order streams for resubscription. TryResolve unsubscribes them, and subscribes
        /// each account again on a later pass.
        /// </summary>
        private bool ReSubscribeOrders()
        {
            bool res = false;
            try
            {
                Log("ReSubscribeOrders");
                subscr_task.update_time = DateTime.UtcNow;
                subscr_task.need_resubscribe_orders = true;
                res = true;
            }
            catch (Exception e)
            {
                Log("ReSubscribeOrders ex= " + e.Message);
            }
            return res;
        }

        /// <summary>
        /// Adds an instrument to the price stream. The new list becomes the pending subscription,
        /// and the old list becomes the pending unsubscription. For example, "EUR_USD" plus
        /// "GBP_USD" gives "EUR_USD%2CGBP_USD". Returns true when the name resolves, whether it was
        /// added now or was already present.
        /// </summary>
        private bool NewInstrument(string strSymbol)
        {
            if ("" == strSymbol)
            {
                return false;
            }
            bool res = false;
            try
            {
                string strInternalName = "";
                if (RES_OK == GetSymbolInternalName(strSymbol, ref strInternalName))
                {
                    // Presence is tested with a substring search over the joined list.
                    if (!rt_symbols.Contains(strInternalName))
                    {
                        Log("Subscribe " + strSymbol);
                        subscr_task.update_time = DateTime.UtcNow;
                        if (rt_symbols.Length > 0)
                        {
                            subscr_task.unsubscribe_symbols = rt_symbols;
                            rt_symbols += "%2C";
                            rt_symbols += strInternalName;
                        }
                        else
                        {
                            rt_symbols = strInternalName;
                        }
                        Log("Subscribe InternalName= " + strInternalName + " Symbols= " + rt_symbols);
                        subscr_task.subscribe_symbols = rt_symbols;
                        // Queues the symbol so TryResolve reports it ready once the subscription
                        // has been sent.
                        ReqInfoContrs[strSymbol] = strSymbol;
                        res = true;
                    }
                    else
                    {
                        res = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log("NewInstrument ex= " + e.Message);
            }
            return res;
        }

        public int GetCurPrices(string strContract, ref OECRTDataArr RTData)
        {
            int iRet = 0;

            return iRet;
        }

        /// <summary>
        /// Carries out the queued stream work, one step per call, once logged in. Order
        /// resubscription only unsubscribes and returns. Any account without an order stream is
        /// subscribed. A pending symbol unsubscribe waits two seconds after the last change and
        /// then returns, so the subscribe follows on the next call. Finally, every queued contract
        /// is reported ready.
        /// </summary>
        private void TryResolve()
        {
            if (bLoginCompleted)
            {
                // A future update_time, for example after the clock moved back, is pulled back to
                // now so the two-second wait cannot grow.
                if (subscr_task.update_time > DateTime.UtcNow)
                {
                    subscr_task.update_time = DateTime.UtcNow;
                }
                if (subscr_task.need_resubscribe_orders)
                {
                    subscr_task.need_resubscribe_orders = false;
                    if (rest_api.IsOrdersSubscribed())
                    {
                        Log("UnsubscribeOrders START");
                        rest_api.UnsubscribeOrders();
                        Log("UnsubscribeOrders FIN");
                        return;
                    }
                }
                foreach (var a in acc_list)
                {
                    if (!rest_api.IsOrdersSubscribed(a.id))
                    {
                        Log("SubscribeOrders AID= " + a.id);
                        rest_api.SubscribeOrders(a.id, TransactionCallback, OrderHeartbeatCallback);
                    }
                }

                if (subscr_task.unsubscribe_symbols.Length > 0)
                {
                    // Debounces bursts of NewInstrument calls: each call moves update_time
                    // forward, so a single unsubscribe and subscribe covers them all.
                    if (subscr_task.update_time.AddSeconds(2) > DateTime.UtcNow)
                    {
                        Log("WAIT subscribe_symbols= " + subscr_task.subscribe_symbols);
                        return;
                    }
                    Log("subscr_task.unsubscribe_symbols= " + subscr_task.unsubscribe_symbols);
                    if (RES_OK == rest_api.UnsubscribeSymbolRT(GetAccountID(), subscr_task.unsubscribe_symbols))
                    {
                        // When the unsubscribe fails, the pending list is kept and the subscribe
                        // below runs anyway.
                        subscr_task.unsubscribe_symbols = "";
                        return;
                    }
                }
                if (subscr_task.subscribe_symbols.Length > 0)
                {
                    Log("subscr_task.subscribe_symbols= " + subscr_task.subscribe_symbols);
                    if (RES_OK == rest_api.SubscribeSymbolRT(GetAccountID(), subscr_task.subscribe_symbols, PriceCallback, HeartbeatCallback))
                    {
                        subscr_task.subscribe_symbols = "";
                    }
                }

                // Iterates over a clone, because entries are removed inside the loop.
                Hashtable tmp_req_contrs = (Hashtable)ReqInfoContrs.Clone();
                foreach (string s in tmp_req_contrs.Keys)
                {
                    if (ReqInfoContrs.ContainsKey(s))
                    {
                        OnContractStatus(s, s, true);
                        ReqInfoContrs.Remove(s);
                    }
                }
            }
        }

        private void UpdateRealTimeCalcs()
        {
            realTimeCalcManager.UpdateRealTimeCalcs(this);
        }

        /// <summary>
        /// Records a subscription key under the instrument's display name, and the joined
        /// last-two-segments form of the contract in a second table. Exceptions are ignored.
        /// </summary>
        private void AddSubscrKey(string strKey, string strContract, string strFullName)
        {
            try
            {
                if (!ReqFullNamesToRTContrs.ContainsKey(strFullName))
                {
                    ReqFullNamesToRTContrs[strFullName] = new Hashtable();
                    Log("AddFullNamesToRTContrs: Instrument.FullName= " + strFullName + " strKey= " + strKey);
                }
                Hashtable oFMCts = (Hashtable)ReqFullNamesToRTContrs[strFullName];
                oFMCts[strKey] = strKey;
                if (!ReqFullNamesToContrs.ContainsKey(strFullName))
                {
                    ReqFullNamesToContrs[strFullName] = new Hashtable();
                }
                Hashtable oCFMCts = (Hashtable)ReqFullNamesToContrs[strFullName];
                string sMCContrName = GetMCContrName(strContract);
                oCFMCts[sMCContrName] = sMCContrName;
            }
            catch (Exception) { }
        }

        private string GetSubscrKey(OECDataInfo SubscrInfo)
        {
            // Adds a tab and 'D' for DOM or 'S' otherwise to the contract name: "EUR_USD" becomes
            // "EUR_USD\tS".
            return SubscrInfo.m_Contract + (OECSubscrType.SubscrType_DOM == SubscrInfo.m_SubscrType ? "\t" + 'D' : "\t" + 'S');
        }

        private string GetStatusSubscrKey(string ContrName, OECSubscrType SubscrType)
        {
            return ContrName + (OECSubscrType.SubscrType_DOM == SubscrType ? "\t" + 'D' : "\t" + 'S');
        }

        /// <summary>
        /// Drops contract resolution and unsubscribes every streamed symbol in one call. After
        /// this, GetContractByString finds nothing until UpdateInstrumentList runs again.
        /// </summary>
        private void CancelRTSubscriptions()
        {
            PosContr.Clear();
            ReqContrsToInstruments.Clear();
            if (rt_symbols.Length > 0)
            {
                Log("CancelRTSubscriptions Start symbols= " + rt_symbols);
                rest_api.UnsubscribeSymbolRT(GetAccountID(), rt_symbols);
                Log("CancelRTSubscriptions Finish symbols= " + rt_symbols);
                rt_symbols = "";
            }
        }

        /// <summary>
        /// Queues every cached last price as a tick. The next UpdateRT sends them to the host.
        /// Iterates over a clone of CurPrices.
        /// </summary>
        public int SendCurrentPrices()
        {
            Hashtable tmp_prices = (Hashtable)CurPrices.Clone();
            foreach (OECRTData v in tmp_prices.Values)
            {
                OECRTData RTData = v;
                AddRTTick(ref RTData);
            }
            return RES_OK;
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
        private bool IsNoRTContract(string strContract)
        {
            return IsIncorrectContract(strContract) || IsExpiredContract(strContract);
        }

        /// <summary>
        /// Tells the host that a symbol cannot be used: it sends base-type contract data with empty
        /// exchange and description, then a not-ready status.
        /// </summary>
        private void OnIncorrectSymbol(string Symbl)
        {
            Log("OnIncorrectSymbol " + Symbl);
            OECContractData ContractData = new OECContractData();
            ContractData.m_BaseSymbol = ContractData.m_Symbol = Symbl;
            ContractData.m_Type = OECContractType.BaseContract;
            ContractData.m_Exchange = "";
            ContractData.m_Description = "";
            OnContractData(ContractData);
            OnContractStatus(Symbl, Symbl, false);
        }

        /// <summary>
        /// Values of 1 or more are truncated to int. For smaller values, the exponent of scientific
        /// notation is used when present (1E-05 gives 5); otherwise the string length minus two is
        /// used ("0.01" gives 2).
        /// </summary>
        private int GetNumDigits(double MinTick)
        {
            if (MinTick >= 1.0)
            {
                return (int)MinTick;
            }
            else
            {
                string sMinTick = MinTick.ToString();
                int index_num_dig = sMinTick.IndexOf("E-");
                int iNumDigits = 1;
                if (-1 != index_num_dig)
                {
                    iNumDigits = int.Parse(sMinTick.Substring(index_num_dig + 2));
                }
                else
                {
                    iNumDigits = sMinTick.Length - 2;
                }
                return iNumDigits;
            }
        }
        /// <summary>
        /// Rounds to nd decimals by scaling: 1.234567 with nd 4 gives Math.Round(12345.67) / 10^4 =
        /// 1.2346.
        /// </summary>
        private double _Round(double n, int nd)
        {
            double pow = Math.Pow(10, nd);
            return Math.Round(n * pow) / pow;
        }

        private double GetPrice(double price, int num_digs)
        {
            return _Round(price, num_digs);
        }

        /// <summary>
        /// Null or empty text gives default(DateTime). Any other text goes to DateTime.Parse, which
        /// throws when the text is not a date.
        /// </summary>
        private DateTime GetExpDate(string sExp)
        {
            if (sExp == null)
            {
                return new DateTime();
            }
            if (sExp.Length == 0)
            {
                return new DateTime();
            }
            return DateTime.Parse(sExp);
        }

        private int GetRTArrLength()
        {
            return m_RTData.m_ContractID.Length;
        }

        /// <summary>
        /// Replaces the buffer with one that is UPDATE_TICK_COUNT longer and copies every column
        /// over, so 1000 entries grow to 2000. Returns false, keeping no new buffer, only when the
        /// allocation throws.
        /// </summary>
        private bool ExpRTArr()
        {
            var tmpData = m_RTData;
            int OldLength = GetRTArrLength();
            if (false == CreateRTArr(OldLength + UPDATE_TICK_COUNT))
            {
                return false;
            }
            Log("ExpRTArr len= " + GetRTArrLength());
            for (int i = 0; i < OldLength; i++)
            {
                m_RTData.m_ContractID[i] = tmpData.m_ContractID[i];
                m_RTData.m_Ask[i] = tmpData.m_Ask[i];
                m_RTData.m_Bid[i] = tmpData.m_Bid[i];
				m_RTData.m_Last[i] = tmpData.m_Last[i];
				m_RTData.m_AskVol[i] = tmpData.m_AskVol[i];
				m_RTData.m_BidVol[i] = tmpData.m_BidVol[i];
				m_RTData.m_LastVol[i] = tmpData.m_LastVol[i];
				m_RTData.m_Change[i] = tmpData.m_Change[i];
				m_RTData.m_ChangePercent[i] = tmpData.m_ChangePercent[i];
				m_RTData.m_Open[i] = tmpData.m_Open[i];
				m_RTData.m_High[i] = tmpData.m_High[i];
				m_RTData.m_Low[i] = tmpData.m_Low[i];
				m_RTData.m_Prev[i] = tmpData.m_Prev[i];
				m_RTData.m_TotalVol[i] = tmpData.m_TotalVol[i];
				m_RTData.m_LastTime[i] = tmpData.m_LastTime[i];
				m_RTData.m_LastTimeLocal[i] = tmpData.m_LastTimeLocal[i];
				m_RTData.m_OpenInt[i] = tmpData.m_OpenInt[i];
			}
            // Marks the end of the copied entries right away, so the buffer stays terminated.
            m_RTData.m_ContractID[OldLength] = "";
            return true;
        }
        /// <summary>
        /// Appends one tick to the buffer under rt_lock, growing it first when only the terminator
        /// slot is left. When growth fails, the tick is dropped.
        /// </summary>
        private void AddRTTick(ref OECRTData RTData)
        {
            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.Enter(rt_lock, ref bLockTaken);

                // Growth starts at length - 1, so one slot always remains for UpdateRT's empty
                // terminator: with length 1000, index 999 triggers growth.
                if (m_CurRTIndex >= GetRTArrLength() - 1)
                {
                    if (false == ExpRTArr())
                    {
                        return;
                    }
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
            finally
            {
                // Ensure that the lock is released.
                if (bLockTaken)
                    System.Threading.Monitor.Exit(rt_lock);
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
        /// Allocates every column of a fresh buffer with Count entries. It replaces m_RTData even
        /// when a later allocation throws, and then returns false.
        /// </summary>
        private bool CreateRTArr(Int64 Count)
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
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Places a new order, or modifies one when the internal id is already in
        /// ActiveOrderParams. Expired or incorrect contracts, stop-limit orders and unknown
        /// accounts are refused. A modify sends the new body to the broker id. When the modify
        /// fails, the real order is fetched and reported again, so the host sees the actual state.
        /// A placement stores the parameters first, posts the order, maps the returned broker id,
        /// and reports the resulting state.
        /// </summary>
        public int PlaceOrder(string strContract, OECOrderParams OrderParams)
        {
            Log("PlaceOrder: Symbol= " + strContract + " Price1= " + OrderParams.m_Price1 + " Price2= " + OrderParams.m_Price2 + " Qty= " + OrderParams.m_Quantity + " IntID= " + OrderParams.m_IntOrderID + " TIF= " + OrderParams.m_AddParams.m_Flags + " Expiry= " + OrderParams.m_AddParams.m_Expiry + " Account= " + OrderParams.m_AddParams.m_Account + " bModify= " + OrderParams.m_bModify);
            if (IsNoRTContract(strContract))
            {
                return RES_FAIL;
            }
            if (OECOrderType.StopLimitOrder == OrderParams.m_Type)
            {
                return RES_FAIL;
            }

            int iRes = 0;
            long PrevIntOrderID = OrderParams.m_IntOrderID;
            OECOrderParams NewOrderParams = OrderParams;
            ConvertOrderParams(strContract, ref NewOrderParams);

            int account = GetAccountIDByAlias(OrderParams.m_AddParams.m_Account);
            if (!IsAccountExist(account))
            {
                return RES_FAIL;
            }

            string account_name = GetAccountNameByID(account);

            // The account is flagged before the request, so the next UpdateAllEvents pass picks up
            // the resulting transactions whatever this call returns.
            NeedUpdateAccount(account);

            Log("PlaceOrderStart: IntID= " + OrderParams.m_IntOrderID);

            string order_params;
            IOrderProperties order_response = null;
            SOrderInfo ord_info;

            if (ActiveOrderParams.ContainsKey(PrevIntOrderID))
            {
                ord_info = new SOrderInfo((SOrderInfo)ActiveOrderParams[PrevIntOrderID]);

                order_params = this.GetOrderRequestBody(strContract, OrderParams, true);

                // Without a known broker id no modify is sent, and the call returns 0.
                long br_id = GetBrokerIDByIntID(PrevIntOrderID);
                if (INVALID_ORDER_ID != br_id)
                {
                    // The new parameters are stored before the modify is sent. RefreshOrderState
                    // below puts the broker's real price and quantity back when the modify fails.
                    ActiveOrderParams[PrevIntOrderID] = new SOrderInfo(strContract, NewOrderParams);

                    Log("ModifyOrder Start BrokerID= " + br_id + " account= " + OrderParams.m_AddParams.m_Account + " order_params: " + order_params);
                    switch (OrderParams.m_Type)
                    {
                        case OECOrderType.MarketOrder:
                            order_response = RestApi20.Rest20.ModifyOrder<MarketOrderModifyRequestResponse_v2>(account_name, br_id, order_params);
                            break;
                        case OECOrderType.LimitOrder:
                            order_response = RestApi20.Rest20.ModifyOrder<LimitOrderModifyRequestResponse_v2>(account_name, br_id, order_params);
                            break;
                        case OECOrderType.StopOrder:
                            order_response = RestApi20.Rest20.ModifyOrder<StopOrderModifyRequestResponse_v2>(account_name, br_id, order_params);
                            break;
                    }
                    Log("ModifyOrder Finish BrokerID= " + br_id);
                    if (order_response != null)
                    {
                        iRes = RES_OK;
                        return iRes;
                    }
                    RefreshOrderState(ref ord_info, PrevIntOrderID, account_name, br_id);
                }
                return iRes;
            }

            // A modify flag for an id that is not active cannot be turned into a placement, so it
            // fails.
            if (OrderParams.m_bModify)
            {
                Log("!!!Modify on Place ID= " + PrevIntOrderID);
                return RES_FAIL;
            }

            order_params = this.GetOrderRequestBody(strContract, OrderParams);

            // Parameters are stored before posting, so transactions for this order can find them
            // even when they arrive before the response.
            ActiveOrderParams[PrevIntOrderID] = new SOrderInfo(strContract, NewOrderParams);

            Log("PlaceOrderStart2: IntID= " + OrderParams.m_IntOrderID + " account= " + OrderParams.m_AddParams.m_Account + " order_params: " + order_params);

            // All three types are posted through the same generic call, each with its own response
            // type.
            switch (OrderParams.m_Type)
            {
                case OECOrderType.MarketOrder:
                    order_response = RestApi20.Rest20.PostMarketOrder<MarketOrderRequestResponse_v2>(account_name, order_params);
                    break;
                case OECOrderType.LimitOrder:
                    order_response = RestApi20.Rest20.PostMarketOrder<LimitOrderRequestResponse_v2>(account_name, order_params);
                    break;
                case OECOrderType.StopOrder:
                    order_response = RestApi20.Rest20.PostMarketOrder<StopOrderRequestResponse_v2>(account_name, order_params);
                    break;
            }

            if (order_response != null)
            {
                LogOrderResponse(order_response);
                long new_id = order_response.GetID();
                // A broker id of 0 is not mapped. GetOrderState then uses the internal id in place
                // of the broker id.
                if (0 != new_id)
                {
                    AddOrder(PrevIntOrderID, new_id, "" + account);
                }
                OnOrderPlace();
                OnNewOrderState(account, ref NewOrderParams, order_response);
                iRes = RES_OK;
            }
            else
            {
                Log("PlaceOrder: IntID= " + OrderParams.m_IntOrderID + " REJECT!!");
            }

            return iRes;
        }

        /// <summary>
        /// Fetches the live order after a failed modify. The stored parameters and the last sent
        /// state take the broker's price and quantity, and the state is sent again without a change
        /// check: OrderSent when the response has a stop order, otherwise OrderAccepted.
        /// </summary>
        private void RefreshOrderState(ref SOrderInfo prev_ord_info, long IntOrderID, string AName, long BrokerID)
        {
            Log("GetOrderInfo Start BrokerID= " + BrokerID);
            OrderResponse_v2 oResp = RestApi20.Rest20.GetOrderInfo(AName, BrokerID);
            Log("GetOrderInfo Finish BrokerID= " + BrokerID);
            if (oResp != null)
            {
                prev_ord_info.m_OrderParams.m_Price1 = oResp.order.GetPrice();
                prev_ord_info.m_OrderParams.m_Quantity = oResp.order.GetQty();
                ActiveOrderParams[IntOrderID] = prev_ord_info;

                Log("SendState BrokerID= " + BrokerID);
                OnNewOrderState(Account_v2.GetAccountIDByName(AName), oResp.order, (oResp.order.stop_order != null) ? OECOrderState.OrderSent : OECOrderState.OrderAccepted, OECOrderState.OrderUnknown, "", false);
                Log("SendState Finish BrokerID= " + BrokerID);

                if (LastOrderStates.ContainsKey(IntOrderID))
                {
                    var last_event = (OECOrderStateEvent)LastOrderStates[IntOrderID];
                    last_event.m_BaseData.m_Price = oResp.order.GetPrice();
                    last_event.m_BaseData.m_TotalQuantity = oResp.order.GetQty();
                    LastOrderStates[IntOrderID] = last_event;
                }
            }
        }

        /// <summary>
        /// Builds the JSON body for a market, limit or stop order. Units are signed (a sell of 1000
        /// becomes "-1000"), and the internal id goes into both the client extension id and tag.
        /// Market orders are fill-or-kill. Limit and stop orders carry a time in force from the
        /// host flags, plus a gtdTime for GTD orders. Any other order type gives an empty body.
        /// </summary>
        private string GetOrderRequestBody(string strContract, OECOrderParams OrderParams, bool bModify = false)
        {
            string order_params = "";
            string strInternalName = "";
            GetSymbolInternalName(strContract, ref strInternalName);

            ClientExtensions_v2 order_id = new ClientExtensions_v2();
            order_id.id = OrderParams.m_IntOrderID.ToString();
            order_id.tag = OrderParams.m_IntOrderID.ToString();
            order_id.comment = "";


            switch (OrderParams.m_Type)
            {
                case OECOrderType.MarketOrder:
                    {
                        MarketOrderPostRequest_v2 mr = new MarketOrderPostRequest_v2();
                        mr.units = (OrderParams.m_bBuy ? OrderParams.m_Quantity : -OrderParams.m_Quantity).ToString();
                        mr.type = "MARKET";
                        mr.positionFill = POSITION_FILL_TYPE;
                        mr.instrument = strInternalName;
                        mr.timeInForce = "FOK";
                        mr.clientExtensions = order_id;
                        var req = new OrderRequest_v2<MarketOrderPostRequest_v2>(mr);
                        order_params = GetOrderRequestBody(req);
                    }
                    break;

                case OECOrderType.LimitOrder:
                case OECOrderType.StopOrder:
                    if (OECOrderTIF.OrderGTD == OrderParams.m_AddParams.m_Flags)
                    {
                        DateTime curTime = DateTime.UtcNow;
                        DateTime expTime = curTime;
                        // An expiry whose year is 1899 is not used, and the expiry stays at the
                        // current UTC time.
                        if (OrderParams.m_AddParams.m_Expiry.Year != 1899)
                        {
                            if (OrderParams.m_AddParams.m_Expiry > DateTime.Now)
                            {
                                // A future local expiry is converted to UTC with the machine's
                                // current offset.
                                expTime = ConvertTZ(OrderParams.m_AddParams.m_Expiry);
                            }
                            else
                            {
                                Log("BAD EXPIRY!!! = " + OrderParams.m_AddParams.m_Expiry);
                                // For an expiry that is not in the future, the current UTC time is
                                // rolled to the start of the next UTC day when its millisecond
                                // component is nonzero.
                                if (expTime.TimeOfDay.Milliseconds != 0)
                                {
                                    expTime = expTime.AddDays(1).Date;
                                }
                            }
                        }

                        string szExpiryTime = GetDateStr(expTime);
                        var pr = new PriceOrderTIFPostRequest_v2();
                        pr.price = OrderParams.m_Price1.ToString(PRICE_FORMAT_STR, System.Globalization.CultureInfo.InvariantCulture);
                        pr.units = (OrderParams.m_bBuy ? OrderParams.m_Quantity : -OrderParams.m_Quantity).ToString();
                        pr.type = (OECOrderType.LimitOrder == OrderParams.m_Type) ? "LIMIT" : "STOP";
                        pr.positionFill = POSITION_FILL_TYPE;
                        pr.triggerCondition = "DEFAULT";
                        pr.instrument = strInternalName;
                        pr.timeInForce = GetTIF(OrderParams.m_AddParams.m_Flags);
                        pr.gtdTime = szExpiryTime;
                        pr.clientExtensions = order_id;
                        var req = new OrderRequest_v2<PriceOrderTIFPostRequest_v2>(pr);
                        order_params = GetOrderRequestBody(req);
                    }
                    else
                    {
                        var pr = new PriceOrderPostRequest_v2();
                        pr.price = OrderParams.m_Price1.ToString(PRICE_FORMAT_STR, System.Globalization.CultureInfo.InvariantCulture);
                        pr.units = (OrderParams.m_bBuy ? OrderParams.m_Quantity : -OrderParams.m_Quantity).ToString();
                        pr.type = (OECOrderType.LimitOrder == OrderParams.m_Type) ? "LIMIT" : "STOP";
                        pr.positionFill = POSITION_FILL_TYPE;
                        pr.triggerCondition = "DEFAULT";
                        pr.instrument = strInternalName;
                        pr.timeInForce = GetTIF(OrderParams.m_AddParams.m_Flags);
                        pr.clientExtensions = order_id;
                        var req = new OrderRequest_v2<PriceOrderPostRequest_v2>(pr);
                        order_params = GetOrderRequestBody(req);
                    }
                    break;
            }


            return order_params;
        }

        /// <summary>
        /// Serializes any request object with JavaScriptSerializer, using its public property names
        /// as JSON keys.
        /// </summary>
        private static string GetOrderRequestBody<T>(T order)
        {
            var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return jsSerializer.Serialize(order);
        }

        /// <summary>
        /// Cancels an order by internal id, including ids known only through a client-extension
        /// modify. A failed cancel, or one with no broker id, fetches the order's live state
        /// instead. A successful cancel of an order whose internal id equals its broker id is
        /// finalized here, because no other path would report it. The account is always flagged for
        /// a full update afterwards.
        /// </summary>
        public int CancelOrder(long IntOrderID)
        {
            int iRes = 0;

            SOrderInfo ord_info = GetOrderInfoByIntID(IntOrderID);
            if (ord_info.IsInitailized())
            {
                long BrokerID = GetBrokerIDByIntID(IntOrderID);

                Log("CancelOrder ID= " + BrokerID);

                int account_id = GetAccountID(ref ord_info);
                Log("CancelOrder ID= " + BrokerID + " account_id= " + account_id);
                if (INVALID_ORDER_ID != BrokerID)
                {
                    iRes = RestApi20.Rest20.CancelOrder(GetAccountNameByID(account_id), BrokerID);
                }
                Log("CancelOrder ID= " + BrokerID + " res= " + iRes);
                if (RES_OK != iRes)
                {
                    bool updated = UpdateOrderState(IntOrderID);
                    Log("CancelOrder ID= " + BrokerID + " updated= " + updated);
                }
                else if (BrokerID == IntOrderID)
                {
                    SendFinalStatus(IntOrderID, OECOrderState.OrderCancelled);
                }

                NeedUpdateAccount(account_id);
            }
            return iRes;
        }

        public int PlaceOrderColl(string strContract, OECOrderCollParams OrderCollParams)
        {
            int iRes = 0;

            return iRes;
        }

        public int RequestOrderListHistory(OECHistoryRequestParams HistoryRequestParams)
        {
            return RES_OK;
        }

        /// <summary>
        /// Returns the stored parameters, or an uninitialized SOrderInfo that callers recognize
        /// through IsInitailized.
        /// </summary>
        private SOrderInfo GetOrderInfo(long ID)
        {
            if (ActiveOrderParams.ContainsKey(ID))
            {
                return (SOrderInfo)ActiveOrderParams[ID];
            }
            return new SOrderInfo("");
        }

        /// <summary>
        /// Rebuilds order parameters from a state event's base data, so orders first seen through
        /// the broker can be tracked like placed ones.
        /// </summary>
        private OECOrderParams GetOrderParams(OECOrderBaseData OrdBaseData)
        {
            OECOrderParams OrderParams = new OECOrderParams();
            OrderParams.m_AddParams.m_Account = OrdBaseData.m_Account;
            OrderParams.m_AddParams.m_Flags = OrdBaseData.m_Flags;
            OrderParams.m_AddParams.m_Expiry = OrdBaseData.m_Expiry;
            OrderParams.m_bBuy = OrdBaseData.m_IsBuy;
            OrderParams.m_bEntry = OrdBaseData.m_IsEntry;
            OrderParams.m_bModify = false;
            OrderParams.m_IntOrderID = OrdBaseData.m_IntOrderID;
            OrderParams.m_Price1 = OrdBaseData.m_Price;
            OrderParams.m_Price2 = OrdBaseData.m_Price2;
            OrderParams.m_Quantity = OrdBaseData.m_TotalQuantity;
            OrderParams.m_Type = OrdBaseData.m_Type;
            OrderParams.m_bManualTrading = OrdBaseData.m_IsManual;

            return OrderParams;
        }

        private static bool IsFinalState(OECOrderState state)
        {
            switch (state)
            {
                case OECOrderState.OrderCompleted:
                case OECOrderState.OrderCancelled:
                case OECOrderState.OrderRejected:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a final state based on the last sent event and forgets the order, so later events
        /// for it compare against nothing. Returns false, sending nothing, when no state was ever
        /// sent for this id.
        /// </summary>
        private bool SendFinalStatus(long ID, OECOrderState _state)
        {
            bool bRet = false;
            if (LastOrderStates.ContainsKey(ID))
            {
                Log("SendFinalStatus Start ID= " + ID);
                var LastState = (OECOrderStateEvent)LastOrderStates[ID];
                LastState.m_OldOrderState = LastState.m_OrderState;
                LastState.m_OrderState = _state;
                ActiveOrderParams.Remove(ID);
                LastOrderStates.Remove(ID);
                OnOrderState(LastState);
                bRet = true;
                Log("SendFinalStatus Finish ID= " + ID);
            }
            return bRet;
        }

        /// <summary>
        /// Returns true when the previous state is already final, or when state, quantities, prices
        /// and broker id all match the last sent event. An order never reported returns false, so
        /// its first event always goes out.
        /// </summary>
        private bool IsNoChangesState(long ID, ref OECOrderStateEvent StateEvent)
        {
            bool IsNoChanges = false;
            if (LastOrderStates.ContainsKey(ID))
            {
                OECOrderStateEvent PrevState = (OECOrderStateEvent)LastOrderStates[StateEvent.m_BaseData.m_IntOrderID];
                Log("IsNoChangesState " + PrevState.m_OrderState + " IsFinal= " + IsFinalState(PrevState.m_OrderState) + " PrevState.m_BaseData.m_Price= " + PrevState.m_BaseData.m_Price + " StateEvent.m_BaseData.m_Price= " + StateEvent.m_BaseData.m_Price + " PrevState BrokerID= " + PrevState.m_BaseData.m_BrokerOrderID + " StateEvent BrokerID= " + StateEvent.m_BaseData.m_BrokerOrderID);
                IsNoChanges = (IsFinalState(PrevState.m_OrderState) ||
                              ((PrevState.m_OrderState == StateEvent.m_OrderState) &&
                              (PrevState.m_BaseData.m_FilledQuantity == StateEvent.m_BaseData.m_FilledQuantity) &&
                              (PrevState.m_BaseData.m_AvgPrice == StateEvent.m_BaseData.m_AvgPrice) &&
                              (PrevState.m_BaseData.m_TotalQuantity == StateEvent.m_BaseData.m_TotalQuantity) &&
                              (PrevState.m_BaseData.m_Price == StateEvent.m_BaseData.m_Price) &&
                              (PrevState.m_BaseData.m_Price2 == StateEvent.m_BaseData.m_Price2) &&
                              (PrevState.m_BaseData.m_BrokerOrderID == StateEvent.m_BaseData.m_BrokerOrderID)
                              ));
            }
            return IsNoChanges;
        }

        /// <summary>
        /// Returns true only when a state was sent before and it differs from the given one.
        /// </summary>
        private bool IsNewOrderState(long ID, ref OECOrderState State)
        {
            bool IsNewState = false;
            if (LastOrderStates.ContainsKey(ID))
            {
                IsNewState = (((OECOrderStateEvent)LastOrderStates[ID]).m_OrderState != State);
            }
            return IsNewState;
        }

        /// <summary>
        /// Registers an order first seen through the broker: stores its parameters under the
        /// internal id and maps the ids both ways. When the internal id is not positive, the broker
        /// id is used as the key.
        /// </summary>
        private void AddOrderOnEvent(OECOrderStateEvent StateEvent)
        {
            OECOrderParams OrderParams = GetOrderParams(StateEvent.m_BaseData);
            int account = GetAccountIDByAlias(OrderParams.m_AddParams.m_Account);
            ActiveOrderParams[StateEvent.m_BaseData.m_IntOrderID] = new SOrderInfo(StateEvent.m_BaseData.m_Contract, OrderParams);
            AddOrder(StateEvent.m_BaseData.m_IntOrderID > 0 ? StateEvent.m_BaseData.m_IntOrderID : StateEvent.m_BaseData.m_BrokerOrderID, StateEvent.m_BaseData.m_BrokerOrderID, "" + account);
        }

        /// <summary>
        /// Reports the open orders of at most two accounts not yet covered; passing false starts a
        /// new round. It also seeds LastTrans from the account's lastTransactionID, which
        /// _AccountTransactionsCallback needs. Unknown orders are registered, and each order is
        /// sent as OrderSent for STOP or OrderAccepted otherwise, unless unchanged.
        /// </summary>
        private void UpdateOrderList(bool bContinue)
        {
            int updatedCount = 0;
            if (!bContinue)
            {
                UpdatedOrderAccounts.Clear();
            }
            foreach (Account_v2 a in acc_list)
            {
                if (!LastTrans.ContainsKey(a.accountId))
                {
                    Log("INIT_LAST_TRANS_ID AID= " + a.accountId + " LAST_TRANS_ID= " + a.lastTransactionID);
                    LastTrans[a.accountId] = a.lastTransactionID;
                }
                if (!UpdatedOrderAccounts.ContainsKey(a.accountId))
                {
                    updatedCount++;
                    if (updatedCount > MAX_ACCOUNT_REQ_COUNT)
                    {
                        break;
                    }
                    Log("UpdateOrderList AID= " + a.accountId);
                    UpdatedOrderAccounts[a.accountId] = a.accountId;
                    List<Order_v2> orders = RestApi20.Rest20.GetOrderList(GetAccountNameByID(a.accountId));
                    foreach (Order_v2 o in orders)
                    {
                        if (o.IsInitialized())
                        {
                            if (!OriginalIDToIntOrderID_ContainsKey(o.id, "" + a.accountId))
                            {
                                var h = GetOrderState(a.accountId, o);
                                AddOrderOnEvent(h);
                            }
                            OnNewOrderState(a.accountId, o, ("STOP" == o.type) ? OECOrderState.OrderSent : OECOrderState.OrderAccepted, OECOrderState.OrderUnknown, "", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues a broker order id for UpdateOrderInList to fetch. A duplicate id only overwrites
        /// its own entry.
        /// </summary>
        private void NeedUpdateOrder(int AID, long OID)
        {
            if (!NeedUpdateOrders.ContainsKey(AID))
            {
                NeedUpdateOrders[AID] = new Dictionary<long, int>();
            }
            if (NeedUpdateOrders.ContainsKey(AID))
            {
                NeedUpdateOrders[AID][OID] = AID;
            }
        }

        /// <summary>
        /// Fetches the order list of each account with queued ids and reports just those orders,
        /// registering unknown ones first. The whole queue is then cleared, including ids whose
        /// orders were no longer open.
        /// </summary>
        private void UpdateOrderInList()
        {
            var tmp_req_orders = new Dictionary<int, Dictionary<long, int>>(NeedUpdateOrders);
            foreach (int account_id in tmp_req_orders.Keys)
            {
                List<Order_v2> orders = RestApi20.Rest20.GetOrderList(GetAccountNameByID(account_id));
                foreach (Order_v2 o in orders)
                {
                    if (o.IsInitialized() && tmp_req_orders[account_id].ContainsKey(o.id))
                    {
                        Log("UpdateOrderInList ID= " + o.id);
                        if (!OriginalIDToIntOrderID_ContainsKey(o.id, "" + account_id))
                        {
                            var h = GetOrderState(account_id, o);
                            AddOrderOnEvent(h);
                        }
                        OnNewOrderState(account_id, o, ("STOP" == o.type) ? OECOrderState.OrderSent : OECOrderState.OrderAccepted, OECOrderState.OrderUnknown, "", true);
                    }
                }
            }
            NeedUpdateOrders.Clear();
        }

        /// <summary>
        /// Replays by re-sending the account list, plus the open orders for order or all replays.
        /// Other types only re-send the account list.
        /// </summary>
        private bool Replay(OECReplayType ReplayType)
        {
            UpdateAccountList(false);
            if ((OECReplayType.ReplayType_All == ReplayType) || (OECReplayType.ReplayType_Orders == ReplayType))
            {
                UpdateOrderList(false);
            }
            return true;
        }

        /// <summary>
        /// Drops the cached last state of every order stuck in processing, so its next event is
        /// sent, and reloads the account list. Runs only after login.
        /// </summary>
        private void CheckNotProcOrders()
        {
            if (bLoginCompleted && InProcOrderIDs.Count > 0)
            {
                foreach (long v in InProcOrderIDs.Keys)
                {
                    LastOrderStates.Remove(v);
                    Log("!!!WAIT ORDER ID= " + v);
                }
                InProcOrderIDs.Clear();
                UpdateAccountList(false);
            }
        }

        private bool ConvertOrderParams(string strContract, ref OECOrderParams NewOrderParams)
        {
            bool bReady = false;

            return bReady;
        }

        /// <summary>
        /// Stop and stop-limit orders use Price1 as the stop price, and other types return 0.
        /// </summary>
        private double GetStopPrice(OECOrderParams OrderParams)
        {
            double dPrice = 0;
            switch (OrderParams.m_Type)
            {
                case OECOrderType.StopOrder: dPrice = OrderParams.m_Price1; break;
                case OECOrderType.StopLimitOrder: dPrice = OrderParams.m_Price1; break;
                case OECOrderType.MarketOrder: break;
                case OECOrderType.LimitOrder: break;
            }
            return dPrice;
        }

        /// <summary>
        /// Limit orders use Price1 and stop-limit orders Price2 as the limit price, and other types
        /// return 0.
        /// </summary>
        private double GetLimitPrice(OECOrderParams OrderParams)
        {
            double dPrice = 0;
            switch (OrderParams.m_Type)
            {
                case OECOrderType.LimitOrder: dPrice = OrderParams.m_Price1; break;
                case OECOrderType.StopLimitOrder: dPrice = OrderParams.m_Price2; break;
                case OECOrderType.MarketOrder: break;
            }
            return dPrice;
        }

        private void OnOrderPlace()
        {
            m_LastOrderPlaceTime = DateTime.Now;
        }

        private void ResetOrderPlaceTime()
        {
            m_LastOrderPlaceTime = new DateTime();
        }

        /// <summary>
        /// Looks up parameters by internal id. When a client-extension modify recorded this id, the
        /// parameters are looked up under the earlier id instead.
        /// </summary>
        private SOrderInfo GetOrderInfoByIntID(long ID)
        {
            if (ActiveOrderParams.ContainsKey(ID))
            {
                return (SOrderInfo)ActiveOrderParams[ID];
            }
            if (ExtClientModify.ContainsKey(ID))
            {
                long prevID = ExtClientModify[ID];

                if (ActiveOrderParams.ContainsKey(prevID))
                {
                    return (SOrderInfo)ActiveOrderParams[prevID];
                }
                return new SOrderInfo("");
            }
            return new SOrderInfo("");
        }

        /// <summary>
        /// Maps a broker id to its internal id within one account, then looks up the parameters. An
        /// unmapped id gives an uninitialized SOrderInfo.
        /// </summary>
        private SOrderInfo GetOrderInfoByBrokerID(long ID, string AID)
        {
            if (OriginalIDToIntOrderID_ContainsKey(ID, AID))
            {
                return GetOrderInfoByIntID(OriginalIDToIntOrderID[AID][ID]);
            }
            return new SOrderInfo("");
        }

        private static bool IsBuyOrder(Order_v2 order)
        {
            // Zero units counts as a buy.
            return order.GetUnits() >= 0;
        }

        private static OECOrderType GetOrderType(Order_v2 order)
        {
            return GetOrderType(order.type);
        }

        /// <summary>
        /// Maps a broker order type to a host order type. STOP and STOP_LOSS become stop orders;
        /// LIMIT, MARKET_IF_TOUCHED and TAKE_PROFIT become limit orders. Anything else, MARKET
        /// included, becomes a market order.
        /// </summary>
        private static OECOrderType GetOrderType(string type)
        {
            if (type == "MARKET") return OECOrderType.MarketOrder;
            if (type == "STOP" || type == "STOP_LOSS") return OECOrderType.StopOrder;
            if (type == "LIMIT" || type == "MARKET_IF_TOUCHED" || type == "TAKE_PROFIT") return OECOrderType.LimitOrder;
            return OECOrderType.MarketOrder;
        }

        /// <summary>
        /// Maps a transaction type to a host order state. Order creations give OrderAccepted, or
        /// OrderSent for stop orders. Updates give OrderSent unless the order is a limit order.
        /// Fills and trade closes give OrderCompleted. A cancel or reject that is part of a
        /// replacement gives OrderSent; otherwise cancels give OrderCancelled and rejects give
        /// OrderRejected. Any unlisted type also gives OrderCancelled.
        /// </summary>
        private OECOrderState GetOrderStateByTransType(string trans_type, OECOrderType OType, bool bReplacing)
        {
            if (trans_type == "MARKET_ORDER") return OECOrderState.OrderAccepted;
            if (trans_type == "STOP_ORDER") return OECOrderState.OrderSent;
            if (trans_type == "LIMIT_ORDER" || trans_type == "MARKET_IF_TOUCHED_ORDER") return OECOrderState.OrderAccepted;

            if (trans_type == "ORDER_CLIENT_EXTENSIONS_MODIFY") return OECOrderState.OrderSent;

            if (trans_type == TRANS_TYPE_UPDATE)
            {
                if (OECOrderType.LimitOrder != OType)
                {
                    return OECOrderState.OrderSent;
                }
                else
                {
                    return OECOrderState.OrderAccepted;
                }
            }
            if (trans_type == "ORDER_FILL" || trans_type == "TRADE_CLOSE")
            {
                return OECOrderState.OrderCompleted;
            }
            if (trans_type == "ORDER_CANCEL")
            {
                if (!bReplacing)
                {
                    return OECOrderState.OrderCancelled;
                }
                else
                {
                    return OECOrderState.OrderSent;
                }
            }
            if (trans_type == "MARKET_ORDER_REJECT" ||
                trans_type == "LIMIT_ORDER_REJECT" ||
                trans_type == "STOP_ORDER_REJECT" ||
                trans_type == "MARKET_IF_TOUCHED_ORDER_REJECT" ||
                trans_type == "TAKE_PROFIT_ORDER_REJECT" ||
                trans_type == "STOP_LOSS_ORDER_REJECT" ||
                trans_type == "TRAILING_STOP_LOSS_ORDER_REJECT")
            {
                if (!bReplacing)
                {
                    return OECOrderState.OrderRejected;
                }
                else
                {
                    return OECOrderState.OrderSent;
                }
            }
            return OECOrderState.OrderCancelled;
        }

        /// <summary>
        /// Sets the host order type only for order-creation transaction types and returns whether
        /// it did. GetOrderState uses a false result to ignore transactions of unknown orders that
        /// do not create one.
        /// </summary>
        private bool GetOrderType(string trans_type, ref OECOrderType order_type)
        {
            if (trans_type == "MARKET_ORDER")
            {
                order_type = OECOrderType.MarketOrder;
                return true;
            }
            if (trans_type == "STOP_ORDER" || trans_type == "STOP_LOSS_ORDER")
            {
                order_type = OECOrderType.StopOrder;
                return true;
            }
            if (trans_type == "LIMIT_ORDER" || trans_type == "MARKET_IF_TOUCHED_ORDER" || trans_type == "TAKE_PROFIT_ORDER")
            {
                order_type = OECOrderType.LimitOrder;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a broker time-in-force code to the host flag. GFD and any unknown code give
        /// OrderDAY.
        /// </summary>
        private static OECOrderTIF GetOrderTIF(string TIF)
        {
            if (TIF == "GTC") return OECOrderTIF.OrderGTC;
            if (TIF == "GTD") return OECOrderTIF.OrderGTD;
            if (TIF == "IOC") return OECOrderTIF.OrderIOC;
            if (TIF == "FOK") return OECOrderTIF.OrderFOK;
            if (TIF == "GFD") return OECOrderTIF.OrderDAY;
            return OECOrderTIF.OrderDAY;
        }

        /// <summary>
        /// The inverse of GetOrderTIF. OrderDAY and any unknown flag give "GFD".
        /// </summary>
        private static string GetTIF(OECOrderTIF TIF)
        {
            if (TIF == OECOrderTIF.OrderGTC) return "GTC";
            if (TIF == OECOrderTIF.OrderGTD) return "GTD";
            if (TIF == OECOrderTIF.OrderIOC) return "IOC";
            if (TIF == OECOrderTIF.OrderFOK) return "FOK";
            if (TIF == OECOrderTIF.OrderDAY) return "GFD";
            return "GFD";
        }

        /// <summary>
        /// Only ORDER_FILL transactions carry a fill price; any other type gives 0.
        /// </summary>
        private double GetFillPrice(ref Transaction_v2 trans)
        {
            if ("ORDER_FILL" != trans.type)
            {
                return 0;
            }
            Log("GetFillPrice: AID= " + trans.accountID + " TYPE= " + trans.type + " PRICE= " + trans.GetOrder().Price());
            return trans.GetOrder().Price();
        }

        private static long GetIntID32(long BrokerID)
        {
            // Folds a broker id into an internal id below Int32.MaxValue: 2147483650 % 2147483647
            // = 3.
            return BrokerID % Int32.MaxValue;
        }

        /// <summary>
        /// Builds a state event from a transaction. For a known order that is not being created,
        /// type, price and quantity come from the stored request. For a known order being created,
        /// they come from the transaction. An unknown order is accepted only for creation types,
        /// with an internal id folded from the broker id. Anything else leaves the internal id 0,
        /// and OnNewOrderState then queues the order for lookup.
        /// </summary>
        private OECOrderStateEvent GetOrderState(Transaction_v2 trans)
        {
            OECOrderStateEvent res = new OECOrderStateEvent();
            res.m_BaseData.m_BrokerOrderID = trans.GetID();

            SOrderInfo ord_info = GetOrderInfoByIntID(trans.GetIntID());
            if (!ord_info.IsInitailized())
            {
                ord_info = GetOrderInfoByBrokerID(res.m_BaseData.m_BrokerOrderID, "" + trans.account_Id());
            }
            if (ord_info.IsInitailized() && !(trans.IsCreated()))
            {
                res.m_BaseData.m_IntOrderID = ord_info.m_OrderParams.m_IntOrderID;
                res.m_BaseData.m_Account = ord_info.m_OrderParams.m_AddParams.m_Account;
                res.m_BaseData.m_Contract = ord_info.m_strContract;
                res.m_BaseData.m_IsBuy = trans.GetOrder().IsBuy();
                res.m_BaseData.m_FilledQuantity = trans.GetOrder().FilledQty();
                res.m_BaseData.m_AvgPrice = (res.m_BaseData.m_FilledQuantity > 0) ? GetFillPrice(ref trans) : 0; 
                res.m_BaseData.m_Flags = ord_info.m_OrderParams.m_AddParams.m_Flags;
                res.m_BaseData.m_Type = ord_info.m_OrderParams.m_Type;
                res.m_BaseData.m_IsEntry = false;
                res.m_BaseData.m_Price = ord_info.m_OrderParams.m_Price1;
                res.m_BaseData.m_Price2 = 0;
                res.m_BaseData.m_TotalQuantity = ord_info.m_OrderParams.m_Quantity;
                res.m_BaseData.m_Expiry = trans.GetOrder().GTDTime();

                res.m_Text = "";
                res.m_OrderState = GetOrderStateByTransType(trans.type, res.m_BaseData.m_Type, trans.IsReplacing());
                res.m_OldOrderState = OECOrderState.OrderUnknown;
            }
            else if (ord_info.IsInitailized())
            {
                res.m_BaseData.m_Type = ord_info.m_OrderParams.m_Type;
                res.m_BaseData.m_IntOrderID = ord_info.m_OrderParams.m_IntOrderID;
                res.m_BaseData.m_Account = GetAccountAliasByID(trans.GetOrder().AccountID());
                GetSymbolDisplayName(trans.instrument, ref res.m_BaseData.m_Contract);
                res.m_BaseData.m_IsBuy = trans.GetOrder().IsBuy();
                res.m_BaseData.m_FilledQuantity = trans.GetOrder().FilledQty();
                res.m_BaseData.m_AvgPrice = (res.m_BaseData.m_FilledQuantity > 0) ? GetFillPrice(ref trans) : 0;
                res.m_BaseData.m_Flags = GetOrderTIF(trans.GetOrder().TIF());
                res.m_BaseData.m_IsEntry = false;
                res.m_BaseData.m_Price = trans.GetOrder().Price();
                res.m_BaseData.m_Price2 = 0;
                res.m_BaseData.m_TotalQuantity = trans.GetOrder().Qty();
                res.m_BaseData.m_Expiry = trans.GetOrder().GTDTime();

                res.m_Text = "";
                res.m_OrderState = GetOrderStateByTransType(trans.type, res.m_BaseData.m_Type, trans.IsReplacing());
                res.m_OldOrderState = OECOrderState.OrderUnknown;

            }
            else if (GetOrderType(trans.type, ref res.m_BaseData.m_Type))
            {
                res.m_BaseData.m_IntOrderID = GetIntID32(res.m_BaseData.m_BrokerOrderID);
                res.m_BaseData.m_Account = GetAccountAliasByID(trans.GetOrder().AccountID());
                GetSymbolDisplayName(trans.instrument, ref res.m_BaseData.m_Contract);
                res.m_BaseData.m_IsBuy = trans.GetOrder().IsBuy();
                res.m_BaseData.m_FilledQuantity = trans.GetOrder().FilledQty();
                res.m_BaseData.m_AvgPrice = (res.m_BaseData.m_FilledQuantity > 0) ? GetFillPrice(ref trans) : 0;
                // A reported fill without a price is treated as no fill.
                if (0.0 == res.m_BaseData.m_AvgPrice)
                {
                    res.m_BaseData.m_FilledQuantity = 0;
                }
                res.m_BaseData.m_Flags = GetOrderTIF(trans.GetOrder().TIF());
                res.m_BaseData.m_IsEntry = false;
                res.m_BaseData.m_Price = trans.GetOrder().Price();
                res.m_BaseData.m_Price2 = 0;
                res.m_BaseData.m_TotalQuantity = trans.GetOrder().Qty();
                res.m_BaseData.m_Expiry = trans.GetOrder().GTDTime();

                res.m_Text = "";
                res.m_OrderState = GetOrderStateByTransType(trans.type, res.m_BaseData.m_Type, trans.IsReplacing());
                res.m_OldOrderState = OECOrderState.OrderUnknown;
            }

            return res;
        }

        /// <summary>
        /// Builds a fresh state event from host parameters with no broker id and no fills.
        /// </summary>
        private OECOrderStateEvent GetOrderState(string ContractName, OECOrderParams OrderParams, OECOrderState NewState)
        {
            OECOrderStateEvent res = new OECOrderStateEvent();
            res.m_BaseData.m_IntOrderID = OrderParams.m_IntOrderID;
            res.m_BaseData.m_BrokerOrderID = 0;
            res.m_BaseData.m_Account = OrderParams.m_AddParams.m_Account;
            res.m_BaseData.m_Contract = ContractName;
            res.m_BaseData.m_IsBuy = OrderParams.m_bBuy;
            res.m_BaseData.m_Type = OrderParams.m_Type;
            res.m_BaseData.m_IsEntry = OrderParams.m_bEntry;
            res.m_BaseData.m_Price = OrderParams.m_Price1;
            res.m_BaseData.m_Price2 = OrderParams.m_Price2;
            res.m_BaseData.m_AvgPrice = 0;
            res.m_BaseData.m_FilledQuantity = 0;
            res.m_BaseData.m_TotalQuantity = OrderParams.m_Quantity;
            res.m_BaseData.m_Flags = OrderParams.m_AddParams.m_Flags;
            res.m_BaseData.m_Expiry = OrderParams.m_AddParams.m_Expiry;

            res.m_Text = "";
            res.m_OrderState = NewState;
            res.m_OldOrderState = OECOrderState.OrderUnknown;

            return res;
        }

        /// <summary>
        /// Builds a state event from a placement response. The broker id falls back to the internal
        /// id when the response has none. The state is OrderCompleted when filled quantity is at
        /// least total, OrderWorking when partly filled, and OrderSent otherwise, so a total of 0
        /// counts as completed.
        /// </summary>
        private OECOrderStateEvent GetOrderState(OECOrderParams OrderParams, IOrderProperties order_resp)
        {
            OECOrderStateEvent res = new OECOrderStateEvent();
            res.m_BaseData.m_BrokerOrderID = order_resp.GetID();
            if (0 == res.m_BaseData.m_BrokerOrderID)
            {
                res.m_BaseData.m_BrokerOrderID = OrderParams.m_IntOrderID;
            }
            res.m_BaseData.m_Account = OrderParams.m_AddParams.m_Account;
            GetSymbolDisplayName(order_resp.Instrument(), ref res.m_BaseData.m_Contract);
            res.m_BaseData.m_IsBuy = order_resp.IsBuy();
            res.m_BaseData.m_FilledQuantity = order_resp.FilledQty();
            res.m_BaseData.m_AvgPrice = order_resp.AvgPrice();
            res.m_BaseData.m_Flags = OrderParams.m_AddParams.m_Flags;
            res.m_BaseData.m_Type = OrderParams.m_Type;
            res.m_BaseData.m_IsEntry = OrderParams.m_bEntry;
            res.m_BaseData.m_Price = OrderParams.m_Price1;
            res.m_BaseData.m_Price2 = OrderParams.m_Price2;
            res.m_BaseData.m_TotalQuantity = OrderParams.m_Quantity;
            res.m_BaseData.m_Expiry = OrderParams.m_AddParams.m_Expiry;

            res.m_Text = "";
            res.m_OrderState = (res.m_BaseData.m_FilledQuantity >= res.m_BaseData.m_TotalQuantity) ? OECOrderState.OrderCompleted : (res.m_BaseData.m_FilledQuantity > 0) ? OECOrderState.OrderWorking : OECOrderState.OrderSent;
            res.m_OldOrderState = OECOrderState.OrderUnknown;

            return res;
        }

        /// <summary>
        /// Builds a state event from an open broker order. It starts as OrderSent with no fills.
        /// The internal id comes from the mapping when known, otherwise from the order's own
        /// internal id, and otherwise from folding the broker id.
        /// </summary>
        private OECOrderStateEvent GetOrderState(int accountID, Order_v2 order)
        {
            OECOrderStateEvent res = new OECOrderStateEvent();
            res.m_BaseData.m_BrokerOrderID = order.id;
            SOrderInfo ord_info = GetOrderInfoByBrokerID(res.m_BaseData.m_BrokerOrderID, "" + accountID);
            if (ord_info.IsInitailized())
            {
                res.m_BaseData.m_IntOrderID = ord_info.m_OrderParams.m_IntOrderID;
                res.m_BaseData.m_Account = ord_info.m_OrderParams.m_AddParams.m_Account;
            }
            else
            {
                long IntOrderID = order.GetIntID();
                if (INVALID_ORDER_ID == IntOrderID)
                {
                    IntOrderID = GetIntID32(res.m_BaseData.m_BrokerOrderID);
                }
                res.m_BaseData.m_IntOrderID = IntOrderID;
                res.m_BaseData.m_Account = GetAccountAliasByID(accountID);
            }
            GetSymbolDisplayName(order.instrument, ref res.m_BaseData.m_Contract);
            res.m_BaseData.m_IsBuy = IsBuyOrder(order);
            res.m_BaseData.m_AvgPrice = 0;
            res.m_BaseData.m_FilledQuantity = 0;
            res.m_BaseData.m_Flags = GetOrderTIF(order.GetTIF());
            res.m_BaseData.m_Type = GetOrderType(order);
            res.m_BaseData.m_IsEntry = false;
            res.m_BaseData.m_Price = order.GetPrice();
            res.m_BaseData.m_Price2 = 0;
            res.m_BaseData.m_TotalQuantity = order.GetQty();
            res.m_BaseData.m_Expiry = order.GetExpiry();
            res.m_Text = "";
            res.m_OrderState = OECOrderState.OrderSent;
            res.m_OldOrderState = OECOrderState.OrderUnknown;

            return res;
        }

        /// <summary>
        /// Keeps the newest order creation time seen so far.
        /// </summary>
        private void UpdateLastOrderStateTime(Order_v2 order)
        {
            DateTime time = order.createTime;
            if (time > m_LastOrderStateTime)
            {
                m_LastOrderStateTime = time;
            }
        }

        /// <summary>
        /// Sends the state of an open broker order. A Working state that follows Accepted is
        /// suppressed. When bCheckChanges is false, the event is sent and stored even when nothing
        /// changed.
        /// </summary>
        private void OnNewOrderState(int accountID, Order_v2 order, OECOrderState NewOrderState, OECOrderState OldOrderState, string sText, bool bCheckChanges)
        {
            ResetOrderPlaceTime();

            OECOrderStateEvent StateEvent = GetOrderState(accountID, order);

            UpdateLastOrderStateTime(order);

            StateEvent.m_OrderState = NewOrderState;
            StateEvent.m_OldOrderState = OldOrderState;
            StateEvent.m_Text = sText;

            LogOrderEvent(order, "OnNewOrderState", "IntOrderID= " + StateEvent.m_BaseData.m_IntOrderID + " NewState= " + NewOrderState + " OldOrderState= " + OldOrderState + " Text= " + StateEvent.m_Text);
            if ((OECOrderState.OrderWorking == NewOrderState) && (OECOrderState.OrderAccepted == OldOrderState))
            {
                return;
            }
            if (!IsNoChangesState(StateEvent.m_BaseData.m_IntOrderID, ref StateEvent) || !bCheckChanges)
            {
                LastOrderStates[StateEvent.m_BaseData.m_IntOrderID] = StateEvent;
                OnOrderState(StateEvent);
            }
        }

        /// <summary>
        /// Sends the state that follows a successful placement. A limit order reported as OrderSent
        /// is shown as OrderAccepted. The internal id of a mapped broker id wins over the one in
        /// the parameters. An unchanged state is not sent.
        /// </summary>
        private void OnNewOrderState(int accountID, ref OECOrderParams OrderParams, IOrderProperties order)
        {
            ResetOrderPlaceTime();

            OECOrderStateEvent StateEvent = GetOrderState(OrderParams, order);
            if (OECOrderState.OrderSent == StateEvent.m_OrderState)
            {
                StateEvent.m_OrderState = (OECOrderType.LimitOrder == StateEvent.m_BaseData.m_Type) ? OECOrderState.OrderAccepted : OECOrderState.OrderSent;
            }
            StateEvent.m_OldOrderState = OECOrderState.OrderUnknown;
            StateEvent.m_Text = "";

            StateEvent.m_BaseData.m_IntOrderID = OrderParams.m_IntOrderID;
            SOrderInfo ord_info = GetOrderInfoByBrokerID(StateEvent.m_BaseData.m_BrokerOrderID, "" + accountID);
            if (ord_info.IsInitailized())
            {
                StateEvent.m_BaseData.m_IntOrderID = ord_info.m_OrderParams.m_IntOrderID;
            }
            if (!IsNoChangesState(StateEvent.m_BaseData.m_IntOrderID, ref StateEvent))
            {
                LastOrderStates[StateEvent.m_BaseData.m_IntOrderID] = StateEvent;
                if (order != null)
                {
                    LogOrderEvent(order, "OnNewOrderStateOnPlace", "IntOrderID= " + StateEvent.m_BaseData.m_IntOrderID);
                }
                OnOrderState(StateEvent);
            }
        }

        /// <summary>
        /// Turns one transaction into at most one state event and returns whether it sent one. A
        /// client-extension modify only records the id link and returns true. Partial fills are
        /// combined with the previous partial fills. An order with no internal id is queued for
        /// lookup, unless its broker id is mapped already. The event is sent only when something
        /// changed, the transaction is not part of a replacement, and broker id and contract are
        /// set.
        /// </summary>
        private bool OnNewOrderState(Transaction_v2 tr)
        {
            bool bSend = false;

            if (tr.order_client_extensions_modify_trans != null &&
                tr.order_client_extensions_modify_trans.clientExtensionsModify != null &&
                tr.order_client_extensions_modify_trans.clientExtensionsModify.id != null)
            {
                // long.Parse throws on non-numeric client ids. _TransactionCallback catches that
                // and skips the transaction.
                long keyID = long.Parse(tr.order_client_extensions_modify_trans.clientOrderID);
                long extID = long.Parse(tr.order_client_extensions_modify_trans.clientExtensionsModify.id);
                Log("OrderClientExtensions: newID= " + extID + " clientID= " + keyID);
                ExtClientModify[extID] = keyID;
                return true;
            }
            ResetOrderPlaceTime();

            OECOrderStateEvent StateEvent = GetOrderState(tr);

            if (StateEvent.m_BaseData.m_FilledQuantity < StateEvent.m_BaseData.m_TotalQuantity && StateEvent.m_BaseData.m_FilledQuantity > 0)
            {
                StateEvent.m_OrderState = OECOrderState.OrderWorking;
                if (LastOrderStates.ContainsKey(StateEvent.m_BaseData.m_IntOrderID))
                {
                    var prev = (OECOrderStateEvent)LastOrderStates[StateEvent.m_BaseData.m_IntOrderID];
                    // A partial fill after the order was already reported fully filled is dropped
                    // and sends nothing.
                    if (prev.m_BaseData.m_FilledQuantity >= prev.m_BaseData.m_TotalQuantity)
                    {
                        return false;
                    }
                    // Combines the fills into a quantity-weighted average: 3 filled at 1.10, plus
                    // a new fill of 2 at 1.20, gives (2 × 1.20 + 3 × 1.10) / 5 = 1.14 for 5
                    // filled. The filled quantity is then capped at the total.
                    StateEvent.m_BaseData.m_AvgPrice = (StateEvent.m_BaseData.m_AvgPrice * StateEvent.m_BaseData.m_FilledQuantity + prev.m_BaseData.m_AvgPrice * prev.m_BaseData.m_FilledQuantity) / (StateEvent.m_BaseData.m_FilledQuantity + prev.m_BaseData.m_FilledQuantity);
                    StateEvent.m_BaseData.m_FilledQuantity = Math.Min(StateEvent.m_BaseData.m_FilledQuantity + prev.m_BaseData.m_FilledQuantity, StateEvent.m_BaseData.m_TotalQuantity);
                    if (StateEvent.m_BaseData.m_FilledQuantity >= StateEvent.m_BaseData.m_TotalQuantity)
                    {
                        StateEvent.m_OrderState = OECOrderState.OrderCompleted;
                    }
                    Log("NEW_FILL: ID= " + StateEvent.m_BaseData.m_IntOrderID + " AVG_PRICE= " + StateEvent.m_BaseData.m_AvgPrice + " FILLED_QTY= " + StateEvent.m_BaseData.m_FilledQuantity + " TOTAL_QTY= " + StateEvent.m_BaseData.m_TotalQuantity + " STATE= " + StateEvent.m_OrderState);
                }
            }

            if (0 == StateEvent.m_BaseData.m_IntOrderID)
            {
                if (!IsBrokerOrderID(tr.GetID(), "" + Account_v2.GetAccountIDByName(tr.accountID)))
                {
                    NeedUpdateOrder(Account_v2.GetAccountIDByName(tr.accountID), tr.GetID());
                }
            }
            else if (!IsNoChangesState(StateEvent.m_BaseData.m_IntOrderID, ref StateEvent) && !tr.IsReplacing() && 0 != StateEvent.m_BaseData.m_BrokerOrderID && StateEvent.m_BaseData.m_Contract.Length > 0)
            {
                LogOrderEvent(tr, "OnNewOrderState", "IntOrderID= " + StateEvent.m_BaseData.m_IntOrderID);
                LastOrderStates[StateEvent.m_BaseData.m_IntOrderID] = StateEvent;

                // Registers the order, so later transactions and CancelOrder can find it by either
                // id.
                AddOrderOnEvent(StateEvent);

                OnOrderState(StateEvent);
                bSend = true;
            }
            return bSend;
        }

        private bool IsBrokerOrderID(long BrokerID, string AID)
        {
            bool bRet = OriginalIDToIntOrderID_ContainsKey(BrokerID, AID);
            Log("IsBrokerOrderID: BrokerID= " + BrokerID + " AID= " + AID + " res= " + bRet);
            return bRet;
        }

        /// <summary>
        /// Maps the ids both ways: internal to broker globally, and broker to internal within the
        /// account. Each entry overwrites any earlier one for the same key.
        /// </summary>
        private void AddOrder(long IntOrderID, long BrokerID, string AID)
        {
            Log("AddOrder: IntOrderID= " + IntOrderID + " BrokerID= " + BrokerID + " AID= " + AID);
            IntOrderIDToOriginalID[IntOrderID] = BrokerID;
            if (!OriginalIDToIntOrderID.ContainsKey(AID))
            {
                OriginalIDToIntOrderID[AID] = new Dictionary<long, long>();
            }
            OriginalIDToIntOrderID[AID][BrokerID] = IntOrderID;
        }

        /// <summary>
        /// Adds only the broker-to-internal mapping for the account.
        /// </summary>
        private void AddBrokerOrderID(long IntOrderID, long BrokerID, string AID)
        {
            if (!OriginalIDToIntOrderID.ContainsKey(AID))
            {
                OriginalIDToIntOrderID[AID] = new Dictionary<long, long>();
            }
            OriginalIDToIntOrderID[AID][BrokerID] = IntOrderID;
        }

        /// <summary>
        /// Returns the numeric id of the account named by the order's alias, or INVALID_ACCOUNT_ID
        /// for an uninitialized order.
        /// </summary>
        private int GetAccountID(ref SOrderInfo order_info)
        {
            int res = INVALID_ACCOUNT_ID;
            if (order_info.IsInitailized())
            {
                res = GetAccountIDByAlias(order_info.m_OrderParams.m_AddParams.m_Account);
            }
            return res;
        }

        private long GetBrokerIDByIntID(long IntOrderID)
        {
            if (IntOrderIDToOriginalID.ContainsKey(IntOrderID))
            {
                return (long)IntOrderIDToOriginalID[IntOrderID];
            }
            return INVALID_ORDER_ID;
        }

        /// <summary>
        /// Fetches an order by internal id and reports its state, when it is unchanged only in the
        /// change-checked way. Returns false when the id has no broker id, no stored parameters, or
        /// no live order.
        /// </summary>
        private bool UpdateOrderState(long IntOrderID)
        {
            bool res = false;
            long BrokerID = GetBrokerIDByIntID(IntOrderID);
            if (INVALID_ORDER_ID != BrokerID)
            {
                SOrderInfo ord_info = GetOrderInfo(IntOrderID);
                if (ord_info.IsInitailized())
                {
                    int account = GetAccountIDByAlias(ord_info.m_OrderParams.m_AddParams.m_Account);
                    OrderResponse_v2 order = RestApi20.Rest20.GetOrderInfo(GetAccountNameByID(account), BrokerID);
                    if (order != null)
                    {
                        OnNewOrderState(account, order.order, ("STOP" == order.order.type) ? OECOrderState.OrderSent : OECOrderState.OrderAccepted, OECOrderState.OrderUnknown, "", true);
                        res = true;
                    }
                }
            }
            return res;
        }

        private void ResetReplayAfterTime()
        {
            dtNeedReplayAfterTime = new DateTime(1, 1, 1);
        }

        /// <summary>
        /// Runs on every timer tick once logged in. Until the host requests the account list, it
        /// only counts ReplayTimeout down. It then handles a requested P/L replay and a requested
        /// or time-scheduled order replay, processes queued unknown orders, and runs a
        /// closed-orders replay, which only re-sends the account list.
        /// </summary>
        private void CheckNeedReplay()
        {
            if (bLoginCompleted)
            {
                if (!bAccountListRequested && ReplayTimeout > 0)
                {
                    ReplayTimeout--;
                    return;
                }

                if (bNeedReplayPnL)
                {
                    bNeedReplayPnL = false;
                    Replay(OECReplayType.ReplayType_PnL);
                }

                // A time that has not been set (year 1) never triggers a replay.
                bool bNeedReplayByTime = (dtNeedReplayAfterTime.Year > 1) ? (DateTime.Now > dtNeedReplayAfterTime) : false;

                if (bNeedReplayOrders || bNeedReplayByTime)
                {
                    bNeedReplayOrders = false;
                    bNeedReplayByTime = false;
                    ResetReplayAfterTime();

                    Replay(OECReplayType.ReplayType_Orders);
                }

                UpdateOrderInList();

                if (bNeedReplayClosedOrders)
                {
                    bNeedReplayClosedOrders = false;

                    Replay(OECReplayType.ReplayType_ClosedOrders);
                }
            }
        }

        private static string GetDateStr(DateTime dt)
        {
            // Formats as yyyy-MM-ddTHH:mm:ssZ from the value's own fields; callers pass times that
            // are already UTC.
            return dt.ToString("yyyy-MM-dd") + 'T' + dt.ToString("HH") + ':' + dt.ToString("mm") + ':' + dt.ToString("ss") + 'Z';
        }
        /// <summary>
        /// Shifts a time by the machine's current UTC offset: local to UTC by default, or UTC to
        /// local with bGMTToLocal. On a machine at UTC+2, the default subtracts two hours.
        /// </summary>
        private DateTime ConvertTZ(DateTime dt, bool bGMTToLocal = false)
        {
            DateTime gmt = DateTime.UtcNow;
            DateTime local = DateTime.Now;
            if (bGMTToLocal)
            {
                return dt + (local - gmt);
            }
            return dt + (gmt - local);
        }

        private bool OriginalIDToIntOrderID_ContainsKey(long ID, string AID)
        {
            return OriginalIDToIntOrderID.ContainsKey(AID) && OriginalIDToIntOrderID[AID].ContainsKey(ID);
        }
        /// <summary>
        /// Resets only the connection flags. The tables, timer and log file are created by
        /// CheckCreated during Connect.
        /// </summary>
        public MELDADEX20_APIClass()
        {
            ResetConnStatus();
        }

        /// <summary>
        /// Prepares the REST client, error and log routing, and the connection parameters. It
        /// allows at most 10 concurrent HTTP connections per host and adds TLS 1.2 to the enabled
        /// protocols. It also hooks assembly resolution so the product-path library can be found.
        /// </summary>
        public int Initialize(OECConnectParams ConnectParams)
        {
            try
            {
                ServicePointManager.DefaultConnectionLimit = 10;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
            rest_api = new RestApi20.Rest20();
            rest_api.SubscribeErrors(ErrorCallback);
            rest_api.SubscribeLogs(LogCallback);
            ConnParams = ConnectParams;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
            return RES_OK;
        }

        /// <summary>
        /// Forces a full garbage collection with pending finalizers, then closes the log file.
        /// </summary>
        public int UnInitialize()
        {
            Log("UnInitialize Start");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Log("UnInitialize Finish");
            if (m_LogFile != null)
            {
                m_LogFile.Close();
                m_LogFile = null;
            }
            return RES_OK;
        }

        /// <summary>
        /// Logs in and loads accounts and instruments. A call made while a connect is in progress
        /// returns RES_OK at once. The timer handler is removed and then added again, so repeated
        /// connects attach it only once. On success bNeedSendConnected is set, and the next tick
        /// continues the login. When no accounts or instruments are found, the connection is
        /// treated as closed. Exceptions are sorted into unauthorized errors and other errors, and
        /// other errors end with OnDisconnected.
        /// </summary>
        public int Connect()
        {
            int nRes = 0;

            if (!CheckCreated())
            {
                return RES_FAIL;
            }

            Log("Connect>>>>-+> bConnecting= " + bConnecting + " CalcStatusLine= " + ConnParams.m_bCalcStatusLine + " AuthDayOfWeek= " + ConnParams.m_AuthDayOfWeek + " AuthTime= " + ConnParams.m_AuthTime);
            if (bConnecting)
            {
                return RES_OK;
            }

            Log("Connect UnadviseAccounts Start");
			rest_api.UnadviseAccounts();
            Log("Connect UnadviseAccounts Finish");

            UpdateHeartbeatTime();
            if (m_RTTimer != null)
            {
                m_RTTimer.Tick -= new EventHandler(OnTimedEvent);
                m_RTTimer.Tick += new EventHandler(OnTimedEvent);
                m_RTTimer.Enabled = true;
            }

            bool bDemoMode = IsDemoMode(ConnParams);
            Log("Connect bDemoMode= " + bDemoMode);
            try
            {
                bConnecting = true;
				// Shows the login dialog only when the REST layer is not already authorized.
				if (!CheckAuthorize(bDemoMode))
                {
					return RES_FAIL;
				}

				Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> Logon_20 START  bDemoMode= " + bDemoMode);
                Log("UpdateAccountList Start");
                UpdateAccountList();
                Log("UpdateAccountList Finish");
                Log("UpdateInstrumentList Start");
                UpdateInstrumentList();
                Log("UpdateInstrumentList Finish");

                Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> Logon FINISH");

                nRes = IsConnected();
                if (RES_OK == nRes)
                {
                    UpdateHeartbeatTime();
                    bNeedSendConnected = true;
                }
                else
                {
                    bConnecting = false;
                    OnRemotingClosed();
                    return RES_FAIL;
                }

            }
            catch (Exception e)
            {
                bConnecting = false;
                Log("=============== CONNECT ERR: " + e.Message);
                if (IsUnauthError(e.Message))
                {
                    OnUnauthError(bDemoMode);
                    return RES_FAIL;
                }
                if (OnError != null)
                {
                    OnError("Connect failed: " + e.Message);
                }
                OnDisconnected(true);
            }
            return nRes;
        }

        private bool IsConnOK()
        {
            return !m_ErrorStatus && !m_bRemotingClosed;
        }

        /// <summary>
        /// Stops the timer and the auth thread, cancels the price streams and unsubscribes the
        /// orders. The login flags are cleared, so a later Connect starts over, while cached tables
        /// stay filled. Always returns RES_OK.
        /// </summary>
        public int Disconnect()
        {
            bConnecting = false;
            bAccountListRequested = false;
            bLoginCompleted = false;
            if (m_RTTimer != null)
            {
                m_RTTimer.Enabled = false;
                m_RTTimer.Tick -= new EventHandler(OnTimedEvent);
            }
            Log("Disconnect Start");
			StopAuthThread();
            CancelRTSubscriptions();
            UnsubscribeAccounts();
            UnsubscribeEvents();
            rest_api.UnsubscribeOrders();
            rest_api.UnadviseAccounts();
            try
            {
                if (IsConnOK())
                {
                    Log("Before Shutdown");
                }
                Log("After Shutdown");
            }
            catch (Exception) { }

            try
            {
                if (RES_OK == IsConnected())
                {
                    Log("Before Logoff");
                    Log("After Logoff");
                }
                Log("After Stop");
            }
            catch (Exception) { }

            Log("After WaitForPendingFinalizers");
            Log("Disconnect Finish");
            return RES_OK;
        }

        private static string RegPath
        {
            get
            {
                return ProductPathInfo.ProductPathInfo.RegisterPath + @"\Datafeeds\tsODADataFeed";
            }
        }

		/// <summary>
		/// Reads the re-authorization schedule from the registry. When AutoReAuth is not 1,
		/// scheduled re-auth is turned off by setting the day to -1. A changed day or time is
		/// stored and ReAuthTime is cleared, so UpdateReAuthTime recomputes it; that case returns
		/// true. A missing value makes GetValue return null and ToString throw, which the catch
		/// turns into false.
		/// </summary>
		private bool UpdateReAuthTimeFromReg()
		{
            int DayOfWeek = 0, AutoReAuth = 0, AuthTime = 0;
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (regKey != null)
                    {
                        object val = regKey.GetValue("AuthDayOfWeek");
                        if (string.IsNullOrEmpty(val.ToString()))
                            return false;
                        int.TryParse(val.ToString(), out DayOfWeek);

                        val = regKey.GetValue("AutoReAuth");
                        if (string.IsNullOrEmpty(val.ToString()))
                            return false;
                        int.TryParse(val.ToString(), out AutoReAuth);
                        if (1 != AutoReAuth)
                        {
                            ReAuthTime = DateTime.MinValue;
                            ConnParams.m_AuthDayOfWeek = -1;
                            return false;
                        }

                        val = regKey.GetValue("AuthTime");
                        if (string.IsNullOrEmpty(val.ToString()))
                            return false;
                        int.TryParse(val.ToString(), out AuthTime);

                        if (ConnParams.m_AuthDayOfWeek != DayOfWeek || ConnParams.m_AuthTime != AuthTime)
                        {
                            ConnParams.m_AuthDayOfWeek = DayOfWeek;
                            ConnParams.m_AuthTime = AuthTime;
                            ReAuthTime = DateTime.MinValue;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            return false;
		}

        /// <summary>
        /// Computes the next occurrence of the configured weekday (0 to 6, counted from Sunday) at
        /// m_AuthTime minutes after midnight. The first call only stores it. Later calls return
        /// true once that time has passed, and move it forward a week. A negative day disables the
        /// schedule.
        /// </summary>
        private bool UpdateReAuthTime()
        {
            bool bReAuthTime = false;

            if (ConnParams.m_AuthDayOfWeek < 0)
            {
                ReAuthTime = DateTime.MinValue;
                return false;
            }

            DateTime now = DateTime.Now;
            DateTime today = new DateTime(now.Year, now.Month, now.Day);

            if (ConnParams.m_AuthDayOfWeek >= 0 && ConnParams.m_AuthDayOfWeek <= 6)
            {
                if ((int)today.DayOfWeek > ConnParams.m_AuthDayOfWeek)
                {
                    // Example: on Wednesday (3) with day 1, it adds 7 - 3 + 1 = 5 days to reach
                    // next Monday. With m_AuthTime 90 the target is 01:30.
                    today = today.AddDays(7 - (int)today.DayOfWeek + ConnParams.m_AuthDayOfWeek);
                }
                else if ((int)today.DayOfWeek < ConnParams.m_AuthDayOfWeek)
                {
                    today = today.AddDays(ConnParams.m_AuthDayOfWeek - (int)today.DayOfWeek);
                }
            }

            today = today.AddMinutes(ConnParams.m_AuthTime);

            // When the target today has already passed, the following week is used.
            if (today < now)
            {
                today = today.AddDays(7);
            }

            if (DateTime.MinValue == ReAuthTime)
            {
                ReAuthTime = today;
                Log("Init ReAuthTime= " + ReAuthTime);
            }
            else if (ReAuthTime < now)
            {
                ReAuthTime = today;
                Log("Update ReAuthTime= " + ReAuthTime);
                bReAuthTime = true;
            }
            return bReAuthTime;
        }

		/// <summary>
		/// Runs on the auth thread. When the REST layer still reports an authorized session and the
		/// login dialog succeeds again, it flags both stream resubscriptions for the timer to carry
		/// out.
		/// </summary>
		private static void AuthThreadFunc(object param)
		{
			OECConnectParams cpm = (OECConnectParams)param;
            if (RestBase.IsAuthorized() && CheckAuthorize(ref cpm))
            {
                bNeedReSubscribe = true;
                bNeedOrderReSubscribe = true;
            }
		}

		/// <summary>
		/// Starts the auth thread with the connection parameters. It is called right after
		/// StopAuthThread, which supplies a new unstarted Thread, because a Thread object can be
		/// started only once. The apartment state must be set before Start.
		/// </summary>
		private void StartAuthThread()
		{
            if (AuthThread.ThreadState != System.Threading.ThreadState.Running)
			{
				AuthThread.SetApartmentState(System.Threading.ApartmentState.STA);
				AuthThread.Name = "AuthThread";
				AuthThread.Start(ConnParams);
			}
		}

		/// <summary>
		/// Waits up to five seconds for a running auth thread and aborts it when it does not
		/// finish. A new unstarted Thread always replaces the old one.
		/// </summary>
		private void StopAuthThread()
		{
			if (AuthThread.ThreadState == System.Threading.ThreadState.Running && !AuthThread.Join(5000))
			{
				AuthThread.Abort();
			}
            AuthThread = new Thread(AuthThreadFunc);
		}

        /// <summary>
        /// Shows the login dialog when not yet authorized. On failure it ends the connect attempt
        /// and reports AUTH FAILED.
        /// </summary>
        private bool CheckAuthorize(bool bDemoMode)
        {
            if (!RestBase.IsAuthorized())
            {
                Log("Start Auth");
                if (!CheckAuthorize(ref ConnParams))
                {
                    Log("!!!bAuthorized");
                    bConnecting = false;
                    OnConnectFailed("AUTH FAILED");
                    return false;
                }
                Log("Authorized OK");
            }
            return true;
        }

        /// <summary>
        /// Shows the login dialog for the demo or live endpoint and stores the returned access
        /// token. A password that is empty or "UNDEFINED" is replaced by "Demo" in demo mode and by
        /// "" otherwise. Returns false when the dialog yields no token.
        /// </summary>
        private static bool CheckAuthorize(ref OECConnectParams Conn_Params)
		{
            bool bDemoMode = IsDemoMode(Conn_Params);
            string auth_url = RestBase.GetAuthURL(bDemoMode);
			AuthForm wnf = new AuthForm(auth_url, Conn_Params.m_Password.ToUpper() == "UNDEFINED" || Conn_Params.m_Password.Length == 0 ? IsDemoMode(Conn_Params) ? "Demo" : "" : Conn_Params.m_Password);
			wnf.ShowDialog();
            String authCode = "";
            bool bAccessToken = wnf.GetAccessToken(ref authCode);
            wnf.Dispose();
			if (!bAccessToken)
			{
                return false;
			}
            RestBase.SetAccessToken(authCode, bDemoMode);
            return true;
        }

        private void UpdateHeartbeatTime()
        {
            last_hbeat_time = last_order_hbeat_time = DateTime.Now;
        }

        /// <summary>
        /// Also clears both reconnect flags and the price heartbeat's server time. StartHTReqs then
        /// stops clamping history end times until a new heartbeat arrives.
        /// </summary>
        private void ResetHeartbeatTime()
        {
            last_hbeat_time = last_order_hbeat_time = DateTime.Now;
            last_hbeat.need_reconnect = last_order_hbeat.need_reconnect = false;
            last_hbeat.heartbeat.time = DateTime.MinValue;
        }

        /// <summary>
        /// Completes the login. Heartbeat state is reset, the host is told it is connected, and
        /// every instrument is reported ready, which removes it from the pending lookups. Any
        /// existing order streams are dropped, and one order stream is opened per account.
        /// </summary>
        private void OnLoginComplete()
        {
            Log(">>>>>>>>>>>>>>> OnLoginComplete Start");
            ResetHeartbeatTime();
            m_LastUpdateOrderStates = DateTime.UtcNow.AddSeconds(60);
            bLoginCompleted = true;
            bConnecting = false;
            OnConnected();

            foreach (Instrument_v2 c in instr_list)
            {
                OnContractStatus(c.displayName, c.displayName, true);
                ReqInfoContrs.Remove(c.displayName);
            }

            if (rest_api.IsOrdersSubscribed())
            {
                Log("UnsubscribeOrders START");
                rest_api.UnsubscribeOrders();
                Log("UnsubscribeOrders FIN");
            }
            foreach (var a in acc_list)
            {
                rest_api.SubscribeOrders(a.id, TransactionCallback, OrderHeartbeatCallback);
            }
            Log(">>>>>>>>>>>>>>> OnLoginComplete Finish <<<");
        }

        public int GetConfigValue(string Name, ref string Value)
        {
            Value = "";
            return RES_OK;
        }

        /// <summary>
        /// Returns the numeric ids of all accounts, each followed by ';', for example "101;102;".
        /// Fails while disconnected.
        /// </summary>
        public int GetProfileID(ref string Value)
        {
            if (RES_OK != IsConnected())
            {
                return RES_FAIL;
            }
            Value = "";
            foreach (Account_v2 a in acc_list)
            {
                Value += a.accountId + ";";
            }
            return RES_OK;
        }

        /// <summary>
        /// Counts as connected only when both account and instrument lists are loaded and
        /// non-empty.
        /// </summary>
        private int IsConnected()
        {
            if (instr_list == null || acc_list == null)
            {
                return RES_FAIL;
            }
            return ((acc_list.Count > 0) && (instr_list.Count > 0)) ? RES_OK : RES_FAIL;
        }

        public int SetReconnectPeriod(int ReconnectPeriod)
        {
            return RES_OK;
        }

        /// <summary>
        /// The flag is read every 305 ticks by OnTimedEvent to decide whether to run the real-time
        /// calculations.
        /// </summary>
        public int SetCalcStatusLine(bool CalcStatusLine)
        {
            Log("SetCalcStatusLine CalcStatusLine= " + CalcStatusLine);
            ConnParams.m_bCalcStatusLine = CalcStatusLine;
            return RES_OK;
        }

        public int SetConvertOptions(bool bNativeStopPrice, bool bConvertSTLToLMT)
        {
            return RES_OK;
        }

        public int IsRemoteHostingEnabled()
        {
            return RES_FAIL;
        }

        public int IsConnectionClosed()
        {
            Log("IsConnectionClosed");
            if (m_bRemotingClosed)
            {
                Log("IsConnectionClosed OK");
                return RES_OK;
            }
            return bConnecting ? RES_FAIL : RES_FAIL;
        }

        private static bool IsRateLimitError(string ErrText)
        {
            return ErrText.ToUpper().Contains("RATE LIMIT");
        }
        /// <summary>
        /// Matches "UNAUTH" or "(401)" anywhere in the message, case-insensitively.
        /// </summary>
        private static bool IsUnauthError(string ErrText)
        {
            return ErrText.ToUpper().Contains("UNAUTH") || ErrText.ToUpper().Contains("(401)");
        }
        /// <summary>
        /// Matches rates-stream response or read errors, but not cancelled requests.
        /// </summary>
        private static bool IsRatesError(string ErrText)
        {
            return (ErrText.ToUpper().Contains("RATESRESP") || ErrText.ToUpper().Contains("RATESREAD")) && !ErrText.ToUpper().Contains("REQUESTCANCELED");
        }

        /// <summary>
        /// Matches unreachable hosts, DNS failures and "(503)" responses.
        /// </summary>
        private static bool IsConnectionError(string ErrText)
        {
            return ErrText.ToUpper().Contains("UNABLE TO CONNECT") || ErrText.ToUpper().Contains("NOT BE RESOLVED") || ErrText.ToUpper().Contains("(503)");
        }

        /// <summary>
        /// Drops the price streams and cached prices and tells the host the connection is down.
        /// Every account is flagged for a full update and login is marked incomplete. The account
        /// callbacks then complete the login again through CheckLoginCompleted.
        /// </summary>
        private void StartReconnect()
        {
            CancelRTSubscriptions();
            CurPrices.Clear();
            OnDisconnected(true);
            NeedUpdateAllAccounts();
            rest_api.UnadviseAccounts();
            bLoginCompleted = false;
        }

        /// <summary>
        /// Clears the stored token. While accounts and instruments are loaded, it reports
        /// UNAUTHORIZED and reconnects. Otherwise the connect attempt fails with AUTH FAILED.
        /// </summary>
        private void OnUnauthError(bool bDemoMode)
        {
            RestBase.SetAccessToken("", bDemoMode);
            if (RES_OK == IsConnected())
            {
                if (OnError != null)
                {
                    OnError("UNAUTHORIZED");
                }
                Log("CONNECTION_LOST_AFTER_UNADV");
                StartReconnect();
                return;
            }
            OnConnectFailed("AUTH FAILED");
        }

        private static bool IsDemoMode(OECConnectParams ConnParams)
        {
            // Any server value other than "0" selects demo mode.
            return ConnParams.m_Server != "0";
        }

        private void OnRemotingClosed(bool bNotAllowedBrand = false)
        {
            m_bRemotingClosed = true;
            if (OnError != null)
            {
                OnError("REMOTING APPLICATION CLOSED" + (bNotAllowedBrand ? " : NOT ALLOWED BRAND" : ""));
            }
        }

        private void SubscribeEvents()
        {
        }

        private void UnsubscribeEvents()
        {
        }

        /// <summary>
        /// Clears connection and replay flags and the re-auth schedule. It also drops the timer
        /// reference, so CheckCreated creates a new timer.
        /// </summary>
        private void ResetConnStatus()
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
            bOrderQueryStart = false;
            bClosedOrderQueryStart = false;
            bNotAllowedBrand = false;

            ReAuthTime = DateTime.MinValue;
            bNeedReSubscribe = false;
            bNeedOrderReSubscribe = false;
        }

        /// <summary>
        /// Prepares everything Connect needs. It opens a log file, trying the suffixes 0 to 9 until
        /// one opens. It empties the streamed symbol list and creates each missing table, helper
        /// object, event control and timer. It also allocates a fresh tick buffer. Existing static
        /// tables are reused, so cached data survives reconnects. Finally, it sets the working
        /// directory to the executable's folder.
        /// </summary>
        private bool CheckCreated()
        {
            if (m_LogFile == null)
            {
                for (int i = 0; i < 10; i++)
                {
                    string LogFileName = GetLogFileName("odaserverproxy", i);
                    try
                    {
                        m_LogFile = new StreamWriter(LogFileName);
                        m_LogFile.AutoFlush = true;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
            }

            rt_symbols = "";

            if (ExtClientModify == null)
            {
                ExtClientModify = new Dictionary<long, long>();
            }
            if (IntOrderIDToOriginalID == null)
            {
                IntOrderIDToOriginalID = new Hashtable();
            }
            if (OriginalIDToIntOrderID == null)
            {
                OriginalIDToIntOrderID = new Dictionary<string, Dictionary<long, long>>();
            }
            if (InProcOrderIDs == null)
            {
                InProcOrderIDs = new Hashtable();
            }

            if (MPReqs == null)
            {
                MPReqs = new Hashtable();
            }
            if (CurPrices == null)
            {
                CurPrices = new Hashtable();
            }
            if (CurDOMPrices == null)
            {
                CurDOMPrices = new Hashtable();
            }

            if (IncorrectContrs == null)
            {
                IncorrectContrs = new Hashtable();
            }
            if (ExpiredContrs == null)
            {
                ExpiredContrs = new Hashtable();
            }
            if (DOMContr == null)
            {
                DOMContr = new Hashtable();
            }
            if (PosContr == null)
            {
                PosContr = new Hashtable();
            }
            if (ReqContrsToFullNames == null)
            {
                ReqContrsToFullNames = new Hashtable();
            }
            if (ReqContrsToInstruments == null)
            {
                ReqContrsToInstruments = new Hashtable();
            }
            if (NeedSubscribeContrs == null)
            {
                NeedSubscribeContrs = new Hashtable();
            }
            if (ReqFullNamesToContrs == null)
            {
                ReqFullNamesToContrs = new Hashtable();
            }
            if (ReqFullNamesToRTContrs == null)
            {
                ReqFullNamesToRTContrs = new Hashtable();
            }
            if (ReqInfoContrs == null)
            {
                ReqInfoContrs = new Hashtable();
            }
            if (HistReqIDs == null)
            {
                HistReqIDs = new Hashtable();
            }
            if (ActiveOrderParams == null)
            {
                ActiveOrderParams = new Hashtable();
            }
            if (PosChangedEvents == null)
            {
                PosChangedEvents = new Hashtable();
            }
            if (LastOrderStates == null)
            {
                LastOrderStates = new Hashtable();
            }
            if (DOMInstrs == null)
            {
                DOMInstrs = new Hashtable();
            }
            if (HTReqs == null)
            {
                HTReqs = new Hashtable();
            }
            if (StartedHTReqs == null)
            {
                StartedHTReqs = new Hashtable();
            }
            if (NeedResendHTReqs == null)
            {
                NeedResendHTReqs = new Dictionary<int, int>();
            }
            if (last_hbeat == null)
            {
                last_hbeat = new Heartbeat();
            }
            if (last_order_hbeat == null)
            {
                last_order_hbeat = new Heartbeat();
            }
            if (PrevPositions == null)
            {
                PrevPositions = new Hashtable();
            }
            if (PrevAccounts == null)
            {
                PrevAccounts = new Hashtable();
            }
            if (LastTrans == null)
            {
                LastTrans = new Hashtable();
            }
            if (NeedUpdateAccounts == null)
            {
                NeedUpdateAccounts = new Hashtable();
            }
            if (NeedUpdateAccountTrans == null)
            {
                NeedUpdateAccountTrans = new Dictionary<int, TransactionHistory>();
            }
            if (UpdatedAccounts == null)
            {
                UpdatedAccounts = new Hashtable();
            }
            if (UpdatedDetailsAccounts == null)
            {
                UpdatedDetailsAccounts = new Hashtable();
            }
            if (UpdatedOrderAccounts == null)
            {
                UpdatedOrderAccounts = new Hashtable();
            }
            if (UpdatedPositionAccounts == null)
            {
                UpdatedPositionAccounts = new Hashtable();
            }

            if (NeedUpdateOrders == null)
            {
                NeedUpdateOrders = new Dictionary<int, Dictionary<long, int>>();
            }
            if (SpecSymbolSettings == null)
            {
                SpecSymbolSettings = new Hashtable();
            }
            if (ContrRealizedPL == null)
            {
                ContrRealizedPL = new Hashtable();
            }
            if (HandledRTtransIDs == null)
            {
                HandledRTtransIDs = new Dictionary<int, Dictionary<long, int>>();
            }

            if (realTimeCalcManager == null)
            {
                realTimeCalcManager = new RealTimeCalcManager20();
            }
            if (AuthThread == null)
            {
                AuthThread = new Thread(AuthThreadFunc);
            }
            if (m_Events == null)
            {
                m_Events = new System.Windows.Forms.Control();
                m_Events.CreateControl();
            }
            InitSymbolSettings();

            if (subscr_task == null)
            {
                subscr_task = new SubscribeTask();
            }

            // The tick buffer is recreated on every call, so ticks not yet flushed are discarded.
            CreateRTArr(UPDATE_TICK_COUNT);
            if (m_RTTimer == null)
            {
                m_RTTimer = new System.Windows.Forms.Timer();
                // The interval behind every tick-count period in OnTimedEvent.
                m_RTTimer.Interval = 50; //msec 
                SubscribeEvents();
            }
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            return true;
        }

        /// <summary>
        /// Loads assemblies whose name contains "ProductPath" from ProductPathInfo.dll in the
        /// parent of the executable's folder. For any other name it returns null, so normal
        /// resolution failure applies.
        /// </summary>
        private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            String CurrPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            Assembly assembly = null;
            if (args.Name.Contains("ProductPath"))
            {
                var productPath = System.IO.Path.GetDirectoryName(CurrPath);
                assembly = Assembly.LoadFrom(productPath + @"\ProductPathInfo.dll");
            }

            return assembly;
        }

    }
}
