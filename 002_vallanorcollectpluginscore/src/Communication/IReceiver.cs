namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 按命令处理服务端消息
    /// </summary>
    public interface IReceiver
    {
        string Command { get; }

        void Execute(ISender sender, ResponseContext responseContext);
    }
}
