/*
 * Derives two strings from the same endpoint values: StableId always yields one, using "endpoint"
 * for an empty uid, while Key returns null for an empty or all-zero uid.
 */
using System.Linq;
namespace PMPlayerWPF
{
    internal static class LoginCodeIdentity
    {
        public static string StableId(string uid, int way, string address, int port, string jid)
        {
            string endpoint = (string.IsNullOrEmpty(uid) ? "endpoint" : uid) + "-" + address + "-" + port;
            // Way 1 stops at uid-address-port, e.g. "u7-h-80".
            return way == 1 ? endpoint : endpoint + "-" + way + "-" + jid;
        }
        public static string Key(string uid, int way, string address, int port, string jid)
        {
            if (string.IsNullOrEmpty(uid) || uid.All(c => c == '0')) return null;
            return way + ":" + uid + ":" + address + ":" + port + ":" + jid;
        }
    }
}
