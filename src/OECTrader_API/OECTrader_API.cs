/*
 * Declares the contract between the trading platform and the plug-in: enums, plain structs passed
 * by value, one delegate per event, and two COM-visible interfaces. The platform calls the methods
 * of ITS_APIInterface, each of which returns an int code; GetCurPrices, GetConfigValue and
 * GetProfileID also fill a ref argument. Results come back through the methods of ITS_APIEvents,
 * which the delegates mirror name for name and parameter for parameter. The structs holding arrays
 * carry parallel arrays, where index i of every array describes the same contract, tick or bar.
 * Enum members take consecutive values from 0, so inserting one renumbers those after it.
 */
using System;
using System.Runtime.InteropServices;

namespace OBNOVEX
{
    // The plug-in's interface to the trading platform: the platform calls ITS_APIInterface
    // and listens to ITS_APIEvents.

    public enum OECOrderState
    {
        OrderUnknown = 0,
        OrderSent,
        OrderAccepted,
        OrderWorking,
        OrderCompleted,
        OrderCancelled,
        OrderRejected
    }

    /// <summary>
    /// The example host builds these names from a command word plus "Order" with Enum.Parse, so
    /// renaming a member breaks that lookup.
    /// </summary>
    public enum OECOrderType
    {
        MarketOrder = 0,
        LimitOrder,
        StopOrder,
        StopLimitOrder
    }

    /// <summary>
    /// The example host builds these names as "Order" plus day, gtc or gtd, and falls back to
    /// OrderGTC.
    /// </summary>
    public enum OECOrderTIF
    {
        OrderDAY = 0,
        OrderGTC,
        OrderGTD,
        OrderIOC,
        OrderFOK
    }

    /// <summary>
    /// Names follow the pattern optional Ask or Bid, then Tick, Minute or Day, then History. The
    /// example host's history command relies on this pattern when it assembles the name.
    /// </summary>
    public enum OECHistoryType
    {
        TickHistory = 0,
        MinuteHistory,
        DayHistory,
        AskTickHistory,
        AskMinuteHistory,
        AskDayHistory,
        BidTickHistory,
        BidMinuteHistory,
        BidDayHistory
    }

    public enum OECSubscrType
    {
        SubscrType_Tick = 0,
        SubscrType_DOM
    }

    /// <summary>
    /// The example host parses these as "ReplayType_" plus the command word.
    /// </summary>
    public enum OECReplayType
    {
        ReplayType_All = 0,
        ReplayType_Orders,
        ReplayType_PnL,
        ReplayType_ClosedOrders
    }

    public enum OECContractType
    {
        BaseContract = 0,
        ForexContract
    }

    public struct OECConnectParams
    {
        public string m_Server;
        public string m_Password;
        public bool m_bCalcStatusLine;
        public int m_AuthDayOfWeek;
        public int m_AuthTime;
    }

    /// <summary>
    /// Serves both to subscribe, where the example host sets only the contract and subscription
    /// type, and to describe a history reply, whose id, contract and type it prints.
    /// </summary>
    public struct OECDataInfo
    {
        public int m_ID;
        public string m_Contract;
        public OECSubscrType m_SubscrType;
        public OECHistoryType m_Type;
        public int m_Field;
        public bool m_bUpdatable;
        public DateTime m_StartRange;
        public DateTime m_EndRange;
    }

    public struct OECHistoryRequestParams
    {
        public int m_ID;
        public string m_Contract;
        public OECHistoryType m_Type;
        public DateTime m_StartTime;
        public DateTime m_FinishTime;
    }

    public struct OECRTData
    {
        public string m_ContractID;
        public OECSubscrType m_SubscrType;
        public double m_Ask;
        public double m_Bid;
        public double m_Last;
        public int m_AskVol;
        public int m_BidVol;
        public int m_LastVol;
        public double m_Change;
        public double m_ChangePercent;
        public double m_Open;
        public double m_High;
        public double m_Low;
        public double m_Prev;
        public int m_TotalVol;
        public DateTime m_LastTime;
        public DateTime m_LastTimeLocal;
        public int m_OpenInt;
        public bool m_RTTick;
        public int m_Interval;
    }

    public struct OECRTDataArr
    {
        public string[] m_ContractID;
        public double[] m_Ask;
        public double[] m_Bid;
        public double[] m_Last;
        public int[] m_AskVol;
        public int[] m_BidVol;
        public int[] m_LastVol;
        public double[] m_Change;
        public double[] m_ChangePercent;
        public double[] m_Open;
        public double[] m_High;
        public double[] m_Low;
        public double[] m_Prev;
        public int[] m_TotalVol;
        public DateTime[] m_LastTime;
        public DateTime[] m_LastTimeLocal;
        public int[] m_OpenInt;
    }

    public struct OECTickData
    {
        public DateTime[] m_Time;
        public double[] m_Price;
        public int[] m_Size;
        public int[] m_Type;
    }

    public struct OECBarData
    {
        public DateTime[] m_Time;
        public double[] m_Open;
        public double[] m_High;
        public double[] m_Low;
        public double[] m_Close;
        public double[] m_Volume;
        public double[] m_UpVolume;
        public double[] m_DownVolume;
        public int[] m_Ticks;
        public int[] m_UpTicks;
        public int[] m_DownTicks;
    }

    public struct OECContractData
    {
        public int m_ID;
        public string m_Symbol;
        public string m_BaseSymbol;
        public OECContractType m_Type;
        public string m_Description;
        public string m_Exchange;
        public DateTime m_ExpDate;
        public int m_PriceScale;
        public double m_TickSize;
        public double m_ContrSize;
        public double m_Strike;
        public bool m_bPut;
    }

    /// <summary>
    /// Nested by value inside OECOrderParams. Assigning op.m_AddParams.m_Account changes it in
    /// place because both are fields, not properties.
    /// </summary>
    public struct OECOrderAddParams
    {
        public string m_Account;
        public OECOrderTIF m_Flags;
        public DateTime m_Expiry;
    }

    /// <summary>
    /// The caller picks m_IntOrderID, and CancelOrder later names the order by it. The example host
    /// sends the same id again with m_bModify set to change an order.
    /// </summary>
    public struct OECOrderParams
    {
        public long m_IntOrderID;
        public OECOrderType m_Type;
        public bool m_bBuy;
        public int m_Quantity;
        public double m_Price1;
        public double m_Price2;
        public bool m_bEntry;
        public bool m_bModify;
        public bool m_bManualTrading;
        public OECOrderAddParams m_AddParams;
    }

    public struct OECOrderBaseData
    {
        public long m_IntOrderID;
        public long m_BrokerOrderID;
        public string m_Account;
        public string m_Contract;
        public OECOrderType m_Type;
        public bool m_IsBuy;
        public bool m_IsEntry;
        public bool m_IsManual;
        public double m_Price;
        public double m_Price2;
        public double m_AvgPrice;
        public int m_FilledQuantity;
        public int m_TotalQuantity;
        public OECOrderTIF m_Flags;
        public DateTime m_Expiry;
    }

    /// <summary>
    /// Carries both the new and the previous state; the example host prints m_Text only when it is
    /// not empty.
    /// </summary>
    public struct OECOrderStateEvent
    {
        public OECOrderBaseData m_BaseData;
        public OECOrderState m_OrderState;
        public OECOrderState m_OldOrderState;
        public string m_Text;
    }

    /// <summary>
    /// One type serves position and account records alike: the example host treats an empty
    /// m_Contract as an account-wide summary and reads m_AccountCash and m_AccountOpenPL from it.
    /// </summary>
    public struct OECAvgPositionChangedEvent
    {
        public string m_Account;
        public string m_Contract;
        public int m_Size;
        public double m_AvgOpenFillPrice;
        public double m_OpenPL;
        public double m_RealizedPL;
        public string m_Currency;
        public string m_AccountCurrency;
        public double m_AccountCash;
        public double m_AccountOpenPL;
        public double m_AccountNetLiq;
        public int m_Flags;
    }

    public struct OECDOMRowArr
    {
        public double[] Ask;
        public int[] AskSize;
        public double[] Bid;
        public int[] BidSize;
        public string[] MarketMaker;
        public int[] bDepthL2;
    }

    public struct OECOrderCollParams
    {
    }

    public delegate void OnConnectedDelegate();
    public delegate void OnConnectFailedDelegate(string Reason);
    public delegate void OnDisconnectedDelegate(bool bConnectionLost);
    public delegate void OnAccountListDelegate(string[] Names, string[] Values);
    public delegate void OnPriceChangedDelegate(OECRTDataArr RTData);
    public delegate void OnTicksReceivedDelegate(OECDataInfo Info, OECTickData Ticks);
    public delegate void OnBarsReceivedDelegate(OECDataInfo Info, OECBarData Bars);
    public delegate void OnErrorDelegate(string Text);
    public delegate void OnContractDataDelegate(OECContractData ContractData);
    public delegate void OnOrderStateDelegate(OECOrderStateEvent StateEvent);
    public delegate void OnOrderFilledDelegate(OECOrderStateEvent StateEvent);
    public delegate void OnAvgPositionChangedDelegate(OECAvgPositionChangedEvent PositionEvent);
    public delegate void OnDOMChangedDelegate(string Contract, OECDOMRowArr Rows);
    public delegate void OnContractStatusDelegate(string Contract, string FullName, bool bStatus);

    /// <summary>
    /// InterfaceIsIDispatch makes this a dispatch-only interface, so a COM client receives these
    /// calls by name through IDispatch rather than through a vtable.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITS_APIEvents
    {
        void OnConnected();
        void OnConnectFailed(string Reason);
        void OnDisconnected(bool bConnectionLost);
        void OnAccountList(string[] Names, string[] Values);
        void OnPriceChanged(OECRTDataArr RTData);
        void OnTicksReceived(OECDataInfo Info, OECTickData Ticks);
        void OnBarsReceived(OECDataInfo Info, OECBarData Bars);
        void OnError(string Text);
        void OnContractData(OECContractData ContractData);
        void OnOrderState(OECOrderStateEvent StateEvent);
        void OnOrderFilled(OECOrderStateEvent StateEvent);
        void OnAvgPositionChanged(OECAvgPositionChangedEvent PositionEvent);
        void OnDOMChanged(string Contract, OECDOMRowArr Rows);
        void OnContractStatus(string Contract, string FullName, bool bStatus);
    }

    /// <summary>
    /// With no InterfaceType attribute, this interface is exposed to COM as dual, callable both
    /// early-bound and through IDispatch.
    /// </summary>
    [ComVisible(true)]
    public interface ITS_APIInterface
    {
        int Initialize(OECConnectParams ConnectParams);
        int UnInitialize();
        int Connect();
        int Disconnect();
        int IsContractReady(string strContract);
        int RequestSymbolList(Int64 TransID, string strSymbol, string strExchange, OECContractType ContrType);
        int RequestContractList(OECContractData ContractData);
        int RequestHistory(OECHistoryRequestParams HistoryRequestParams);
        int RequestAccountList();
        int Subscribe(OECDataInfo SubscrInfo);
        int Unsubscribe(OECDataInfo SubscrInfo);
        int GetCurPrices(string strContract, ref OECRTDataArr RTData);
        int SendCurrentPrices();
        int PlaceOrder(string strContract, OECOrderParams OrderParams);
        int CancelOrder(long IntOrderID);
        int PlaceOrderColl(string strContract, OECOrderCollParams OrderCollParams);
        int RequestOrderListHistory(OECHistoryRequestParams HistoryRequestParams);
        int RequestPositionInfo(string strContract);
        int StartReplay(OECReplayType ReplayType);
        int GetConfigValue(string Name, ref string Value);
        int GetProfileID(ref string Value);
        int SetReconnectPeriod(int ReconnectPeriod);
        int SetCalcStatusLine(bool CalcStatusLine);
        int SetConvertOptions(bool bNativeStopPrice, bool bConvertSTLToLMT);
        int IsRemoteHostingEnabled();
        int IsConnectionClosed();
    }
}
