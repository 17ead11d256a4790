// 更新服务器的替身（stand-in for the update server, which can't be had here）:
// 在127.0.0.1上以HttpListener回答版本检查、提供发布的配置文件、记录升级完成的上报。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace UpdateServer
{
    /// <summary>
    /// 更新服务器替身
    /// </summary>
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly string urlRoot;

        /// <summary>
        /// 用法：UpdateServer &lt;port&gt; &lt;dataFolder&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            using (UpdateServer server = new UpdateServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Update server stand-in listening on " + server.urlRoot);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// 在127.0.0.1的指定端口上启动，发布的版本来自数据文件夹
        /// </summary>
        public UpdateServer(int port, string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            urlRoot = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(urlRoot);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            string rtContent = null;
            try
            {
                rtContent = Answer(context.Request);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            if (rtContent == null)
            {
                context.Response.StatusCode = 404;
                rtContent = string.Empty;
            }
            byte[] body = Encoding.UTF8.GetBytes(rtContent);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            var query = request.QueryString;
            if (query["type"] != null && query["versioncode"] != null)
            {
                return CheckUpdate(query["type"], int.Parse(query["versioncode"]), query["isPub"]);
            }
            if (path.EndsWith("notifyupdatefinished") || path.EndsWith("notifyupdatefinished_new"))
            {
                string line = string.Format("deviceid={0} updatePkgId={1} userid={2}", query["deviceid"], query["updatePkgId"], query["userid"]);
                Console.WriteLine("Upgrade finished: " + line);
                lock (listener)
                {
                    File.AppendAllText(Path.Combine(dataFolder, "finished.log"), line + Environment.NewLine);
                }
                return "1";
            }
            string file = Path.Combine(dataFolder, Path.GetFileName(Uri.UnescapeDataString(path)));
            return path.EndsWith(".xml") && File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// 列出该类型下比所给版本号更新的所有发布
        /// </summary>
        private string CheckUpdate(string type, int versionCode, string isPub)
        {
            XmlDocument rtDoc = new XmlDocument();
            XmlElement updates = (XmlElement)rtDoc.AppendChild(rtDoc.CreateElement("fbs-api")).AppendChild(rtDoc.CreateElement("updates"));
            foreach (string file in Directory.GetFiles(dataFolder, "*.xml").OrderBy(f => f))
            {
                XmlDocument release = new XmlDocument();
                release.Load(file);
                XmlElement res = (XmlElement)release.SelectSingleNode("/fbs-api/update-res");
                if (res == null || res.GetAttribute("type") != type
                    || !(int.TryParse(res.GetAttribute("versioncode"), out int code) && code > versionCode)
                    || (res.HasAttribute("ispub") && isPub != null && res.GetAttribute("ispub") != isPub))
                {
                    continue;
                }
                XmlElement package = rtDoc.CreateElement("package");
                foreach (string name in new[] { "versioncode", "version", "datetime", "type", "clientVersionId" })
                {
                    package.SetAttribute(name, res.GetAttribute(name));
                }
                string force = res.GetAttribute("forceupdate");
                package.SetAttribute("forceupdate", force == "True" || force == "1" ? "1" : "0");
                AddChild(package, "id", Path.GetFileNameWithoutExtension(file));
                AddChild(package, "name", res.SelectSingleNode("name")?.InnerText ?? string.Empty);
                AddChild(package, "urlroot", urlRoot);
                AddChild(package, "configfile", Path.GetFileName(file));
                updates.AppendChild(package);
            }
            return rtDoc.OuterXml;
        }

        private static void AddChild(XmlElement parent, string name, string text)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = text;
        }
    }
}
