/*
 * Tests VersionInfo against a local update server that each test instance starts on a free port.
 * The server serves release files copied from the build output's data folder into a unique temp
 * folder. The constructor writes the upgradeServer and finishServer settings into the test host's
 * own config file so that VersionInfo's requests reach this server. Every test rewrites that one
 * shared file, so tests cannot run in parallel. The tests cover reading and saving configuration,
 * picking the newest release, having no newer release, an unreachable server, and finish reports,
 * which are read back from the server's finished.log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AutoUpgradeUtils;
using Xunit;

namespace AutoUpgradeUtils.Tests
{
    public class VersionInfoTests : IDisposable
    {
        /// <summary>
        /// The sample has exactly one package, one process to kill and one app to run, and
        /// AssertReadBack expects exactly those.
        /// </summary>
        private const string Configuration = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<fbs-api>
  <update-res versioncode=""110"" version=""1.1.0"" datetime=""2026/10/01 08:00:00"" type=""MobileClient"" clientVersionId=""mc-110"" ispub=""0"" installresult=""Fail"">
    <name><![CDATA[移动客户端]]></name>
    <upgradeDescription><![CDATA[说明]]></upgradeDescription>
    <Packages><Package versioncode=""110"" type=""Client"" md5=""abc"" size=""1024"" /></Packages>
    <KillProcess><Process><![CDATA[MobileClient]]></Process></KillProcess>
    <RunApp><App><![CDATA[MobileClient.exe]]></App></RunApp>
  </update-res>
</fbs-api>";

        private readonly string root = Path.Combine(Path.GetTempPath(), "vi-" + Guid.NewGuid().ToString("N"));
        private readonly int port = FreePort();
        private readonly UpdateServer.UpdateServer server;

        public VersionInfoTests()
        {
            FileDirectory.CopyDirectory(Path.Combine(AppContext.BaseDirectory, "data"), Path.Combine(root, "data"));
            server = new UpdateServer.UpdateServer(port, Path.Combine(root, "data"));
            // upgradeServer carries host, port and the check path, while finishServer carries only
            // host and port.
            SetSetting("upgradeServer", "127.0.0.1:" + port + "/fbsapi/api/update/pubapi/checkupdate_new");
            SetSetting("finishServer", "127.0.0.1:" + port);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(root, true);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 makes the system pick an unused port, and that port is read back
            // before the listener is released.
            int rtPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return rtPort;
        }

        /// <summary>
        /// ConfigurationManager读取测试宿主自己的.config，在此写入设置
        /// </summary>
        private static void SetSetting(string key, string value)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing the key first makes the new value replace any earlier one instead of
            // sitting beside it.
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save();
            // Without the refresh, ConfigurationManager could keep serving the cached appSettings
            // from before the save.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 检查读出的版本信息：各字段、唯一的包、要杀死的进程和要运行的应用
        /// </summary>
        private static void AssertReadBack(VersionInfo info, (int, string, string, string, string, InstalResult, string, string) expected, (int, string, string, long) expectedPackage)
        {
            // All eight fields are compared as one tuple, so a failure shows every expected and
            // actual value together.
            Assert.Equal(expected,
                (info.VersionCode, info.Version, info.ClientType, info.ClientVersionId, info.IsPub, info.InstalResult, info.ClientName, info.UpgradeDescription));
            // Assert.Single fails unless there is exactly one package and then returns that
            // package.
            PackageVersionInfo package = Assert.Single(info.PackageConfigInfo);
            Assert.Equal(expectedPackage, (package.VersionCode, package.Type, package.MD5, package.Size));
            Assert.Equal(new[] { "MobileClient" }, info.KillProcessList);
            Assert.Equal(new[] { "MobileClient.exe" }, info.RunAppList);
        }

        [Fact]
        public void GetCurrentVersionInfo_ReadsConfiguration()
        {
            string file = Path.Combine(root, "current", "configuration.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Configuration);

            VersionInfo info = VersionInfo.GetCurrentVersionInfo(file);

            AssertReadBack(info, (110, "1.1.0", "MobileClient", "mc-110", "0", InstalResult.Fail, "移动客户端", "说明"), (110, "Client", "abc", 1024L));
            // A configuration file that does not exist gives null instead of an exception.
            Assert.Null(VersionInfo.GetCurrentVersionInfo(Path.Combine(root, "missing", "configuration.xml")));
        }

        [Fact]
        public void SaveVersionInfo_ReadsBack()
        {
            VersionInfo info = new VersionInfo { VersionCode = 120, Version = "1.2.0", ClientType = "MobileClient", ClientVersionId = "mc-120", IsPub = "0",
                InstalResult = InstalResult.Fail, ClientName = "移动客户端", UpgradeDescription = "说明" };
            info.PackageConfigInfo.Add(new PackageVersionInfo { VersionCode = 3, Type = "Runtime", MD5 = "abc", Size = 2048 });
            info.KillProcessList.Add("MobileClient");
            info.RunAppList.Add("MobileClient.exe");
            // Neither "saved" nor "new" exists yet, so SaveVersionInfo has to create both folders
            // before writing.
            string file = Path.Combine(root, "saved", "new", "configuration.xml");

            Assert.True(VersionInfo.SaveVersionInfo(info, file));
            VersionInfo read = VersionInfo.GetCurrentVersionInfo(file);

            AssertReadBack(read, (120, "1.2.0", "MobileClient", "mc-120", "0", InstalResult.Fail, "移动客户端", "说明"), (3, "Runtime", "abc", 2048L));
        }

        [Fact]
        public void GetLatestVersionInfo_TakesNewestReleaseAndItsConfiguration()
        {
            // Version code 90 is below the releases in data, so the newest one, 120, is expected.
            VersionInfo current = new VersionInfo { VersionCode = 90, ClientType = "MobileClient", ClientVersionId = "mc-090" };

            VersionInfo latest = VersionInfo.GetLatestVersionInfo(current, "dev-1", new Dictionary<string, object>(), out string error);

            Assert.Equal(string.Empty, error);
            // Success leaves error as an empty string, not null.
            Assert.Equal((120, "1.2.0", "修复升级后无法启动的问题", 2), (latest.VersionCode, latest.Version, latest.UpgradeDescription, latest.PackageConfigInfo.Count));
            // UpgradeId is the release file name without its extension, ConfigFile is the full
            // file name, and UrlRoot is the server's root address.
            Assert.Equal(("MobileClient_1.2.0", "http://127.0.0.1:" + port + "/", "MobileClient_1.2.0.xml", true),
                (latest.UpgradeId, latest.UrlRoot, latest.ConfigFile, latest.ForceUpdate));
        }

        [Fact]
        public void GetLatestVersionInfo_NothingNewerGivesCurrent()
        {
            VersionInfo current = new VersionInfo { VersionCode = 120, ClientType = "MobileClient", ClientVersionId = "mc-120" };

            // When nothing is newer, the very same instance comes back, while a null current gives
            // null.
            Assert.Same(current, VersionInfo.GetLatestVersionInfo(current, "dev-1", new Dictionary<string, object>(), out string error));
            Assert.Null(VersionInfo.GetLatestVersionInfo(null, "dev-1", new Dictionary<string, object>(), out error));
        }

        [Fact]
        public void GetLatestVersionInfo_UnreachableServerGivesError()
        {
            // Nothing listens on a port that has just been freed, so the check fails with the
            // fixed message below. The next test's constructor restores the setting.
            SetSetting("upgradeServer", "127.0.0.1:" + FreePort() + "/fbsapi/api/update/pubapi/checkupdate_new");
            VersionInfo current = new VersionInfo { VersionCode = 90, ClientType = "MobileClient", ClientVersionId = "mc-090" };

            Assert.Null(VersionInfo.GetLatestVersionInfo(current, "dev-1", new Dictionary<string, object>(), out string error));
            Assert.Equal("获取最新版本信息出错。", error);
        }

        [Fact]
        public void Upgradefinish_ReportsToFinishServer()
        {
            // The second call omits the upgrade id and the user, and they reach the server as
            // empty values. The two log lines are in call order because the calls run one after
            // the other.
            VersionInfo.Upgradefinish("dev-1", "MobileClient_1.2.0", "user-1");
            VersionInfo.Upgradefinish("dev-2");

            Assert.Equal(new[] { "deviceid=dev-1 updatePkgId=MobileClient_1.2.0 userid=user-1", "deviceid=dev-2 updatePkgId= userid=" },
                File.ReadAllLines(Path.Combine(root, "data", "finished.log")));
        }
    }
}
