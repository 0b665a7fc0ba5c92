// Stand-in for SharePoint Online's web endpoints: /_vti_bin/WebPartPages.asmx, Lists.asmx, UserProfileService.asmx, the
// FrontPage RPC /_vti_bin/_vti_aut/author.dll and GETs of images. An HttpListener on the port of
// http_proxy answers the requests the code sends through that proxy (absolute URLs, plain http) from the in-process tenant.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    internal static partial class WebEndpoints
    {
        static HttpListener listener;
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Xsi = "http://www.w3.org/2001/XMLSchema-instance", Xsd = "http://www.w3.org/2001/XMLSchema";
        const string WpNs = "http://microsoft.com/sharepoint/webpartpages", ListsNs = "http://schemas.microsoft.com/sharepoint/soap/",
            UpsNs = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService";
        // A 1x1 transparent PNG for the images under /_layouts/ (served without sign-in, as SharePoint serves them).
        static readonly byte[] Pixel = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        static partial void Start(TenantStore store)
        {
            if (listener != null) return;
            try
            {
                string p = Environment.GetEnvironmentVariable("http_proxy").Trim();
                var u = new Uri(p.Contains("://") ? p : "http://" + p);
                var l = new HttpListener();
                l.Prefixes.Add("http://+:" + u.Port + "/");
                l.Start();
                listener = l;
                l.BeginGetContext(Next, null);
                // The listener speaks plain http only, so requests to the tenant's https hosts are sent as http.
                string host = new Uri(store.RootUrl).Host;
                foreach (string h in new[] { host, host.Replace(store.Name + ".", store.Name + "-admin."), host.Replace(store.Name + ".", store.Name + "-my.") })
                    WebRequest.RegisterPrefix("https://" + h, new PlainHttp());
            }
            catch (Exception) { } // the port is taken, e.g. by another process that serves the same tenant file
        }

        class PlainHttp : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.Create(new UriBuilder(uri) { Scheme = "http", Port = -1 }.Uri); }
        }

        static void Next(IAsyncResult ar)
        {
            HttpListenerContext c;
            try { c = listener.EndGetContext(ar); } catch (Exception) { return; }
            listener.BeginGetContext(Next, null);
            try { Handle(c); }
            catch (Exception e) { try { Reply(c, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { } }
        }

        static void Reply(HttpListenerContext c, int status, string type, byte[] data)
        {
            var r = c.Response;
            r.StatusCode = status; r.ContentType = type; r.ContentLength64 = data.Length;
            r.OutputStream.Write(data, 0, data.Length);
            r.Close();
        }

        static void Handle(HttpListenerContext c)
        {
            var q = c.Request;
            string url = q.RawUrl.Contains("://") ? q.RawUrl : "http://" + q.Headers["Host"] + q.RawUrl;
            var body = new MemoryStream();
            q.InputStream.CopyTo(body);
            string path = TenantStore.PathPart(url), lower = path.ToLowerInvariant();
            lock (TenantStore.Lock)
            {
                var store = TenantStore.Open();
                if (q.HttpMethod == "GET" && lower.Contains("/_layouts/"))
                {
                    // Any .png, .gif, .jpg or .jpeg path under /_layouts/ gets the same 1x1 PNG,
                    // labelled image/png whatever the extension, and nothing there is looked up or
                    // needs a cookie; SharePoint Online serves the actual file, or 404 when it
                    // does not exist.
                    bool image = new[] { ".png", ".gif", ".jpg", ".jpeg" }.Any(x => lower.EndsWith(x));
                    Reply(c, image ? 200 : 404, image ? "image/png" : "text/plain", image ? Pixel : Encoding.UTF8.GetBytes("404 NOT FOUND"));
                    return;
                }
                var acct = Who(store, q.Headers["Cookie"]);
                if (acct == null) { Reply(c, 401, "text/plain", Encoding.UTF8.GetBytes("401 UNAUTHORIZED")); return; }
                if (lower.EndsWith("/_vti_bin/userprofileservice.asmx")) { Profiles(c, store, Call(body)); return; }
                var site = store.FindSite(url);
                if (site == null) { Reply(c, 404, "text/plain", Encoding.UTF8.GetBytes("404 NOT FOUND")); return; }
                int i = lower.IndexOf("/_vti_bin/", StringComparison.Ordinal);
                var web = TenantStore.FindWeb(site, i < 0 ? path : i == 0 ? "/" : path.Substring(0, i).TrimEnd('/'));
                if (lower.EndsWith("/_vti_bin/webpartpages.asmx")) WebParts(c, web, Call(body));
                else if (lower.EndsWith("/_vti_bin/lists.asmx")) UpdateList(c, store, web, Call(body));
                else if (lower.EndsWith("/_vti_bin/_vti_aut/author.dll")) Rpc(c, store, acct, site, body.ToArray());
                else Reply(c, 404, "text/plain", Encoding.UTF8.GetBytes("404 NOT FOUND"));
            }
        }

        // The account of the SPOIDCRL or FedAuth cookie. The code sends the token with TrimStart("SPOIDCRL=") applied.
        static Account Who(TenantStore store, string header)
        {
            char[] trim = "SPOIDCRL=".ToCharArray();
            foreach (var part in (header ?? "").Split(';'))
            {
                int e = part.IndexOf('=');
                if (e < 0) continue;
                string name = part.Substring(0, e).Trim(), v = part.Substring(e + 1).Trim();
                if (name != "SPOIDCRL" && name != "FedAuth" || v == "") continue;
                foreach (var kv in store.Cookies)
                    if (kv.Key == v || kv.Key.TrimStart(trim) == v) { var a = store.FindAccount(kv.Value); if (a != null) return a; }
            }
            return null;
        }

        static ClientContext Context(Account a, WebNode web)
        {
            var pw = new SecureString();
            foreach (char ch in a.Password ?? "") pw.AppendChar(ch);
            return new ClientContext(web.AbsoluteUrl) { Credentials = new SharePointOnlineCredentials(a.Login, pw) };
        }

        // --- SOAP ---------------------------------------------------------------------------------
        static XElement Call(MemoryStream body)
        {
            var d = XDocument.Parse(Encoding.UTF8.GetString(body.ToArray()).TrimStart('\uFEFF'));
            return d.Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        }
        static string Arg(XElement call, string name) { var e = call.Elements().FirstOrDefault(x => x.Name.LocalName == name); return e == null ? null : e.Value; }

        static void SoapReply(HttpListenerContext c, XNamespace ns, string method, params object[] result)
        {
            var env = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
                new XElement(Soap + "Body", new XElement(ns + (method + "Response"), new XElement(ns + (method + "Result"), result))));
            Reply(c, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + env.ToString(SaveOptions.DisableFormatting)));
        }
        static void Fault(HttpListenerContext c, string message)
        {
            var env = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown."),
                    new XElement("detail", new XElement(XName.Get("errorstring", ListsNs), message)))));
            Reply(c, 500, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + env.ToString(SaveOptions.DisableFormatting)));
        }

        static FileNode Page(WebNode web, string doc)
        {
            string p = doc.Contains("://") || doc.StartsWith("/") ? TenantStore.PathPart(doc) : web.ServerRelativeUrl.TrimEnd('/') + "/" + doc;
            return TenantStore.FindFile(TenantStore.FindWeb(web.Site, p), p);
        }

        // GetWebPartPage: an HTML preamble, then the page's web parts (tags with __WebPartId, ZoneID, ID) and its markup.
        // GetWebPart2: the XML of one web part of a page, by its id (storageKey).
        static void WebParts(HttpListenerContext c, WebNode web, XElement call)
        {
            XNamespace ns = WpNs;
            if (call.Name.LocalName == "GetWebPartPage")
            {
                var f = Page(web, Arg(call, "documentName") ?? "");
                if (f == null) { Fault(c, "The file " + Arg(call, "documentName") + " does not exist."); return; }
                string page = Encoding.UTF8.GetString(f.Content).TrimStart('\uFEFF');
                var sb = new StringBuilder();
                foreach (var wp in f.WebParts.Where(w => w["Id"] != null && page.IndexOf("__WebPartId=\"{" + w["Id"], StringComparison.OrdinalIgnoreCase) < 0))
                {
                    string id = new Guid(wp["Id"]).ToString();
                    sb.Append("<WebPartPages:WebPart runat=\"server\" __WebPartId=\"{" + id.ToUpperInvariant() + "}\" ZoneID=\"" + (wp["ZoneId"] ?? "") + "\" ID=\"g_" + id.Replace('-', '_') + "\"></WebPartPages:WebPart>");
                }
                SoapReply(c, ns, "GetWebPartPage", "<html><head><title>" + f.Name + "</title></head></html>\n<HasByteOrderMark/>" + sb + page);
            }
            else if (call.Name.LocalName == "GetWebPart2")
            {
                var f = Page(web, Arg(call, "pageurl") ?? "");
                Guid key;
                var wp = f == null || !Guid.TryParse(Arg(call, "storageKey"), out key) ? null : f.WebParts.FirstOrDefault(w => w["Id"] != null && new Guid(w["Id"]) == key);
                if (wp == null) { Fault(c, "The Web Part " + Arg(call, "storageKey") + " does not exist on the page " + Arg(call, "pageurl") + "."); return; }
                SoapReply(c, ns, "GetWebPart2", wp["Xml"] ?? "");
            }
            else Fault(c, "Unknown method " + call.Name.LocalName + ".");
        }

        // UpdateList: the list properties given (the code sends a survey's Title, Description, Direction, AllowMultiResponses, ShowUser).
        static void UpdateList(HttpListenerContext c, TenantStore store, WebNode web, XElement call)
        {
            if (call.Name.LocalName != "UpdateList") { Fault(c, "Unknown method " + call.Name.LocalName + "."); return; }
            string name = (Arg(call, "listName") ?? "").Trim();
            Guid g;
            var l = Guid.TryParse(name, out g) ? web.Lists.FirstOrDefault(x => new Guid(x["Id"]) == g) : web.Lists.FirstOrDefault(x => string.Equals(x["Title"], name, StringComparison.OrdinalIgnoreCase));
            if (l == null) { Fault(c, "List does not exist."); return; }
            var props = call.Elements().FirstOrDefault(x => x.Name.LocalName == "listProperties");
            var list = props == null ? null : props.Elements().FirstOrDefault(x => x.Name.LocalName == "List");
            if (list != null) foreach (var a in list.Attributes()) l[a.Name.LocalName] = a.Value;
            store.Save();
            XNamespace ns = ListsNs;
            SoapReply(c, ns, "UpdateList", new XElement(ns + "Results", new XElement(ns + "ListProperties", new XElement(ns + "List",
                new XAttribute("ID", "{" + l["Id"] + "}"), new XAttribute("Title", l["Title"] ?? ""), new XAttribute("Description", l["Description"] ?? ""),
                new XAttribute("Direction", l["Direction"] ?? "none"), new XAttribute("AllowMultiResponses", l["AllowMultiResponses"] ?? "False"), new XAttribute("ShowUser", l["ShowUser"] ?? "True")))));
        }

        // GetUserProfileByIndex / GetUserProfileCount: a profile per account; index -1 is the first, NextValue "-1" ends.
        static void Profiles(HttpListenerContext c, TenantStore store, XElement call)
        {
            XNamespace ns = UpsNs;
            var accounts = store.Accounts;
            if (call.Name.LocalName == "GetUserProfileCount") { SoapReply(c, ns, "GetUserProfileCount", accounts.Count); return; }
            if (call.Name.LocalName != "GetUserProfileByIndex") { Fault(c, "Unknown method " + call.Name.LocalName + "."); return; }
            int i;
            int.TryParse(Arg(call, "index"), out i);
            if (i < 0) i = 0;
            if (i >= accounts.Count) { SoapReply(c, ns, "GetUserProfileByIndex", new XElement(ns + "NextValue", "-1"), new XElement(ns + "UserProfile")); return; }
            var a = accounts[i];
            string login = a.Login ?? "", mine = "/personal/" + login.Replace('@', '_').Replace('.', '_');
            var my = store.Sites.FirstOrDefault(s => TenantStore.Norm(s.Url).Contains("-my.sharepoint.com/") &&
                (string.Equals(s["Owner"], login, StringComparison.OrdinalIgnoreCase) || string.Equals(TenantStore.PathPart(s.Url), mine, StringComparison.OrdinalIgnoreCase)));
            var props = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AccountName", "i:0#.f|membership|" + login.ToLowerInvariant()),
                new KeyValuePair<string, string>("PreferredName", a["DisplayName"] ?? login.Split('@')[0]),
                new KeyValuePair<string, string>("WorkEmail", a["Email"] ?? login),
            };
            if (my != null) props.Add(new KeyValuePair<string, string>("PersonalSpace", TenantStore.PathPart(my.Url) + "/"));
            SoapReply(c, ns, "GetUserProfileByIndex", new XElement(ns + "NextValue", (i + 1).ToString()), new XElement(ns + "UserProfile",
                props.Select(p => new XElement(ns + "PropertyData", new XElement(ns + "Name", p.Key),
                    new XElement(ns + "Values", new XElement(ns + "ValueData", new XElement(ns + "Value", new XAttribute(Xsi + "type", "xsd:string"), p.Value)))))));
        }

        // --- FrontPage RPC (author.dll) -------------------------------------------------------------------
        static byte[] Packet(string method, string lines)
        {
            return Encoding.UTF8.GetBytes("<html><head><title>vermeer RPC packet</title></head>\n<body>\n<p>method=" + method + "\n" + lines + "</body>\n</html>\n");
        }
        static void RpcError(HttpListenerContext c, string method, string msg)
        {
            // Every RPC failure here carries the same status value and an empty osmsg, whatever
            // the cause; author.dll on SharePoint reports different status codes for different
            // errors.
            Reply(c, 200, "application/x-vermeer-rpc", Packet(method, "<p>status=\n<ul>\n<li>status=589826\n<li>osstatus=0\n<li>msg=" + HttpUtility.HtmlEncode(msg) + "\n<li>osmsg=\n</ul>\n"));
        }
        // A value of the form [name=value;name2=[...]]: the part after name= up to the next ';' or ']' (nested brackets kept).
        static string Field(string s, string name)
        {
            int i = s.IndexOf(name + "=", StringComparison.Ordinal);
            if (i < 0) return null;
            i += name.Length + 1;
            int depth = 0, j = i;
            for (; j < s.Length; j++)
            {
                if (s[j] == '[') depth++;
                else if (s[j] == ']') { if (depth == 0) break; depth--; if (depth == 0) { j++; break; } }
                else if (s[j] == ';' && depth == 0) break;
            }
            return s.Substring(i, j - i);
        }
        static FileNode Find(WebNode web, string path) { return TenantStore.FindFile(TenantStore.FindWeb(web.Site, path), path); }

        static void Rpc(HttpListenerContext c, TenantStore store, Account acct, SiteNode site, byte[] body)
        {
            int nl = Array.IndexOf(body, (byte)'\n');
            string line = Encoding.UTF8.GetString(body, 0, nl < 0 ? body.Length : nl);
            byte[] data = new byte[nl < 0 ? 0 : body.Length - nl - 1];
            if (nl >= 0) Buffer.BlockCopy(body, nl + 1, data, 0, data.Length);
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in line.Split('&'))
            {
                int e = kv.IndexOf('=');
                a[HttpUtility.UrlDecode(e < 0 ? kv : kv.Substring(0, e))] = e < 0 ? "" : HttpUtility.UrlDecode(kv.Substring(e + 1));
            }
            Func<string, string> A = k => { string v; return a.TryGetValue(k, out v) ? v : ""; };
            string method = A("method"), verb = method.Split(':')[0];
            var web = TenantStore.FindWeb(site, TenantStore.PathPart(A("service_name")));
            Func<string, string> Rel = n => web.ServerRelativeUrl.TrimEnd('/') + "/" + n.TrimStart('/');
            // Only get document, put document, move document and remove documents are handled;
            // every other FrontPage RPC verb, such as open service or list documents, falls
            // through to the "not supported" error, whereas author.dll on SharePoint answers them.
            switch (verb)
            {
                case "get document":
                    {
                        var f = Find(web, Rel(A("document_name")));
                        if (f == null) { RpcError(c, method, "The file \"" + A("document_name") + "\" does not exist."); return; }
                        byte[] head = Packet(method, "<p>message=successfully retrieved document\n");
                        var all = new byte[head.Length + f.Content.Length];
                        Buffer.BlockCopy(head, 0, all, 0, head.Length);
                        Buffer.BlockCopy(f.Content, 0, all, head.Length, f.Content.Length);
                        Reply(c, 200, "application/octet-stream", all);
                        return;
                    }
                case "put document":
                    {
                        string doc = A("document"), name = Field(doc, "document_name") ?? "", meta = Field(doc, "meta_info") ?? "";
                        var ctx = Context(acct, web);
                        FileNode f;
                        try { f = File.Put(ctx, web, Rel(name), data, A("put_option").Contains("overwrite")); }
                        catch (ServerException e) { RpcError(c, method, e.Message); return; }
                        var m = meta.Trim('[', ']').Split(';');
                        for (int k = 0; k + 1 < m.Length && f.Item != null; k += 2)
                        {
                            string who = m[k + 1].Substring(m[k + 1].IndexOf('|') + 1);
                            try
                            {
                                if (m[k] == "vti_modifiedby") f.Item["Editor"] = Users.Ensure(ctx, f.Item.List.Web, who)["Id"];
                                else if (m[k] == "vti_author") f.Item["Author"] = Users.Ensure(ctx, f.Item.List.Web, who)["Id"];
                            }
                            catch (ServerException) { }
                        }
                        if (A("comment") != "") f["CheckInComment"] = A("comment");
                        if (A("keep_checked_out") == "true" && f.Int("Level") != 255)
                        {
                            var u = Users.Current(ctx, web);
                            f["LevelBeforeCheckOut"] = f["Level"] ?? "1"; f["Level"] = "255"; f["CheckOutUser"] = u["LoginName"]; f["CheckOutUserId"] = u["Id"];
                        }
                        store.Save();
                        Reply(c, 200, "application/x-vermeer-rpc", Packet(method, "<p>message=successfully put document '" + name + "' as '" + name + "'\n<p>document=\n<ul>\n<li>document_name=" + name + "\n</ul>\n"));
                        return;
                    }
                case "move document":
                    {
                        string from = Rel(A("oldUrl")), to = Rel(A("newUrl"));
                        var f = Find(web, from);
                        if (f == null) { RpcError(c, method, "The file \"" + A("oldUrl") + "\" does not exist."); return; }
                        if (Find(web, to) != null) { RpcError(c, method, "A file with the name \"" + A("newUrl") + "\" already exists."); return; }
                        int s = to.LastIndexOf('/');
                        if (f.Item != null) { f.Item["FileDirRef"] = to.Substring(0, s); f.Item["FileLeafRef"] = to.Substring(s + 1); f.Item["Modified"] = Lists.Now; }
                        else f["Url"] = to;
                        store.Save();
                        Reply(c, 200, "application/x-vermeer-rpc", Packet(method, "<p>message=successfully renamed URL '" + A("oldUrl") + "' as '" + A("newUrl") + "'\n<p>oldUrl=" + A("oldUrl") + "\n<p>newUrl=" + A("newUrl") + "\n"));
                        return;
                    }
                case "remove documents":
                    {
                        var names = A("url_list").Trim('[', ']').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        var files = names.Select(n => Find(web, Rel(n))).ToList();
                        if (files.Any(f => f == null)) { RpcError(c, method, "The file \"" + names[files.IndexOf(null)] + "\" does not exist."); return; }
                        foreach (var f in files)
                        {
                            if (f.Item != null) { f.Item.List.Items.Remove(f.Item); f.Item.List["LastItemDeletedDate"] = Lists.Now; }
                            else f.Web.Files.Remove(f);
                        }
                        store.Save();
                        Reply(c, 200, "application/x-vermeer-rpc", Packet(method, "<p>message=successfully removed documents\n<p>removed_docs=\n<ul>\n" + string.Concat(names.Select(n => "<li>document_name=" + n + "\n")) + "</ul>\n"));
                        return;
                    }
            }
            RpcError(c, method, "The method \"" + method + "\" is not supported.");
        }
    }
}
