/*
 * Keeps daily bar state for each symbol and turns each quote into a tick record whose last price
 * is the bid/ask midpoint, carrying the current day's open, high, low and volume.
 * RealTimeCalcManager20 creates a RealTimeCalc for a symbol on its first subscribe or quote.
 * UpdateRealTimeCalcs, called repeatedly, queues every symbol once per 60-second round and sends
 * at most three day-history requests per call. Accepted request IDs are mapped to their symbol, so
 * OnHistoryCallback can route the returned candles back, where the last two become the previous
 * and current bars.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using RestApi20.DataTypes;

namespace OBNOVEX
{
		public class RealTimeCalc
		{
				//========================================
				private CandleTrade prevBar;
				private CandleTrade curBar;
				//========================================
				public RealTimeCalc()
				{
						prevBar = new CandleTrade();
						curBar = new CandleTrade();
						Reset();
				}

				//========================================
				public void Reset()
				{
						prevBar.Reset();
						curBar.Reset();
				}
				//========================================
				public void Update(CandleTrade prevBarUpd, CandleTrade curBarUpd)
				{
						// Without an initialised previous candle, the bar that was current becomes
						// the previous one, so there is still a close to compare against.
						prevBar = prevBarUpd.IsInited() ? prevBarUpd : curBar;
						curBar = curBarUpd;
				}
				public OECRTData UpdateOnRealTime(string strContract, Price_v2 price)
				{
						OECRTData dt = new OECRTData();
						dt.m_ContractID = strContract;
						dt.m_SubscrType = OECSubscrType.SubscrType_Tick;
						dt.m_Ask = price.tick.ask;
						dt.m_AskVol = 0;
						dt.m_Bid = price.tick.bid;
						dt.m_BidVol = 0;

						// The last price is the quote midpoint, e.g. bid 99.5 and ask 100.5 give
						// 100.0; volumes stay zero because the quote carries none.
						dt.m_Last = CalcTrade(price);
						dt.m_LastVol = 0;
						dt.m_LastTime = price.tick.time;
						dt.m_LastTimeLocal = DateTime.Now;
						dt.m_RTTick = true;
						dt.m_Interval = 0;

						//---- update
						if (curBar.IsInited() && curBar.highMid < dt.m_Last)
								curBar.highMid = dt.m_Last;
						if (curBar.IsInited() && curBar.lowMid > dt.m_Last)
								curBar.lowMid = dt.m_Last;
						// Each midpoint widens the stored bar range, so later ticks report the
						// running high and low between history refreshes.
						dt.m_Open = curBar.openMid;
						dt.m_High = curBar.highMid;
						dt.m_Low = curBar.lowMid;
						dt.m_TotalVol = curBar.volume;

						if (prevBar.IsInited())
						{
								dt.m_Prev = prevBar.closeMid;
								// The change is measured from the previous close, e.g. last 101.5
								// with close 100 gives 1.5; without an initialised previous bar,
								// Prev and Change keep their defaults.
								dt.m_Change = dt.m_Last - dt.m_Prev;
						}
						return dt;
				}

				private static double CalcTrade(Price_v2 price)
				{
						return (price.tick.ask + price.tick.bid) / 2.0;
				}
		}

		public class RealTimeCalcManager20
		{
				//========================================
				const int updateTimeout = 60;// s
				const int maxReqCount = 3;
				/// <summary>
				/// This static counter is shared by all manager instances, so request IDs stay
				/// distinct across them.
				/// </summary>
				static int htReqID = 100000000;
				Dictionary<string, RealTimeCalc> realTimeCalcs;
				Dictionary<int, string> htReqIDs;
				// update by turns
				List<string> needUpdSymbols;
				DateTime lastUpdTime;
				//========================================
				public RealTimeCalcManager20()
				{
						realTimeCalcs = new Dictionary<string, RealTimeCalc>();
						htReqIDs = new Dictionary<int, string>();
						needUpdSymbols = new List<string>();
						// The default DateTime lies far in the past, so the first
						// UpdateRealTimeCalcs call starts a round.
						lastUpdTime = new DateTime();
				}
				//========================================
				public bool OnSubscribe(string symbol)
				{
						if (!realTimeCalcs.ContainsKey(symbol))
						{
								realTimeCalcs[symbol] = new RealTimeCalc();
								return true;// new 
						}
						return false; // already have
				}

				public List<OECRTData> UpdateOnRealTime(string symbol, Price_v2 price)
				{
						// Registering first lets a quote for an unknown symbol get a calculator,
						// so the indexer below cannot miss.
						this.OnSubscribe(symbol);
						return new List<OECRTData> { realTimeCalcs[symbol].UpdateOnRealTime(symbol, price) };
				}

				public List<string> GetSymbols()
				{
						return new List<string>(realTimeCalcs.Keys);
				}
				//========================================
				public void UpdateRealTimeCalcs(ITS_APIInterface api)
				{
						// no more that maxReqCount per invocation
						List<string> reqSymbols = new List<string>();
						// first time
						DateTime now = DateTime.UtcNow;
						// A new round starts only when the queue is drained and 60 seconds have
						// passed since the last round began.
						if (needUpdSymbols.Count == 0 && lastUpdTime.AddSeconds(updateTimeout) < now)
						{
								lastUpdTime = DateTime.UtcNow;

								// randomly reverse the update order
								List<string> symbols = GetSymbols();
								Random rnd = new Random();
								if (rnd.Next(2) == 0) symbols.Reverse();

								// removing IDs
								if (htReqIDs.Count > 10 * symbols.Count)
								{
										// IDs whose callbacks never came are dropped once they
										// exceed ten per symbol, e.g. more than 50 with five
										// symbols.
										htReqIDs.Clear();
								}
								needUpdSymbols = symbols;
						}

						// requests
						foreach (string symbol in needUpdSymbols)
						{
								UpdateRealTimeCalcs(symbol, api);
								reqSymbols.Add(symbol);

								// With seven queued symbols, one round takes three calls: three,
								// three, then one.
								if (reqSymbols.Count >= maxReqCount)
										break;
						}

						// removing reqs
						foreach (string symbol in reqSymbols)
						{
								// Removal happens after the loop because the list cannot change
								// while it is being enumerated.
								needUpdSymbols.Remove(symbol);
						}
				}

				public void UpdateRealTimeCalcs(string symbol, ITS_APIInterface api)
				{
						OECHistoryRequestParams htPrms = new OECHistoryRequestParams();
						htPrms.m_Contract = symbol;
						htPrms.m_ID = htReqID++;
						htPrms.m_Type = OECHistoryType.DayHistory;
						htPrms.m_FinishTime = DateTime.UtcNow;
						// The window runs from two days before now to one day after.
						htPrms.m_StartTime = htPrms.m_FinishTime;
						htPrms.m_StartTime = htPrms.m_StartTime.AddDays(-2);
						htPrms.m_FinishTime = htPrms.m_FinishTime.AddDays(1);
						// Only requests the API accepts are tracked; a rejected symbol waits for
						// its next round.
						if (1 == api.RequestHistory(htPrms))
						{
								htReqIDs[htPrms.m_ID] = htPrms.m_Contract;
						}
				}

				public bool IsCalcRequestID(int id)
				{
						return htReqIDs.ContainsKey(id);
				}

				// hadling request
				public void OnHistoryCallback(int id, List<CandleTrade> _ht)
				{
						if (htReqIDs.ContainsKey(id))
						{
								string symbol = htReqIDs[id];
								UpdateOnHistory(symbol, _ht);
								// The ID is removed after use, so a repeated callback for it is
								// ignored.
								htReqIDs.Remove(id);
						}
				}

				public void UpdateOnHistory(string symbol, List<CandleTrade> _ht)
				{
						// An empty result leaves the stored bars unchanged, and the last candle is
						// taken as the current one.
						if (_ht.Count > 0)
						{
								CandleTrade prev = new CandleTrade();
								CandleTrade cur = new CandleTrade();
								// prev
								if (_ht.Count >= 2)
										prev = _ht[_ht.Count - 2];
								// current
								if (_ht.Count >= 1)
										cur = _ht[_ht.Count - 1];

								if (realTimeCalcs.ContainsKey(symbol))
								{
										realTimeCalcs[symbol].Update(prev, cur);
								}
						}
				}

		};
}
