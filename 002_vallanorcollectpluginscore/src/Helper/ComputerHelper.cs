using System.Linq;
using System.Net.NetworkInformation;

namespace vallanor.collect.plugins.core.Helper
{
    public static class ComputerHelper
    {
        /// <summary>
        /// 第一块已启用的非回环网卡MAC地址（形如 00-11-22-33-44-55）
        /// </summary>
        public static string GetMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            var bytes = nic?.GetPhysicalAddress().GetAddressBytes();
            return bytes == null ? string.Empty : string.Join("-", bytes.Select(b => b.ToString("X2")));
        }
    }
}
