using System;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 登录应答：保存会话ID
    /// </summary>
    public class DefaultLoginReceiver : IReceiver
    {
        public string Command => DefaultCommand.Login;

        public void Execute(ISender sender, ResponseContext responseContext)
        {
            sender.SessionId = responseContext.SessionId;
            sender.LastTime = DateTime.Now;
        }
    }
}
