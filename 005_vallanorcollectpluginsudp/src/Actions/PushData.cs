/*
 * Body of a server push. Action picks the handler, Data carries its argument, and PushKey is
 * echoed back in the reply.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    public class PushData
    {
        public string PushKey { get; set; }

        public string PushId { get; set; }

        public string Action { get; set; }

        public string Data { get; set; }

        public string databaseKey { get; set; }
    }
}
