/*
 * Models the installed version record and a server-side update offer, and moves them between XML
 * files and an HTTP update service. GetCurrentVersionInfo loads the local configuration file
 * through ReadCurrentConfigInfo and starts a FileSystemWatcher whose handler refreshes a static
 * cached copy. GetLatestVersionInfo builds a query URL from app settings and the current record,
 * then reads a package listing through GetWebContent. ReadLatestConfigInfo picks the highest
 * version code from that listing and downloads that version's own configuration, which has the
 * same format as the local file. SaveVersionInfo writes that format back, and Upgradefinish
 * reports completion to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Configuration;
using System.Net;
using System.IO;

namespace AutoUpgradeUtils
{
    /// <summary>
    /// 最新的版本的包相关信息
    /// </summary>
    public class PackageVersionInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public Int32 VersionCode { get; set; }

        /// <summary>
        /// 包的类型（Client, Runtime, Update）
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 包大小
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// 包MD5
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// 包的下载路径
        /// </summary>
        public string PackagePath { get; set; }
    }

    /// <summary>
    /// 安装结果
    /// </summary>
    public enum InstalResult
    {
        /// <summary>
        /// 无相关信息
        /// </summary>
        Null = 0,

        /// <summary>
        /// 安装成功
        /// </summary>
        Success = 1,

        /// <summary>
        /// 安装失败
        /// </summary>
        Fail = 2
    }

    /// <summary>
    /// 当前版本的相关信息
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// 获取或设置安装结果
        /// </summary>
        public InstalResult InstalResult { get; set; }

        /// <summary>
        /// 获取或设置当前版本号
        /// </summary>
        public int VersionCode { get; set; }

        /// <summary>
        /// 是否强制更新
        /// </summary>
        public bool ForceUpdate { get; set; }

        /// <summary>
        /// forpda的版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 发布的日期时间
        /// </summary>
        public DateTime UpgradeDateTime { get; set; }

        /// <summary>
        /// 应用的类型，例如：MobileClient
        /// </summary>
        public string ClientType { get; set; }

        /// <summary>
        /// 应用的版本id
        /// </summary>
        public string ClientVersionId { get; set; }

        /// <summary>
        /// 应用的名称
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// 发布的根路径URL
        /// </summary>
        public string UrlRoot { get; set; }

        /// <summary>
        /// 配置文件的相对发布根路径的相对路径
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// 是否是外网版
        /// </summary>
        public string IsPub { get; set; }

        /// <summary>
        /// 更新Id
        /// </summary>
        public string UpgradeId { get; set; }

        /// <summary>
        /// 获取或设置此更新的包配置集合
        /// </summary>
        public List<PackageVersionInfo> PackageConfigInfo { get; set; }

        /// <summary>
        /// 获取或设置此更新要杀死的进程
        /// </summary>
        public List<string> KillProcessList { get; set; }

        /// <summary>
        /// 获取或设置需要升级完成需要运行的应用
        /// </summary>
        public List<string> RunAppList { get; set; }

        /// <summary>
        /// 更新描述信息
        /// </summary>
        public string UpgradeDescription { get; set; }
        
        /// <summary>
        /// 构造函数，初始化
        /// </summary>
        public VersionInfo()
        {
            // Lists start empty so the reading code can append to them without null checks. IsPub
            // defaults to "1" unless the XML or the ispub app setting overrides it.
            this.InstalResult = InstalResult.Null;
            PackageConfigInfo = new List<PackageVersionInfo>();
            KillProcessList = new List<string>();
            RunAppList = new List<string>();
            IsPub = "1";
        }

        /// <summary>
        /// Created once, by the first GetCurrentVersionInfo call that reads a file. It watches that
        /// file's folder for files named configuration.xml, even if a later call passes another
        /// path.
        /// </summary>
        private static FileSystemWatcher watcher = null;
        /// <summary>
        /// Holds the path last loaded by GetCurrentVersionInfo. watcher_Changed reloads from this
        /// path, so it follows the latest call rather than the watched folder.
        /// </summary>
        private static string mCurrentConfigPath = string.Empty;
        /// <summary>
        /// Filled only by watcher_Changed. GetCurrentVersionInfo returns it only when it is
        /// non-null and the requested path equals mCurrentConfigPath.
        /// </summary>
        private static VersionInfo mCurrentVersionInfo = null;
        
        /// <summary>
        /// 当前版本信息
        /// </summary>
        /// <param name="configFile"></param>
        /// <returns></returns>
        public static VersionInfo GetCurrentVersionInfo(string configFile)
        {
            VersionInfo rtVersion = null;
            // A null or empty argument means configuration.xml in the application base directory.
            if (string.IsNullOrEmpty(configFile))
            {
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                configFile = directory.FullName + "configuration.xml";
            }
            // A missing file yields null and leaves the cache and the watcher untouched.
            if (File.Exists(configFile))
            {
                // Until the watched file changes, mCurrentVersionInfo stays null, so each call
                // reads and parses the file again. The freshly parsed result is returned but not
                // stored in the cache.
                if (mCurrentVersionInfo == null
                    || mCurrentConfigPath != configFile)
                {
                    mCurrentConfigPath = configFile;
                    XmlDocument doc = new XmlDocument();
                    // Load throws on unreadable or malformed XML, and the exception reaches the
                    // caller.
                    doc.Load(mCurrentConfigPath);
                    rtVersion = ReadCurrentConfigInfo(doc);
                    if (watcher == null)
                    {
                        watcher = new FileSystemWatcher();
                        watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                        FileInfo file = new FileInfo(mCurrentConfigPath);
                        watcher.Path = file.Directory.FullName;
                        // The filter is a fixed file name, so a configuration file with any other
                        // name is loaded but not watched for changes.
                        watcher.Filter = "configuration.xml";
                        watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                        watcher.EnableRaisingEvents = true;
                    }
                }
                else
                {
                    rtVersion = mCurrentVersionInfo;
                }
            }
            return rtVersion;
        }

        /// <summary>
        ///  获取最新版本信息
        /// </summary>
        /// <param name="currentVersionInfo">当前版本信息</param>
        /// <returns>最新版本信息</returns>
        [Obsolete]
        public static VersionInfo GetLatestVersionInfo(VersionInfo currentVersionInfo, out string error)
        {
            // The result is null for a null record or an empty response. Otherwise it is the
            // parsed newest offer, or currentVersionInfo itself when the listing holds no package
            // or cannot be read.
            error = string.Empty;
            if(currentVersionInfo == null)
            {
                return null;
            }
            VersionInfo rtVersion = null;
            string checkServerUrl = "www.update-server.example:8082/fbsapi/api/update/pubapi/checkupdate";
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["upgradeServer"]))
            {
                checkServerUrl = ConfigurationManager.AppSettings["upgradeServer"];
            }
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ispub"]))
            {
                // The ispub setting is written into the caller's record, so it also changes what
                // SaveVersionInfo would later store.
                currentVersionInfo.IsPub = ConfigurationManager.AppSettings["ispub"];
            } 
            string url = string.Empty;
            url = string.Format("http://{0}?type={1}&versioncode={2}&isPub={3}",
                checkServerUrl, currentVersionInfo.ClientType, currentVersionInfo.VersionCode, currentVersionInfo.IsPub);        
            if (!string.IsNullOrEmpty(url))
            {
                // GetWebContent does not throw. A failure gives an empty string and sets error,
                // which is passed back through the out parameter.
                string strContent = GetWebContent(url, out error);
                if (!string.IsNullOrEmpty(strContent))
                {
                    XmlDocument doc = new XmlDocument();
                    // With XmlResolver set to null, the parser does not fetch external DTDs or
                    // entities named in the server response.
                    doc.XmlResolver = null;
                    doc.LoadXml(strContent);
                    rtVersion = ReadLatestConfigInfo(doc);
                    if (rtVersion == null)
                    {
                        rtVersion = currentVersionInfo;
                    }
                }
            }
            return rtVersion;
        }

        /// <summary>
        ///  获取最新版本信息
        /// </summary>
        /// <param name="currentVersionInfo">当前版本信息</param>
        /// <param name="monitorId">终端设备id</param>
        /// <param name="userId">用户id</param>
        /// <param name="iLikeIt">是否满意更新</param>
        /// <returns>最新版本信息</returns>
        [Obsolete]
        public static VersionInfo GetLatestVersionInfo(VersionInfo currentVersionInfo, string monitorId, string userId, int iLikeIt, out string error)
        {
            error = string.Empty;
            if (currentVersionInfo == null)
            {
                return null;
            }
            VersionInfo rtVersion = null;
            string checkServerUrl = "www.update-server.example:8082/fbsapi/api/update/pubapi/checkupdate2";
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["upgradeServer"]))
            {
                checkServerUrl = ConfigurationManager.AppSettings["upgradeServer"];
            }
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ispub"]))
            {
                currentVersionInfo.IsPub = ConfigurationManager.AppSettings["ispub"];
            }            
            string url = string.Empty;
            url = string.Format("http://{0}?type={1}&versioncode={2}&isPub={3}&deviceid={4}&userid={5}&ilikeit={6}&clientVersionId={7}",
                checkServerUrl, currentVersionInfo.ClientType, currentVersionInfo.VersionCode, currentVersionInfo.IsPub,
                monitorId, userId, iLikeIt, currentVersionInfo.ClientVersionId);

            if (!string.IsNullOrEmpty(url))
            {
                string strContent = GetWebContent(url, out error);
                // A body of exactly "0" is handled like an empty one and returns null. This
                // differs from a listing with no packages, which returns the current record.
                if (!string.IsNullOrEmpty(strContent) && strContent != "0")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(strContent);
                    rtVersion = ReadLatestConfigInfo(doc);
                    if (rtVersion == null)
                    {
                        rtVersion = currentVersionInfo;
                    }
                }
            }
            return rtVersion;
        }

        /// <summary>
        /// Follows the same flow as the obsolete overloads but adds query parameters taken from
        /// checkUpdateParam. That dictionary must not be null and is modified in place.
        /// </summary>
        public static VersionInfo GetLatestVersionInfo(VersionInfo currentVersionInfo, string monitorId, Dictionary<string, object> checkUpdateParam, out string error)
        {
            error = string.Empty;
            if (currentVersionInfo == null)
            {
                return null;
            }
            VersionInfo rtVersion = null;
            string checkServerUrl = "www.update-server.example:8082/fbsapi/api/update/pubapi/checkupdate_new";
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["upgradeServer"]))
            {
                checkServerUrl = ConfigurationManager.AppSettings["upgradeServer"];
            }
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ispub"]))
            {
                currentVersionInfo.IsPub = ConfigurationManager.AppSettings["ispub"];
            }
            string url = string.Empty;
            // The clientVersionId entry is added if missing, or filled from the current record if
            // its value is null, empty or not a string, so the query always carries that
            // parameter. The change stays in the caller's dictionary.
            if (!checkUpdateParam.ContainsKey("clientVersionId")) 
            {
                checkUpdateParam.Add("clientVersionId", currentVersionInfo.ClientVersionId);
            }
            else if(string.IsNullOrEmpty(checkUpdateParam["clientVersionId"] as string))
            {
                checkUpdateParam["clientVersionId"] = currentVersionInfo.ClientVersionId;
            }
            // Each pair becomes "&key=value", with the value escaped by Uri.EscapeDataString and
            // the key left as given. Convert.ToString turns a null value into an empty string. For
            // example, {userid: "a b"} gives "&userid=a%20b"; the order follows the dictionary's
            // enumeration.
            foreach (var kp in checkUpdateParam) 
            {
                url += string.Format("&{0}={1}", kp.Key, Uri.EscapeDataString(Convert.ToString(kp.Value)));
            }
            // The collected pairs go right after deviceid, giving
            // "...&deviceid=D&userid=a%20b&clientVersionId=...".
            url = string.Format("http://{0}?type={1}&versioncode={2}&isPub={3}&deviceid={4}{5}",
                checkServerUrl, currentVersionInfo.ClientType, currentVersionInfo.VersionCode, currentVersionInfo.IsPub,
                monitorId, url);
            // The full query, including the device id and the extra parameters, is logged at Info
            // level.
            Logger.Logger.GetLogger(typeof(VersionInfo)).Info("更新" + url);
            if (!string.IsNullOrEmpty(url))
            {
                string strContent = GetWebContent(url, out error);
                if (!string.IsNullOrEmpty(strContent) && strContent != "0")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(strContent);
                    rtVersion = ReadLatestConfigInfo(doc);
                    if (rtVersion == null)
                    {
                        rtVersion = currentVersionInfo;
                    }
                }
            }
            return rtVersion;
        }
        
        #region 上报升级结果

        [Obsolete]
        public static void Upgradefinish(string monitorId)
        {
            string error;
            string url = string.Empty;
            string finishServerUrl = "www.update-server.example:8082/fbsapi/api/update/pubapi/notifyupdatefinished";

            // The built-in endpoint is kept unless upgradeServer names a host other than the
            // default one. In that case, finishServer, or a fixed fallback host when it is empty,
            // is joined with the notify path.
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["upgradeServer"])
                && !System.Configuration.ConfigurationManager.AppSettings["upgradeServer"].Contains("www.update-server.example:8082"))
            {
                finishServerUrl = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["finishServer"]) ? "192.168.0.47:9001" : ConfigurationManager.AppSettings["finishServer"]) + "/fbs/api/update/pubapi/notifyupdatefinished";
            }                   
               url = string.Format("http://{0}?deviceid={1}", finishServerUrl, monitorId);

            // The response and the error text are discarded. Failures are only logged inside
            // GetWebContent.
            GetWebContent(url, out error);
        }

        public static void Upgradefinish(string monitorId,string updatePkgId, string userid)
        {
            // Everything, including reading app settings, runs inside the try, so a failed report
            // is logged and does not reach the caller.
            try
            {
                string error;
                string url = string.Empty;
                string finishServerUrl = "www.update-server.example:8082/fbsapi/api/update/pubapi/notifyupdatefinished_new";

                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["upgradeServer"])
                    && !System.Configuration.ConfigurationManager.AppSettings["upgradeServer"].Contains("www.update-server.example:8082"))
                {
                    finishServerUrl = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["finishServer"]) ? "10.20.1.47:9001" : ConfigurationManager.AppSettings["finishServer"]) + "/fbs/api/update/pubapi/notifyupdatefinished_new";
                }
                // For example, device "D1", package "P9" and user "U1" give
                // "...?deviceid=D1&updatePkgId=P9&userid=U1". The values are inserted unescaped.
                url = string.Format("http://{0}?deviceid={1}&updatePkgId={2}&userid={3}", finishServerUrl, monitorId, updatePkgId, userid);
                                                                                                                                
                Logger.Logger.GetLogger(typeof(VersionInfo)).Info(url);
                GetWebContent(url, out error);                
            }
            catch (Exception ex) 
            {
                Logger.Logger.GetLogger(typeof(VersionInfo)).Error(ex);
            }
        }

        #endregion
        /// <summary>
        /// 保存当前版本信息
        /// </summary>
        public static bool SaveVersionInfo(VersionInfo versionInfo, string saveFile)
        {
            bool rtbool = false;
            XmlDocument doc = new XmlDocument();
            //写入头信息
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", "yes"));

            // Builds the structure that ReadCurrentConfigInfo parses: fbs-api/update-res with
            // attributes, then the name, upgradeDescription, Packages, KillProcess and RunApp
            // children. UrlRoot, ConfigFile and UpgradeId are not stored.
            XmlElement fbs_api = doc.CreateElement("fbs-api");
            XmlElement updateres_api = doc.CreateElement("update-res");

            string versionCode = versionInfo.VersionCode.ToString();
            XmlAttribute versionCodeAttr = doc.CreateAttribute("versioncode");
            versionCodeAttr.Value = versionCode;
            updateres_api.Attributes.Append(versionCodeAttr);

            XmlAttribute forceUpdateAttr = doc.CreateAttribute("forceupdate");
            // bool.ToString writes "True" or "False". ReadCurrentConfigInfo does not read this
            // attribute, and ReadLatestConfigInfo treats only "1" as forced.
            forceUpdateAttr.Value = versionInfo.ForceUpdate.ToString();
            updateres_api.Attributes.Append(forceUpdateAttr);

            if (!string.IsNullOrEmpty(versionInfo.Version))
            {
                XmlAttribute versionAttr = doc.CreateAttribute("version");
                versionAttr.Value = versionInfo.Version;
                updateres_api.Attributes.Append(versionAttr);
            }

            // The stored datetime is the local time of saving, not versionInfo.UpgradeDateTime.
            string upgradeDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            XmlAttribute upgradeDateAttr = doc.CreateAttribute("datetime");
            upgradeDateAttr.Value = upgradeDate;
            updateres_api.Attributes.Append(upgradeDateAttr);

            XmlAttribute clientTypeAttr = doc.CreateAttribute("type");
            clientTypeAttr.Value = versionInfo.ClientType;
            updateres_api.Attributes.Append(clientTypeAttr);

            if (!string.IsNullOrEmpty(versionInfo.ClientVersionId))
            {
                XmlAttribute clientVersionIdAttr = doc.CreateAttribute("clientVersionId");
                clientVersionIdAttr.Value = versionInfo.ClientVersionId;
                updateres_api.Attributes.Append(clientVersionIdAttr);
            }

            if (!string.IsNullOrEmpty(versionInfo.IsPub))
            {
                XmlAttribute ispubAttr = doc.CreateAttribute("ispub");
                ispubAttr.Value = versionInfo.IsPub;
                updateres_api.Attributes.Append(ispubAttr);
            }

            // Only a failed install is recorded. Success and Null are saved without the attribute,
            // so reading the file back gives Null in both cases.
            if (versionInfo.InstalResult == InstalResult.Fail)
            {
                XmlAttribute installresultAttr = doc.CreateAttribute("installresult");
                installresultAttr.Value = InstalResult.Fail.ToString();
                updateres_api.Attributes.Append(installresultAttr);
            }

            XmlElement clientName = doc.CreateElement("name");
            clientName.AppendChild(doc.CreateCDataSection(versionInfo.ClientName));
            updateres_api.AppendChild(clientName);
            
            XmlElement upgradeDescription = doc.CreateElement("upgradeDescription");
            upgradeDescription.AppendChild(doc.CreateCDataSection(versionInfo.UpgradeDescription));
            updateres_api.AppendChild(upgradeDescription);

            XmlElement Packages = doc.CreateElement("Packages");
            foreach (PackageVersionInfo package in versionInfo.PackageConfigInfo)
            {
                XmlElement Package = doc.CreateElement("Package");

                // Each package entry keeps version code, type, MD5 and size. PackagePath is not
                // written.
                XmlAttribute  packageVersionCodeAttr = doc.CreateAttribute ("versioncode");
                packageVersionCodeAttr.Value = package.VersionCode.ToString();
                Package.Attributes.Append(packageVersionCodeAttr);

                XmlAttribute packageTypeAttr = doc.CreateAttribute("type");
                packageTypeAttr.Value = package.Type;
                Package.Attributes.Append(packageTypeAttr);

                XmlAttribute packageMd5Attr = doc.CreateAttribute("md5");
                packageMd5Attr.Value = package.MD5;
                Package.Attributes.Append(packageMd5Attr);

                XmlAttribute packageSizeAttr = doc.CreateAttribute("size");
                packageSizeAttr.Value = package.Size.ToString();
                Package.Attributes.Append(packageSizeAttr);

                Packages.AppendChild(Package);
            }
            updateres_api.AppendChild(Packages);
            
            XmlElement KillProcess = doc.CreateElement("KillProcess");
            foreach (string process in versionInfo.KillProcessList)
            {
                XmlElement Process = doc.CreateElement("Process");
                Process.AppendChild(doc.CreateCDataSection(process));
                KillProcess.AppendChild(Process);
            }
            updateres_api.AppendChild(KillProcess);

            XmlElement RunApp = doc.CreateElement("RunApp");
            foreach (string app in versionInfo.RunAppList)
            {
                XmlElement appElement = doc.CreateElement("App");
                appElement.AppendChild(doc.CreateCDataSection(app));
                RunApp.AppendChild(appElement);
            }
            updateres_api.AppendChild(RunApp);

            fbs_api.AppendChild(updateres_api);

            doc.AppendChild(fbs_api);

            // saveFile is a file path, so this check normally passes. CreateFolderPath then
            // creates the parent folder when the last segment contains a dot; for example,
            // "C:\data\configuration.xml" creates "C:\data\".
            if (!Directory.Exists(saveFile))
            {
                FileDirectory.CreateFolderPath(saveFile);
            }
            // Any I/O error propagates to the caller, so the method returns true only once the
            // save has completed.
            doc.Save(saveFile);
            rtbool = true;

            return rtbool;
        }

        /// <summary>
        /// 读取当前版本信息
        /// </summary>
        /// <param name="xmlDoc">配置文档</param>
        /// <returns>当前版本</returns>
        private static VersionInfo ReadCurrentConfigInfo(XmlDocument xmlDoc)
        {
            VersionInfo rtMVersion = null;

            // Only the first update-res element is used, and a document without one gives null.
            XmlNodeList updates = xmlDoc.SelectNodes("/fbs-api/update-res");
            if (updates.Count > 0)
            {
                rtMVersion = new VersionInfo();

                //获取版本号
                Int32 versioncode = 0;
                // versioncode, datetime and type must be present, because their Value is read
                // without a null check and a missing one throws NullReferenceException. An
                // unparsable number gives 0, and an unparsable date gives DateTime.MinValue.
                Int32.TryParse(updates[0].Attributes["versioncode"].Value, out versioncode);
                rtMVersion.VersionCode = versioncode;

                //获取版本号
                rtMVersion.Version = updates[0].Attributes["version"] != null ? updates[0].Attributes["version"].Value : string.Empty;

                //获取更新日期
                DateTime datetime;
                DateTime.TryParse(updates[0].Attributes["datetime"].Value, out datetime);
                rtMVersion.UpgradeDateTime = datetime;

                //获取客户端类型
                rtMVersion.ClientType = updates[0].Attributes["type"].Value;

                //获取软件版本Id
                rtMVersion.ClientVersionId = updates[0].Attributes["clientVersionId"] != null ? updates[0].Attributes["clientVersionId"].Value : string.Empty;

                //获取是否是外网版
                if (updates[0].Attributes["ispub"] != null)
                {
                    rtMVersion.IsPub = updates[0].Attributes["ispub"].Value;
                }

                //获取安装结果
                if (updates[0].Attributes["installresult"] != null)
                {
                    // The text must match an enum name exactly, such as "Fail". Any other value
                    // leaves the constructor default, Null.
                    if (updates[0].Attributes["installresult"].Value == InstalResult.Fail.ToString())
                    {
                        rtMVersion.InstalResult = InstalResult.Fail;
                    }
                    else if (updates[0].Attributes["installresult"].Value == InstalResult.Success.ToString())
                    {
                        rtMVersion.InstalResult = InstalResult.Success;
                    }
                    else if (updates[0].Attributes["installresult"].Value == InstalResult.Null.ToString())
                    {
                        rtMVersion.InstalResult = InstalResult.Null;
                    }
                }   
                // Children are matched by element name in document order, and unrecognised
                // elements are skipped. A repeated element overwrites name or description but
                // appends again to the lists.
                XmlNodeList updatesChildren = updates[0].ChildNodes;
                for (int i = 0; i < updatesChildren.Count; i++)
                {
                    if (updatesChildren[i].Name == "name")
                    {
                        rtMVersion.ClientName = updatesChildren[i].InnerText;
                    }
                    else if (updatesChildren[i].Name == "Packages")
                    {
                        
                        //获取更新包配置集合
                        XmlNodeList packs = updatesChildren[i].ChildNodes;
                        foreach (XmlNode package in packs)
                        {
                            PackageVersionInfo packConfig = new PackageVersionInfo();
                            // Attributes are matched by name, so their order does not matter. A
                            // missing size or versioncode leaves 0, and a missing type or md5
                            // leaves null.
                            foreach (XmlAttribute attribute in package.Attributes)
                            {
                                if (attribute.Name == "versioncode")
                                {
                                    Int32 packVersioncode = 0;
                                    Int32.TryParse(attribute.Value, out packVersioncode);
                                    packConfig.VersionCode = packVersioncode;
                                }
                                else if (attribute.Name == "type")
                                {
                                    packConfig.Type = attribute.Value;
                                }
                                else if (attribute.Name == "md5")
                                {
                                    packConfig.MD5 = attribute.Value;
                                }
                                else if (attribute.Name == "size")
                                {
                                    long size = 0;
                                    long.TryParse(attribute.Value, out size);
                                    packConfig.Size = size;
                                }
                            }
                            rtMVersion.PackageConfigInfo.Add(packConfig);
                        }
                    }
                    else if (updatesChildren[i].Name == "KillProcess")
                    {
                        //获取进程
                        XmlNodeList processes = updatesChildren[i].ChildNodes;

                        foreach (XmlNode processNode in processes)
                        {
                            // InnerText includes CDATA content, which is how SaveVersionInfo
                            // writes process and app names.
                            rtMVersion.KillProcessList.Add(processNode.InnerText);
                        }
                    }
                    else if (updatesChildren[i].Name == "RunApp")
                    {
                        //获取需要运行的应用
                        XmlNodeList apps = updatesChildren[i].ChildNodes;

                        foreach (XmlNode appNode in apps)
                        {
                            rtMVersion.RunAppList.Add(appNode.InnerText);
                        }
                    }
                    else if (updatesChildren[i].Name == "upgradeDescription")
                    {
                        rtMVersion.UpgradeDescription = updatesChildren[i].InnerText;
                    }
                }
            }
            return rtMVersion;
        }

        /// <summary>
        /// 读取最新版本信息
        /// </summary>
        /// <param name="xmlDoc">更新服务器返回的配置文档</param>
        /// <returns>最新的版本信息</returns>
        private static VersionInfo ReadLatestConfigInfo(XmlDocument xmlDoc)
        {
            VersionInfo rtMVersion = null;
            try 
            {
                //更新包节点
                XmlNodeList packages = xmlDoc.SelectNodes("/fbs-api/updates/package");

                for (int i = 0; i < packages.Count; i++)
                {
                    VersionInfo info = new VersionInfo();

                    //获取包的节点
                    XmlNode package = packages.Item(i);

                    //获取版本号
                    Int32 versioncode = 0;
                    // versioncode, forceupdate, version, datetime and type are required here. A
                    // missing one throws, and the catch then makes the whole method return null;
                    // an unparsable datetime in DateTime.Parse does the same.
                    Int32.TryParse(package.Attributes["versioncode"].Value, out versioncode);
                    info.VersionCode = versioncode;

                    //获取是否强制更新
                    if (package.Attributes["forceupdate"].Value.Trim() == "1")
                    {
                        info.ForceUpdate = true;
                    }
                    else
                    {
                        info.ForceUpdate = false;
                    }

                    //获取版本
                    info.Version = package.Attributes["version"].Value;

                    //获取时间
                    info.UpgradeDateTime = DateTime.Parse(package.Attributes["datetime"].Value);

                    //获取客户端类型
                    info.ClientType = package.Attributes["type"].Value;

                    //获取软件版本Id
                    info.ClientVersionId = package.Attributes["clientVersionId"] != null ? package.Attributes["clientVersionId"].Value : string.Empty;

                    //获取更新包中的节点
                    XmlNodeList packagechilds = package.ChildNodes;

                    for (int j = 0; j < packagechilds.Count; j++)
                    {

                        //获取当前最新的包节点
                        XmlNode packagechild = packagechilds[j];

                        // The id, name, urlroot and configfile children carry the offer's identity
                        // and the location of its full configuration. Other children are ignored.
                        if (packagechild.Name == "id")
                        {
                            info.UpgradeId = packagechild.InnerText;
                        }
                        else if (packagechild.Name == "name")
                        {
                            info.ClientName = packagechild.InnerText;
                        }
                        else if (packagechild.Name == "urlroot")
                        {
                            info.UrlRoot = packagechild.InnerText;
                        }
                        else if (packagechild.Name == "configfile")
                        {
                            info.ConfigFile = packagechild.InnerText;
                        }

                    }

                    //获取最新的版本
                    if (rtMVersion == null)
                    {
                        // The strict comparison keeps the first of several packages with the same
                        // version code. For example, codes 10, 12, 12 select the first 12.
                        rtMVersion = info;
                    }
                    else if (rtMVersion.VersionCode < info.VersionCode)
                    {
                        rtMVersion = info;
                    }
                }
                if (rtMVersion != null)
                {
                    string url = rtMVersion.UrlRoot + rtMVersion.ConfigFile;
                    string error = string.Empty;
                    string content = GetWebContent(url, out error);
                    // If the configuration cannot be fetched, the listing entry itself is
                    // returned, with empty package, process and app lists.
                    if (string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(content))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(content);
                        // The remote configuration has the local file's format, and version code,
                        // type and packages come from it. Fields known only from the listing are
                        // copied onto it below. If that file has no update-res element, newVersion
                        // is null, the next line throws, and the catch returns null.
                        VersionInfo newVersion = ReadCurrentConfigInfo(doc);
                        newVersion.UpgradeId = rtMVersion.UpgradeId;
                        newVersion.ClientName = rtMVersion.ClientName;
                        newVersion.UrlRoot = rtMVersion.UrlRoot;
                        newVersion.ConfigFile = rtMVersion.ConfigFile;
                        newVersion.ForceUpdate = rtMVersion.ForceUpdate;
                        rtMVersion = newVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Logger.GetLogger(typeof(VersionInfo)).Error(ex);
                rtMVersion = null;
            }

            return rtMVersion;
        }        

        /// <summary>
        /// 获取远程文件
        /// </summary>
        /// <param name="Url">远程文件URL</param>
        /// <returns></returns>
        private static string GetWebContent(string Url, out string error)
         {
             // Returns the trimmed UTF-8 body, or an empty string and a fixed error message on any
             // failure. Failures include timeouts and non-success status codes, which GetResponse
             // raises as WebException.
             string strContent = string.Empty;
             error = string.Empty;
             try
             {
                 HttpWebRequest myRequest = (HttpWebRequest)System.Net.WebRequest.Create(Url);
                 // Timeout is in milliseconds, so 30000 allows 30 seconds for the response to
                 // arrive.
                 myRequest.Timeout = 30000;
                 myRequest.Headers.Set("Pragma", "no-cache");
                 using (HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse())
                 using (Stream streamResponse = myResponse.GetResponseStream())
                 using (StreamReader streamRead = new StreamReader(streamResponse, Encoding.UTF8))
                 {
                     strContent = streamRead.ReadToEnd();
                 }
             }
             catch (Exception ex)
             {
                 error = "获取最新版本信息出错。";
                 Logger.Logger.GetLogger(typeof(VersionInfo)).ErrorFormat("获取配置文件出错: Url: {0}, ex: {1}", Url, ex.ToString());
             }
             return strContent.Trim();
         }

        //监控配置文件
        private static void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Runs on a watcher callback thread each time configuration.xml in the watched
                // folder is written. It reloads from mCurrentConfigPath into the cache that
                // GetCurrentVersionInfo returns.
                if (e.ChangeType != WatcherChangeTypes.Deleted)
                {                    
                    XmlDocument doc = new XmlDocument();
                    doc.Load(mCurrentConfigPath);
                    mCurrentVersionInfo = ReadCurrentConfigInfo(doc);
                }
            }
            catch (Exception ex)
            {
                // If reading or parsing fails, the error is logged and the previous cached value
                // stays in place.
                Logger.Logger.GetLogger(typeof(VersionInfo)).Error("配置文件改变异常：" + ex.Message);
            }
        }
    }
}
