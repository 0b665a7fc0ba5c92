// Stand-in for the SharePoint Online client library: the in-process tenant (model, XML load/save, URL lookups).
// The tenant file is named by SPO_STANDIN_TENANT; its format is described at the top of SampleTenant.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    // A model node: its scalar properties are kept as invariant strings, named as the client properties.
    internal class MNode
    {
        public Dictionary<string, string> A = new Dictionary<string, string>();
        public string this[string k]
        {
            get { string v; return A.TryGetValue(k, out v) ? v : null; }
            set { if (value == null) A.Remove(k); else A[k] = value; }
        }
        public int Int(string k) { int i; int.TryParse(this[k], out i); return i; }
        public bool Bool(string k) { return string.Equals(this[k], "true", StringComparison.OrdinalIgnoreCase) || this[k] == "1"; }
    }

    internal class Account : MNode { public string Login { get { return this["Login"]; } } public string Password { get { return this["Password"]; } } }
    internal class RoleAssignmentNode { public string Principal; public List<string> Roles = new List<string>(); }
    internal class NavNode : MNode { public List<NavNode> Children = new List<NavNode>(); }
    internal class GroupNode : MNode { public List<string> Members = new List<string>(); }
    internal class BinNode : MNode { public byte[] Content = new byte[0]; }
    internal class FieldNode { public XElement Schema; public string Name { get { return (string)Schema.Attribute("Name") ?? (string)Schema.Attribute("StaticName"); } } }
    internal class ContentTypeNode : MNode { public List<XElement> FieldRefs = new List<XElement>(); }

    internal class SecNode : MNode
    {
        public List<RoleAssignmentNode> Roles = new List<RoleAssignmentNode>();
        public bool Unique { get { return Bool("HasUniqueRoleAssignments"); } set { this["HasUniqueRoleAssignments"] = value ? "true" : "false"; } }
    }

    internal class SiteNode : MNode
    {
        public WebNode RootWeb;
        public string Url { get { return this["Url"]; } }
    }

    internal class WebNode : SecNode
    {
        public SiteNode Site; public WebNode Parent;
        public List<WebNode> Webs = new List<WebNode>();
        public List<ListNode> Lists = new List<ListNode>();
        public List<MNode> Users = new List<MNode>();
        public List<GroupNode> Groups = new List<GroupNode>();
        public List<MNode> RoleDefs = new List<MNode>();
        public List<FieldNode> Fields = new List<FieldNode>();
        public List<ContentTypeNode> ContentTypes = new List<ContentTypeNode>();
        public List<MNode> Features = new List<MNode>();
        public List<MNode> CustomActions = new List<MNode>();
        public List<MNode> ListTemplates = new List<MNode>();
        public List<NavNode> QuickLaunch = new List<NavNode>(), TopNav = new List<NavNode>();
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<FileNode> Files = new List<FileNode>();
        public MNode Regional = new MNode();
        public string ServerRelativeUrl { get { return this["ServerRelativeUrl"]; } }
        public WebNode Root { get { return Site.RootWeb; } }
        public string AbsoluteUrl { get { return TenantStore.HostPart(Site.Url) + (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl); } }
        public IEnumerable<WebNode> Tree() { yield return this; foreach (var w in Webs) foreach (var x in w.Tree()) yield return x; }
    }

    internal class ListNode : SecNode
    {
        public WebNode Web;
        public List<FieldNode> Fields = new List<FieldNode>();
        public List<MNode> Views = new List<MNode>();
        public List<ContentTypeNode> ContentTypes = new List<ContentTypeNode>();
        public List<ItemNode> Items = new List<ItemNode>();
        public List<FileNode> Forms = new List<FileNode>();
        public string RootUrl { get { return this["RootFolder"]; } }
        public int BaseTemplate { get { return Int("BaseTemplate"); } }
        public bool IsLibrary { get { return Int("BaseType") == 1; } }
    }

    internal class ItemNode : SecNode
    {
        public ListNode List;
        public FileNode File;
        public List<BinNode> Attachments = new List<BinNode>();
        public int Id { get { return Int("ID"); } }
        public bool IsFolder { get { return this["FSObjType"] == "1"; } }
        public string Dir { get { return this["FileDirRef"]; } }
        public string Leaf { get { return this["FileLeafRef"]; } }
        public string Ref { get { return Dir + "/" + Leaf; } }
    }

    internal class FileNode : BinNode
    {
        public ItemNode Item; public WebNode Web;
        public List<BinNode> Versions = new List<BinNode>();
        public List<BinNode> WebParts = new List<BinNode>();
        public string Url { get { return Item != null ? Item.Ref : this["Url"]; } }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
    }

    // Tells the web endpoints (WebEndpoints.cs) that a tenant was loaded.
    internal static partial class WebEndpoints
    {
        static partial void Start(TenantStore store);
        internal static void OnLoad(TenantStore store) { Start(store); }
    }

    internal class TenantStore : MNode
    {
        internal static readonly object Lock = new object();
        static TenantStore current;
        public string FilePath;
        DateTime stamp;
        public bool Dirty;
        public List<string> Domains = new List<string>();
        public List<Account> Accounts = new List<Account>();
        public List<SiteNode> Sites = new List<SiteNode>();
        public List<SiteNode> Deleted = new List<SiteNode>();
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        public string Name { get { return this["Name"]; } }
        public string RootUrl { get { return this["RootUrl"]; } }

        // The tenant of this process: read when the first context opens, re-read if the file changed on disk.
        internal static TenantStore Open()
        {
            lock (Lock)
            {
                string path = Environment.GetEnvironmentVariable("SPO_STANDIN_TENANT");
                if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("SPO_STANDIN_TENANT does not name a tenant file.");
                path = System.IO.Path.GetFullPath(path);
                if (current != null && current.FilePath == path && System.IO.File.GetLastWriteTimeUtc(path) == current.stamp) return current;
                bool first = current == null;
                current = Load(path);
                if (first && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("http_proxy"))) WebEndpoints.OnLoad(current);
                return current;
            }
        }

        internal static TenantStore Current { get { return current ?? Open(); } }

        // --- URLs -------------------------------------------------------------------------------
        internal static string Norm(string url)
        {
            if (url == null) return "";
            string u = url.Trim();
            int i = u.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0) u = u.Substring(i + 3);
            int q = u.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) u = u.Substring(0, q);
            return Uri.UnescapeDataString(u).TrimEnd('/').ToLowerInvariant();
        }
        internal static string HostPart(string absUrl)
        {
            int i = absUrl.IndexOf("://", StringComparison.Ordinal);
            int j = absUrl.IndexOf('/', i < 0 ? 0 : i + 3);
            return j < 0 ? absUrl : absUrl.Substring(0, j);
        }
        internal static string PathPart(string url)
        {
            string n = url ?? "";
            int i = n.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0) { int j = n.IndexOf('/', i + 3); n = j < 0 ? "/" : n.Substring(j); }
            int q = n.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) n = n.Substring(0, q);
            n = Uri.UnescapeDataString(n);
            if (!n.StartsWith("/")) n = "/" + n;
            return n.Length > 1 ? n.TrimEnd('/') : n;
        }
        internal static bool Under(string path, string root)
        {
            path = path.ToLowerInvariant(); root = root.ToLowerInvariant().TrimEnd('/');
            return path == root || path.StartsWith(root + "/") || root == "";
        }
        internal string AdminHost { get { return Norm(RootUrl).Replace(".sharepoint.com", "-admin.sharepoint.com"); } }
        internal bool IsAdminUrl(string url) { string n = Norm(url); return n == AdminHost || n.StartsWith(AdminHost + "/"); }

        internal SiteNode FindSite(string url)
        {
            string n = Norm(url);
            return Sites.Where(s => n == Norm(s.Url) || n.StartsWith(Norm(s.Url) + "/")).OrderByDescending(s => s.Url.Length).FirstOrDefault();
        }
        // The deepest web of the site whose URL is the given server-relative path or a parent of it.
        internal static WebNode FindWeb(SiteNode site, string path)
        {
            WebNode w = site.RootWeb;
            for (bool more = true; more;)
            {
                more = false;
                foreach (var s in w.Webs) if (Under(path, s.ServerRelativeUrl)) { w = s; more = true; break; }
            }
            return w;
        }
        internal WebNode ExactWeb(string url)
        {
            var s = FindSite(url); if (s == null) return null;
            var w = FindWeb(s, PathPart(url));
            return string.Equals(w.ServerRelativeUrl.TrimEnd('/'), PathPart(url).TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? w : null;
        }
        internal static ListNode FindList(WebNode web, string path)
        {
            return web.Lists.Where(l => Under(path, l.RootUrl)).OrderByDescending(l => l.RootUrl.Length).FirstOrDefault();
        }
        // File (list document or web-root file) by absolute or server-relative URL within the web.
        internal static FileNode FindFile(WebNode web, string url)
        {
            string p = PathPart(url);
            var l = FindList(web, p);
            if (l != null)
            {
                var it = l.Items.FirstOrDefault(i => i.File != null && string.Equals(i.Ref, p, StringComparison.OrdinalIgnoreCase));
                return it != null ? it.File : l.Forms.FirstOrDefault(f => string.Equals(f.Url, p, StringComparison.OrdinalIgnoreCase));
            }
            return web.Files.FirstOrDefault(f => string.Equals(f.Url, p, StringComparison.OrdinalIgnoreCase));
        }
        internal static MNode FindUser(WebNode web, string login)
        {
            string l = (login ?? "").ToLowerInvariant();
            return web.Root.Users.FirstOrDefault(u => (u["LoginName"] ?? "").ToLowerInvariant() == l || (u["LoginName"] ?? "").ToLowerInvariant().EndsWith("|" + l) || (u["Email"] ?? "").ToLowerInvariant() == l);
        }
        internal Account FindAccount(string login)
        {
            string l = (login ?? "").ToLowerInvariant();
            if (l.Contains("|")) l = l.Substring(l.LastIndexOf('|') + 1);
            return Accounts.FirstOrDefault(a => (a.Login ?? "").ToLowerInvariant() == l);
        }

        // Sign-in: returns the account, or null when login or password is wrong.
        internal Account SignIn(string login, string password)
        {
            var a = FindAccount(login);
            return a != null && a.Password == password ? a : null;
        }
        internal string IssueCookie(string login)
        {
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Cookies[token] = login; Dirty = true;
            return token;
        }

        // --- load / save ------------------------------------------------------------------------
        static void Attrs(XElement e, MNode n) { foreach (var a in e.Attributes()) n.A[XmlConvert.DecodeName(a.Name.LocalName)] = a.Value; }
        static XElement El(string name, MNode n, params object[] content)
        {
            var e = new XElement(name);
            foreach (var kv in n.A) e.SetAttributeValue(XmlConvert.EncodeLocalName(kv.Key), kv.Value);
            e.Add(content);
            return e;
        }
        static T Node<T>(XElement e) where T : MNode, new() { var n = new T(); Attrs(e, n); return n; }
        static byte[] Bin(XElement e) { var c = e.Element("Content"); string s = c != null ? c.Value : e.Nodes().OfType<XText>().Select(t => t.Value).FirstOrDefault(); return string.IsNullOrWhiteSpace(s) ? new byte[0] : Convert.FromBase64String(s.Trim()); }
        bool generated;
        string Gen(MNode n, string k) { if (string.IsNullOrEmpty(n[k])) { n[k] = Guid.NewGuid().ToString(); generated = true; } return n[k]; }

        internal static TenantStore Load(string path)
        {
            var doc = XDocument.Load(path);
            var t = new TenantStore { FilePath = path };
            var r = doc.Root;
            Attrs(r, t);
            foreach (var e in r.Elements("Domain")) t.Domains.Add((string)e.Attribute("Name"));
            foreach (var e in r.Elements("Account")) t.Accounts.Add(Node<Account>(e));
            foreach (var e in r.Elements("Cookie")) t.Cookies[(string)e.Attribute("Token")] = (string)e.Attribute("Login");
            foreach (var e in r.Elements("Site")) t.Sites.Add(t.ReadSite(e));
            foreach (var e in r.Elements("DeletedSite")) t.Deleted.Add(Node<SiteNode>(e));
            if (t.generated) t.Save(); else t.stamp = System.IO.File.GetLastWriteTimeUtc(path);
            return t;
        }

        SiteNode ReadSite(XElement e)
        {
            var s = Node<SiteNode>(e);
            Gen(s, "Id");
            s.RootWeb = ReadWeb(e.Element("Web"), s, null);
            if (s.RootWeb.RoleDefs.Count == 0) DefaultRoles(s.RootWeb);
            return s;
        }

        internal static void DefaultRoles(WebNode w)
        {
            string[] names = { "Full Control", "Design", "Edit", "Contribute", "Read", "Limited Access" };
            int[] ids = { 1073741829, 1073741828, 1073741830, 1073741827, 1073741826, 1073741825 };
            for (int i = 0; i < names.Length; i++) { var d = new MNode(); d["Id"] = ids[i].ToString(); d["Name"] = names[i]; d["Hidden"] = i == 5 ? "true" : "false"; w.RoleDefs.Add(d); }
        }

        WebNode ReadWeb(XElement e, SiteNode site, WebNode parent)
        {
            var w = Node<WebNode>(e);
            w.Site = site; w.Parent = parent;
            Gen(w, "Id");
            if (w["ServerRelativeUrl"] == null) w["ServerRelativeUrl"] = PathPart(site.Url);
            foreach (var x in e.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Regional": Attrs(x, w.Regional); break;
                    case "Property": w.Props[(string)x.Attribute("Name")] = (string)x.Attribute("Value") ?? x.Value; break;
                    case "User": { var u = Node<MNode>(x); w.Users.Add(u); break; }
                    case "Group": { var g = Node<GroupNode>(x); g.Members.AddRange(x.Elements("Member").Select(m => (string)m.Attribute("LoginName"))); w.Groups.Add(g); break; }
                    case "RoleDefinition": w.RoleDefs.Add(Node<MNode>(x)); break;
                    case "RoleAssignment": w.Roles.Add(ReadRole(x)); break;
                    case "Field": w.Fields.Add(Field(x, w)); break;
                    case "ContentType": w.ContentTypes.Add(ReadCt(x)); break;
                    case "Feature": w.Features.Add(Node<MNode>(x)); break;
                    case "CustomAction": w.CustomActions.Add(Node<MNode>(x)); break;
                    case "ListTemplate": w.ListTemplates.Add(Node<MNode>(x)); break;
                    case "QuickLaunch": w.QuickLaunch.AddRange(x.Elements("Node").Select(ReadNav)); break;
                    case "TopNavigationBar": w.TopNav.AddRange(x.Elements("Node").Select(ReadNav)); break;
                    case "File": { var f = ReadFile(x); f.Web = w; w.Files.Add(f); break; }
                    case "List": w.Lists.Add(ReadList(x, w)); break;
                    case "Web": w.Webs.Add(ReadWeb(x, site, w)); break;
                }
            }
            return w;
        }
        // A field schema; SourceID names the web (site column) or list that made it, as SharePoint writes it.
        internal static FieldNode Field(XElement x, MNode owner)
        {
            var e = new XElement(x);
            if (e.Attribute("SourceID") == null) e.SetAttributeValue("SourceID", "{" + owner["Id"] + "}");
            return new FieldNode { Schema = e };
        }
        static RoleAssignmentNode ReadRole(XElement x)
        {
            return new RoleAssignmentNode { Principal = (string)x.Attribute("Principal"), Roles = ((string)x.Attribute("Roles") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList() };
        }
        static ContentTypeNode ReadCt(XElement x) { var c = Node<ContentTypeNode>(x); c.FieldRefs.AddRange(x.Elements("FieldRef").Select(f => new XElement(f))); return c; }
        NavNode ReadNav(XElement x) { var n = Node<NavNode>(x); n.Children.AddRange(x.Elements("Node").Select(ReadNav)); return n; }
        FileNode ReadFile(XElement x)
        {
            var f = Node<FileNode>(x);
            f.Content = Bin(x);
            foreach (var v in x.Elements("Version")) { var b = Node<BinNode>(v); b.Content = Bin(v); f.Versions.Add(b); }
            foreach (var v in x.Elements("WebPart")) { var b = Node<BinNode>(v); b["Xml"] = v.Value; f.WebParts.Add(b); }
            return f;
        }
        ListNode ReadList(XElement x, WebNode w)
        {
            var l = Node<ListNode>(x);
            l.Web = w;
            Gen(l, "Id");
            foreach (var c in x.Elements())
            {
                switch (c.Name.LocalName)
                {
                    case "Field": l.Fields.Add(Field(c, l)); break;
                    case "View": { var v = Node<MNode>(c); Gen(v, "Id"); l.Views.Add(v); break; }
                    case "ContentType": l.ContentTypes.Add(ReadCt(c)); break;
                    case "RoleAssignment": l.Roles.Add(ReadRole(c)); break;
                    case "File": { var f = ReadFile(c); f.Web = w; l.Forms.Add(f); break; }
                    case "Item":
                        {
                            var it = Node<ItemNode>(c);
                            it.List = l;
                            foreach (var f in c.Elements("F")) it[(string)f.Attribute("Name")] = f.Value;
                            if (it["FileDirRef"] == null) it["FileDirRef"] = l.RootUrl;
                            if (it["FSObjType"] == null) it["FSObjType"] = "0";
                            if (it["FileLeafRef"] == null) it["FileLeafRef"] = it["ID"] + "_.000";
                            // An item without Created takes the list's Created or a fixed time in
                            // this stub, whereas SharePoint Online stamps the moment the item is
                            // added. Modified then copies that value.
                            if (it["Created"] == null) it["Created"] = l["Created"] ?? "2020-01-01T00:00:00Z";
                            if (it["Modified"] == null) it["Modified"] = it["Created"];
                            Gen(it, "UniqueId");
                            var fe = c.Element("File");
                            if (fe != null) { it.File = ReadFile(fe); it.File.Item = it; }
                            foreach (var a in c.Elements("Attachment")) { var b = Node<BinNode>(a); b.Content = Bin(a); it.Attachments.Add(b); }
                            foreach (var a in c.Elements("RoleAssignment")) it.Roles.Add(ReadRole(a));
                            l.Items.Add(it);
                            break;
                        }
                }
            }
            if (l.Forms.Count == 0) DefaultForms(l);
            return l;
        }
        // The list's form pages: in the root folder of a list, in Forms of a library.
        internal static void DefaultForms(ListNode l)
        {
            string dir = l.RootUrl + (l.IsLibrary ? "/Forms" : "");
            var names = l.Views.Select(v => v["Url"]).Where(u => u != null && u.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)).Select(u => u.Substring(dir.Length + 1))
                .Concat(new[] { "DispForm.aspx", "EditForm.aspx", l.IsLibrary ? "Upload.aspx" : "NewForm.aspx" }).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var n in names)
            {
                var f = new FileNode { Web = l.Web };
                f["Url"] = dir + "/" + n;
                f.Content = System.Text.Encoding.UTF8.GetBytes("<%@ Page language=\"C#\" MasterPageFile=\"~masterurl/default.master\" Inherits=\"Microsoft.SharePoint.WebPartPages.WebPartPage,Microsoft.SharePoint,Version=16.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c\" %>\r\n<asp:Content ContentPlaceHolderId=\"PlaceHolderMain\" runat=\"server\"><WebPartPages:WebPartZone runat=\"server\" FrameType=\"None\" ID=\"Main\" Title=\"loc:Main\" /></asp:Content>\r\n");
                l.Forms.Add(f);
            }
        }

        internal void Save()
        {
            var r = El("Tenant", this);
            foreach (var d in Domains) r.Add(new XElement("Domain", new XAttribute("Name", d)));
            foreach (var a in Accounts) r.Add(El("Account", a));
            foreach (var s in Sites) r.Add(El("Site", s, WriteWeb(s.RootWeb)));
            foreach (var s in Deleted) r.Add(El("DeletedSite", s));
            foreach (var c in Cookies) r.Add(new XElement("Cookie", new XAttribute("Token", c.Key), new XAttribute("Login", c.Value)));
            var doc = new XDocument(new XComment(" Stand-in data: a SharePoint Online tenant for the client-library stand-in (format: see SampleTenant.xml). "), r);
            string tmp = FilePath + ".tmp";
            doc.Save(tmp);
            System.IO.File.Copy(tmp, FilePath, true);
            System.IO.File.Delete(tmp);
            stamp = System.IO.File.GetLastWriteTimeUtc(FilePath);
            Dirty = false; generated = false;
        }
        static object B64(byte[] b) { return b == null || b.Length == 0 ? null : new XElement("Content", Convert.ToBase64String(b)); }
        static IEnumerable<XElement> Roles(SecNode n) { return n.Roles.Select(ra => new XElement("RoleAssignment", new XAttribute("Principal", ra.Principal ?? ""), new XAttribute("Roles", string.Join(";", ra.Roles)))); }
        static XElement Ct(ContentTypeNode c) { return El("ContentType", c, c.FieldRefs); }
        static XElement Nav(NavNode n) { return El("Node", n, n.Children.Select(Nav)); }
        static XElement WriteFile(FileNode f)
        {
            return El("File", f, B64(f.Content),
                f.Versions.Select(v => El("Version", v, B64(v.Content))),
                f.WebParts.Select(p => { var m = new MNode(); foreach (var kv in p.A) if (kv.Key != "Xml") m.A[kv.Key] = kv.Value; return El("WebPart", m, p["Xml"]); }));
        }
        static XElement WriteWeb(WebNode w)
        {
            return El("Web", w,
                El("Regional", w.Regional),
                w.Props.Select(p => new XElement("Property", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value ?? ""))),
                w.Users.Select(u => El("User", u)),
                w.Groups.Select(g => El("Group", g, g.Members.Select(m => new XElement("Member", new XAttribute("LoginName", m))))),
                w.RoleDefs.Select(d => El("RoleDefinition", d)),
                Roles(w),
                w.Fields.Select(f => f.Schema),
                w.ContentTypes.Select(Ct),
                w.Features.Select(f => El("Feature", f)),
                w.CustomActions.Select(c => El("CustomAction", c)),
                w.ListTemplates.Select(c => El("ListTemplate", c)),
                w.QuickLaunch.Count > 0 ? new XElement("QuickLaunch", w.QuickLaunch.Select(Nav)) : null,
                w.TopNav.Count > 0 ? new XElement("TopNavigationBar", w.TopNav.Select(Nav)) : null,
                w.Files.Select(WriteFile),
                w.Lists.Select(l => El("List", l,
                    l.Fields.Select(f => f.Schema),
                    l.Forms.Select(WriteFile),
                    l.Views.Select(v => El("View", v)),
                    l.ContentTypes.Select(Ct),
                    Roles(l),
                    l.Items.Select(i => El("Item", i, i.File != null ? WriteFile(i.File) : null,
                        i.Attachments.Select(a => El("Attachment", a, B64(a.Content))), Roles(i))))),
                w.Webs.Select(WriteWeb));
        }
    }
}
