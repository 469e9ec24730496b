/*
 * Shared constants; UPDATE_INTERVAL_MS is 24 × 60 × 60 × 1000 = 86,400,000 ms, one day.
 */
namespace Connect.Bll
{
    public static class Statics
    {
        public const long UPDATE_INTERVAL_MS = 24 * 60 * 1000 * 60;
        public const string PROTOCOL_TEST_STRING = "obvodex:protocoltest";
        public const string PRODNAME = "obvoDexConnect";
    }
}
