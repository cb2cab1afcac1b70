using System;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 发送端
    /// </summary>
    public interface ISender
    {
        string SessionId { get; set; }

        DateTime LastTime { get; set; }

        ISender SetValues(int clientType, string version, string terminal, string signKey);

        void Connect(string hostname, int port);

        void Send(string command, ICommunicationParam param);
    }
}
