// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes (the App
// Center analytics service). Nothing is sent: Start and TrackEvent are recorded in AppCenter.Recorded and
// printed as one line each; the app secret is not kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        static readonly List<string> sRecorded = new List<string>();

        public static IReadOnlyList<string> Recorded
        {
            get
            {
                lock (sRecorded)
                {
                    return sRecorded.ToList();
                }
            }
        }

        public static void Start(string appSecret, params Type[] services)
        {
            Record($"AppCenter.Start: {string.Join(", ", services.Select(s => s.Name))}");
        }

        internal static void Record(string pLine)
        {
            lock (sRecorded)
            {
                sRecorded.Add(pLine);
            }
            Console.WriteLine(pLine);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            string vProperties = properties == null ? string.Empty : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            AppCenter.Record($"Analytics.TrackEvent: {name} {{{vProperties}}}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
