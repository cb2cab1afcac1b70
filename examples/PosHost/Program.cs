using System;
using System.Linq;

namespace PosHost
{
    /// <summary>
    /// Does the POS host's part for the hosted libraries: scale (006), finance export (008), payment (009).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (verb)
            {
                case "pay": return PayVerb.Run(rest);
                case "finance": return FinanceVerb.Run(rest);
                case "scale": return ScaleVerb.Run(rest);
            }
            Console.WriteLine("usage: PosHost pay|finance|scale ...");
            return 2;
        }
    }
}
