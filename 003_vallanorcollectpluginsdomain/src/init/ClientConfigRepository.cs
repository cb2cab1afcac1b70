/*
 * Reads network, operating system and processor details through WMI queries, taking values from
 * the first returned object only. It also holds the plain data classes those reads and the config
 * sync fill in. Each method disposes its searcher once the result is built.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Management;
namespace vallanor.collect.plugins.domain.init {
	public class ClientConfigRepository : IClientConfigRepository {
		public NetworkInfo GetNetworkInfo() {
			using ManagementObjectSearcher bootInfoRet = new ManagementObjectSearcher("SELECT MACAddress,IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=true");
			var moCollection = bootInfoRet.Get().Cast<ManagementObject>();
			// With no IP-enabled adapter, mo is null and an empty NetworkInfo is returned.
			var mo = moCollection.FirstOrDefault();
			var networkInfo = new NetworkInfo {
				MacAddress = mo?.GetPropertyValue("MACAddress").ToString()
			};
			// WMI returns IPAddress as a string array; the first entry is taken as Ipv4 and the
			// second as Ipv6, and missing ones stay null.
			if (mo?.GetPropertyValue("IPAddress") is string[] ips) {
				if (ips.Length > 0) {
					networkInfo.Ipv4 = ips[0];
				}
				if (ips.Length > 1) {
					networkInfo.Ipv6 = ips[1];
				}
			}
			return networkInfo;
		}

		public OperatingSystemInfo GetOperatingSystemInfo() {
			using ManagementObjectSearcher bootInfoRet = new ManagementObjectSearcher("SELECT CSDVersion,Caption,CSName,OSArchitecture,TotalVisibleMemorySize FROM Win32_OperatingSystem");
			// Caption and CSDVersion are joined with a space; when the query returns no objects,
			// FirstOrDefault gives null, which callers check.
			return bootInfoRet.Get()
				 .Cast<ManagementObject>()
				 .Select(mo => new OperatingSystemInfo {
					 SystemName = string.Format("{0} {1}", mo.GetPropertyValue("Caption"), mo.GetPropertyValue("CSDVersion")),
					 OSArchitecture = mo.GetPropertyValue("OSArchitecture").ToString(),
					 MachineName = mo.GetPropertyValue("CSName").ToString(),
					 TotalVisibleMemorySize = Convert.ToInt64(mo.GetPropertyValue("TotalVisibleMemorySize"), CultureInfo.InvariantCulture)
				 }).FirstOrDefault();
		}

		public CpuInfo GetCpuInfo() {
			using ManagementObjectSearcher bootInfoRet = new ManagementObjectSearcher("SELECT NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");
			// On a machine with several processors only the first one's counts are returned, not a
			// sum.
			return bootInfoRet.Get()
				  .Cast<ManagementObject>()
				  .Select(mo => new CpuInfo {
					  NumberOfCores = Convert.ToInt32(mo.GetPropertyValue("NumberOfCores"), CultureInfo.InvariantCulture),
					  NumberOfLogicalProcessors = Convert.ToInt32(mo.GetPropertyValue("NumberOfLogicalProcessors"), CultureInfo.InvariantCulture)
				  }).FirstOrDefault();
		}
	}

	public class CpuInfo {
		public int NumberOfCores { get; set; }
		public int NumberOfLogicalProcessors { get; set; }
	}
	public class NetworkInfo {
		public string Ipv4 { get; set; }
		public string Ipv6 { get; set; }
		public string MacAddress { get; set; }
	}

	public class OperatingSystemInfo {
		public string SystemName { get; set; }
		public string MachineName { get; set; }
		public long TotalVisibleMemorySize { get; set; }
		public string OSArchitecture { get; set; }
	}

	/// <summary>
	/// Server endpoints read from the configuration query's data payload.
	/// </summary>
	public class ServerConfig {
		public string UdpServer { get; set; }
		public int UdpPort { get; set; }
		public string DataFlowApi { get; set; }
	}

	/// <summary>
	/// Decrypted reply of a sign-key request; the sync service rejects it when either field is
	/// empty.
	/// </summary>
	public class Sign {
		public string SignKey { get; set; }
		public string ClientSerialNo { get; set; }
	}
}
