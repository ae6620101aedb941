/*
 * Pairs a contract name with the order parameters sent for it, as a value type. The copy
 * constructor copies both fields, and IsInitailized is false until a contract name is set, as in
 * the default struct.
 */
namespace OBNOVEX
{
    public struct SOrderInfo
    {
        public string m_strContract;
        public OECOrderParams m_OrderParams;

        public SOrderInfo(string strContract)
        {
            m_strContract = strContract;
            m_OrderParams = new OECOrderParams();
        }

        public SOrderInfo(string strContract, OECOrderParams OrderParams)
        {
            m_strContract = strContract;
            m_OrderParams = OrderParams;
        }

        public SOrderInfo(SOrderInfo OrderInfo)
        {
            m_strContract = OrderInfo.m_strContract;
            m_OrderParams = OrderInfo.m_OrderParams;
        }

        public bool IsInitailized()
        {
            return !string.IsNullOrEmpty(m_strContract);
        }
    }
}
