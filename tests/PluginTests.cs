/*
 * Each test builds its own PluginHost, connects, makes calls on one area of the plug-in, waits on
 * the events the host records and checks them against the prices written in TestData. Every ask
 * there is its bid plus 0.0002, so each expected mid is the bid plus 0.0001; for example, the bid
 * 1.1000 gives 1.1001. Connect comes before every other call, and the order tests subscribe before
 * placing orders. The tests run one at a time and set RestBase's static token themselves where it
 * matters.
 */
using System;
using System.Linq;
using OBNOVEX;
using RestApi20;
using RestApi20.DataTypes;
using Xunit;

namespace MELDADEX20.Tests
{
    // The plug-in's work, one part a test, through the plug-in as the platform joins it.
    public class PluginTests
    {
        /// <summary>
        /// Tolerance for the one-sided price checks (at most or at least); Near uses the looser
        /// 1e-6 for prices that come out of mid or cash arithmetic.
        /// </summary>
        private const double EPS = 1e-9;

        private static bool Near(double a, double b)
        {
            return Math.Abs(a - b) < 1e-6;
        }

        [Fact]
        public void SignIn_FormOkConnects_CancelAndUnknownTokenFail()
        {
            // Three passes: null presses Cancel, an unknown token presses OK with a token that is
            // not in accounts.csv, and the test token must connect.
            foreach (string token in new string[] { null, "unknown-token", TestData.TOKEN })
            {
                using (PluginHost host = new PluginHost())
                {
                    // RestBase keeps the token as static state, so it is cleared on every pass to
                    // make Connect ask for it.
                    RestBase.SetAccessToken("", true);
                    host.Api.Initialize(PluginHost.Params());
                    // A Windows Forms timer ticks on this thread whenever its messages are
                    // handled, which is how the form gets answered while Connect is still running.
                    // The timer stops at the first form it finds, so the form is answered only
                    // once.
                    System.Windows.Forms.Timer user = new System.Windows.Forms.Timer();
                    user.Interval = 100;
                    user.Tick += (s, e) =>
                    {
                        AuthForm form = PluginHost.FindForm<AuthForm>();
                        if (form != null)
                        {
                            user.Stop();
                            PluginHost.Answer(form, token);
                        }
                    };
                    user.Start();
                    int res = host.Api.Connect();
                    // Stopped again in case no form ever appeared.
                    user.Stop();
                    if (TestData.TOKEN != token)
                    {
                        // Both failing tokens must give 0, exactly one OnConnectFailed saying AUTH
                        // FAILED, and no stored token.
                        Assert.Equal(0, res);
                        Assert.Equal(new[] { "AUTH FAILED" }, host.ConnectFailed);
                        Assert.False(RestBase.IsAuthorized());
                        continue;
                    }
                    Assert.Equal(1, res);
                    host.WaitFor(() => host.Connected == 1 && host.AccountLists.Count > 0, "OnConnected and OnAccountList");
                    // The aliases from accounts.csv, in file order.
                    Assert.Equal(new[] { "Alpha", "Beta" }, host.AccountLists[0]);
                    // Each display name from instruments.csv must have reported a ready status.
                    foreach (string c in new[] { "EUR/USD", "USD/JPY", "AUD/USD", "US SPX 500" })
                    {
                        Assert.Contains(Tuple.Create(c, true), host.ContractStatus);
                    }
                    Assert.Empty(host.ConnectFailed);
                }
            }
        }

        [Fact]
        public void AccountValues_CashOfEachAccount_AccountListAndProfile()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                // Waits until events with flag bit 4 set have come for two different accounts; the
                // cash, open P/L, realized P/L and currency below are read from those events.
                host.WaitFor(() => host.Positions.Where(p => (p.m_Flags & 4) != 0).Select(p => p.m_Account).Distinct().Count() == 2, "the values of both accounts");
                OECAvgPositionChangedEvent beta = host.Positions.First(p => p.m_Account == "Beta" && (p.m_Flags & 4) != 0);
                // Beta's values are the balance and currency of its row in accounts.csv, with no
                // P/L because it has no trades.
                Assert.Equal(5000.0, beta.m_AccountCash);
                Assert.Equal(0.0, beta.m_AccountOpenPL);
                Assert.Equal(0.0, beta.m_RealizedPL);
                Assert.Equal("EUR", beta.m_Currency);
                Assert.Contains(host.Positions, p => p.m_Account == "Alpha" && (p.m_Flags & 4) != 0 && p.m_Currency == "USD");

                // Cleared so that Single checks that RequestAccountList raises OnAccountList
                // exactly once before it returns, since no wait follows.
                host.AccountLists.Clear();
                Assert.Equal(1, host.Api.RequestAccountList());
                Assert.Equal(new[] { "Alpha", "Beta" }, host.AccountLists.Single());

                string profile = "";
                Assert.Equal(1, host.Api.GetProfileID(ref profile));
                // Each account's int id followed by a semicolon, in file order.
                // 101-001-0000001-001 has the digits 1010010000001001, whose last nine, 000001001,
                // give 1001, so the expected text is 1001;1002;.
                Assert.Equal(Account_v2.GetAccountIDByName(TestData.ACCOUNT_ID) + ";" + Account_v2.GetAccountIDByName("101-001-0000001-002") + ";", profile);
            }
        }

        [Fact]
        public void Contracts_ReadyListAndUnknownSymbol()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Contracts.Clear();
                host.ContractStatus.Clear();
                // With the lists cleared, IsContractReady must raise one OnContractData and one
                // OnContractStatus before it returns.
                Assert.Equal(1, host.Api.IsContractReady("US SPX 500"));
                OECContractData spx = host.Contracts.Single();
                Assert.Equal("CME", spx.m_Exchange);
                Assert.Equal(1, spx.m_PriceScale);
                Assert.Equal(0.1, spx.m_TickSize, 9);
                Assert.Equal(Tuple.Create("US SPX 500", true), host.ContractStatus.Single());

                host.Contracts.Clear();
                OECContractData pattern = new OECContractData();
                pattern.m_Symbol = "usd";
                // The lowercase pattern must match the three currency pairs by display name, in
                // file order. US SPX 500 is left out even though its instrument code SPX500_USD
                // contains USD.
                Assert.Equal(1, host.Api.RequestContractList(pattern));
                Assert.Equal(new[] { "EUR/USD", "USD/JPY", "AUD/USD" }, host.Contracts.Select(c => c.m_Symbol));
                Assert.Equal(5, host.Contracts[0].m_PriceScale);
                Assert.Equal("FOREX", host.Contracts[0].m_Exchange);

                host.Contracts.Clear();
                pattern.m_Symbol = "*";
                // The wildcard lists all four instruments.
                Assert.Equal(1, host.Api.RequestContractList(pattern));
                Assert.Equal(4, host.Contracts.Count);

                host.ContractStatus.Clear();
                pattern.m_Symbol = "XYZ";
                // A pattern that matches nothing gives 0, yet IsContractReady on an unknown symbol
                // still gives 1 and reports the symbol as not ready.
                Assert.Equal(0, host.Api.RequestContractList(pattern));
                Assert.Equal(1, host.Api.IsContractReady("XYZ/ABC"));
                // The first status is the failed pattern itself, and no status in the whole list
                // may say ready.
                Assert.Equal(Tuple.Create("XYZ", false), host.ContractStatus.First());
                Assert.Contains(Tuple.Create("XYZ/ABC", false), host.ContractStatus);
                Assert.DoesNotContain(host.ContractStatus, s => s.Item2);
            }
        }

        [Fact]
        public void LiveQuotes_SubscribeStreamsTheDataAndSendCurrentPricesRepeatsTheLast()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("EUR/USD");
                // Waits for at least four EUR/USD quotes before checking them all.
                host.WaitFor(() => host.Prices.Count(p => p.m_ContractID == "EUR/USD") >= 4, "four quotes");
                foreach (OECRTData p in host.Prices.Where(p => p.m_ContractID == "EUR/USD"))
                {
                    // Each bid is one of the cycle's bids or 1.0950 from the previous-day tick;
                    // the ask is 0.0002 above it and the last price is their mid.
                    Assert.True(TestData.EurBids.Any(b => Near(b, p.m_Bid)) || Near(1.0950, p.m_Bid), "bid " + p.m_Bid);
                    Assert.True(Near(p.m_Bid + 0.0002, p.m_Ask));
                    Assert.True(Near((p.m_Bid + p.m_Ask) / 2, p.m_Last));
                }

                // Only EUR/USD is subscribed, so the last recorded quote is its latest one.
                OECRTData last = host.Prices.Last();
                int count = host.Prices.Count;
                // SendCurrentPrices must repeat that quote with the same bid and the same time.
                Assert.Equal(1, host.Api.SendCurrentPrices());
                host.WaitFor(() => host.Prices.Count > count, "the repeated quote");
                // Only quotes recorded after the call are searched.
                OECRTData again = host.Prices.Skip(count).First(p => p.m_ContractID == "EUR/USD");
                Assert.Equal(last.m_ContractID, again.m_ContractID);
                Assert.Equal(last.m_Bid, again.m_Bid);
                Assert.Equal(last.m_LastTime, again.m_LastTime);

                // Unsubscribe gives 1 for a subscribed contract and 0 for an unknown one.
                Assert.Equal(1, host.Api.Unsubscribe(PluginHost.DataInfo("EUR/USD")));
                Assert.Equal(0, host.Api.Unsubscribe(PluginHost.DataInfo("XYZ/ABC")));
            }
        }

        [Fact]
        public void StatusLine_FillsOpenHighLowPreviousCloseAndChangeFromDayCandles()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("EUR/USD");
                // Before SetCalcStatusLine, no quote carries a previous close.
                Assert.DoesNotContain(host.Prices, p => p.m_Prev != 0);
                Assert.Equal(1, host.Api.SetCalcStatusLine(true));
                // Waits up to 60 s, twice the default.
                host.WaitFor(() => host.Prices.Any(p => p.m_ContractID == "EUR/USD" && p.m_Prev != 0), "a status line", 60);
                OECRTData q = host.Prices.Last(p => p.m_ContractID == "EUR/USD" && p.m_Prev != 0);
                // 1.0951 is the mid of the single previous-day tick 1.0950/1.0952, the close of
                // the previous day candle; the change is the last price minus that.
                Assert.Equal(1.0951, q.m_Prev, 6);
                Assert.Equal(q.m_Last - q.m_Prev, q.m_Change, 9);
                // 1.1001 is the mid of the first cycle tick 1.1000/1.1002. The high must reach at
                // least 1.1009, the mid for the top bid 1.1008, and the low at most 1.0997, the
                // mid for 1.0996.
                Assert.Equal(1.1001, q.m_Open, 6);
                Assert.True(q.m_High >= 1.1009 - EPS, "high " + q.m_High);
                Assert.True(q.m_Low <= 1.0997 + EPS, "low " + q.m_Low);
            }
        }

        [Fact]
        public void History_MinuteDayAndTickBars_MidAskAndBid()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                DateTime h = TestData.HistoryStart;
                // All four requests cover the AUD/USD ticks at h, h+10 s, h+20 s and h+60 s:
                // minute mid, minute ask, bid day and tick history.
                Request(host, 501, OECHistoryType.MinuteHistory, h.AddMinutes(-5), h.AddMinutes(5));
                Request(host, 502, OECHistoryType.AskMinuteHistory, h.AddMinutes(-5), h.AddMinutes(5));
                Request(host, 503, OECHistoryType.BidDayHistory, h.AddDays(-1), h.AddHours(2));
                Request(host, 504, OECHistoryType.TickHistory, h.AddMinutes(-5), h.AddMinutes(5));
                OECHistoryRequestParams unknown = new OECHistoryRequestParams();
                unknown.m_Contract = "XYZ/ABC";
                // An unknown contract is refused at once with 0; the wait below then expects
                // exactly three bar answers and one tick answer.
                Assert.Equal(0, host.Api.RequestHistory(unknown));
                host.WaitFor(() => host.Bars.Count == 3 && host.Ticks.Count == 1, "three bar answers and one tick answer");

                OECBarData mid = host.Bars.Single(b => b.Key.m_ID == 501).Value;
                // Two minute bars: the first three ticks share the minute that starts at h, and
                // the fourth opens the next minute.
                Assert.Equal(new[] { h, h.AddMinutes(1) }, mid.m_Time);
                // The mids 0.6501, 0.6511 and 0.6491 give open 0.6501, high 0.6511, low 0.6491 and
                // close 0.6491 over three ticks; the lone tick of the second minute gives 0.6506
                // four times.
                AssertBar(mid, 0, 0.6501, 0.6511, 0.6491, 0.6491, 3);
                AssertBar(mid, 1, 0.6506, 0.6506, 0.6506, 0.6506, 1);

                var ask = host.Bars.Single(b => b.Key.m_ID == 502);
                Assert.Equal("AUD/USD", ask.Key.m_Contract);
                Assert.Equal(202, ask.Key.m_Field);
                // Ask bars use the asks 0.6502, 0.6512 and 0.6492 of the same three ticks.
                AssertBar(ask.Value, 0, 0.6502, 0.6512, 0.6492, 0.6492, 3);

                OECBarData day = host.Bars.Single(b => b.Key.m_ID == 503).Value;
                // The day bar starts at 22:00 UTC on the day before h, the candle that holds h at
                // 10:00 UTC.
                Assert.Equal(new[] { h.Date.AddHours(-2) }, day.m_Time);
                // Built from the bids 0.6500, 0.6510, 0.6490 and 0.6505 of all four ticks.
                AssertBar(day, 0, 0.6500, 0.6510, 0.6490, 0.6505, 4);

                OECTickData ticks = host.Ticks.Single().Value;
                Assert.Equal(504, host.Ticks.Single().Key.m_ID);
                // Tick history gives mids, rounded here to 6 decimals, and the whole-second times
                // exactly as written to ticks.csv.
                Assert.Equal(new[] { 0.6501, 0.6511, 0.6491, 0.6506 }, ticks.m_Price.Select(p => Math.Round(p, 6)));
                Assert.Equal(new[] { h, h.AddSeconds(10), h.AddSeconds(20), h.AddSeconds(60) }, ticks.m_Time);
            }
        }

        /// <summary>
        /// Every request here asks for AUD/USD and must be accepted with 1; its id tells the
        /// answers apart.
        /// </summary>
        private static void Request(PluginHost host, int id, OECHistoryType type, DateTime start, DateTime finish)
        {
            OECHistoryRequestParams p = new OECHistoryRequestParams();
            p.m_ID = id;
            p.m_Contract = "AUD/USD";
            p.m_Type = type;
            p.m_StartTime = start;
            p.m_FinishTime = finish;
            Assert.Equal(1, host.Api.RequestHistory(p));
        }

        private static void AssertBar(OECBarData bars, int i, double open, double high, double low, double close, int ticks)
        {
            // Rounding to 6 decimals lets mids such as (0.6500 + 0.6502) / 2 compare equal to the
            // literal 0.6501 despite floating-point error.
            Assert.Equal(new[] { open, high, low, close }, new[] { bars.m_Open[i], bars.m_High[i], bars.m_Low[i], bars.m_Close[i] }.Select(p => Math.Round(p, 6)));
            Assert.Equal(ticks, bars.m_Ticks[i]);
        }

        // waits for the top of the EUR/USD cycle, so that an order placed now is not reached before the prices fall
        private static void WaitForTop(PluginHost host)
        {
            // Counting first means the top must be seen on a quote that arrives after this call,
            // not on one already recorded.
            int count = host.Prices.Count;
            host.WaitFor(() => host.Prices.Count > count && Near(host.Prices.Last().m_Bid, 1.1008), "the top of the cycle");
        }

        [Fact]
        public void Orders_MarketLimitAndStopFill_StopLimitAndUnknownAccountRefused()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("EUR/USD");

                // A market buy of 1000 must fill completely at one of the recorded asks, that is,
                // a bid plus 0.0002.
                Assert.Equal(1, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(7001, OECOrderType.MarketOrder, true, 1000)));
                OECOrderStateEvent market = host.WaitForState(7001, OECOrderState.OrderCompleted);
                Assert.Equal(1000, market.m_BaseData.m_FilledQuantity);
                Assert.True(TestData.EurBids.Concat(new[] { 1.0950 }).Any(b => Near(b + 0.0002, market.m_BaseData.m_AvgPrice)), "fill at an ask " + market.m_BaseData.m_AvgPrice);
                // not subscribed: filled at the ask of its last recorded tick
                Assert.Equal(1, host.Api.PlaceOrder("AUD/USD", PluginHost.Order(7000, OECOrderType.MarketOrder, true, 1000)));
                // The last AUD/USD tick is 0.6505/0.6507, so the fill is 0.6507.
                Assert.Equal(0.6507, host.WaitForState(7000, OECOrderState.OrderCompleted).m_BaseData.m_AvgPrice, 6);

                WaitForTop(host);
                // Placed at the top, with bid 1.1008 and ask 1.1010: the ask must fall to 1.0999
                // or less, and only the lowest cycle ask, 1.0998, does so.
                Assert.Equal(1, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(7002, OECOrderType.LimitOrder, true, 1000, 1.0999, OECOrderTIF.OrderDAY)));
                // The accepted state is already recorded by the time PlaceOrder returns.
                Assert.Equal(OECOrderState.OrderAccepted, host.OrderStates.Last().m_OrderState);
                OECOrderStateEvent limit = host.WaitForState(7002, OECOrderState.OrderCompleted);
                Assert.True(limit.m_BaseData.m_AvgPrice <= 1.0999 + EPS, "limit fill " + limit.m_BaseData.m_AvgPrice);
                Assert.Equal("EUR/USD", limit.m_BaseData.m_Contract);
                Assert.Equal(TestData.ACCOUNT, limit.m_BaseData.m_Account);

                WaitForTop(host);
                // A GTD sell stop of 500 at 1.1001, placed at the top; the falling bids 1.1004 and
                // 1.1000 reach it, and the fill must be at or below 1.1001.
                Assert.Equal(1, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(7003, OECOrderType.StopOrder, false, 500, 1.1001, OECOrderTIF.OrderGTD)));
                // Unlike the limit order, this stop order's last state on return is OrderSent.
                Assert.Equal(OECOrderState.OrderSent, host.OrderStates.Last().m_OrderState);
                OECOrderStateEvent stop = host.WaitForState(7003, OECOrderState.OrderCompleted);
                Assert.True(stop.m_BaseData.m_AvgPrice <= 1.1001 + EPS, "stop fill " + stop.m_BaseData.m_AvgPrice);
                Assert.False(stop.m_BaseData.m_IsBuy);

                // Stop-limit orders and an account that is not in accounts.csv are both refused
                // with 0.
                Assert.Equal(0, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(7004, OECOrderType.StopLimitOrder, true, 1000, 1.2)));
                Assert.Equal(0, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(7005, OECOrderType.LimitOrder, true, 1000, 1.05, OECOrderTIF.OrderGTC, "Nobody")));
                // The pump lets late events arrive, so the check below also rules out states sent
                // after the refusal.
                host.Pump(500);
                Assert.DoesNotContain(host.OrderStates, e => e.m_BaseData.m_IntOrderID >= 7004);
            }
        }

        [Fact]
        public void ModifyAndCancel_ReplaceReportsNewPriceAndCancelEndsCancelled()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("EUR/USD");
                // A buy limit at 1.05 lies far below the cycle's asks, so the order stays working.
                Assert.Equal(1, host.Api.PlaceOrder("EUR/USD", PluginHost.Order(8001, OECOrderType.LimitOrder, true, 1000, 1.05)));
                host.WaitForState(8001, OECOrderState.OrderAccepted);

                // The modify reuses the internal id 8001 and carries the new quantity 2000 and
                // price 1.06.
                OECOrderParams modify = PluginHost.Order(8001, OECOrderType.LimitOrder, true, 2000, 1.06);
                modify.m_bModify = true;
                Assert.Equal(1, host.Api.PlaceOrder("EUR/USD", modify));
                // The replaced order must report as accepted under the same internal id, with both
                // new values.
                host.WaitFor(() => host.OrderStates.Any(e => e.m_BaseData.m_IntOrderID == 8001 && Near(e.m_BaseData.m_Price, 1.06) && e.m_BaseData.m_TotalQuantity == 2000 && e.m_OrderState == OECOrderState.OrderAccepted), "the replaced order");

                Assert.Equal(1, host.Api.CancelOrder(8001));
                host.WaitForState(8001, OECOrderState.OrderCancelled);
                // Cancelling an order that is already cancelled gives 0.
                Assert.Equal(0, host.Api.CancelOrder(8001));

                OECOrderParams unknown = PluginHost.Order(8002, OECOrderType.LimitOrder, true, 1000, 1.05);
                unknown.m_bModify = true;
                // Modifying or cancelling an internal id that was never placed gives 0.
                Assert.Equal(0, host.Api.PlaceOrder("EUR/USD", unknown));
                Assert.Equal(0, host.Api.CancelOrder(8003));
            }
        }

        // USD/JPY in a USD account: the P/L arises in yen and reaches the account in dollars
        [Fact]
        public void Positions_SizeAndPriceAfterFill_ZeroWithRealizedPLInTheAccountCurrencyWhenClosed()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("USD/JPY");
                // USD/JPY has the single quote 150.00/150.02.
                Assert.Equal(1, host.Api.PlaceOrder("USD/JPY", PluginHost.Order(9001, OECOrderType.MarketOrder, true, 1000)));
                double buy = host.WaitForState(9001, OECOrderState.OrderCompleted).m_BaseData.m_AvgPrice;
                host.WaitFor(() => host.Positions.Any(p => p.m_Contract == "USD/JPY" && p.m_Size == 1000 && Near(p.m_AvgOpenFillPrice, buy)), "the open position");
                OECAvgPositionChangedEvent open = host.Positions.Last(p => p.m_Contract == "USD/JPY" && p.m_Size == 1000);
                Assert.Equal(TestData.ACCOUNT, open.m_Account);
                // The position is kept in JPY while the account is in USD.
                Assert.Equal("JPY", open.m_Currency);
                // One second gives the account values after the buy time to arrive before the cash
                // is taken as the base.
                host.Pump(1000);
                double cash = host.Positions.Last(p => p.m_Account == TestData.ACCOUNT && (p.m_Flags & 4) != 0).m_AccountCash;

                Assert.Equal(1, host.Api.PlaceOrder("USD/JPY", PluginHost.Order(9002, OECOrderType.MarketOrder, false, 1000)));
                double sell = host.WaitForState(9002, OECOrderState.OrderCompleted).m_BaseData.m_AvgPrice;
                // The P/L in yen divided by the closing rate gives dollars. Buying at 150.02 and
                // selling at 150.00 makes (150.00 - 150.02) * 1000 = -20 yen, and -20 / 150.00
                // gives -0.1333 after rounding to 4 decimals.
                double pl = Math.Round((sell - buy) * 1000 / sell, 4);
                // This wait and the replay wait below share the same test: a position of size 0
                // with that P/L.
                Func<bool> closed = () => host.Positions.Any(p => p.m_Contract == "USD/JPY" && p.m_Size == 0 && Math.Round(p.m_RealizedPL, 4) == pl);
                host.WaitFor(closed, "the closed position with its realized P/L in dollars");
                // The account cash must move by exactly the realized P/L from its value before the
                // sell.
                host.WaitFor(() => Math.Round(host.Positions.Last(p => p.m_Account == TestData.ACCOUNT && (p.m_Flags & 4) != 0).m_AccountCash - cash, 4) == pl, "the cash changed by the realized P/L");
                host.Positions.Clear();
                // After the list is cleared, a P/L replay must send the closed position again.
                Assert.Equal(1, host.Api.StartReplay(OECReplayType.ReplayType_PnL));
                host.WaitFor(closed, "the closed position again on replay");
            }
        }

        [Fact]
        public void Replay_SendsAccountsAndWorkingOrdersAgain()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("USD/JPY");
                // A buy limit at 140.0 sits below the ask 150.02, so the order stays working.
                Assert.Equal(1, host.Api.PlaceOrder("USD/JPY", PluginHost.Order(10001, OECOrderType.LimitOrder, true, 1000, 140.0)));
                host.WaitForState(10001, OECOrderState.OrderAccepted);
                // The pump lets pending events land before the lists are cleared, so only replayed
                // events are counted.
                host.Pump(1000);
                host.OrderStates.Clear();
                host.AccountLists.Clear();

                // A full replay must send the working order again, with its price and contract,
                // and must send the account list too.
                Assert.Equal(1, host.Api.StartReplay(OECReplayType.ReplayType_All));
                OECOrderStateEvent again = host.WaitForState(10001, OECOrderState.OrderAccepted);
                Assert.Equal(140.0, again.m_BaseData.m_Price);
                Assert.Equal("USD/JPY", again.m_BaseData.m_Contract);
                Assert.NotEmpty(host.AccountLists);
                // The order can still be cancelled after the replay.
                Assert.Equal(1, host.Api.CancelOrder(10001));
                host.WaitForState(10001, OECOrderState.OrderCancelled);
            }
        }

        [Fact]
        public void ConnectionWatch_ErrorsReachOnError_LostConnectionAndUnauthorizedReconnect()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                // The text of a 400 error must reach OnError unchanged.
                host.Api.ErrorCallback(400, "Invalid value specified for 'units'");
                host.WaitFor(() => host.Errors.Contains("Invalid value specified for 'units'"), "OnError");

                // A 503 counts as a lost connection: OnDisconnected with true, followed by a
                // reconnection the plug-in makes by itself, which raises OnConnected a second
                // time.
                host.Api.ErrorCallback(503, "The remote server returned an error: (503) Server Unavailable.");
                host.WaitFor(() => host.Disconnected.Contains(true), "OnDisconnected");
                host.WaitFor(() => host.Connected == 2, "the reconnection");

                // A 401 must report UNAUTHORIZED, disconnect a second time and clear the token.
                host.Api.ErrorCallback(401, "The remote server returned an error: (401) Unauthorized.");
                host.WaitFor(() => host.Errors.Contains("UNAUTHORIZED") && host.Disconnected.Count == 2, "the unauthorized disconnection");
                Assert.False(RestBase.IsAuthorized());
                // Restoring the token is enough for the plug-in to reconnect by itself; Connect is
                // not called again.
                RestBase.SetAccessToken(TestData.TOKEN, true);
                host.WaitFor(() => host.Connected == 3, "the reconnection after signing in again");
            }
        }

        [Fact]
        public void ReAuthorization_AtTheConfiguredTime_OpensTheFormAgainAndQuotesGoOn()
        {
            using (PluginHost host = new PluginHost())
            {
                RestBase.SetAccessToken(TestData.TOKEN, true);
                OECConnectParams p = PluginHost.Params();
                // a whole minute (the setting's unit) that starts 30 to 90 seconds from now
                DateTime at = DateTime.Now.AddSeconds(90);
                // The day and the minute are both taken from local time.
                p.m_AuthDayOfWeek = (int)at.DayOfWeek;
                // Minutes since midnight of the target minute. With now at 14:20:45, at is
                // 14:22:15, which gives 14 * 60 + 22 = 862, that is 14:22:00, 75 s away.
                p.m_AuthTime = at.Hour * 60 + at.Minute;
                host.Api.Initialize(p);
                Assert.Equal(1, host.Api.Connect());
                host.WaitFor(() => host.Connected == 1, "OnConnected");
                host.Subscribe("EUR/USD");
                // The form must not appear before the configured minute.
                Assert.Null(PluginHost.FindForm<AuthForm>());

                // Waits up to 150 s, more than the at most 90 s until that minute.
                host.WaitFor(() => PluginHost.FindForm<AuthForm>() != null, "the re-authorization form", 150);
                PluginHost.Answer(PluginHost.FindForm<AuthForm>(), TestData.TOKEN);
                host.WaitFor(() => PluginHost.FindForm<AuthForm>() == null, "the form to close");
                Assert.True(RestBase.IsAuthorized());
                int count = host.Prices.Count;
                // More than three new quotes must follow the re-authorization.
                host.WaitFor(() => host.Prices.Count > count + 3, "quotes after the re-authorization");
            }
        }

        [Fact]
        public void DisconnectAndUnInitialize_StopTheQuotes_ConnectAgainWorks()
        {
            using (PluginHost host = new PluginHost())
            {
                host.Connect();
                host.Subscribe("USD/JPY");
                Assert.Equal(1, host.Api.Disconnect());
                // Quotes still under way are let in before counting; after that, 1.5 s must bring
                // none.
                host.Pump(500);
                int count = host.Prices.Count;
                host.Pump(1500);
                Assert.Equal(count, host.Prices.Count);

                // Connect works again after Disconnect without a new Initialize.
                Assert.Equal(1, host.Api.Connect());
                host.WaitFor(() => host.Connected == 2, "OnConnected after connecting again");
                Assert.Equal(1, host.Api.Disconnect());
                // Dispose then calls Disconnect once more and drops any error that call raises.
                Assert.Equal(1, host.Api.UnInitialize());
            }
        }
    }
}
