/*
 * Reply parameter sent after a push, carrying back its PushKey.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    using vallanor.collect.plugins.core.Communication;

    public class RespondPush : ICommunicationParam
    {
        public string PushKey { get; set; }
    }
}
