// Stand-in for what the phone shows outside the app's pages (launchers, sound, store): a log the phone host prints.
using System.Collections.Generic;

namespace Microsoft.Phone
{
    public static class PhoneEvents
    {
        private static readonly List<string> lines = new List<string>();

        public static void Report(string line)
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }

        /// <summary>Host: what happened since the last call.</summary>
        public static List<string> TakeAll()
        {
            lock (lines)
            {
                List<string> all = new List<string>(lines);
                lines.Clear();
                return all;
            }
        }
    }
}
