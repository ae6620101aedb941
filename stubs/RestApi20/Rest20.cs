// Stand-in for OANDA's v20 REST client library (class Rest20). The static requests go straight to the in-process
// broker (Broker.cs); the price and transaction streams, the history and the account requests answer on threads of
// their own, as the library does. Callbacks are never called while the broker is locked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RestApi20.Communications;
using RestApi20.DataTypes;

namespace RestApi20
{
    public class Rest20
    {
        private const int PRICE_PERIOD_MS = 250;
        private const int POLL_PERIOD_MS = 100;
        private const int HEARTBEAT_PERIOD_SEC = 5;
        private const int REQUEST_TIMEOUT_SEC = 20;
        private const int MAX_TRANSACTIONS = 50;

        private class Stream
        {
            public string account;
            public string symbols;
            public volatile bool stopped;
        }

        // a request not answered yet
        private class Pending
        {
            public string account;
            public DateTime sent;
            public Action send;
            public Action timeout;
        }

        private static Action<int, string> s_ErrorCallback;
        private Action<int, string> m_ErrorCallback;
        private Action<string> m_LogCallback;
        private readonly List<Stream> m_PriceStreams = new List<Stream>();
        private readonly List<Stream> m_OrderStreams = new List<Stream>();
        private readonly Dictionary<int, Pending> m_HTReqs = new Dictionary<int, Pending>();
        private readonly Dictionary<string, Pending> m_AccountReqs = new Dictionary<string, Pending>();
        private int m_AccountReqCount = 0;

        private static void Run(Action action)
        {
            Thread thread = new Thread(() => action());
            thread.IsBackground = true;
            thread.Start();
        }

        // a static request: unauthorized throws as the service's answer does, other failures go to the error callback
        private static T Call<T>(Func<T> request)
        {
            try
            {
                lock (Broker.Lock)
                {
                    return request();
                }
            }
            catch (BrokerError e)
            {
                if (401 == e.Code)
                {
                    throw new System.Net.WebException(e.Message);
                }
                if (s_ErrorCallback != null)
                {
                    s_ErrorCallback(e.Code, e.Message);
                }
                return default(T);
            }
        }

        public static List<Account_v2> GetAccountList()
        {
            return Call(() => Broker.AccountList());
        }

        public static List<Instrument_v2> GetInstruments(string accountId)
        {
            return Call(() => Broker.Instruments(accountId));
        }

        public static List<Position_v2> GetPositions(string account)
        {
            return Call(() => Broker.Positions(account));
        }

        public static T PostMarketOrder<T>(string account, string body) where T : OrderProperties_v2, new()
        {
            return Call(() => Broker.Place(account, body, new T(), 0));
        }

        public static T ModifyOrder<T>(string account, long orderId, string body) where T : OrderProperties_v2, new()
        {
            return Call(() => Broker.Place(account, body, new T(), orderId));
        }

        public static int CancelOrder(string account, long orderId)
        {
            return Call(() => Broker.Cancel(account, orderId) ? 1 : 0);
        }

        public static List<Order_v2> GetOrderList(string account)
        {
            return Call(() => Broker.Orders(account));
        }

        public static OrderResponse_v2 GetOrderInfo(string account, long id)
        {
            return Call(() => Broker.OrderInfo(account, id));
        }

        public void SubscribeErrors(Action<int, string> callback)
        {
            m_ErrorCallback = s_ErrorCallback = callback;
        }

        public void SubscribeLogs(Action<string> callback)
        {
            m_LogCallback = callback;
        }

        private void Report(BrokerError e)
        {
            if (m_ErrorCallback != null)
            {
                m_ErrorCallback(e.Code, e.Message);
            }
        }

        private void Log(string text)
        {
            if (m_LogCallback != null)
            {
                m_LogCallback("RestApi20: " + text);
            }
        }

        private static Heartbeat NewHeartbeat()
        {
            Heartbeat hb = new Heartbeat();
            hb.heartbeat.time = DateTime.UtcNow;
            return hb;
        }

        // ---- live prices

        public int SubscribeSymbolRT(string account, string symbols, Action<List<Price_v2>> priceCallback, Action<Heartbeat> heartbeatCallback)
        {
            Stream s = new Stream();
            s.account = account;
            s.symbols = symbols;
            lock (m_PriceStreams)
            {
                m_PriceStreams.Add(s);
            }
            Run(() => StreamPrices(s, priceCallback, heartbeatCallback));
            return 1;
        }

        public int UnsubscribeSymbolRT(string account, string symbols)
        {
            lock (m_PriceStreams)
            {
                foreach (Stream s in m_PriceStreams.Where(p => p.account == account && p.symbols == symbols).ToList())
                {
                    s.stopped = true;
                    m_PriceStreams.Remove(s);
                }
            }
            return 1;
        }

        private void StreamPrices(Stream s, Action<List<Price_v2>> priceCallback, Action<Heartbeat> heartbeatCallback)
        {
            List<KeyValuePair<string, Tick>> recorded;
            try
            {
                lock (Broker.Lock)
                {
                    Broker.Account(s.account);
                    recorded = Broker.Recorded(s.symbols.Split(new string[] { "%2C" }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (BrokerError e)
            {
                Report(e);
                return;
            }
            Log("price stream " + s.symbols);
            DateTime nextHeartbeat = DateTime.UtcNow;
            for (int i = 0; !s.stopped; i++)
            {
                if (DateTime.UtcNow >= nextHeartbeat)
                {
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(HEARTBEAT_PERIOD_SEC);
                    heartbeatCallback(NewHeartbeat());
                }
                if (recorded.Count > 0 && !s.stopped)
                {
                    // Prices here cycle endlessly through the recorded ticks, one every 250 ms,
                    // unlike the real stream, which relays the service's live prices.
                    var r = recorded[i % recorded.Count];
                    Tick t = new Tick();
                    t.bid = r.Value.bid;
                    t.ask = r.Value.ask;
                    lock (Broker.Lock)
                    {
                        Broker.OnPrice(r.Key, t);
                    }
                    Price_v2 p = new Price_v2();
                    p.instrument = r.Key;
                    p.tick = new PriceTick_v2();
                    p.tick.time = t.time;
                    p.tick.bid = t.bid;
                    p.tick.ask = t.ask;
                    priceCallback(new List<Price_v2> { p });
                }
                Thread.Sleep(PRICE_PERIOD_MS);
            }
        }

        // ---- transactions

        public void SubscribeOrders(string account, Action<List<Transaction_v2>> transactionCallback, Action<Heartbeat> heartbeatCallback)
        {
            long last;
            try
            {
                lock (Broker.Lock)
                {
                    last = Broker.Account(account).account.lastTransactionID;
                }
            }
            catch (BrokerError e)
            {
                Report(e);
                return;
            }
            Stream s = new Stream();
            s.account = account;
            lock (m_OrderStreams)
            {
                m_OrderStreams.Add(s);
            }
            Run(() => StreamTransactions(s, last, transactionCallback, heartbeatCallback));
        }

        public bool IsOrdersSubscribed()
        {
            lock (m_OrderStreams)
            {
                return m_OrderStreams.Count > 0;
            }
        }

        public bool IsOrdersSubscribed(string account)
        {
            lock (m_OrderStreams)
            {
                return m_OrderStreams.Any(s => s.account == account);
            }
        }

        public void UnsubscribeOrders()
        {
            lock (m_OrderStreams)
            {
                foreach (Stream s in m_OrderStreams)
                {
                    s.stopped = true;
                }
                m_OrderStreams.Clear();
            }
        }

        private void StreamTransactions(Stream s, long last, Action<List<Transaction_v2>> transactionCallback, Action<Heartbeat> heartbeatCallback)
        {
            Log("transaction stream " + s.account);
            DateTime nextHeartbeat = DateTime.UtcNow;
            while (!s.stopped)
            {
                List<Transaction_v2> news;
                try
                {
                    lock (Broker.Lock)
                    {
                        Broker.CheckExpired();
                        news = Broker.TransactionsAfter(s.account, last, int.MaxValue);
                    }
                }
                catch (BrokerError e)
                {
                    lock (m_OrderStreams)
                    {
                        m_OrderStreams.Remove(s);
                    }
                    Report(e);
                    return;
                }
                if (news.Count > 0)
                {
                    last = news[news.Count - 1].id;
                    transactionCallback(news);
                }
                if (DateTime.UtcNow >= nextHeartbeat && !s.stopped)
                {
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(HEARTBEAT_PERIOD_SEC);
                    Heartbeat hb = NewHeartbeat();
                    hb.heartbeat.account = Account_v2.GetAccountIDByName(s.account);
                    hb.heartbeat.last_trans_id = last;
                    heartbeatCallback(hb);
                }
                Thread.Sleep(POLL_PERIOD_MS);
            }
        }

        // ---- history

        private static DateTime CandleStart(DateTime t, string granularity, int dailyAlignment, int alignmentTimezone)
        {
            // Only S5, M1 and D candles are built here, and any other granularity gives a 400
            // error, while the v20 service also accepts others such as M5 or H1.
            switch (granularity)
            {
                case "S5":
                    return new DateTime(t.Ticks - t.Ticks % (5 * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
                case "M1":
                    return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
                case "D":
                    DateTime local = t.AddHours(alignmentTimezone);
                    DateTime start = local.Date.AddHours(dailyAlignment);
                    if (start > local)
                    {
                        start = start.AddDays(-1);
                    }
                    return DateTime.SpecifyKind(start.AddHours(-alignmentTimezone), DateTimeKind.Utc);
            }
            throw new BrokerError(400, "Invalid value specified for 'granularity': " + granularity);
        }

        public int SubscribeSymbolHT(int id, string instrument, string account, string granularity, DateTime start, DateTime stop, string candleFmt, int dailyAlignment, int alignmentTimezone, Action<int, List<CandleTrade>, List<CandleAskBid>, EHistoryRequestStatus> callback)
        {
            Pending p = new Pending();
            p.send = () => Run(() => AnswerHistory(id, p, instrument, account, granularity, start, stop, candleFmt, dailyAlignment, alignmentTimezone, callback));
            p.timeout = () => callback(id, null, null, EHistoryRequestStatus.ASYNC_TIMEOUT);
            p.sent = DateTime.UtcNow;
            lock (m_HTReqs)
            {
                m_HTReqs[id] = p;
            }
            p.send();
            return 1;
        }

        private void AnswerHistory(int id, Pending p, string instrument, string account, string granularity, DateTime start, DateTime stop, string candleFmt, int dailyAlignment, int alignmentTimezone, Action<int, List<CandleTrade>, List<CandleAskBid>, EHistoryRequestStatus> callback)
        {
            List<CandleTrade> trade = ("M" == candleFmt) ? new List<CandleTrade>() : null;
            List<CandleAskBid> askBid = ("AB" == candleFmt) ? new List<CandleAskBid>() : null;
            try
            {
                List<Tick> ticks;
                lock (Broker.Lock)
                {
                    Broker.Account(account);
                    ticks = Broker.Ticks(instrument, start, stop);
                }
                if (trade == null && askBid == null)
                {
                    throw new BrokerError(400, "Invalid value specified for 'price': " + candleFmt);
                }
                TimeSpan length = ("S5" == granularity) ? TimeSpan.FromSeconds(5) : ("M1" == granularity) ? TimeSpan.FromMinutes(1) : TimeSpan.FromDays(1);
                // Candles are built here from the recorded ticks, unlike the real library, which
                // gets ready-made candles from the service.
                foreach (Tick t in ticks)
                {
                    DateTime time = CandleStart(t.time, granularity, dailyAlignment, alignmentTimezone);
                    bool complete = time + length <= DateTime.UtcNow;
                    double mid = (t.bid + t.ask) / 2.0;
                    if (trade != null)
                    {
                        if (trade.Count == 0 || trade[trade.Count - 1].time != time)
                        {
                            trade.Add(new CandleTrade { time = time, openMid = mid, highMid = mid, lowMid = mid, complete = complete });
                        }
                        CandleTrade c = trade[trade.Count - 1];
                        c.highMid = Math.Max(c.highMid, mid);
                        c.lowMid = Math.Min(c.lowMid, mid);
                        c.closeMid = mid;
                        c.volume++;
                    }
                    else
                    {
                        if (askBid.Count == 0 || askBid[askBid.Count - 1].time != time)
                        {
                            askBid.Add(new CandleAskBid { time = time, openAsk = t.ask, highAsk = t.ask, lowAsk = t.ask, openBid = t.bid, highBid = t.bid, lowBid = t.bid, complete = complete });
                        }
                        CandleAskBid c = askBid[askBid.Count - 1];
                        c.highAsk = Math.Max(c.highAsk, t.ask);
                        c.lowAsk = Math.Min(c.lowAsk, t.ask);
                        c.closeAsk = t.ask;
                        c.highBid = Math.Max(c.highBid, t.bid);
                        c.lowBid = Math.Min(c.lowBid, t.bid);
                        c.closeBid = t.bid;
                        c.volume++;
                    }
                }
            }
            catch (BrokerError e)
            {
                Report(e);
                return;
            }
            if (!Answering(m_HTReqs, id, p))
            {
                return;
            }
            callback(id, trade, askBid, EHistoryRequestStatus.ASYNC_DATA);
            callback(id, null, null, EHistoryRequestStatus.ASYNC_COMPLETED);
        }

        public void AddCompletedHTReq(int id)
        {
            UnsubscribeSymbolHT(id);
        }

        public void UnsubscribeSymbolHT(int id)
        {
            lock (m_HTReqs)
            {
                m_HTReqs.Remove(id);
            }
        }

        // true, and the request is answered, when it is still the pending one (not cancelled, forgotten or sent again)
        private static bool Answering<K>(Dictionary<K, Pending> requests, K id, Pending p)
        {
            lock (requests)
            {
                Pending q;
                if (!requests.TryGetValue(id, out q) || q != p)
                {
                    return false;
                }
                return requests.Remove(id);
            }
        }

        private static List<Pending> TakeTimedOut<K>(Dictionary<K, Pending> requests, string account, bool remove)
        {
            var late = new List<Pending>();
            lock (requests)
            {
                foreach (var r in requests.Where(r => account == null || r.Value.account == account).ToList())
                {
                    if (r.Value.sent.AddSeconds(REQUEST_TIMEOUT_SEC) < DateTime.UtcNow)
                    {
                        late.Add(r.Value);
                        r.Value.sent = DateTime.UtcNow;
                        if (remove)
                        {
                            requests.Remove(r.Key);
                        }
                    }
                }
            }
            return late;
        }

        public void CheckTimeotedHTRequests()
        {
            foreach (Pending p in TakeTimedOut(m_HTReqs, null, true))
            {
                p.timeout();
            }
        }

        // ---- account updates

        public void UpdateAccount(string account, long lastTransID, AccountCallbacks callbacks)
        {
            Pending p = new Pending();
            string id;
            lock (m_AccountReqs)
            {
                id = account + "/" + (++m_AccountReqCount);
                m_AccountReqs[id] = p;
            }
            p.account = account;
            p.sent = DateTime.UtcNow;
            p.send = () => Run(() => AnswerAccount(id, p, lastTransID, callbacks));
            p.send();
        }

        private void AnswerAccount(string id, Pending p, long lastTransID, AccountCallbacks callbacks)
        {
            AccountResponse_v2 details = new AccountResponse_v2();
            PositionsResponse_v2 positions = new PositionsResponse_v2();
            TransactionsResponse_v2 transactions = new TransactionsResponse_v2();
            try
            {
                lock (Broker.Lock)
                {
                    details.account = Broker.Snapshot(Broker.Account(p.account));
                    positions.positions = Broker.Positions(p.account);
                    transactions.transactions = Broker.TransactionsAfter(p.account, lastTransID, MAX_TRANSACTIONS);
                }
            }
            catch (BrokerError e)
            {
                Report(e);
                return;
            }
            if (!Answering(m_AccountReqs, id, p))
            {
                return;
            }
            if (callbacks.account_details_callback != null)
            {
                callbacks.account_details_callback(p.account, details);
            }
            if (callbacks.account_positions_callback != null)
            {
                callbacks.account_positions_callback(p.account, positions);
            }
            if (callbacks.account_transactions_callback != null)
            {
                callbacks.account_transactions_callback(p.account, transactions);
            }
            if (callbacks.request_completed_callback != null)
            {
                callbacks.request_completed_callback(id);
            }
        }

        // true while a request for the account is unanswered; one unanswered for too long is sent again
        public bool CheckTimeotedAndTryUpdate(string account)
        {
            foreach (Pending p in TakeTimedOut(m_AccountReqs, account, false))
            {
                p.send();
            }
            lock (m_AccountReqs)
            {
                return m_AccountReqs.Values.Any(p => p.account == account);
            }
        }

        public void AddCompletedAccountReq(string id)
        {
            lock (m_AccountReqs)
            {
                m_AccountReqs.Remove(id);
            }
        }

        public void UnadviseAccounts()
        {
            lock (m_AccountReqs)
            {
                m_AccountReqs.Clear();
            }
        }
    }
}
