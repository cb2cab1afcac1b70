/*
 * Provides the shared session logic for a client that talks to a remote terminal: subclasses
 * supply the transport (connect, reconnect, raw byte send and a receive loop), while this base
 * turns commands into camel-case JSON request envelopes, UTF-8 encodes them and hands the bytes to
 * that transport. Login starts the receive thread, sends the stored login parameters and arms a
 * 90-second timer. Each tick either sends a heartbeat or, when the client is offline or LastTime
 * is more than 240 seconds away from now, calls Connect with the stored Ip and Port. Ip, Port and
 * login info need to be set before Login. Static helpers also list local ports in use and pick an
 * unused one at random.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 发送基类
    /// </summary>
    public abstract class BaseSender : ISender, IDisposable
    {
        #region 私有变量

        /// <summary>
        /// Heartbeat timer, created disarmed and armed only by StartHeartBeat; its callbacks run on
        /// thread-pool threads.
        /// </summary>
        private readonly Timer _heartBeat;
        /// <summary>
        /// Runs the subclass's ReceiveMessage; created in the constructor, started by Login,
        /// aborted and cleared on Dispose.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Login parameters sent by Login; null until UseLoginInfo or SetUseLoginInfo is called.
        /// </summary>
        private ICommunicationParam _loginInfo;
        /// <summary>
        /// Heartbeat interval in milliseconds (90 seconds), used as both due time and period.
        /// </summary>
        private readonly int _period = 90000;

        #endregion

        /// <summary>
        /// 远程终端地址
        /// </summary>
        protected IPEndPoint RemoteEP;

        #region 公有属性

        /// <summary>
        /// 终端ID
        /// </summary>
        public string ClientId { get; }


        /// <summary>
        /// 远程会话ID
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// 最后一次发送时间
        /// </summary>
        public DateTime LastTime { get; set; }

        /// <summary>
        /// 客户端类型
        /// </summary>
        public int ClientType { get; set; }

        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 终端
        /// </summary>
        public string Terminal { get; set; }

        /// <summary>
        /// 轮值密钥
        /// </summary>
        public string SignKey { get; set; }

        /// <summary>
        /// 远程IP
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// 远程端口号
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 客户端是否离线
        /// </summary>
        public bool IsOffline => !IsConnected || string.IsNullOrEmpty(SessionId);

        /// <summary>
        /// 客户端是否连接
        /// </summary>
        public abstract bool IsConnected { get; }

        #endregion

        #region 抽象接口

        /// <summary>
        /// 连接远程终端
        /// </summary>
        /// <param name="hostname">主机地址</param>
        /// <param name="port">端口号</param>
        public abstract void Connect(string hostname, int port);


        /// <summary>
        /// 重新连接
        /// </summary>
        /// <param name="hostname">主机地址</param>
        /// <param name="port">端口号</param>
        public abstract void ReConnect(string hostname, int port);


        /// <summary>
        /// 发送到原始数据
        /// </summary>
        /// <param name="packet">数据包</param>
        public abstract void Send(byte[] packet);


        /// <summary>
        /// 发送原始数据
        /// </summary>
        /// <param name="packet">数据包</param>
        /// <param name="hostname">主机地址</param>
        /// <param name="port">端口号</param>
        public abstract void Send(byte[] packet, string hostname, int port);   

        /// <summary>
        /// 从远程终端接收数据
        /// </summary>
        protected abstract void ReceiveMessage();

        #endregion

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="clientId">标识字符串</param>
        protected BaseSender(string clientId)
        {
            // A due time of Timeout.Infinite keeps the timer from firing until StartHeartBeat
            // changes it, so no heartbeat goes out before login.
            _heartBeat = new Timer(TimerCallback, null, Timeout.Infinite, _period);
            ClientId = clientId;
            _thread = new Thread(ReceiveMessage);
        }

        /// <summary>
        /// 设置登录信息
        /// </summary>
        /// <param name="login">登录信息</param>
        /// <returns>返回自身</returns>
        public ISender UseLoginInfo(ICommunicationParam login)
        {
            // Returns this so the call can be chained with SetValues.
            _loginInfo = login;
            return this;
        }

        /// <summary>
        /// 设置登录信息
        /// </summary>
        /// <param name="login">登录信息</param>
        public void SetUseLoginInfo(ICommunicationParam login)
        {
            _loginInfo = login;
        }

        /// <summary>
        /// 设置基本属性
        /// </summary>
        public ISender SetValues(int clientType, string version, string terminal, string signKey)
        {
            ClientType = clientType;
            Version = version;
            Terminal = terminal;
            SignKey = signKey;
            return this;
        }

        /// <summary>
        /// 连接远程终端
        /// </summary>
        public void Connect()
        {
            // Does nothing when Ip is null or empty or Port is 0, so a heartbeat tick cannot
            // reconnect until both are set.
            if (string.IsNullOrEmpty(Ip) || Port == 0) return;
            Connect(Ip, Port);
        }

        /// <summary>
        /// 重新连接
        /// </summary>
        public void ReConnect()
        {
            if (string.IsNullOrEmpty(Ip) || Port == 0) return;
            ReConnect(Ip, Port);
        }

        /// <summary>
        /// 发送到远程终端
        /// </summary>
        /// <param name="command">命令</param>
        /// <param name="param">参数</param>
        public void Send(string command, ICommunicationParam param)
        {
            // The envelope carries whatever SessionId holds at call time, so a request built
            // before a session is set carries a null or empty one.
            RequestContext context = new RequestContext
            {
                ClientId = ClientId,
                Command = command,
                SessionId = SessionId,
                Param = param
            };
            // Serialized with camel-case names, then passed through Send(string) for UTF-8
            // encoding.
            Send(JsonHelper.ToJsonStringUseCamel(context));
        }

        /// <summary>
        /// 发送到远程终端
        /// </summary>
        /// <param name="text">文本</param>
        public void Send(string text)
        {
            // Empty text is rejected with ArgumentNullException as well, not only null.
            if (string.IsNullOrEmpty(text)) throw new ArgumentNullException(nameof(text));
            Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// 登录
        /// </summary>
        public void Login()
        {
            // The receive thread is started before the login request goes out so the reply can be
            // read; a later Login skips Start while the thread is still running.
            if (!_thread.IsAlive) _thread.Start();
            Send(DefaultCommand.Login, _loginInfo);
            // Arming after the login send means the first heartbeat tick comes 90 seconds later.
            StartHeartBeat();
        }

        /// <summary>
        /// 启动心跳
        /// </summary>
        public void StartHeartBeat()
        {
            int period = _period;
            // Calling this again resets the schedule, so the next tick is a full period from now.
            _heartBeat.Change(period, period);
        }

        /// <summary>
        /// 定时器触发函数
        /// </summary>
        /// <param name="state">暂未使用</param>
        private void TimerCallback(object state)
        {
            try
            {
                // Reconnects when the transport is down, no session id is set, or LastTime differs
                // from now by more than 240 seconds; e.g. LastTime 10:00:00 and now 10:04:05 gives
                // 245 and triggers Connect, which does not re-send the login request.
                if (IsOffline || DateDiff(LastTime, DateTime.Now) > 240)
                {
                    Connect();
                }
                else
                {
                    // The heartbeat is sent with null parameters.
                    Send(DefaultCommand.HeartBeat, null);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so a failed tick does not escape the
                // timer thread and later ticks still run.
                LoggerManager.Instance.Error(DefaultCommand.HeartBeat, ex);
            }
        }

        /// <summary>
        /// 计算日期差
        /// </summary>
        private int DateDiff(DateTime DateTime1, DateTime DateTime2)
        {
            // Gives the absolute difference in whole seconds, truncated: 4 minutes 5.9 seconds
            // gives 245, and because of Duration the argument order does not matter.
            TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
            TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
            TimeSpan ts = ts1.Subtract(ts2).Duration();
            return (int)ts.TotalSeconds;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing">是否释放</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_thread != null)
                {
                    // Stops the receive thread before the timer is disposed.
                    _thread.Abort();
                    _thread = null;
                }
                _heartBeat.Dispose();
                RemoteEP = null;
                // Clearing the session makes IsOffline true.
                SessionId = string.Empty;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// 获取已用端口
        /// </summary>
        public static IList PortIsUsed()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

            // 获取TCP监听器
            IPEndPoint[] ipsTcp = ipGlobalProperties.GetActiveTcpListeners();

            // 获取UDP监听器
            IPEndPoint[] ipsUdp = ipGlobalProperties.GetActiveUdpListeners();

            // 获取TCP连接
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

            // Ports are stored as boxed ints and may repeat, e.g. a port that is both listening
            // and part of a connection; repeats do not affect the Contains check in GetRandomPort.
            IList usedPorts = new ArrayList();
            // 添加TCP监听器使用的端口
            foreach (IPEndPoint ipTcp in ipsTcp)
            {
                usedPorts.Add(ipTcp.Port);
            }

            // 添加UDP监听器使用的端口
            foreach (IPEndPoint ipUdp in ipsUdp)
            {
                usedPorts.Add(ipUdp.Port);
            }

            // 添加TCP连接使用的本地端口
            foreach (TcpConnectionInformation tcpConnection in tcpConnections)
            {
                usedPorts.Add(tcpConnection.LocalEndPoint.Port);
            }

            return usedPorts;
        }


        /// <summary>
        /// 输出指定范围内没有被使用的端口
        /// </summary>
        public int GetRandomPort()
        {
            var arr = PortIsUsed();
            int port = 0;
            var continueSearch = true;
            // The seed is the current tick count truncated to int.
            var random = new Random((int)DateTime.Now.Ticks);
            while (continueSearch)
            {
                // The upper bound is exclusive, so candidates range from 1024 to 65534.
                port = random.Next(1024, 65535);
                // ArrayList.Contains compares with Equals, so the boxed port numbers match the int
                // candidate; the used-port snapshot is taken once, before the loop.
                continueSearch = arr.Contains(port);
            }

            return port;
        }
    }
}
