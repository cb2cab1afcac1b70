/*
 * Checks IOT_Job against the in-process upgrade server that iot_url points to. An upgrade replaces
 * the AI version file and keeps the old copy in a sibling folder with the "_bak_AI" suffix. No
 * upgrade happens when the server's latest SCALEAI20 version is 2.1.1.2. Each engine's SDK package
 * is downloaded into that engine's DownDir.
 */
using System.IO;
using Km_CalculateWeightScale.AIScale20.AIFactory;
using Km_CalculateWeightScale.Entity;
using Km_CalculateWeightScale.IOT;
using Xunit;

namespace Scale.Tests
{
    /// <summary>
    /// 版本上传与升级、算法 SDK 下载，对 IOT 升级服务替身（kmjxc.ini [AIScale] iot_url）
    /// </summary>
    public class IotTests
    {
        private static readonly string VersionFile = Path.Combine(AiEnv.AppDir, "ScaleAIFile", "aiscale-version.txt");
        /// <summary>
        /// The backup tree mirrors ScaleAIFile under AppDir + "_bak_AI".
        /// </summary>
        private static readonly string BackupFile = Path.Combine(AiEnv.AppDir + "_bak_AI", "ScaleAIFile", "aiscale-version.txt");

        public IotTests()
        {
            AiEnv.Setup("SF", "");
            // Starts each test with version "old", which the upgrade tests compare against.
            File.WriteAllText(VersionFile, "old");
        }

        [Fact]
        public void VersionUpload_UpgradeAvailable_ReplacesFilesKeepingBackup()
        {
            Assert.True(IOT_Job.UpdateOnline(null, out string msg));
            Assert.Equal("升级成功2.1.1.3", msg);
            Assert.Equal("2.1.1.3", File.ReadAllText(VersionFile));
            Assert.Equal("old", File.ReadAllText(BackupFile));
        }

        [Fact]
        public void VersionUpload_NoUpgrade_LeavesFiles()
        {
            IotUpgradeStandIn.Server.Latest["SCALEAI20"] = "2.1.1.2";
            try
            {
                Assert.False(IOT_Job.UpdateOnline(null, out string msg));
                Assert.Equal("未检测到需要自动升级的版本......", msg);
                Assert.Equal("old", File.ReadAllText(VersionFile));
            }
            finally
            {
                IotUpgradeStandIn.Server.Latest["SCALEAI20"] = "2.1.1.3";
            }
        }

        [Fact]
        public void SdkPackage_DownloadedFromGetDownParm_PerEngine()
        {
            SDKDownParm sf = new AiJob_SF().GetDownParm();
            Assert.EndsWith("/packages/sf-sdk.zip", sf.DownUrl);
            Assert.Equal(Path.Combine(AiEnv.AppDir, "ScaleAIFileSF"), sf.DownDir);
            Assert.True(IOT_Job.DownSdk(sf, out _));
            Assert.Equal("SF 1.0.0.2", File.ReadAllText(Path.Combine(sf.DownDir, "sdk-version.txt")));

            // The SDK folder is removed so CheckFile fails before the download and passes after
            // it.
            Directory.Delete(Path.Combine(AiEnv.AppDir, "YoYoSDK"), true);
            AiJob_Yoyo yoyo = new AiJob_Yoyo();
            Assert.False(yoyo.CheckFile());
            SDKDownParm parm = yoyo.GetDownParm();
            Assert.Equal(Path.Combine(AiEnv.AppDir, "YoYoSDK"), parm.DownDir);
            Assert.True(IOT_Job.DownSdk(parm, out _));
            Assert.True(yoyo.CheckFile());
        }
    }
}
