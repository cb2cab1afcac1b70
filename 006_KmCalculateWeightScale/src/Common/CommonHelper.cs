/*
 * Small shared helpers: finding a MAC address, making Unix timestamps, and serialising objects
 * with Newtonsoft.Json.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace Km_CalculateWeightScale.Common
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public class CommonHelper
    {
        /// <summary>
        /// 本机第一块有 MAC 的网卡地址，形如 00-11-22-33-44-55；取不到为空
        /// </summary>
        public static string GetNetAdapterInfo()
        {
            try
            {
                // Skips loopback adapters and any address that is not 6 bytes. Sorting descending
                // on a bool puts adapters that are Up first, and the stable sort keeps enumeration
                // order among ties.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up).FirstOrDefault();
                // Each byte becomes two upper-case hex digits joined with '-'.
                return nic == null ? "" : string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch (Exception)
            {
                // Any exception gives the same empty result as finding no adapter.
                return "";
            }
        }

        /// <summary>
        /// 时间戳：bflag 为 true 时10位（秒），false 时13位（毫秒）
        /// </summary>
        public static string ConvertDateTimeInt(DateTime time, bool bflag = true)
        {
            // Converting to UTC first means a local time and its UTC equivalent give the same
            // stamp; an Unspecified kind is treated as local.
            TimeSpan ts = time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The long cast drops the fraction, e.g. 1.9 s after the epoch gives "1" or "1900".
            return bflag ? ((long)ts.TotalSeconds).ToString() : ((long)ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// 对象转 JSON
        /// </summary>
        public static string ConvertJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// 对象转单行 JSON
        /// </summary>
        public static string ConvertToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.None);
        }
    }
}
