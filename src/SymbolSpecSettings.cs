/*
 * Holds one symbol's exchange, currency and two alignment integers; the constructor sets them, and
 * they stay in public fields that callers can still change.
 */
namespace OBNOVEX
{
    public class SymbolSpecSettings
    {
        public string m_Exchange;
        public string m_Currency;
        public int m_dailyAlignment;
        public int m_alignmentTimezone;

        public SymbolSpecSettings(string Exchange, string Currency, int dailyAlignment, int alignmentTimezone)
        {
            m_Exchange = Exchange;
            m_Currency = Currency;
            m_dailyAlignment = dailyAlignment;
            m_alignmentTimezone = alignmentTimezone;
        }
    }
}
