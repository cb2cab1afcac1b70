/*
 * Sets up the UDP notification channel. It registers receivers for login, heartbeat and server
 * push. When a serial number, an address and a positive port are configured, it binds the client,
 * connects the UDP sender and sets the client's UDP status to true.
 */
namespace vallanor.collect.plugins.udp
{
    using vallanor.collect.plugins.core.Communication;
    using vallanor.collect.plugins.core.Helper;
    using vallanor.collect.plugins.domain.Common;

    public class UdpNotifyClient
    {
        public void Login()
        {
            // Receivers are registered before the configuration check, so they exist even when no
            // connection is made.
            InitReceivers();
            var client = GlobalEnvironment.Client;
            var address = GlobalEnvironment.Udp.Address;
            var port = GlobalEnvironment.Udp.Port;

            if (string.IsNullOrEmpty(client.ClientSerialNo) || string.IsNullOrEmpty(address) || port <= 0)
            {
                return;
            }

            // The sender gets the client type, the version, the fixed platform "pc" and the
            // data-flow sign key before Connect.
            BaseSingleton<CommunicationManager>.Instance.BindClient(client.ClientSerialNo)
                .GetUdpSender()
                .SetValues(client.ClientType, client.ClientVersion, "pc", GlobalEnvironment.Api.DataFlow.SignKey)
                .Connect(address, port);

            // Set only after Connect returns; a throw there leaves the status unchanged.
            GlobalEnvironment.Client.UdpStatus = true;
        }

        private static void InitReceivers()
        {
            BaseSingleton<ReceiverContainer>.Instance.Register(new DefaultLoginReceiver());
            BaseSingleton<ReceiverContainer>.Instance.Register(new DefaultHeartBeatReceiver());

            BaseSingleton<ReceiverContainer>.Instance.Register(new ServerPushReceiver());
        }
    }
}
