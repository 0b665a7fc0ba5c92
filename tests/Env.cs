using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using MiraRio;
using SeldaraSharePointOnlineEntities.Backup;
using Xunit;

// The tenant file, http_proxy and Constants are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiraRio.Tests
{
    // Shared setup: http_proxy is set once per process (Mono reads it once), each Tenant() call
    // points SPO_STANDIN_TENANT at a fresh copy of the sample tenant.
    internal static class Env
    {
        internal const string Admin = "https://contoso-admin.sharepoint.com";
        internal const string Root = "https://contoso.sharepoint.com";
        internal const string User = "admin@contoso.onmicrosoft.com", Pwd = "Pass@word1";
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "MiraRioTests" + Guid.NewGuid().ToString("N").Substring(0, 8));
        static bool proxySet;

        static Env()
        {
            Directory.CreateDirectory(Dir);
        }

        internal static string Sample
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "stubs/SharePointOnline/SampleTenant.xml"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return Path.Combine(d, "stubs/SharePointOnline/SampleTenant.xml");
            }
        }

        internal static void Proxy()
        {
            if (proxySet) return;
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("no_proxy", null);
            proxySet = true;
        }

        // A fresh copy of the sample tenant, made the current one.
        internal static string Tenant(Action<XDocument> edit = null)
        {
            Proxy();
            string path = Path.Combine(Dir, "tenant" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
            XDocument doc = XDocument.Load(Sample);
            if (edit != null) edit(doc);
            doc.Save(path);
            Environment.SetEnvironmentVariable("SPO_STANDIN_TENANT", path);
            return path;
        }

        // A controller set up as the example host does.
        internal static Controller NewController()
        {
            Proxy();
            Controller c = new Controller();
            c.InitializeController(10 * 1024 * 1024, 2, 1, Path.Combine(Dir, "tmp") + Path.DirectorySeparatorChar);
            c.SetProxy(false, "", "", "");
            c.ClearMessage();
            return c;
        }

        internal static string[] Drain(Controller c)
        {
            return c.ErrorReported() ? new string[0] : c.ReportProgress();
        }

        // Fails with the recorded messages in full when the controller recorded any.
        internal static void NoErrors(Controller c)
        {
            string[] m = Drain(c);
            Assert.True(m.Length == 0, string.Join(Environment.NewLine, m));
        }

        internal static FileEntity Text(string name, string text)
        {
            return new FileEntity { FileName = name, Data = Encoding.UTF8.GetBytes(text) };
        }

        internal static FileEntity One(IFileEntity[] files, string suffix)
        {
            return (FileEntity)files.Single(f => f.FileName.EndsWith(suffix));
        }
    }
}
