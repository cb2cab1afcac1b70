// Stand-in for the collect service's cloud API, command-line start:
//   CloudApiStandIn.exe <port> <data dir> [<service exe.config>] [<udp port>]
// With an exe.config path it writes its public key there as appSettings ControlFlowPublicKey and DataFlowPublicKey
// (the settings the service's ControlFlowApi/DataFlowApi read) before it starts listening. Runs until killed.
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace CloudApiStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: CloudApiStandIn.exe <port> <data dir> [<service exe.config>] [<udp port>]");
                return 2;
            }
            var udpPort = args.Length > 3 && int.TryParse(args[3], out var u) ? u : 0;
            using (var api = CloudApi.Start(port, args[1], udpPort))
            {
                if (args.Length > 2 && args[2].Length > 0) WritePublicKey(args[2], api.PublicKey);
                Console.WriteLine("cloud API stand-in on " + api.BaseUrl + ", data in " + api.DataDir);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private static void WritePublicKey(string configFile, string publicKey)
        {
            var doc = System.IO.File.Exists(configFile) ? XDocument.Load(configFile) : new XDocument(new XElement("configuration"));
            var settings = doc.Root.Element("appSettings");
            if (settings == null)
            {
                settings = new XElement("appSettings");
                // appSettings may not come before configSections
                var sections = doc.Root.Element("configSections");
                if (sections != null) sections.AddAfterSelf(settings); else doc.Root.AddFirst(settings);
            }
            foreach (var key in new[] { "ControlFlowPublicKey", "DataFlowPublicKey" })
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", publicKey)));
            }
            doc.Save(configFile);
        }
    }
}
