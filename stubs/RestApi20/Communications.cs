// Stand-in for the request plumbing of OANDA's v20 REST client library (RestApi20.Communications).
using System;
using RestApi20.DataTypes;

namespace RestApi20.Communications
{
    public enum EHistoryRequestStatus
    {
        ASYNC_DATA = 0,
        ASYNC_COMPLETED,
        ASYNC_TIMEOUT
    }

    // the answers that one UpdateAccount request gives: the callbacks left null are not answered
    public class AccountCallbacks
    {
        public Action<string, AccountResponse_v2> account_details_callback;
        public Action<string, PositionsResponse_v2> account_positions_callback;
        public Action<string, TransactionsResponse_v2> account_transactions_callback;
        public Action<string> request_completed_callback;
    }
}
