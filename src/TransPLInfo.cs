using RestApi20.DataTypes;

namespace OBNOVEX
{
    // realized P/L of an instrument, summed from its ORDER_FILL transactions
    public struct TransPLInfo
    {
        public double m_PL;

        public TransPLInfo(double PL)
        {
            m_PL = PL;
        }

        public void AddTrans(Transaction_v2 t)
        {
            m_PL += t.GetOrder().PL();
        }
    }
}
