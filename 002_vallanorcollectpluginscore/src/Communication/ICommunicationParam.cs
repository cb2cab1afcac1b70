namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 通讯参数
    /// </summary>
    public interface ICommunicationParam
    {
    }
}
