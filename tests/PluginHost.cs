/*
 * Prepares the broker data and the host side for the plug-in tests. TestData writes accounts,
 * instruments and ticks as CSV files into a fresh temporary folder, with tick times counted from
 * the current time. PluginHost's static constructor publishes that folder in RESTAPI20_DATA before
 * any host exists. Each PluginHost owns one MELDADEX20_APIClass, hooks its events in the
 * constructor and appends each event to a public counter or list that the tests read. All waiting
 * goes through WaitFor, which keeps the test thread's Windows Forms message loop running, and
 * Dispose disconnects and then pumps for a while.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OBNOVEX;
using RestApi20;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDADEX20.Tests
{
    // The tests' own broker data, written once before the stand-in first loads it.
    public static class TestData
    {
        /// <summary>
        /// The token on both rows of accounts.csv; Connect uses it by default, and the sign-in test
        /// expects any other token to fail.
        /// </summary>
        public const string TOKEN = "test-token";
        /// <summary>
        /// The alias of the first account, which Order uses as the default account.
        /// </summary>
        public const string ACCOUNT = "Alpha";
        public const string ACCOUNT_ID = "101-001-0000001-001";
        // the start of the current day candle (17:00 New York, 22:00 UTC) of instruments without own settings
        public static readonly DateTime DayStart = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour >= 22 ? 22 : -2);
        /// <summary>
        /// Three days back at 10:00 UTC, a whole hour, so the AUD/USD tick times built from it keep
        /// exact seconds in the CSV and compare equal in the history test.
        /// </summary>
        public static readonly DateTime HistoryStart = DateTime.UtcNow.Date.AddDays(-3).AddHours(10);
        /// <summary>
        /// The current day's EUR/USD bids, rising in steps of 0.0004 to 1.1008 and falling back to
        /// 1.0996; each ask written is 0.0002 above its bid.
        /// </summary>
        public static readonly double[] EurBids = { 1.1000, 1.1004, 1.1008, 1.1004, 1.1000, 1.0996 };
        /// <summary>
        /// Static fields are initialized in the order they are written, so DayStart, HistoryStart
        /// and EurBids are set before Write runs; with Folder placed above them, Write would read
        /// EurBids as null.
        /// </summary>
        public static readonly string Folder = Write();

        private static string Write()
        {
            DateTime now = DateTime.UtcNow;
            // A new GUID-named folder on every run, so runs neither share nor overwrite files.
            string folder = Path.Combine(Path.GetTempPath(), "meldadex20-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Two accounts under the same token: Alpha in USD with 10000 and Beta in EUR with
            // 5000, in the order the tests later expect the account list.
            File.WriteAllText(Path.Combine(folder, "accounts.csv"), "token,account,alias,currency,balance\n" + TOKEN + "," + ACCOUNT_ID + "," + ACCOUNT + ",USD,10000\n" + TOKEN + ",101-001-0000001-002,Beta,EUR,5000\n");
            File.WriteAllText(Path.Combine(folder, "instruments.csv"), "instrument,displayName,pipLocation\nEUR_USD,EUR/USD,-4\nUSD_JPY,USD/JPY,-2\nAUD_USD,AUD/USD,-4\nSPX500_USD,US SPX 500,0\n");
            var ticks = new List<string> { "instrument,time,bid,ask" };
            // EUR/USD: one tick in the previous day candle, then a cycle that rises and falls in the current one
            ticks.Add(Tick("EUR_USD", DayStart.AddHours(-2), 1.0950, 1.0952));
            // Seconds from DayStart to now; the six cycle ticks fall at 10% to 60% of that span,
            // all in the past and in order. With DayStart at 22:00 UTC the day before and now at
            // 08:00 UTC (36000 s), they fall at 23:00, 00:00 and so on up to 04:00.
            double elapsed = (now - DayStart).TotalSeconds;
            for (int i = 0; i < EurBids.Length; i++)
            {
                ticks.Add(Tick("EUR_USD", DayStart.AddSeconds(elapsed * (i + 1) / 10), EurBids[i], EurBids[i] + 0.0002));
            }
            // USD/JPY gets one tick at the same point as the first cycle tick, and SPX500_USD gets
            // two, at 10% and 20% of the span.
            ticks.Add(Tick("USD_JPY", DayStart.AddSeconds(elapsed / 10), 150.00, 150.02));
            ticks.Add(Tick("SPX500_USD", DayStart.AddSeconds(elapsed / 10), 6000.0, 6000.5));
            ticks.Add(Tick("SPX500_USD", DayStart.AddSeconds(elapsed / 5), 6010.0, 6010.5));
            // AUD/USD: history only, three days ago: three ticks in one minute and one in the next
            ticks.Add(Tick("AUD_USD", HistoryStart, 0.6500, 0.6502));
            ticks.Add(Tick("AUD_USD", HistoryStart.AddSeconds(10), 0.6510, 0.6512));
            ticks.Add(Tick("AUD_USD", HistoryStart.AddSeconds(20), 0.6490, 0.6492));
            ticks.Add(Tick("AUD_USD", HistoryStart.AddSeconds(60), 0.6505, 0.6507));
            File.WriteAllLines(Path.Combine(folder, "ticks.csv"), ticks);
            return folder;
        }

        private static string Tick(string instrument, DateTime time, double bid, double ask)
        {
            // The invariant culture keeps '.' as the decimal sign, so commas stay field
            // separators. The custom format drops fractions of a second and writes T and Z as
            // literal characters, so fractional tick times are cut to whole seconds.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1:yyyy-MM-ddTHH:mm:ssZ},{2},{3}", instrument, time, bid, ask);
        }
    }

    // Does the platform's part for a test: holds the plug-in, records its events and pumps the message loop while waiting.
    public sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// One plug-in object per host, and every test builds its own host.
        /// </summary>
        public readonly MELDADEX20_APIClass Api = new MELDADEX20_APIClass();
        /// <summary>
        /// Counts OnConnected events, so reconnections show up as 2, 3 and so on.
        /// </summary>
        public int Connected;
        public readonly List<string> ConnectFailed = new List<string>();
        /// <summary>
        /// One entry per OnDisconnected event, holding its flag; the connection-watch test looks
        /// for true after a lost connection.
        /// </summary>
        public readonly List<bool> Disconnected = new List<bool>();
        public readonly List<string[]> AccountLists = new List<string[]>();
        /// <summary>
        /// One entry per contract per OnPriceChanged event.
        /// </summary>
        public readonly List<OECRTData> Prices = new List<OECRTData>();
        public readonly List<KeyValuePair<OECDataInfo, OECTickData>> Ticks = new List<KeyValuePair<OECDataInfo, OECTickData>>();
        public readonly List<KeyValuePair<OECDataInfo, OECBarData>> Bars = new List<KeyValuePair<OECDataInfo, OECBarData>>();
        public readonly List<string> Errors = new List<string>();
        public readonly List<OECContractData> Contracts = new List<OECContractData>();
        public readonly List<OECOrderStateEvent> OrderStates = new List<OECOrderStateEvent>();
        public readonly List<OECAvgPositionChangedEvent> Positions = new List<OECAvgPositionChangedEvent>();
        public readonly List<Tuple<string, bool>> ContractStatus = new List<Tuple<string, bool>>();

        static PluginHost()
        {
            // Reading TestData.Folder runs TestData's static initializer, which writes the files,
            // so the data exist and are named in RESTAPI20_DATA before the first host creates its
            // plug-in.
            Environment.SetEnvironmentVariable("RESTAPI20_DATA", TestData.Folder);
        }

        public PluginHost()
        {
            Api.OnConnected += () => Connected++;
            Api.OnConnectFailed += (r) => ConnectFailed.Add(r);
            Api.OnDisconnected += (lost) => Disconnected.Add(lost);
            Api.OnAccountList += (names, values) => AccountLists.Add(names);
            Api.OnPriceChanged += (rt) =>
            {
                // One event's arrays can hold several contracts. They are read index by index up
                // to the first null or empty contract ID, and each index becomes its own
                // OECRTData, so tests can filter Prices by contract.
                for (int i = 0; !string.IsNullOrEmpty(rt.m_ContractID[i]); i++)
                {
                    OECRTData d = new OECRTData();
                    d.m_ContractID = rt.m_ContractID[i];
                    d.m_Bid = rt.m_Bid[i];
                    d.m_Ask = rt.m_Ask[i];
                    d.m_Last = rt.m_Last[i];
                    d.m_Open = rt.m_Open[i];
                    d.m_High = rt.m_High[i];
                    d.m_Low = rt.m_Low[i];
                    d.m_Prev = rt.m_Prev[i];
                    d.m_Change = rt.m_Change[i];
                    d.m_LastTime = rt.m_LastTime[i];
                    Prices.Add(d);
                }
            };
            Api.OnTicksReceived += (info, data) => Ticks.Add(new KeyValuePair<OECDataInfo, OECTickData>(info, data));
            Api.OnBarsReceived += (info, data) => Bars.Add(new KeyValuePair<OECDataInfo, OECBarData>(info, data));
            Api.OnError += (text) => Errors.Add(text);
            Api.OnContractData += (c) => Contracts.Add(c);
            Api.OnOrderState += (e) => OrderStates.Add(e);
            Api.OnAvgPositionChanged += (p) => Positions.Add(p);
            Api.OnContractStatus += (c, full, ok) => ContractStatus.Add(Tuple.Create(c, ok));
        }

        public static OECConnectParams Params()
        {
            OECConnectParams p = new OECConnectParams();
            p.m_Server = "1";
            p.m_Password = "";
            // -1 matches no DayOfWeek value, since days run from 0 to 6; the re-authorization test
            // puts a real day here.
            p.m_AuthDayOfWeek = -1;
            return p;
        }

        // signs in with the token (as the platform's stored sign-in would) and connects
        public void Connect(string token = TestData.TOKEN)
        {
            RestBase.SetAccessToken(token, true);
            Api.Initialize(Params());
            // Connect must return 1; OnConnected is then awaited separately while the message loop
            // runs.
            Assert.Equal(1, Api.Connect());
            WaitFor(() => Connected > 0, "OnConnected");
        }

        /// <summary>
        /// Checks the condition before the deadline, so a condition that is already true passes at
        /// once. Otherwise it handles pending window messages and sleeps 10 ms each round, and it
        /// fails the test through Assert.True once the given seconds have passed.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Keeps the message loop running for the given time by waiting on the clock. Because
        /// WaitFor keeps its 30-second default here, a call longer than 30000 ms would fail instead
        /// of returning.
        /// </summary>
        public void Pump(int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            WaitFor(() => DateTime.UtcNow >= end, "time");
        }

        public static OECDataInfo DataInfo(string contract)
        {
            OECDataInfo info = new OECDataInfo();
            info.m_Contract = contract;
            // Tick subscriptions; the same info serves for both Subscribe and Unsubscribe.
            info.m_SubscrType = OECSubscrType.SubscrType_Tick;
            return info;
        }

        public void Subscribe(string contract)
        {
            Assert.Equal(1, Api.Subscribe(DataInfo(contract)));
            // Returns once at least one quote for this contract has been recorded.
            WaitFor(() => Prices.Any(p => p.m_ContractID == contract), "prices of " + contract);
        }

        /// <summary>
        /// Builds order parameters for the default account Alpha. The expiry is always one day
        /// ahead in local time, whatever the TIF, and the price defaults to 0 as market orders need
        /// none.
        /// </summary>
        public static OECOrderParams Order(long id, OECOrderType type, bool buy, int qty, double price = 0.0, OECOrderTIF tif = OECOrderTIF.OrderGTC, string account = TestData.ACCOUNT)
        {
            OECOrderParams p = new OECOrderParams();
            p.m_IntOrderID = id;
            p.m_Type = type;
            p.m_bBuy = buy;
            p.m_Quantity = qty;
            p.m_Price1 = price;
            p.m_AddParams.m_Account = account;
            p.m_AddParams.m_Flags = tif;
            p.m_AddParams.m_Expiry = DateTime.Now.AddDays(1);
            return p;
        }

        public OECOrderStateEvent WaitForState(long id, OECOrderState state)
        {
            WaitFor(() => OrderStates.Any(e => e.m_BaseData.m_IntOrderID == id && e.m_OrderState == state), "order " + id + " " + state);
            // Takes the last matching event, because one order can report the same state several
            // times, for example after a modify or a replay.
            return OrderStates.Last(e => e.m_BaseData.m_IntOrderID == id && e.m_OrderState == state);
        }

        // the first form of this type that is open, on whichever thread shows it
        public static T FindForm<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        // works the sign-in form as a user would: types the token and presses OK, or presses Cancel
        public static void Answer(AuthForm form, string token)
        {
            // Invoke runs the changes on the form's own thread, and the names AccessToken, OK and
            // Cancel must match the Name of the form's controls. A null token leaves the text
            // empty and presses Cancel; any other token presses OK.
            form.Invoke(new MethodInvoker(() =>
            {
                form.Controls["AccessToken"].Text = token ?? "";
                ((Button)form.Controls[token == null ? "Cancel" : "OK"]).PerformClick();
            }));
        }

        public void Dispose()
        {
            try
            {
                // Errors from Disconnect are dropped so that Dispose always reaches the pump,
                // including after a test has already disconnected or uninitialized.
                Api.Disconnect();
            }
            catch (Exception)
            {
            }
            // Handles messages for 300 ms more after disconnecting, before the next test builds
            // its host.
            Pump(300);
        }
    }
}
