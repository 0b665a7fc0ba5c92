// Stand-in for the SharePoint Online client library (Microsoft.SharePoint.Client): folders, files (versions, check-in/out,
// publishing, chunked upload, direct transfer) and attachments, over the in-process tenant.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    // A folder by URL: a list's root folder, a folder item, or a web-level folder (web root or a path above list roots).
    internal class FolderRef
    {
        public WebNode Web; public ListNode List; public ItemNode Item; public string Url;
        public override bool Equals(object o) { var f = o as FolderRef; return f != null && string.Equals(f.Url, Url, StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return Url.ToLowerInvariant().GetHashCode(); }
        public string Name { get { return Url == Web.ServerRelativeUrl ? "" : Url.Substring(Url.LastIndexOf('/') + 1); } }

        internal static FolderRef At(WebNode web, string url)
        {
            string p = TenantStore.PathPart(url);
            web = TenantStore.FindWeb(web.Site, p);
            var l = TenantStore.FindList(web, p);
            if (l != null)
            {
                if (string.Equals(p, l.RootUrl, StringComparison.OrdinalIgnoreCase)) return new FolderRef { Web = web, List = l, Url = l.RootUrl };
                var it = l.Items.FirstOrDefault(i => i.IsFolder && string.Equals(i.Ref, p, StringComparison.OrdinalIgnoreCase));
                if (it != null) return new FolderRef { Web = web, List = l, Item = it, Url = it.Ref };
                if (string.Equals(p, l.RootUrl + "/Forms", StringComparison.OrdinalIgnoreCase) && l.Forms.Any(f => TenantStore.Under(f.Url, p)) || string.Equals(p, l.RootUrl + "/Attachments", StringComparison.OrdinalIgnoreCase))
                    return new FolderRef { Web = web, List = l, Url = l.RootUrl + p.Substring(l.RootUrl.Length) };
                return null;
            }
            if (string.Equals(p, web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) || web.Lists.Any(x => TenantStore.Under(x.RootUrl, p)))
                return new FolderRef { Web = web, Url = string.Equals(p, web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) ? web.ServerRelativeUrl : p };
            return null;
        }
        static string Parent(string u) { int i = u.LastIndexOf('/'); return i <= 0 ? "/" : u.Substring(0, i); }
        public IEnumerable<FolderRef> Folders()
        {
            if (List != null)
                return List.Items.Where(i => i.IsFolder && string.Equals(i.Dir, Url, StringComparison.OrdinalIgnoreCase)).Select(i => new FolderRef { Web = Web, List = List, Item = i, Url = i.Ref })
                    .Concat(List.Forms.Select(f => Parent(f.Url)).Where(d => string.Equals(Parent(d), Url, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Select(d => new FolderRef { Web = Web, List = List, Url = d }))
                    .Concat(!List.IsLibrary && string.Equals(Url, List.RootUrl, StringComparison.OrdinalIgnoreCase) ? new[] { new FolderRef { Web = Web, List = List, Url = Url + "/Attachments" } } : new FolderRef[0]).ToList();
            var below = Web.Lists.Select(l => l.RootUrl).Where(r => TenantStore.Under(r, Url) && !string.Equals(r, Url, StringComparison.OrdinalIgnoreCase))
                .Select(r => Url.TrimEnd('/') + "/" + r.Substring(Url.TrimEnd('/').Length + 1).Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase);
            return below.Select(u => At(Web, u)).Where(f => f != null).ToList();
        }
        public IEnumerable<FileNode> Files()
        {
            if (List != null) return List.Items.Where(i => i.File != null && !i.IsFolder && string.Equals(i.Dir, Url, StringComparison.OrdinalIgnoreCase)).Select(i => i.File)
                    .Concat(List.Forms.Where(f => string.Equals(Parent(f.Url), Url, StringComparison.OrdinalIgnoreCase))).ToList();
            return Web.Files.Where(f => string.Equals(Parent(f.Url), Url, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        public MNode Props { get { return Item != null ? (MNode)Item : List != null && string.Equals(Url, List.RootUrl, StringComparison.OrdinalIgnoreCase) ? (MNode)List : Web; } }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal FolderRef F { get { return (FolderRef)Node; } }
        internal override void Fill()
        {
            var f = F;
            Bag["Name"] = f.Name; Bag["ServerRelativeUrl"] = f.Url; Bag["WelcomePage"] = f.Props["WelcomePage"] ?? "";
        }
        internal override void Apply(string name, object value) { F.Props[name] = ClientRuntimeContext.Str(value); }
        public string Name { get { return G<string>("Name"); } }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
        public string WelcomePage { get { return G<string>("WelcomePage"); } set { S("WelcomePage", value); } }
        public FileCollection Files { get { return K("Files", () => new FileCollection(Ctx, () => F)); } }
        public FolderCollection Folders { get { return K("Folders", () => new FolderCollection(Ctx, () => F)); } }
        public ListItem ListItemAllFields { get { return K("ListItemAllFields", () => new ListItem(Ctx, () => F.Item) { MayBeNull = true }); } }
        /// <summary>
        /// Update has an empty body in this stub, unlike the client library, where it queues the
        /// folder's changed properties to be sent on the next ExecuteQuery.
        /// </summary>
        public void Update() { }
        public override string ToString() { return Bag != null && Bag.ContainsKey("ServerRelativeUrl") ? (string)Bag["ServerRelativeUrl"] : base.ToString(); }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((FolderRef)n).Folders(), x => new Folder(c, x)) { }
        string Target(string url)
        {
            var f = (FolderRef)Node;
            return url.Contains("://") || url.StartsWith("/") ? TenantStore.PathPart(url) : f.Url.TrimEnd('/') + "/" + url.Trim('/');
        }
        public Folder Add(string url)
        {
            FolderRef made = null;
            Ctx.W(() =>
            {
                var f = (FolderRef)Node;
                string p = Target(url);
                made = FolderRef.At(f.Web, p);
                if (made != null) return;
                var l = TenantStore.FindList(f.Web, p);
                if (l == null) throw new ServerException("File Not Found.", -2147024894);
                int i = p.LastIndexOf('/');
                var it = Lists.NewItem(Ctx, l, p.Substring(0, i), p.Substring(i + 1), true);
                made = FolderRef.At(f.Web, it.Ref);
            });
            return new Folder(Ctx, () => made);
        }
        public Folder GetByUrl(string url)
        {
            return new Folder(Ctx, () =>
            {
                var f = (FolderRef)Node;
                var r = FolderRef.At(f.Web, Target(url));
                if (r == null) throw new ServerException("File Not Found.", -2147024894);
                return r;
            });
        }
    }

    public class File : ClientObject
    {
        static readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();
        internal File(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal FileNode Fn { get { return (FileNode)Node; } }
        internal override void Fill()
        {
            var f = Fn;
            Bag["Name"] = f.Name; Bag["ServerRelativeUrl"] = f.Url; Bag["Length"] = (long)f.Content.Length;
            Bag["Level"] = f["Level"] ?? "1"; Bag["UIVersionLabel"] = f["UIVersionLabel"] ?? "1.0";
            if (f.Item != null) { Bag["TimeCreated"] = f.Item["Created"]; Bag["TimeLastModified"] = f.Item["Modified"]; }
        }
        public string Name { get { return G<string>("Name"); } }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
        public FileLevel Level { get { return G<FileLevel>("Level"); } }
        public ListItem ListItemAllFields { get { return K("ListItemAllFields", () => new ListItem(Ctx, () => Fn.Item) { MayBeNull = true }); } }
        public FileVersionCollection Versions { get { return K("Versions", () => new FileVersionCollection(Ctx, () => Fn)); } }

        internal static byte[] Read(Stream s)
        {
            if (s == null) return new byte[0];
            var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
        }
        static int[] Ver(FileNode f) { var p = (f["UIVersionLabel"] ?? "1.0").Split('.'); return new[] { int.Parse(p[0]), p.Length > 1 ? int.Parse(p[1]) : 0 }; }
        static void Snapshot(FileNode f)
        {
            var l = f.Item == null ? null : f.Item.List;
            if (l == null || !l.Bool("EnableVersioning") || f.Content.Length == 0 && f["UIVersionLabel"] == null) return;
            var v = new BinNode { Content = f.Content };
            v["Label"] = f["UIVersionLabel"] ?? "1.0"; v["Created"] = f.Item["Modified"]; v["CreatedBy"] = f.Item["Editor"];
            f.Versions.Add(v);
        }
        // Sets the version label and level: major publishes, minor leaves a draft.
        static void Bump(FileNode f, bool major)
        {
            var v = Ver(f);
            bool fresh = f["UIVersionLabel"] == null;
            f["UIVersionLabel"] = fresh ? (major ? "1.0" : "0.1") : major ? (v[0] + 1) + ".0" : v[0] + "." + (v[1] + 1);
            f["Level"] = major ? "1" : "2";
        }
        // New content for a file (new or existing), as an upload to its list does it.
        internal static void SetContent(ClientRuntimeContext ctx, FileNode f, byte[] data)
        {
            bool fresh = f["UIVersionLabel"] == null;
            if (f.Int("Level") != 255)
            {
                if (!fresh) Snapshot(f);
                var l = f.Item == null ? null : f.Item.List;
                Bump(f, l == null || !l.Bool("EnableMinorVersions"));
            }
            f.Content = data;
            if (f.Item != null)
            {
                f.Item["Modified"] = Lists.Now; f.Item["Editor"] = Users.Current(ctx, f.Item.List.Web)["Id"];
                f.Item.List["LastItemModifiedDate"] = Lists.Now;
            }
        }
        // Creates or overwrites the file at a server-relative path of the web.
        internal static FileNode Put(ClientRuntimeContext ctx, WebNode web, string path, byte[] data, bool overwrite)
        {
            web = TenantStore.FindWeb(web.Site, path);
            var f = TenantStore.FindFile(web, path);
            if (f != null)
            {
                if (!overwrite) throw new ServerException("A file with the name " + path + " already exists. It was last modified by " + (f.Item == null ? "" : f.Item["Editor"]) + ".", -2130575257);
                SetContent(ctx, f, data);
                return f;
            }
            int i = path.LastIndexOf('/');
            string dir = path.Substring(0, i), leaf = path.Substring(i + 1);
            var folder = FolderRef.At(web, dir);
            if (folder == null) throw new ServerException("File Not Found.", -2147024894);
            f = new FileNode();
            bool form = folder.List != null && leaf.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && (folder.List.IsLibrary ? string.Equals(dir, folder.List.RootUrl + "/Forms", StringComparison.OrdinalIgnoreCase) : string.Equals(dir, folder.List.RootUrl, StringComparison.OrdinalIgnoreCase));
            if (form) { f.Web = web; f["Url"] = path; folder.List.Forms.Add(f); }
            else if (folder.List != null)
            {
                var it = Lists.NewItem(ctx, folder.List, folder.Url, leaf, false);
                it["ContentTypeId"] = folder.List.BaseTemplate == 119 ? "0x0101080088E2A7B4C41B4C5E9DB6DE4BC8F67D7B" : "0x0101";
                f.Item = it; it.File = f;
            }
            else { f.Web = web; f["Url"] = path; web.Files.Add(f); }
            SetContent(ctx, f, data);
            return f;
        }

        public void CheckOut()
        {
            Ctx.W(() =>
            {
                var f = Fn;
                if (f.Int("Level") == 255) throw new ServerException("The file \"" + f.Url + "\" is checked out for editing by " + f["CheckOutUser"] + ".", -2130575306);
                f["LevelBeforeCheckOut"] = f["Level"] ?? "1"; f["Level"] = "255";
                var u = f.Item == null ? null : Users.Current(Ctx, f.Item.List.Web);
                f["CheckOutUser"] = u == null ? "" : u["LoginName"]; f["CheckOutUserId"] = u == null ? null : u["Id"];
            });
        }
        public void CheckIn(string comment, CheckinType checkInType)
        {
            Ctx.W(() =>
            {
                var f = Fn;
                if (f.Int("Level") != 255) throw new ServerException("The file \"" + f.Url + "\" is not checked out.", -2130575305);
                EndCheckOut(f);
                if (checkInType != CheckinType.OverwriteCheckIn) { Snapshot(f); Bump(f, checkInType == CheckinType.MajorCheckIn); }
                f["CheckInComment"] = comment;
            });
        }
        static void EndCheckOut(FileNode f) { f["Level"] = f["LevelBeforeCheckOut"] ?? "1"; f["CheckOutUser"] = null; f["CheckOutUserId"] = null; f["LevelBeforeCheckOut"] = null; }
        public void Publish(string comment)
        {
            Ctx.W(() =>
            {
                var f = Fn;
                if (f.Int("Level") == 255) EndCheckOut(f);
                if (f.Int("Level") == 1) return;
                Snapshot(f); Bump(f, true); f["CheckInComment"] = comment;
            });
        }
        public void UnPublish(string comment)
        {
            Ctx.W(() =>
            {
                var f = Fn;
                if (f.Int("Level") == 255) EndCheckOut(f);
                if (f.Int("Level") != 1) return;
                var v = Ver(f); f["UIVersionLabel"] = Math.Max(0, v[0] - 1) + "." + (v[1] + 1); f["Level"] = "2"; f["CheckInComment"] = comment;
            });
        }
        public void SaveBinary(FileSaveBinaryInformation parameters)
        {
            byte[] data = parameters.Content;
            var values = parameters.FieldValues == null ? null : new Dictionary<string, object>(parameters.FieldValues);
            Ctx.W(() =>
            {
                var f = Fn;
                if (data != null) SetContent(Ctx, f, data);
                if (values != null && f.Item != null) Lists.Update(Ctx, f.Item, values);
            });
        }
        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            byte[] data = Read(stream);
            var r = new ClientResult<long>();
            Ctx.W(() => { var f = Fn; var m = new MemoryStream(); m.Write(data, 0, data.Length); lock (uploads) uploads[uploadId] = m; r.V = m.Length; });
            return r;
        }
        MemoryStream Upload(Guid id, long offset)
        {
            MemoryStream m;
            lock (uploads) if (!uploads.TryGetValue(id, out m)) throw new ServerException("The upload session " + id + " was not found.", -2147024809);
            if (m.Length != offset) throw new ServerException("The file offset " + offset + " does not match the upload session (" + m.Length + ").", -2147024809);
            return m;
        }
        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            byte[] data = Read(stream);
            var r = new ClientResult<long>();
            Ctx.W(() => { var f = Fn; var m = Upload(uploadId, fileOffset); m.Write(data, 0, data.Length); r.V = m.Length; });
            return r;
        }
        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            byte[] data = Read(stream);
            Ctx.W(() =>
            {
                var m = Upload(uploadId, fileOffset); m.Write(data, 0, data.Length);
                lock (uploads) uploads.Remove(uploadId);
                SetContent(Ctx, Fn, m.ToArray());
            });
            return this;
        }
        public WebParts.LimitedWebPartManager GetLimitedWebPartManager(WebParts.PersonalizationScope scope)
        {
            return new WebParts.LimitedWebPartManager(Ctx, () => Fn, scope);
        }

        static BinNode Binary(ClientContext context, string serverRelativeUrl, out FileNode file)
        {
            file = null;
            var site = context.ResolveSite();
            string p = TenantStore.PathPart(serverRelativeUrl);
            var web = TenantStore.FindWeb(site, p);
            file = TenantStore.FindFile(web, p);
            if (file != null) return file;
            var l = TenantStore.FindList(web, p);
            if (l == null) return null;
            var parts = p.Substring(l.RootUrl.Length).Trim('/').Split('/');
            if (parts.Length != 3 || !parts[0].Equals("Attachments", StringComparison.OrdinalIgnoreCase)) return null;
            var it = l.Items.FirstOrDefault(x => x.Id.ToString() == parts[1]);
            return it == null ? null : it.Attachments.FirstOrDefault(a => string.Equals(a["FileName"], parts[2], StringComparison.OrdinalIgnoreCase));
        }
        static void SignIn(ClientContext context)
        {
            var cred = context.Credentials as SharePointOnlineCredentials;
            if (cred == null) throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
            cred.Check(context.Store);
        }
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            lock (TenantStore.Lock)
            {
                SignIn(context);
                FileNode f;
                var b = Binary(context, serverRelativeUrl, out f);
                if (b == null) throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
                return new FileInformation(new MemoryStream(b.Content, false));
            }
        }
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            byte[] data = Read(stream);
            lock (TenantStore.Lock)
            {
                SignIn(context);
                var site = context.ResolveSite();
                string p = TenantStore.PathPart(serverRelativeUrl);
                try { Put(context, TenantStore.FindWeb(site, p), p, data, overwriteIfExists); }
                catch (ServerException e) { throw new WebException("The remote server returned an error: (409) Conflict. " + e.Message, WebExceptionStatus.ProtocolError); }
                context.Store.Save();
            }
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((FolderRef)n).Files(), x => new File(c, x)) { }
        public File Add(FileCreationInformation parameters)
        {
            byte[] data = File.Read(parameters.ContentStream);
            string url = parameters.Url; bool overwrite = parameters.Overwrite;
            FileNode made = null;
            Ctx.W(() =>
            {
                var f = (FolderRef)Node;
                string p = url.Contains("://") || url.StartsWith("/") ? TenantStore.PathPart(url) : f.Url.TrimEnd('/') + "/" + url;
                made = File.Put(Ctx, f.Web, p, data, overwrite);
            });
            return new File(Ctx, () => made);
        }
    }

    public class FileVersionCollection : ClientObject
    {
        internal FileVersionCollection(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public void DeleteAll() { Ctx.W(() => ((FileNode)Node).Versions.Clear()); }
    }

    public class Attachment : ClientObject
    {
        internal Attachment(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
    }

    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        internal AttachmentCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((ItemNode)n).Attachments, x => new Attachment(c, x)) { }
        internal override void Fill()
        {
            var it = (ItemNode)Node;
            if (it.List.IsLibrary) throw new ServerException("Column 'Attachments' does not exist. It may have been deleted by another user.", -2147024809);
            base.Fill();
            foreach (var a in Items) a.Bag["ServerRelativeUrl"] = it.List.RootUrl + "/Attachments/" + it.Id + "/" + a.Bag["FileName"];
        }
        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            byte[] data = File.Read(attachmentCreationInfo.ContentStream);
            string name = attachmentCreationInfo.FileName;
            BinNode made = null;
            Ctx.W(() =>
            {
                var it = (ItemNode)Node;
                if (it.List.IsLibrary) throw new ServerException("Column 'Attachments' does not exist. It may have been deleted by another user.", -2147024809);
                if (it.Attachments.Any(a => string.Equals(a["FileName"], name, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A file with the name " + it.List.RootUrl + "/Attachments/" + it.Id + "/" + name + " already exists.", -2130575257);
                made = new BinNode { Content = data };
                made["FileName"] = name;
                it.Attachments.Add(made);
            });
            return new Attachment(Ctx, () => made);
        }
    }
}
