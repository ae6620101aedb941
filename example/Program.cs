// Example host: it does the trading platform's part and no more. It creates the plug-in, hooks its 14 events,
// calls it on a Windows Forms message loop (the plug-in's timer and callbacks need one) and prints every event
// as one line. Commands come one a line on standard input; "help" lists them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using OBNOVEX;
using RestApi20;

namespace ExampleHost
{
    static class Program
    {
        const string USAGE = "commands: token TOKEN | connect [server 1|0] [password] [authday authminute] | accounts | profile | contract SYMBOL | contracts PATTERN|* | subscribe SYMBOL | unsubscribe SYMBOL | prices | statusline on|off | history tick|minute|day [ask|bid] SYMBOL FROM TO | buy|sell market|limit|stop SYMBOL QTY [PRICE] [ACCOUNT] [day|gtc|gtd [EXPIRY]] | modify ID QTY PRICE | cancel ID | replay all|orders|pnl | disconnect | quit   (a symbol with spaces goes in quotes; times as 2026-12-09T15:00, history in UTC, expiry local)";
        /// <summary>
        /// Num prints any value equal to this one as "n/a" instead of a number.
        /// </summary>
        const double NO_VAL = 2147483648;

        /// <summary>
        /// The one plug-in instance: every command and event handler works on it, and all calls to
        /// it come from the UI thread through the timer in Main.
        /// </summary>
        static MELDADEX20_APIClass api = new MELDADEX20_APIClass();
        /// <summary>
        /// The stdin reader thread fills this queue and the timer empties it on the UI thread, so
        /// it has to be a thread-safe queue.
        /// </summary>
        static ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds the last line printed under each key; only Print reads or writes it.
        /// </summary>
        static Dictionary<string, string> lastPrinted = new Dictionary<string, string>();
        /// <summary>
        /// Holds each order placed from here by its internal id, with its symbol and the last
        /// parameters sent. Modify resends a changed copy of these, and entries stay after a
        /// cancel.
        /// </summary>
        static Dictionary<long, KeyValuePair<string, OECOrderParams>> orders = new Dictionary<long, KeyValuePair<string, OECOrderParams>>();
        /// <summary>
        /// The default account for buy and sell when the command names none. It stays empty until
        /// OnAccountList has supplied a name.
        /// </summary>
        static string firstAccount = "";
        /// <summary>
        /// Set by connect so that quit knows to call Disconnect before UnInitialize.
        /// </summary>
        static bool connected = false;
        /// <summary>
        /// Internal order ids count up from 1001, one per buy or sell. An id is used up even when
        /// the command later fails to parse.
        /// </summary>
        static long nextOrderId = 1001;
        static int nextHistoryId = 1;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs its message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Handlers are attached before any command can run, so nothing raised from Connect
            // onward goes unheard.
            HookEvents();
            // Console.ReadLine blocks, so reading runs on its own thread. That thread only hands
            // lines over through the queue and never calls the plug-in.
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Enqueue(line);
                }
                // End of input, as with piped commands, acts as a quit command, so the message
                // loop still ends.
                commands.Enqueue("quit");
            });
            // As a background thread it does not keep the process alive once Application.Run
            // returns while it still waits in ReadLine.
            reader.IsBackground = true;
            reader.Start();

            // A Windows Forms timer raises Tick on the message loop's thread, so every command
            // runs there. A typed line waits up to about 100 ms.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                string line;
                // Each tick runs every line queued so far, in arrival order.
                while (commands.TryDequeue(out line))
                {
                    try
                    {
                        // Splits the line into words, with a quoted run counting as one word
                        // without its quotes. For example, sell limit "AB CD" 5 1.2 gives sell,
                        // limit, AB CD, 5 and 1.2.
                        Execute(Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray());
                    }
                    catch (Exception ex)
                    {
                        // Bad numbers, unknown enum names, missing words and unknown order ids
                        // throw these exception types, and the usage is printed. Any other failure
                        // prints its message, and the loop goes on with the next line.
                        Console.WriteLine(ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is KeyNotFoundException ? USAGE : "FAILED " + ex.Message);
                    }
                }
            };
            timer.Start();
            Console.WriteLine("Example host ready. " + USAGE);
            // Runs the message loop with no form until quit calls Application.Exit.
            Application.Run();
        }

        /// <summary>
        /// Prints text only when it differs from what was last printed under the same key, so an
        /// unchanged account or position summary is not printed twice.
        /// </summary>
        static void Print(string key, string text)
        {
            string last;
            if (!lastPrinted.TryGetValue(key, out last) || last != text)
            {
                lastPrinted[key] = text;
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Uses the invariant culture with at most five decimals: 1.234567 prints as 1.23457 and
        /// 2.0 as 2.
        /// </summary>
        static string Num(double v)
        {
            return v == NO_VAL ? "n/a" : v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        static void HookEvents()
        {
            api.OnConnected += () => Console.WriteLine("CONNECTED");
            api.OnConnectFailed += (reason) => Console.WriteLine("CONNECT FAILED: " + reason);
            api.OnDisconnected += (lost) => Console.WriteLine("DISCONNECTED lost=" + lost);
            api.OnAccountList += (names, values) =>
            {
                // The first name becomes the default order account; an empty list clears it.
                firstAccount = names.Length > 0 ? names[0] : "";
                Console.WriteLine("ACCOUNTS: " + string.Join(", ", names));
            };
            api.OnPriceChanged += (rt) =>
            {
                // Stops at the first null or empty contract id, so any array entries after it are
                // not printed.
                for (int i = 0; i < rt.m_ContractID.Length && !string.IsNullOrEmpty(rt.m_ContractID[i]); i++)
                {
                    Console.WriteLine("PRICE " + rt.m_ContractID[i] + " bid=" + Num(rt.m_Bid[i]) + " ask=" + Num(rt.m_Ask[i]) + " last=" + Num(rt.m_Last[i]) + " open=" + Num(rt.m_Open[i]) + " high=" + Num(rt.m_High[i]) + " low=" + Num(rt.m_Low[i]) + " prev=" + Num(rt.m_Prev[i]) + " change=" + Num(rt.m_Change[i]) + " time=" + rt.m_LastTime[i].ToString("s"));
                }
            };
            api.OnTicksReceived += (info, ticks) =>
            {
                int n = ticks.m_Time.Length;
                // With no ticks only the count is printed, since there is no first or last one.
                Console.WriteLine("TICKS id=" + info.m_ID + " " + info.m_Contract + " " + info.m_Type + ": " + n + " ticks" + (n > 0 ? ", first " + ticks.m_Time[0].ToString("s") + " " + Num(ticks.m_Price[0]) + ", last " + ticks.m_Time[n - 1].ToString("s") + " " + Num(ticks.m_Price[n - 1]) : ""));
            };
            api.OnBarsReceived += (info, bars) =>
            {
                Console.WriteLine("BARS id=" + info.m_ID + " " + info.m_Contract + " " + info.m_Type + ": " + bars.m_Time.Length + " bars");
                for (int i = 0; i < bars.m_Time.Length; i++)
                {
                    Console.WriteLine("  " + bars.m_Time[i].ToString("s") + " O=" + Num(bars.m_Open[i]) + " H=" + Num(bars.m_High[i]) + " L=" + Num(bars.m_Low[i]) + " C=" + Num(bars.m_Close[i]) + " ticks=" + bars.m_Ticks[i]);
                }
            };
            api.OnError += (text) => Console.WriteLine("ERROR " + text);
            api.OnContractData += (c) => Console.WriteLine("CONTRACT " + c.m_Symbol + " type=" + c.m_Type + " exchange=" + c.m_Exchange + " tick=" + Num(c.m_TickSize) + " scale=" + c.m_PriceScale);
            api.OnContractStatus += (contract, fullName, ok) => Console.WriteLine("STATUS " + contract + " -> " + (ok ? "ready" : "unknown"));
            api.OnOrderState += (e) =>
            {
                OECOrderBaseData o = e.m_BaseData;
                Console.WriteLine("ORDER id=" + o.m_IntOrderID + " broker=" + o.m_BrokerOrderID + " " + o.m_Account + " " + o.m_Contract + " " + (o.m_IsBuy ? "BUY" : "SELL") + " " + o.m_Type + " " + o.m_TotalQuantity + " @" + Num(o.m_Price) + " " + o.m_Flags + " filled=" + o.m_FilledQuantity + " avg=" + Num(o.m_AvgPrice) + " state=" + e.m_OrderState + (string.IsNullOrEmpty(e.m_Text) ? "" : " " + e.m_Text));
            };
            api.OnOrderFilled += (e) => Console.WriteLine("FILLED id=" + e.m_BaseData.m_IntOrderID);
            api.OnAvgPositionChanged += (p) =>
            {
                // A record with neither contract nor account is dropped.
                if (string.IsNullOrEmpty(p.m_Contract) && string.IsNullOrEmpty(p.m_Account))
                {
                    return;
                }
                // No contract means an account-wide record. Keying it by account and flags prints
                // one line per flags value, kept apart from the position lines keyed by account
                // and contract.
                if (string.IsNullOrEmpty(p.m_Contract))
                {
                    Print(p.m_Account + "|" + p.m_Flags, "ACCOUNT " + p.m_Account + " cash=" + Num(p.m_AccountCash) + " openPL=" + Num(p.m_AccountOpenPL) + " realizedPL=" + Num(p.m_RealizedPL) + " " + p.m_Currency);
                }
                else
                {
                    Print(p.m_Account + "|" + p.m_Contract, "POSITION " + p.m_Account + " " + p.m_Contract + " size=" + p.m_Size + " avg=" + Num(p.m_AvgOpenFillPrice) + " openPL=" + Num(p.m_OpenPL) + " realizedPL=" + Num(p.m_RealizedPL) + " " + p.m_Currency);
                }
            };
            api.OnDOMChanged += (contract, rows) => Console.WriteLine("DOM " + contract);
        }

        /// <summary>
        /// Parsed with the invariant culture and no zone conversion; text without an offset gives a
        /// time of unspecified kind, passed on as is.
        /// </summary>
        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        static double Price(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a tick subscription naming only the contract. Subscribe and unsubscribe both
        /// build it here, so their values match.
        /// </summary>
        static OECDataInfo DataInfo(string symbol)
        {
            OECDataInfo info = new OECDataInfo();
            info.m_Contract = symbol;
            info.m_SubscrType = OECSubscrType.SubscrType_Tick;
            return info;
        }

        static void Execute(string[] a)
        {
            if (a.Length == 0)
            {
                return;
            }
            switch (a[0].ToLower())
            {
                case "token":
                    // signs in without the form, as a platform with a stored sign-in would
                    RestBase.SetAccessToken(a[1], true);
                    break;
                case "connect":
                    OECConnectParams cp = new OECConnectParams();
                    // The server defaults to "1" and the password to empty. Day and minute count
                    // only when both are given; otherwise day -1 and minute 0 are sent, so
                    // "connect 1 pw 3" ignores the 3.
                    cp.m_Server = a.Length > 1 ? a[1] : "1";
                    cp.m_Password = a.Length > 2 ? a[2] : "";
                    cp.m_AuthDayOfWeek = a.Length > 4 ? int.Parse(a[3]) : -1;
                    cp.m_AuthTime = a.Length > 4 ? int.Parse(a[4]) : 0;
                    // Initialize gets the parameters before Connect runs. Only Connect's return
                    // code is printed here; the CONNECTED and CONNECT FAILED lines come from the
                    // event handlers.
                    api.Initialize(cp);
                    connected = true;
                    Console.WriteLine("connect -> " + api.Connect());
                    break;
                case "accounts":
                    Console.WriteLine("accounts -> " + api.RequestAccountList());
                    break;
                case "profile":
                    string profile = "";
                    // The profile id comes back through the ref argument and is printed after the
                    // return code.
                    int res = api.GetProfileID(ref profile);
                    Console.WriteLine("profile -> " + res + " " + profile);
                    break;
                case "contract":
                    // The return value is dropped; this host prints contract status only from the
                    // OnContractStatus handler.
                    api.IsContractReady(a[1]);
                    break;
                case "contracts":
                    OECContractData cd = new OECContractData();
                    // Only the symbol is filled in, carrying the pattern or "*" from the command.
                    cd.m_Symbol = a[1];
                    Console.WriteLine("contracts -> " + api.RequestContractList(cd));
                    break;
                case "subscribe":
                    Console.WriteLine("subscribe -> " + api.Subscribe(DataInfo(a[1])));
                    break;
                case "unsubscribe":
                    Console.WriteLine("unsubscribe -> " + api.Unsubscribe(DataInfo(a[1])));
                    break;
                case "prices":
                    api.SendCurrentPrices();
                    break;
                case "statusline":
                    api.SetCalcStatusLine("on" == a[1]);
                    break;
                case "history":
                    // The ask or bid word is optional and, when present, moves symbol, from and to
                    // one place right. "history minute bid X F T" builds "bidminuteHistory", which
                    // case-insensitive Enum.Parse turns into BidMinuteHistory. Without the word,
                    // "minuteHistory" gives MinuteHistory.
                    bool side = a[2] == "ask" || a[2] == "bid";
                    OECHistoryRequestParams hp = new OECHistoryRequestParams();
                    hp.m_ID = nextHistoryId++;
                    hp.m_Type = (OECHistoryType)Enum.Parse(typeof(OECHistoryType), (side ? a[2] : "") + a[1] + "History", true);
                    hp.m_Contract = a[side ? 3 : 2];
                    hp.m_StartTime = Time(a[side ? 4 : 3]);
                    hp.m_FinishTime = Time(a[side ? 5 : 4]);
                    Console.WriteLine("history id=" + hp.m_ID + " -> " + api.RequestHistory(hp));
                    break;
                case "buy":
                case "sell":
                    OECOrderParams op = new OECOrderParams();
                    op.m_IntOrderID = nextOrderId++;
                    op.m_bBuy = "buy" == a[0].ToLower();
                    // "limit" plus "Order" parses, ignoring case, to LimitOrder; market and stop
                    // work the same way.
                    op.m_Type = (OECOrderType)Enum.Parse(typeof(OECOrderType), a[1] + "Order", true);
                    op.m_Quantity = int.Parse(a[3]);
                    int n = 4;
                    // Only a market order has no price word. For the others the price is word 4,
                    // and every later optional word shifts by one.
                    if (OECOrderType.MarketOrder != op.m_Type)
                    {
                        op.m_Price1 = Price(a[n++]);
                    }
                    string[] tifs = { "day", "gtc", "gtd" };
                    // The next word is taken as the account unless it is a time-in-force word, so
                    // an account named day, gtc or gtd cannot be given. For example, buy limit X
                    // 10 1.1 gtd T uses the default account with OrderGTD and expiry T.
                    op.m_AddParams.m_Account = (a.Length > n && !tifs.Contains(a[n].ToLower())) ? a[n++] : firstAccount;
                    op.m_AddParams.m_Flags = a.Length > n ? (OECOrderTIF)Enum.Parse(typeof(OECOrderTIF), "Order" + a[n++], true) : OECOrderTIF.OrderGTC;
                    // An expiry is always sent, one day after local now when none is given,
                    // whatever the time in force.
                    op.m_AddParams.m_Expiry = a.Length > n ? Time(a[n]) : DateTime.Now.AddDays(1);
                    // Stored whatever PlaceOrder returns, so modify can resend it.
                    orders[op.m_IntOrderID] = new KeyValuePair<string, OECOrderParams>(a[2], op);
                    Console.WriteLine("order id=" + op.m_IntOrderID + " -> " + api.PlaceOrder(a[2], op));
                    break;
                case "modify":
                    // The stored parameters are a struct, so mp is a copy, and its changes count
                    // only once written back. Only quantity and price change; m_bModify stays set
                    // for any later modify.
                    var order = orders[long.Parse(a[1])];
                    OECOrderParams mp = order.Value;
                    mp.m_Quantity = int.Parse(a[2]);
                    mp.m_Price1 = Price(a[3]);
                    mp.m_bModify = true;
                    orders[mp.m_IntOrderID] = new KeyValuePair<string, OECOrderParams>(order.Key, mp);
                    Console.WriteLine("modify id=" + mp.m_IntOrderID + " -> " + api.PlaceOrder(order.Key, mp));
                    break;
                case "cancel":
                    // The id is the internal one printed at placement. The order stays in the
                    // table afterwards.
                    Console.WriteLine("cancel id=" + a[1] + " -> " + api.CancelOrder(long.Parse(a[1])));
                    break;
                case "replay":
                    // Builds "ReplayType_" plus the word, ignoring case: pnl gives ReplayType_PnL.
                    Console.WriteLine("replay -> " + api.StartReplay((OECReplayType)Enum.Parse(typeof(OECReplayType), "ReplayType_" + a[1], true)));
                    break;
                case "disconnect":
                    Console.WriteLine("disconnect -> " + api.Disconnect());
                    break;
                case "quit":
                    // Disconnect runs only if connect ran, UnInitialize always runs, and
                    // Application.Exit then ends Application.Run in Main.
                    if (connected)
                    {
                        api.Disconnect();
                    }
                    api.UnInitialize();
                    Application.Exit();
                    break;
                default:
                    Console.WriteLine(USAGE);
                    break;
            }
        }
    }
}
