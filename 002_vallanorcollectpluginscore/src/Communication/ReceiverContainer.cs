using System;
using System.Collections.Concurrent;
using vallanor.collect.plugins.core.Helper;

namespace vallanor.collect.plugins.core.Communication
{
    /// <summary>
    /// 接收器容器（同一命令后注册者替换先注册者）
    /// </summary>
    public class ReceiverContainer : BaseSingleton<ReceiverContainer>
    {
        private readonly ConcurrentDictionary<string, IReceiver> _receivers = new ConcurrentDictionary<string, IReceiver>(StringComparer.OrdinalIgnoreCase);

        public void Register(IReceiver receiver)
        {
            _receivers[receiver.Command] = receiver;
        }

        public void Dispatch(ISender sender, ResponseContext responseContext)
        {
            if (responseContext?.Command != null && _receivers.TryGetValue(responseContext.Command, out var receiver))
            {
                receiver.Execute(sender, responseContext);
            }
        }
    }
}
