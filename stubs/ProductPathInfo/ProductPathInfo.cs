// Stand-in for the trading platform's own ProductPathInfo.dll, which only the platform ships.
// The plug-in reads the platform's registry path from it (under HKEY_CURRENT_USER).
namespace ProductPathInfo
{
    public static class ProductPathInfo
    {
        public static string RegisterPath
        {
            get { return @"Software\OEC Trader"; }
        }
    }
}
