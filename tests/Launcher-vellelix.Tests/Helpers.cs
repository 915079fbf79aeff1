using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

// The code under test keeps its settings in static fields (MCLib, MCConfig, OptTwitch).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher_vellelix.Tests
{
    /// <summary>
    /// A temporary .minecraft folder, set once for the whole run: some classes copy MCLib.MinecraftPath
    /// into static fields when they are first used.
    /// </summary>
    static class Minecraft
    {
        public static readonly string Path;

        static Minecraft()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N")) + System.IO.Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path);
            MCLib.MinecraftPath = Path;
            MCLib.MinecraftBinPath = Path + "bin" + System.IO.Path.DirectorySeparatorChar;
            MCLib.MinecraftAssetsPath = Path + "assets" + System.IO.Path.DirectorySeparatorChar;
            MCLib.MinecraftAssetsVirtualPath = MCLib.MinecraftAssetsPath + "virtual" + System.IO.Path.DirectorySeparatorChar;
            MCLib.VersionListFilePath = Path + "version_list.xml";
        }

        public static XmlElement Xml(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>Points the given MCConfig settings at url.</summary>
        public static void Configure(string url, params string[] names)
        {
            StringBuilder configs = new StringBuilder("<configs>");
            foreach (string name in names)
                configs.AppendFormat("<config name=\"{0}\" value=\"{1}\"/>", name, url);
            MCConfig.Parse(Xml(configs.Append("</configs>").ToString()));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that plays the listing, download and auth servers.
    /// The handler gets the path and the request body and returns the status and the body to answer.
    /// </summary>
    class WebServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Func<string, string, KeyValuePair<int, byte[]>> handler;
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();

        public WebServer(Func<string, string, KeyValuePair<int, byte[]>> handler)
        {
            this.handler = handler;
            Url = "http://127.0.0.1:" + Minecraft.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Serves files by path; any other path is a 404.</summary>
        public WebServer(Dictionary<string, byte[]> files)
            : this((path, body) => files.ContainsKey(path) ? new KeyValuePair<int, byte[]>(200, files[path]) : new KeyValuePair<int, byte[]>(404, new byte[0])) { }

        void Serve()
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                        Requests.Add(context.Request.Url.AbsolutePath);
                    KeyValuePair<int, byte[]> answer = handler(context.Request.Url.AbsolutePath, body);
                    context.Response.StatusCode = answer.Key;
                    context.Response.OutputStream.Write(answer.Value, 0, answer.Value.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Stopped
            }
        }

        public int Count(string path)
        {
            lock (Requests)
                return Requests.FindAll(p => p == path).Count;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
