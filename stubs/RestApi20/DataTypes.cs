// Stand-in for the data types of OANDA's v20 REST client library (RestApi20), written from how the plug-in uses them.
// Only the members that the plug-in and RealTimeCalc call; the broker's work behind them is in Broker.cs.
using System;
using System.Collections.Generic;

namespace RestApi20.DataTypes
{
    public class Account_v2
    {
        public string id { get; set; }
        public int accountId { get; set; }
        public string alias { get; set; }
        public string currency { get; set; }
        public double balance { get; set; }
        public double unrealizedPL { get; set; }
        public double resettablePL { get; set; }
        public long lastTransactionID { get; set; }

        // the int form of an account id such as 101-004-1234567-001: its last nine digits
        public static int GetAccountIDByName(string id)
        {
            string digits = "";
            foreach (char c in id ?? "")
            {
                if (char.IsDigit(c))
                {
                    digits += c;
                }
            }
            if (digits.Length == 0)
            {
                return -1;
            }
            return int.Parse(digits.Substring(Math.Max(0, digits.Length - 9)));
        }
    }

    public class Instrument_v2
    {
        public string instrument { get; set; }
        public string displayName { get; set; }
        public int pipLocation { get; set; }
    }

    public class PriceTick_v2
    {
        public DateTime time { get; set; }
        public double bid { get; set; }
        public double ask { get; set; }
    }

    public class Price_v2
    {
        public string instrument { get; set; }
        public PriceTick_v2 tick { get; set; }
    }

    public class CandleTrade
    {
        public DateTime time { get; set; }
        public double openMid { get; set; }
        public double highMid { get; set; }
        public double lowMid { get; set; }
        public double closeMid { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }

        public void Reset()
        {
            time = DateTime.MinValue;
            openMid = highMid = lowMid = closeMid = 0.0;
            volume = 0;
            complete = false;
        }

        public bool IsInited()
        {
            return time != DateTime.MinValue;
        }
    }

    public class CandleAskBid
    {
        public DateTime time { get; set; }
        public double openAsk { get; set; }
        public double highAsk { get; set; }
        public double lowAsk { get; set; }
        public double closeAsk { get; set; }
        public double openBid { get; set; }
        public double highBid { get; set; }
        public double lowBid { get; set; }
        public double closeBid { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }
    }

    public class HeartbeatData_v2
    {
        public DateTime time;
        public int account;
        public long last_trans_id = -1;

        public bool IsTimeInited()
        {
            return time != DateTime.MinValue;
        }
    }

    public class Heartbeat
    {
        public HeartbeatData_v2 heartbeat = new HeartbeatData_v2();
        public bool need_reconnect;
    }

    public class PositionSide_v2
    {
        public int units { get; set; }
        public double averagePrice { get; set; }
    }

    public class Position_v2
    {
        public string instrument { get; set; }
        public PositionSide_v2 longP { get; set; }
        public PositionSide_v2 shortP { get; set; }
        public double unrealizedPL { get; set; }
        public double resettablePL { get; set; }
    }

    public class ClientExtensions_v2
    {
        public string id { get; set; }
        public string tag { get; set; }
        public string comment { get; set; }
    }

    public class MarketOrderPostRequest_v2
    {
        public string units { get; set; }
        public string type { get; set; }
        public string instrument { get; set; }
        public string timeInForce { get; set; }
        public string positionFill { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
    }

    public class PriceOrderPostRequest_v2 : MarketOrderPostRequest_v2
    {
        public string price { get; set; }
        public string triggerCondition { get; set; }
    }

    public class PriceOrderTIFPostRequest_v2 : PriceOrderPostRequest_v2
    {
        public string gtdTime { get; set; }
    }

    public class OrderRequest_v2<T>
    {
        public OrderRequest_v2()
        {
        }
        public OrderRequest_v2(T order)
        {
            this.order = order;
        }
        public T order { get; set; }
    }

    public interface IOrderProperties
    {
        long GetID();
        long GetIntID();
        int AccountID();
        string Instrument();
        bool IsBuy();
        int Qty();
        double Price();
        double AvgPrice();
        int FilledQty();
        DateTime GTDTime();
        string TIF();
        double PL();
        DateTime Time();
    }

    // an order as a request's answer or a transaction shows it
    public class OrderProperties_v2 : IOrderProperties
    {
        public long id;
        public long intId = -1;
        public int accountId;
        public string instrument;
        public int units;
        public double price;
        public double avgPrice;
        public int filledUnits;
        public DateTime gtdTime;
        public string timeInForce;
        public double pl;
        public DateTime time;

        public long GetID() { return id; }
        public long GetIntID() { return intId; }
        public int AccountID() { return accountId; }
        public string Instrument() { return instrument; }
        public bool IsBuy() { return units > 0; }
        public int Qty() { return Math.Abs(units); }
        public double Price() { return price; }
        public double AvgPrice() { return avgPrice; }
        public int FilledQty() { return filledUnits; }
        public DateTime GTDTime() { return gtdTime; }
        public string TIF() { return timeInForce; }
        public double PL() { return pl; }
        public DateTime Time() { return time; }
    }

    public class MarketOrderRequestResponse_v2 : OrderProperties_v2 { }
    public class LimitOrderRequestResponse_v2 : OrderProperties_v2 { }
    public class StopOrderRequestResponse_v2 : OrderProperties_v2 { }
    public class MarketOrderModifyRequestResponse_v2 : OrderProperties_v2 { }
    public class LimitOrderModifyRequestResponse_v2 : OrderProperties_v2 { }
    public class StopOrderModifyRequestResponse_v2 : OrderProperties_v2 { }

    public class Order_v2
    {
        public long id { get; set; }
        public string type { get; set; }
        public string instrument { get; set; }
        public DateTime createTime { get; set; }
        // the STOP part of a STOP order (this stand-in keeps one object for an order); null for other types
        public Order_v2 stop_order { get; set; }
        public double price { get; set; }
        public int units { get; set; }
        public string timeInForce { get; set; }
        public DateTime gtdTime { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }

        public double GetPrice() { return price; }
        public int GetQty() { return Math.Abs(units); }
        public int GetUnits() { return units; }
        public string GetTIF() { return timeInForce; }
        public DateTime GetExpiry() { return gtdTime; }
        public bool IsInitialized() { return id > 0 && type != null; }

        public long GetIntID()
        {
            long intId;
            if (clientExtensions != null && long.TryParse(clientExtensions.id, out intId))
            {
                return intId;
            }
            return -1;
        }
    }

    public class ClientExtensionsModifyTransaction_v2
    {
        public string clientOrderID { get; set; }
        public ClientExtensions_v2 clientExtensionsModify { get; set; }
    }

    public class Transaction_v2
    {
        public long id { get; set; }
        public string type { get; set; }
        public string instrument { get; set; }
        public string accountID { get; set; }
        public long batchID { get; set; }
        public DateTime time { get; set; }
        public long orderID { get; set; }
        public string clientOrderID { get; set; }
        public int units { get; set; }
        public double price { get; set; }
        public double pl { get; set; }
        public string reason { get; set; }
        public string timeInForce { get; set; }
        public DateTime gtdTime { get; set; }
        public long replacesOrderID { get; set; }
        public long replacedByOrderID { get; set; }
        public ClientExtensionsModifyTransaction_v2 order_client_extensions_modify_trans { get; set; }

        public long GetID() { return id; }
        public int account_Id() { return Account_v2.GetAccountIDByName(accountID); }
        public bool IsCreated() { return type == "MARKET_ORDER" || type == "LIMIT_ORDER" || type == "STOP_ORDER"; }
        public bool IsReplacing() { return type == "ORDER_CANCEL" && replacedByOrderID != 0; }
        public bool IsInitialized() { return id > 0 && type != null; }

        public long GetIntID()
        {
            long intId;
            return long.TryParse(clientOrderID, out intId) ? intId : -1;
        }

        public IOrderProperties GetOrder()
        {
            OrderProperties_v2 o = new OrderProperties_v2();
            o.id = IsCreated() ? id : orderID;
            o.intId = GetIntID();
            o.accountId = account_Id();
            o.instrument = instrument;
            o.units = units;
            o.price = price;
            o.timeInForce = timeInForce;
            o.gtdTime = gtdTime;
            o.pl = pl;
            o.time = time;
            if (type == "ORDER_FILL")
            {
                o.avgPrice = price;
                o.filledUnits = Math.Abs(units);
            }
            return o;
        }
    }

    public class OrderResponse_v2
    {
        public Order_v2 order { get; set; }
    }

    public class AccountResponse_v2
    {
        public Account_v2 account { get; set; }
    }

    public class PositionsResponse_v2
    {
        public List<Position_v2> positions { get; set; }
    }

    public class TransactionsResponse_v2
    {
        public List<Transaction_v2> transactions { get; set; }
    }
}
