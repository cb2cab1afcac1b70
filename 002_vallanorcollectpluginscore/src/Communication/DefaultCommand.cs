namespace vallanor.collect.plugins.core.Communication
{
    public static class DefaultCommand
    {
        public static readonly string Login = "login";
        public static readonly string HeartBeat = "heartbeat";
    }
}
