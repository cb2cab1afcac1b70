/*
 * Base for the payment tests: each test instance starts its own gateway on a free loopback port
 * and stops it on dispose. The constructor also clears ACCEPTDATE, resets acceptance and turns on
 * unattended mode before any provider runs. Start then writes the provider's ini pairs, builds
 * Km_PayFun and sets amount and code.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using talmenex;
using talmenex.AcceptManage;
using Vallanor.Common;

namespace Pay.Tests
{
    /// <summary>
    /// Starts the gateway stand-in on a free port and runs a provider through the plug-in start, as the host does.
    /// </summary>
    public abstract class GatewayTestBase : IDisposable
    {
        /// <summary>
        /// The kmjxc.ini in the startup folder, shared by every test in the process.
        /// </summary>
        protected readonly Km_IniFile Ini = new Km_IniFile(Application.StartupPath + @"\kmjxc.ini");
        protected readonly PayGateway.Gateway Gateway;
        protected readonly string Url;

        protected GatewayTestBase()
        {
            // Port 0 lets the OS choose a free port; the probe is stopped so the gateway can bind
            // it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Gateway = new PayGateway.Gateway(port);
            Gateway.Start();
            Url = "http://127.0.0.1:" + port;
            // Clears the accept date and resets acceptance so every test starts from the same
            // state.
            Ini.WriteString("UNIONPAY", "ACCEPTDATE", "");
            new AcceptManager().ResetAccept();
            Km_UnionCommon.Unattended = true;
        }

        public void Dispose()
        {
            Gateway.Stop();
        }

        /// <summary>
        /// 插件启动并设置交易参数；kmjxc.ini 与其他测试共用，用前再写入接口参数（键、值成对，值中 {url} 换成网关地址）
        /// </summary>
        protected Km_PayFun Start(string unionType, double money, string authCode, params string[] iniKeyValues)
        {
            // i + 1 < Length drops a trailing key with no value; five strings write two pairs.
            for (int i = 0; i + 1 < iniKeyValues.Length; i += 2)
                Ini.WriteString("UNIONPAY", iniKeyValues[i], iniKeyValues[i + 1].Replace("{url}", Url));
            Km_PayFun fun = new Km_PayFun(unionType);
            fun.UnionParm.SaleMoney = money;
            fun.UnionParm.AuthCode = authCode;
            return fun;
        }
    }
}
