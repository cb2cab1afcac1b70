using System;

namespace vallanor.collect.plugins.core.Helper
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Unix时间戳，unit为"ms"时为毫秒，否则为秒
        /// </summary>
        public static long ToUnixTimeStamp(DateTime time, string unit)
        {
            var offset = new DateTimeOffset(time);
            return unit == "ms" ? offset.ToUnixTimeMilliseconds() : offset.ToUnixTimeSeconds();
        }
    }
}
