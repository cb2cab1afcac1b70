// Stand-in for the payment gateways the 009 providers call over HTTP (one provider per file in Providers/).
// Usage: mono PayGateway.exe <port>   (listens on http://127.0.0.1:<port>/, keeps orders in memory, logs each request on stdout)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace PayGateway
{
    /// <summary>
    /// One gateway provider: answers the requests whose path starts with Prefix.
    /// </summary>
    public interface IGatewayProvider
    {
        string Prefix { get; }
        string Handle(string path, string body);
    }

    /// <summary>
    /// A provider that reads the whole request (query string, headers) and may add headers to the answer.
    /// </summary>
    public interface IGatewayHttpProvider : IGatewayProvider
    {
        string Handle(HttpListenerRequest request, string body, WebHeaderCollection answerHeaders);
    }

    /// <summary>
    /// A provider whose requests and answers are binary.
    /// </summary>
    public interface IGatewayBinaryProvider : IGatewayProvider
    {
        byte[] Handle(string path, byte[] body);
    }

    public class Gateway
    {
        private readonly HttpListener Listener = new HttpListener();
        // every IGatewayProvider in this assembly (one file each in Providers/)
        private readonly List<IGatewayProvider> Providers = typeof(Gateway).Assembly.GetTypes()
            .Where(t => typeof(IGatewayProvider).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
            .Select(t => (IGatewayProvider)Activator.CreateInstance(t)).ToList();

        public Gateway(int port)
        {
            Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            Listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Close();
        }

        private void Loop()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = Listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string body;
            byte[] raw;
            using (MemoryStream ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); raw = ms.ToArray(); }
            using (StreamReader reader = new StreamReader(new MemoryStream(raw), Encoding.UTF8)) body = reader.ReadToEnd();
            IGatewayProvider provider = Providers.FirstOrDefault(p => path.StartsWith(p.Prefix, StringComparison.Ordinal));
            string answer = "";
            byte[] bytes = null;
            int status = 404;
            if (provider != null)
            {
                lock (provider)
                    if (provider is IGatewayBinaryProvider bin) bytes = bin.Handle(path, raw);
                    else answer = provider is IGatewayHttpProvider h ? h.Handle(ctx.Request, body, ctx.Response.Headers) : provider.Handle(path, body);
                status = 200;
            }
            if (bytes != null) { body = BitConverter.ToString(raw).Replace("-", ""); answer = BitConverter.ToString(bytes).Replace("-", ""); }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + body + " => " + status + " " + answer);
            if (bytes == null) bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static void Main(string[] args)
        {
            Gateway gateway = new Gateway(int.Parse(args[0]));
            gateway.Start();
            Console.WriteLine("PayGateway on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
