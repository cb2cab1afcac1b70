namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 请求报文 {clientId, command, sessionId, param}
    /// </summary>
    public class RequestContext
    {
        public string ClientId { get; set; }

        public string Command { get; set; }

        public string SessionId { get; set; }

        public ICommunicationParam Param { get; set; }
    }
}
