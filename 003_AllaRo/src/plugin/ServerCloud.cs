/*
 * Mutable data record of string, int and long auto-properties; the empty constructor sets nothing,
 * so each field keeps its type default until assigned.
 */
using System.Windows;

namespace AllaRo.plugin
{
    public class ServerCloud
    {
        public string name { get; set; }
        public int pointCount { get; set; }
        public string link { get; set; }
        public string uuid { get; set; }
        public string position { get; set; }
        public string folder { get; set; }
        public long date { get; set; }

        public ServerCloud() { }
    }
}
