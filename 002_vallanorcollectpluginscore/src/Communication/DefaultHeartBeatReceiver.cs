using System;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 心跳应答：刷新最后通讯时间
    /// </summary>
    public class DefaultHeartBeatReceiver : IReceiver
    {
        public string Command => DefaultCommand.HeartBeat;

        public void Execute(ISender sender, ResponseContext responseContext)
        {
            sender.LastTime = DateTime.Now;
        }
    }
}
