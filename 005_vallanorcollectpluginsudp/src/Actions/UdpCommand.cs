/*
 * Command names on the UDP channel. Push messages arrive from the server and respondPush goes back
 * to it.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    public static class UdpCommand
    {
        public static readonly string DatabaseBinding = "binding";
        public static readonly string ServerPush = "push";
        public static readonly string ClientRespond = "respondPush";
    }
}
