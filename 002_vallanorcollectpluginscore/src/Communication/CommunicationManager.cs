using vallanor.collect.plugins.core.Helper;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 通讯管理（每个客户端标识一个UDP发送端）
    /// </summary>
    public class CommunicationManager : BaseSingleton<CommunicationManager>
    {
        private string _clientId;
        private UdpSender _udpSender;

        public CommunicationManager BindClient(string clientId)
        {
            _clientId = clientId;
            return this;
        }

        public ISender GetUdpSender()
        {
            if (_udpSender == null || _udpSender.ClientId != _clientId)
            {
                _udpSender?.Dispose();
                _udpSender = new UdpSender(_clientId);
            }
            return _udpSender;
        }
    }
}
