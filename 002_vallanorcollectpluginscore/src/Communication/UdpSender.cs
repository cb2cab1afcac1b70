using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// UDP发送端：连接即登录，接收到的报文按命令分发给接收器
    /// </summary>
    public class UdpSender : BaseSender
    {
        private UdpClient _client;

        public UdpSender(string clientId) : base(clientId)
        {
        }

        public override bool IsConnected => _client != null;

        public override void Connect(string hostname, int port)
        {
            Ip = hostname;
            Port = port;
            _client?.Close();
            _client = new UdpClient(0);
            RemoteEP = new IPEndPoint(Dns.GetHostAddresses(hostname)[0], port);
            SessionId = null;
            SetUseLoginInfo(new LoginParam { ClientType = ClientType, Version = Version, Terminal = Terminal, SignKey = SignKey });
            Login();
        }

        public override void ReConnect(string hostname, int port)
        {
            Connect(hostname, port);
        }

        public override void Send(byte[] packet)
        {
            Send(packet, RemoteEP);
        }

        public override void Send(byte[] packet, string hostname, int port)
        {
            Send(packet, new IPEndPoint(Dns.GetHostAddresses(hostname)[0], port));
        }

        private void Send(byte[] packet, IPEndPoint endPoint)
        {
            var client = _client ?? throw new InvalidOperationException("not connected");
            client.Send(packet, packet.Length, endPoint);
        }

        protected override void ReceiveMessage()
        {
            Thread.CurrentThread.IsBackground = true;
            while (true)
            {
                var client = _client;
                try
                {
                    if (client == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    IPEndPoint from = null;
                    var data = client.Receive(ref from);
                    var response = JsonHelper.FromJsonString<ResponseContext>(Encoding.UTF8.GetString(data));
                    BaseSingleton<ReceiverContainer>.Instance.Dispatch(this, response);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (client == _client) LoggerManager.Instance.Error("udp", ex);
                    Thread.Sleep(1000);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _client?.Close();
                _client = null;
            }
        }
    }

    /// <summary>
    /// 登录参数
    /// </summary>
    public class LoginParam : ICommunicationParam
    {
        public int ClientType { get; set; }

        public string Version { get; set; }

        public string Terminal { get; set; }

        public string SignKey { get; set; }
    }
}
