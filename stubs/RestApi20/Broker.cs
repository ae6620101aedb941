// Stand-in for OANDA's v20 servers: an in-process broker that does their work on the data it ships.
// The data is three CSV files, accounts.csv, instruments.csv and ticks.csv, in the folder RestApi20Data beside
// this assembly, or in the folder that the environment variable RESTAPI20_DATA names. The ticks are a recording:
// on loading they are moved forward by whole days so that the last of them lies within the day before now.
// Callers hold Broker.Lock around every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using RestApi20.DataTypes;

namespace RestApi20
{
    internal class BrokerError : Exception
    {
        public int Code;

        public BrokerError(int code, string text) : base(text)
        {
            Code = code;
        }
    }

    internal class Tick
    {
        public DateTime time;
        public double bid;
        public double ask;
    }

    internal class BrokerPosition
    {
        public int units;
        public double averagePrice;
        public double resettablePL;
    }

    internal class BrokerAccount
    {
        public string token;
        public Account_v2 account = new Account_v2();
        public List<Transaction_v2> transactions = new List<Transaction_v2>();
        public Dictionary<long, Order_v2> pending = new Dictionary<long, Order_v2>();
        public Dictionary<string, BrokerPosition> positions = new Dictionary<string, BrokerPosition>();
    }

    internal static class Broker
    {
        public static readonly object Lock = new object();

        private static List<BrokerAccount> s_Accounts;
        private static List<Instrument_v2> s_Instruments;
        private static Dictionary<string, List<Tick>> s_Recorded;
        private static Dictionary<string, List<Tick>> s_Kept;
        private static Dictionary<string, Tick> s_Current;

        private static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("RESTAPI20_DATA");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetDirectoryName(typeof(Broker).Assembly.Location), "RestApi20Data");
                }
                return folder;
            }
        }

        private static List<string[]> ReadRows(string name)
        {
            var rows = new List<string[]>();
            foreach (string line in File.ReadAllLines(Path.Combine(DataFolder, name)).Skip(1))
            {
                if (line.Trim().Length > 0)
                {
                    rows.Add(line.Split(',').Select(s => s.Trim()).ToArray());
                }
            }
            return rows;
        }

        private static double ParseDouble(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseTime(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private static void Load()
        {
            if (s_Accounts != null)
            {
                return;
            }
            var accounts = new List<BrokerAccount>();
            foreach (string[] r in ReadRows("accounts.csv"))
            {
                BrokerAccount a = new BrokerAccount();
                a.token = r[0];
                a.account.id = r[1];
                a.account.accountId = Account_v2.GetAccountIDByName(r[1]);
                a.account.alias = r[2];
                a.account.currency = r[3];
                a.account.balance = ParseDouble(r[4]);
                accounts.Add(a);
            }
            s_Instruments = new List<Instrument_v2>();
            s_Recorded = new Dictionary<string, List<Tick>>();
            foreach (string[] r in ReadRows("instruments.csv"))
            {
                Instrument_v2 i = new Instrument_v2();
                i.instrument = r[0];
                i.displayName = r[1];
                i.pipLocation = int.Parse(r[2], CultureInfo.InvariantCulture);
                s_Instruments.Add(i);
                s_Recorded[i.instrument] = new List<Tick>();
            }
            var ticks = new List<Tick>();
            foreach (string[] r in ReadRows("ticks.csv"))
            {
                Tick t = new Tick();
                t.time = ParseTime(r[1]);
                t.bid = ParseDouble(r[2]);
                t.ask = ParseDouble(r[3]);
                s_Recorded[r[0]].Add(t);
                ticks.Add(t);
            }
            double days = ticks.Count > 0 ? Math.Max(0, Math.Floor((DateTime.UtcNow - ticks.Max(t => t.time)).TotalDays)) : 0;
            s_Kept = new Dictionary<string, List<Tick>>();
            s_Current = new Dictionary<string, Tick>();
            foreach (string name in s_Recorded.Keys)
            {
                foreach (Tick t in s_Recorded[name])
                {
                    t.time = t.time.AddDays(days);
                }
                s_Recorded[name].Sort((x, y) => x.time.CompareTo(y.time));
                s_Kept[name] = new List<Tick>(s_Recorded[name]);
                if (s_Recorded[name].Count > 0)
                {
                    s_Current[name] = s_Recorded[name].Last();
                }
            }
            s_Accounts = accounts;
        }

        // the accounts that the access token opens
        private static List<BrokerAccount> TokenAccounts()
        {
            Load();
            var list = s_Accounts.Where(a => a.token == RestBase.AccessToken).ToList();
            if (list.Count == 0)
            {
                throw new BrokerError(401, "The remote server returned an error: (401) Unauthorized.");
            }
            return list;
        }

        public static BrokerAccount Account(string id)
        {
            foreach (BrokerAccount a in TokenAccounts())
            {
                if (a.account.id == id)
                {
                    return a;
                }
            }
            throw new BrokerError(400, "Invalid value specified for 'accountID': " + id);
        }

        public static Instrument_v2 Instrument(string name)
        {
            Load();
            foreach (Instrument_v2 i in s_Instruments)
            {
                if (i.instrument == name)
                {
                    return i;
                }
            }
            throw new BrokerError(400, "Invalid value specified for 'instrument': " + name);
        }

        // an amount in the instrument's quote currency, in the account's currency at the mid price of the pair of the two
        private static double ToAccountCurrency(BrokerAccount a, string instrument, double amount)
        {
            string quote = instrument.Substring(instrument.IndexOf('_') + 1);
            Tick t;
            if (quote == a.account.currency)
            {
                return amount;
            }
            if (s_Current.TryGetValue(a.account.currency + "_" + quote, out t))
            {
                return amount / ((t.bid + t.ask) / 2);
            }
            if (s_Current.TryGetValue(quote + "_" + a.account.currency, out t))
            {
                return amount * ((t.bid + t.ask) / 2);
            }
            // With no current price for a pair of the quote and account currencies, the amount is
            // returned unconverted. OANDA's v20 service always reports profit and loss in the
            // account currency.
            return amount;
        }

        private static double UnrealizedPL(BrokerAccount a, string instrument, BrokerPosition p)
        {
            Tick t;
            if (p.units == 0 || !s_Current.TryGetValue(instrument, out t))
            {
                return 0.0;
            }
            return Math.Round(ToAccountCurrency(a, instrument, ((p.units > 0 ? t.bid : t.ask) - p.averagePrice) * p.units), 4);
        }

        public static Account_v2 Snapshot(BrokerAccount a)
        {
            Account_v2 s = new Account_v2();
            s.id = a.account.id;
            s.accountId = a.account.accountId;
            s.alias = a.account.alias;
            s.currency = a.account.currency;
            s.balance = a.account.balance;
            s.resettablePL = a.account.resettablePL;
            s.lastTransactionID = a.account.lastTransactionID;
            s.unrealizedPL = a.positions.Sum(p => UnrealizedPL(a, p.Key, p.Value));
            return s;
        }

        public static List<Account_v2> AccountList()
        {
            return TokenAccounts().Select(Snapshot).ToList();
        }

        public static List<Instrument_v2> Instruments(string accountId)
        {
            Account(accountId);
            return new List<Instrument_v2>(s_Instruments);
        }

        // every instrument that has had a position, closed ones with units 0 and their realized P/L, as the service lists them
        public static List<Position_v2> Positions(string accountId)
        {
            var list = new List<Position_v2>();
            BrokerAccount a = Account(accountId);
            foreach (var p in a.positions)
            {
                PositionSide_v2 side = new PositionSide_v2();
                side.units = p.Value.units;
                side.averagePrice = p.Value.averagePrice;
                Position_v2 pos = new Position_v2();
                pos.instrument = p.Key;
                pos.longP = p.Value.units > 0 ? side : null;
                pos.shortP = p.Value.units < 0 ? side : null;
                pos.unrealizedPL = UnrealizedPL(a, p.Key, p.Value);
                pos.resettablePL = p.Value.resettablePL;
                list.Add(pos);
            }
            return list;
        }

        public static List<Order_v2> Orders(string accountId)
        {
            return Account(accountId).pending.Values.ToList();
        }

        public static OrderResponse_v2 OrderInfo(string accountId, long orderId)
        {
            Order_v2 o;
            if (!Account(accountId).pending.TryGetValue(orderId, out o))
            {
                return null;
            }
            OrderResponse_v2 r = new OrderResponse_v2();
            r.order = o;
            return r;
        }

        public static List<Transaction_v2> TransactionsAfter(string accountId, long lastId, int maxCount)
        {
            return Account(accountId).transactions.Where(t => t.id > lastId).Take(maxCount).ToList();
        }

        private static Transaction_v2 AddTransaction(BrokerAccount a, string type, Order_v2 o)
        {
            Transaction_v2 t = new Transaction_v2();
            t.id = ++a.account.lastTransactionID;
            t.type = type;
            t.instrument = o.instrument;
            t.accountID = a.account.id;
            t.batchID = o.id;
            t.time = DateTime.UtcNow;
            t.orderID = o.id;
            t.clientOrderID = o.clientExtensions != null ? o.clientExtensions.id : null;
            t.units = o.units;
            t.price = o.price;
            t.timeInForce = o.timeInForce;
            t.gtdTime = o.gtdTime;
            a.transactions.Add(t);
            return t;
        }

        private static void CancelOrder(BrokerAccount a, Order_v2 o, string reason, long replacedBy)
        {
            a.pending.Remove(o.id);
            Transaction_v2 t = AddTransaction(a, "ORDER_CANCEL", o);
            t.reason = reason;
            t.replacedByOrderID = replacedBy;
        }

        public static bool Cancel(string accountId, long orderId)
        {
            BrokerAccount a = Account(accountId);
            Order_v2 o;
            if (!a.pending.TryGetValue(orderId, out o))
            {
                return false;
            }
            CancelOrder(a, o, "CLIENT_REQUEST", 0);
            return true;
        }

        // a fill nets against the position (REDUCE_FIRST): the part that reduces it realizes P/L
        private static Transaction_v2 Fill(BrokerAccount a, Order_v2 o, Tick price)
        {
            // Every order here fills in full at the current ask or bid with no margin check. The
            // v20 service instead rejects an order that the account's margin cannot carry.
            double fillPrice = o.units > 0 ? price.ask : price.bid;
            BrokerPosition p;
            if (!a.positions.TryGetValue(o.instrument, out p))
            {
                p = a.positions[o.instrument] = new BrokerPosition();
            }
            int units = p.units + o.units;
            double pl = 0.0;
            if (p.units != 0 && Math.Sign(p.units) != Math.Sign(o.units))
            {
                pl = Math.Round(ToAccountCurrency(a, o.instrument, (fillPrice - p.averagePrice) * Math.Min(Math.Abs(p.units), Math.Abs(o.units)) * Math.Sign(p.units)), 4);
                if (Math.Sign(units) == -Math.Sign(p.units))
                {
                    p.averagePrice = fillPrice;
                }
            }
            else
            {
                p.averagePrice = (p.averagePrice * Math.Abs(p.units) + fillPrice * Math.Abs(o.units)) / Math.Abs(units);
            }
            p.units = units;
            if (units == 0)
            {
                p.averagePrice = 0.0;
            }
            p.resettablePL += pl;
            a.account.balance += pl;
            a.account.resettablePL += pl;
            a.pending.Remove(o.id);
            Transaction_v2 t = AddTransaction(a, "ORDER_FILL", o);
            t.price = fillPrice;
            t.pl = pl;
            return t;
        }

        private static Transaction_v2 TryFill(BrokerAccount a, Order_v2 o)
        {
            Tick t;
            if (!s_Current.TryGetValue(o.instrument, out t))
            {
                return null;
            }
            bool buy = o.units > 0;
            bool reached = ("LIMIT" == o.type) ? (buy ? t.ask <= o.price : t.bid >= o.price) : (buy ? t.ask >= o.price : t.bid <= o.price);
            return reached ? Fill(a, o, t) : null;
        }

        // places an order, or replaces the pending order replacesId with it (ORDER_CANCEL of the old one, then the new one)
        public static T Place<T>(string accountId, string body, T res, long replacesId) where T : OrderProperties_v2
        {
            BrokerAccount a = Account(accountId);
            var req = new JavaScriptSerializer().Deserialize<OrderRequest_v2<PriceOrderTIFPostRequest_v2>>(body);
            var r = req != null ? req.order : null;
            if (r == null)
            {
                throw new BrokerError(400, "Invalid value specified for 'order'");
            }
            Instrument(r.instrument);
            Order_v2 o = new Order_v2();
            int units;
            if (!int.TryParse(r.units, NumberStyles.Integer, CultureInfo.InvariantCulture, out units) || units == 0)
            {
                throw new BrokerError(400, "Invalid value specified for 'units': " + r.units);
            }
            Order_v2 old = null;
            if (replacesId != 0 && !a.pending.TryGetValue(replacesId, out old))
            {
                throw new BrokerError(404, "The Order specified does not exist or is not pending: " + replacesId);
            }
            o.type = r.type;
            o.instrument = r.instrument;
            o.units = units;
            o.timeInForce = r.timeInForce ?? "GTC";
            o.clientExtensions = old != null ? old.clientExtensions : r.clientExtensions;
            o.createTime = DateTime.UtcNow;
            if ("MARKET" == o.type)
            {
                if (!s_Current.ContainsKey(o.instrument))
                {
                    throw new BrokerError(400, "No price is available for instrument " + o.instrument);
                }
            }
            else if ("LIMIT" == o.type || "STOP" == o.type)
            {
                double price;
                if (!double.TryParse(r.price, NumberStyles.Float, CultureInfo.InvariantCulture, out price) || price <= 0)
                {
                    throw new BrokerError(400, "Invalid value specified for 'price': " + r.price);
                }
                o.price = price;
                if ("GTD" == o.timeInForce)
                {
                    o.gtdTime = ParseTime(r.gtdTime);
                }
                o.stop_order = ("STOP" == o.type) ? o : null;
            }
            else
            {
                throw new BrokerError(400, "Invalid value specified for 'type': " + r.type);
            }
            if (old != null)
            {
                CancelOrder(a, old, "CLIENT_REQUEST_REPLACED", a.account.lastTransactionID + 2);
            }
            o.id = a.account.lastTransactionID + 1;
            Transaction_v2 created = AddTransaction(a, o.type + "_ORDER", o);
            created.replacesOrderID = replacesId;
            Transaction_v2 fill = null;
            if ("MARKET" == o.type)
            {
                fill = Fill(a, o, s_Current[o.instrument]);
            }
            else
            {
                a.pending[o.id] = o;
                fill = TryFill(a, o);
            }
            res.id = o.id;
            res.intId = o.GetIntID();
            res.accountId = a.account.accountId;
            res.instrument = o.instrument;
            res.units = o.units;
            res.price = o.price;
            res.timeInForce = o.timeInForce;
            res.gtdTime = o.gtdTime;
            res.time = o.createTime;
            if (fill != null)
            {
                res.avgPrice = fill.price;
                res.filledUnits = Math.Abs(fill.units);
                res.pl = fill.pl;
            }
            return res;
        }

        // a streamed price: it becomes the current one, is kept for history, and fills the orders it reaches
        public static void OnPrice(string instrument, Tick t)
        {
            t.time = DateTime.UtcNow;
            s_Current[instrument] = t;
            s_Kept[instrument].Add(t);
            foreach (BrokerAccount a in s_Accounts)
            {
                foreach (Order_v2 o in a.pending.Values.Where(p => p.instrument == instrument).ToList())
                {
                    TryFill(a, o);
                }
            }
        }

        /// <summary>
        /// GTD orders are cancelled only when this method runs. The v20 service cancels them on its
        /// own once their GTD time has passed.
        /// </summary>
        public static void CheckExpired()
        {
            Load();
            foreach (BrokerAccount a in s_Accounts)
            {
                foreach (Order_v2 o in a.pending.Values.Where(p => "GTD" == p.timeInForce && p.gtdTime <= DateTime.UtcNow).ToList())
                {
                    CancelOrder(a, o, "TIME_IN_FORCE_EXPIRED", 0);
                }
            }
        }

        // the recorded ticks of these instruments, in time order
        public static List<KeyValuePair<string, Tick>> Recorded(string[] instruments)
        {
            var list = new List<KeyValuePair<string, Tick>>();
            foreach (string name in instruments)
            {
                Instrument(name);
                list.AddRange(s_Recorded[name].Select(t => new KeyValuePair<string, Tick>(name, t)));
            }
            return list.OrderBy(p => p.Value.time).ToList();
        }

        public static List<Tick> Ticks(string instrument, DateTime start, DateTime stop)
        {
            Instrument(instrument);
            return s_Kept[instrument].Where(t => t.time >= start && t.time <= stop).ToList();
        }
    }
}
