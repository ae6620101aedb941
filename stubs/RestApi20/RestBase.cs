// Stand-in for the sign-in part of OANDA's v20 REST client library: it holds the access token
// that every request of Rest20 is checked against (see Broker.cs).
namespace RestApi20
{
    public static class RestBase
    {
        private static string s_AccessToken = "";

        public static string GetAuthURL(bool demo)
        {
            return demo ? "https://www.oanda.com/demo-account/tpa/personal_token" : "https://www.oanda.com/account/tpa/personal_token";
        }

        public static void SetAccessToken(string token, bool demo)
        {
            s_AccessToken = token ?? "";
        }

        public static bool IsAuthorized()
        {
            return s_AccessToken.Length > 0;
        }

        internal static string AccessToken
        {
            get { return s_AccessToken; }
        }
    }
}
