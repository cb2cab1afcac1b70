/*
 * Contract for a handler that runs a server-pushed command with its payload.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    public interface IPushAction
    {
        string ActionName { get; }

        void Act(PushData data);
    }
}
