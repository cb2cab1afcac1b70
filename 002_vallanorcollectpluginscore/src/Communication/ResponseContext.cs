namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 服务端报文 {command, sessionId, data}
    /// </summary>
    public class ResponseContext
    {
        public string Command { get; set; }

        public string SessionId { get; set; }

        public object Data { get; set; }
    }
}
