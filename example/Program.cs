// 示例：客户端检查更新，保存最新版本信息并上报升级完成
// 用法：dotnet run --project example -- <configuration.xml> <deviceId>
using System;
using System.Collections.Generic;
using AutoUpgradeUtils;

// args[0] is the configuration file and args[1] the device id; with fewer than two arguments
// indexing throws before anything is read.
string configFile = args[0];
string deviceId = args[1];

VersionInfo current = VersionInfo.GetCurrentVersionInfo(configFile);
Console.WriteLine("Current: {0} {1} (versioncode {2})", current.ClientType, current.Version, current.VersionCode);

// On failure the result is null and error holds the reason, which is printed before exiting with
// 1.
VersionInfo latest = VersionInfo.GetLatestVersionInfo(current, deviceId, new Dictionary<string, object>(), out string error);
if (latest == null)
{
    Console.WriteLine("Error: " + error);
    return 1;
}
// Only a strictly greater VersionCode counts as newer; for example, 120 against a current 120
// prints "Up to date." and exits with 0.
if (latest.VersionCode <= current.VersionCode)
{
    Console.WriteLine("Up to date.");
    return 0;
}

Console.WriteLine("Newer release: {0} (versioncode {1}, id {2}, force {3}): {4}",
    latest.Version, latest.VersionCode, latest.UpgradeId, latest.ForceUpdate, latest.UpgradeDescription);
foreach (PackageVersionInfo package in latest.PackageConfigInfo)
{
    Console.WriteLine("  package {0} versioncode {1}, {2} bytes, md5 {3}", package.Type, package.VersionCode, package.Size, package.MD5);
}
// Writing the latest info over configFile makes the next run read it as current, so that run stops
// at the up-to-date check.
VersionInfo.SaveVersionInfo(latest, configFile);
VersionInfo.Upgradefinish(deviceId, latest.UpgradeId, Environment.UserName);
Console.WriteLine("Saved to {0} and reported the upgrade.", configFile);
return 0;
