/*
 * Static Log calls take message strings and do nothing with them; the two-argument overload
 * forwards to the three-argument one.
 */
namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public class FileLogger
    {
        public FileLogger() { }

        public class Instance
        {
            public static void Log(string s1, string s2) { Log(s1, s2, ""); }
            public static void Log(string s1, string s2, string s3) { }
        }
    }
}
