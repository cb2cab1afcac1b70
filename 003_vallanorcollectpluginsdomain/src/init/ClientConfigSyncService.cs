/*
 * Loads the client's XML configuration and gathers machine details into GlobalEnvironment.Client.
 * It then registers with the control-flow API and the data-flow API to obtain their sign keys.
 * LoadClientConfig must run first, because it sets the hosts and SignKey values that GetNewVersion
 * reads from GlobalEnvironment. Sign-key requests AES-encrypt the parameters with a fresh key,
 * RSA-encrypt that key with the server's public key, and decrypt the reply with the same AES key.
 * Any failed step makes LoadClientConfig return false.
 */
using System;
using System.IO;
using System.Globalization;
using Newtonsoft.Json.Linq;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.core.Model;

namespace vallanor.collect.plugins.domain.init {
	public class ClientConfigSyncService : IClientConfigSyncService {
		private readonly string _clientConfigFileName;
		private readonly IClientConfigRepository _clientConfigRepository;
		public ClientConfigSyncService() {
			var configFileBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
			_clientConfigFileName = Path.Combine(configFileBase, "client.xml");
			_clientConfigRepository = new ClientConfigRepository();
		}

		/// <summary>
		/// 加载客户端配置
		/// </summary>
		/// <returns>成功还是失败</returns>
		public bool LoadClientConfig(DbConnectionStringConfig dbconfig) {
			var clientConfig = XmlHelper.DeserializeFromFile<ClientConfig>(_clientConfigFileName);
			if (clientConfig == null) {
				return false;
			}

			// ClientType is split on dashes and only the first part is parsed as the numeric
			// client type; Int32.Parse throws if that part is not an integer.
			var clientTypes = dbconfig.ClientType.Split(new char[] { '-' });


			var api = GlobalEnvironment.Api;
			api.ControlFlow.Host = clientConfig.ConfigHost;
			var clientInfo = GlobalEnvironment.Client;
			clientInfo.ClientVersion = clientConfig.Version;

			clientInfo.ClientType = Int32.Parse(clientTypes[0]);
			// Each hardware probe has its own try block, so a WMI failure only replaces that
			// group's fields with fixed values and loading goes on.
			try {
				//获取操作系统信息并上传
				var osInfo = _clientConfigRepository.GetOperatingSystemInfo();
				if (osInfo != null) {
					clientInfo.SystemName = osInfo.SystemName;
					clientInfo.MachineName = osInfo.MachineName;
					clientInfo.OsArchitecture = osInfo.OSArchitecture;
					clientInfo.TotalVisibleMemorySize = osInfo.TotalVisibleMemorySize;
				}
			} catch (Exception) {
				clientInfo.SystemName = "1";
				clientInfo.MachineName = "1";
				clientInfo.OsArchitecture = "1";
				clientInfo.TotalVisibleMemorySize = 0;
			}


			try {
				//获取网络信息并上传
				var networkInfo = _clientConfigRepository.GetNetworkInfo();
				if (networkInfo != null) {
					// The full ClientType string is appended to the MAC address, so one machine
					// running different client types reports distinct values.
					clientInfo.MacAddress = networkInfo.MacAddress + dbconfig.ClientType;
					clientInfo.InnerIpv4 = networkInfo.Ipv4;
					clientInfo.InnerIpv6 = networkInfo.Ipv6;
				}

			} catch (Exception) {
				clientInfo.MacAddress = ComputerHelper.GetMacAddress() + dbconfig.ClientType;
				clientInfo.InnerIpv4 = "1";
				clientInfo.InnerIpv6 = "1";
			}


			try {
				//获取CPU信息并上传
				var cpuInfo = _clientConfigRepository.GetCpuInfo();
				if (cpuInfo != null) {
					clientInfo.NumberOfCores = cpuInfo.NumberOfCores;
					clientInfo.NumberOfLogicalProcessors = cpuInfo.NumberOfLogicalProcessors;
				}
			} catch (Exception) {
				clientInfo.NumberOfCores = 0;
				clientInfo.NumberOfLogicalProcessors = 0;
			}

			// Registration must succeed before anything else: it yields the ClientSerialNo and the
			// control-flow SignKey that signs the config query below.
			var clientInfoSignKey = UpdateSignKey(clientInfo, api.ControlFlow.ClientInfoSync, api.ControlFlow.PublicKey);
			if (clientInfoSignKey == null || string.IsNullOrEmpty(clientInfoSignKey.ClientSerialNo) || string.IsNullOrEmpty(clientInfoSignKey.SignKey)) {
				return false;
			}
			clientInfo.ClientSerialNo = clientInfoSignKey.ClientSerialNo;
			api.ControlFlow.SignKey = clientInfoSignKey.SignKey;

			var serverConfigResult = RequestHelper.PostApi(api.ControlFlow.QueryConfig, new QueryConfigParameter(), api.ControlFlow.SignKey);
			if (serverConfigResult == null || serverConfigResult["data"] == null || serverConfigResult.Value<int>("code") != 0) {
				return false;
			}

			var serverConfig = JsonHelper.FromJsonString<ServerConfig>(serverConfigResult["data"].ToString());
			if (serverConfig != null) {
				// Trailing slashes are trimmed from the data-flow host, e.g. a value ending in
				// "/api//" ends in "/api".
				GlobalEnvironment.Api.DataFlow.Host = serverConfig.DataFlowApi.TrimEnd(new char[] { '/' });
				GlobalEnvironment.Udp.Address = serverConfig.UdpServer;
				GlobalEnvironment.Udp.Port = serverConfig.UdpPort;
			}

			// UpdateSignKey also rejects a reply lacking ClientSerialNo, so the server must return
			// one here too even though only SignKey is kept.
			var querySignKey = UpdateSignKey(new QuerySignKeyParameter(), api.DataFlow.QuerySignKey, api.DataFlow.PublicKey);
			if (querySignKey == null || string.IsNullOrEmpty(querySignKey.SignKey)) {
				return false;
			}
			api.DataFlow.SignKey = querySignKey.SignKey;

			GlobalEnvironment.Client.SignStatus = true;

			return true;
		}

		private Sign UpdateSignKey<T>(T param, string api, string publicKey) {
			try {
				// A new 32-hex-digit AES key is made for each request, so each reply is decrypted
				// with the key sent in that call.
				var aesKey = Guid.NewGuid().ToString("N", CultureInfo.CurrentCulture);
				var cipherData = EncryptHelper.EncryptAes(JsonHelper.ToJsonString(param, true, true), aesKey);
				var encryptKey = EncryptHelper.EncryptRsaByPublicKey(aesKey, publicKey);

				var postData = new {
					Token = encryptKey,
					CipherData = cipherData
				};

				var response = HttpHelper.HttpPost(new Uri(api), JsonHelper.ToJsonString(postData));
				var responseResult = JsonHelper.FromJsonString<BaseResult<string>>(response);
				// A non-zero code or empty Data is logged together with the request and the raw
				// response, and turned into null.
				if (responseResult == null || string.IsNullOrEmpty(responseResult.Data) || responseResult.Code != 0) {
					BaseSingleton<core.Logging.LoggerManager>.Instance.WarnFormat("\r\nApi:{0},\r\ncipherData:{1},\r\nencryptKey:{2},\r\nResponse:{3}.", api, cipherData, encryptKey, response);
					return null;
				}

				response = EncryptHelper.DecryptAes(responseResult.Data, aesKey);
				var sign = JsonHelper.FromJsonString<Sign>(response);
				if (sign == null || string.IsNullOrEmpty(sign.ClientSerialNo) || string.IsNullOrEmpty(sign.SignKey)) {
					BaseSingleton<core.Logging.LoggerManager>.Instance.WarnFormat("\r\nApi:{0},\r\ncipherData:{1},\r\nencryptKey:{2},\r\nResponse:{3}.", api, cipherData, encryptKey, response);
					return null;
				}
				return sign;
			} catch (Exception ex) {
				BaseSingleton<core.Logging.LoggerManager>.Instance.Error(api, ex);
				return null;
			}
		}

		public DbConnectionStringConfig CheckConfig() => BaseSingleton<DbConfigManager>.Instance.Load();

		/// <summary>
		/// Asks the control-flow API for an upgrade for this client type, MAC and version. It needs
		/// the SignKey set by LoadClientConfig and returns null on a non-zero code or missing data.
		/// </summary>
		public VersionInfo GetNewVersion() {
			var postData = RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.AppUpgrade, new AppUpgradeParameter {
				ClientType = GlobalEnvironment.Client.ClientType,
				Mac = GlobalEnvironment.Client.MacAddress,
				Os = "Windows",
				Ver = GlobalEnvironment.Client.ClientVersion
			}, GlobalEnvironment.Api.ControlFlow.SignKey);
			if (postData == null || postData["data"] == null || postData.Value<int>("code") != 0) {
				return null;
			}
			return JsonHelper.FromJsonString<VersionInfo>(postData["data"].ToString());
		}
	}
}
