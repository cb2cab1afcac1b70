// Stand-in for the collect service's updater (update/vallanor.collect.plugins.autoupdate.exe), which
// is not part of the sources. ClientAutoUpdateJob starts it as: "<service exe>" "<download url>" <size> "<ClientType>".
// It updates nothing: it appends one line per start (time, then each argument, tab-separated) to
// autoupdate.args.txt beside itself, so a test or a person can see what the service asked for.
using System;
using System.IO;

namespace AutoUpdateStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "autoupdate.args.txt");
            File.AppendAllText(file, DateTime.Now.ToString("s") + "\t" + string.Join("\t", args) + Environment.NewLine);
            return 0;
        }
    }
}
