// Stand-in for the SharePoint Online client library (Microsoft.SharePoint.Client): context, client objects, request queue,
// sign-in and exceptions. Requests queue on the context and run in order against the in-process tenant at ExecuteQuery.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        internal readonly List<Action> Pending = new List<Action>();
        internal TenantStore Store;
        internal bool Changed;
        readonly string url;

        public ClientRuntimeContext(string webFullUrl)
        {
            url = webFullUrl;
            RequestTimeout = 180000;
            Store = TenantStore.Open();
        }

        public string Url { get { return url; } }
        public ICredentials Credentials { get; set; }
        public int RequestTimeout { get; set; }
        public bool HasPendingRequest { get { return Pending.Count > 0; } }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        internal void Q(Action a) { Pending.Add(a); }
        internal void W(Action a) { Pending.Add(() => { Changed = true; a(); }); }

        /// <summary>
        /// Each retrieval here loads every stored attribute of each object it reaches, so
        /// properties that were never requested become available too. The real library returns only
        /// the requested properties.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
            Q(() =>
            {
                clientObject.LoadNow();
                if (clientObject.IsNull) return;
                foreach (var r in retrievals) Walk(r.Body, clientObject);
            });
        }

        // Loads what a retrieval expression names: scalars come with their object, child objects and collections are loaded.
        static object Walk(Expression e, ClientObject root)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked) e = ((UnaryExpression)e).Operand;
            if (e is ParameterExpression) return root;
            var m = e as MemberExpression;
            if (m != null)
            {
                var owner = Walk(m.Expression, root) as ClientObject;
                if (owner == null) return null;
                var p = m.Member as PropertyInfo;
                if (p != null && typeof(ClientObject).IsAssignableFrom(p.PropertyType))
                {
                    var child = (ClientObject)p.GetValue(owner, null);
                    if (child != null) child.LoadNow();
                    return child;
                }
                owner.LoadNow();
                return null;
            }
            var c = e as MethodCallExpression;
            if (c != null && c.Object != null)
            {
                var owner = Walk(c.Object, root) as ClientObject;
                if (owner != null) owner.LoadNow();
            }
            return null;
        }

        /// <summary>
        /// Nothing goes over the network here. The request object is built only to pass to
        /// ExecutingWebRequest handlers, and the queued operations then run against the in-process
        /// tenant. The real library posts the batch to the server.
        /// </summary>
        public virtual void ExecuteQuery()
        {
            HttpWebRequest request = null;
            try { request = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery"); } catch (UriFormatException) { }
            var h = ExecutingWebRequest;
            if (h != null && request != null) h(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            var ops = Pending.ToArray();
            Pending.Clear();
            lock (TenantStore.Lock)
            {
                var cred = Credentials as SharePointOnlineCredentials;
                // In this stub, any credentials other than SharePointOnlineCredentials, including
                // none, give 401. The real library passes whatever ICredentials it is given on to
                // the web request.
                if (cred == null) throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
                cred.Check(Store);
                // A URL with no web answers 403, the failure the restore's climb to the parent web expects.
                if (!Store.IsAdminUrl(url) && Store.ExactWeb(url) == null)
                    throw new WebException("The remote server returned an error: (403) Forbidden.", WebExceptionStatus.ProtocolError);
                Changed = false;
                try
                {
                    foreach (var op in ops) op();
                }
                finally
                {
                    if (Changed || Store.Dirty) Store.Save();
                }
            }
        }

        public void Dispose() { Pending.Clear(); }

        // --- shared helpers ---
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static string Str(object v)
        {
            if (v == null) return null;
            if (v is DateTime) { var d = (DateTime)v; if (d.Kind == DateTimeKind.Local) d = d.ToUniversalTime(); return d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv); }
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is Enum) return Convert.ToInt64(v).ToString(Inv);
            var lv = v as FieldLookupValue;
            if (lv != null) return lv.LookupId.ToString(Inv);
            var arr = v as FieldLookupValue[];
            if (arr != null) return string.Join(";#", arr.Select(x => x.LookupId.ToString(Inv)));
            return Convert.ToString(v, Inv);
        }
        internal static object Conv(object v, Type t)
        {
            if (v == null || (v is string && (string)v == "" && t != typeof(string))) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            string s = v as string ?? Str(v);
            if (t.IsEnum) return Enum.ToObject(t, long.Parse(s, Inv));
            if (t == typeof(Guid)) return new Guid(s);
            if (t == typeof(DateTime)) return DateTime.SpecifyKind(DateTime.Parse(s, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), DateTimeKind.Utc);
            if (t == typeof(bool)) return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(object)) return s;
            return Convert.ChangeType(s, t, Inv);
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        Web web; Site site;
        public ClientContext(string webFullUrl) : base(webFullUrl) { }
        public Web Web { get { return web ?? (web = new Web(this, ResolveWeb)); } }
        public Site Site { get { return site ?? (site = new Site(this, () => ResolveSite())); } }
        public override void ExecuteQuery() { base.ExecuteQuery(); }

        internal SiteNode ResolveSite()
        {
            var s = Store.FindSite(Url);
            if (s == null) throw new ServerException("Cannot contact site at the specified URL " + Url + ".", -2147024894);
            return s;
        }
        object ResolveWeb()
        {
            var w = Store.ExactWeb(Url);
            if (w == null) { ResolveSite(); throw new ServerException("File Not Found.", -2147024894); }
            return w;
        }
    }

    public class ClientObject
    {
        internal ClientRuntimeContext Ctx;
        internal Func<object> PathFn;
        internal object N;
        internal Dictionary<string, object> Bag;
        internal bool IsNull;
        Dictionary<string, object> kids;

        internal ClientObject(ClientRuntimeContext ctx, Func<object> path) { Ctx = ctx; PathFn = path; }

        public object Tag { get; set; }
        public ClientObject TypedObject { get { return this; } }
        public bool IsPropertyAvailable(string propertyName) { return Bag != null && Bag.ContainsKey(propertyName); }
        public bool IsObjectPropertyInstantiated(string propertyName)
        {
            object k; return kids != null && kids.TryGetValue(propertyName, out k) && ((ClientObject)k).Bag != null;
        }

        internal bool MayBeNull;
        internal object Node
        {
            get
            {
                if (N == null && PathFn != null) N = PathFn();
                if (N == null) throw new ServerException("The object does not exist or has been deleted.", -2146232832);
                return N;
            }
        }

        internal void LoadNow()
        {
            if (MayBeNull && N == null) { N = PathFn(); if (N == null) { IsNull = true; Bag = new Dictionary<string, object>(); return; } }
            var n = Node;
            if (Bag == null) Bag = new Dictionary<string, object>();
            var m = n as MNode;
            if (m != null) foreach (var kv in m.A) Bag[kv.Key] = kv.Value;
            Fill();
        }
        internal virtual void Fill() { }

        internal T G<T>(string name) { return G(name, default(T)); }
        internal T G<T>(string name, T def)
        {
            if (IsNull) throw new ServerObjectNullReferenceException();
            if (Bag == null) throw new PropertyOrFieldNotInitializedException("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.");
            object v;
            if (!Bag.TryGetValue(name, out v) || v == null) return def;
            return (T)ClientRuntimeContext.Conv(v, typeof(T));
        }
        // A property set on the client: visible at once, written to the tenant in queue order.
        internal void S(string name, object value)
        {
            if (Bag == null) Bag = new Dictionary<string, object>();
            Bag[name] = value;
            Ctx.W(() => Apply(name, value));
        }
        internal virtual void Apply(string name, object value) { ((MNode)Node)[name] = ClientRuntimeContext.Str(value); }

        internal T K<T>(string name, Func<T> make)
        {
            if (kids == null) kids = new Dictionary<string, object>();
            object k;
            if (!kids.TryGetValue(name, out k)) kids[name] = k = make();
            return (T)k;
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        internal List<T> Items;
        readonly Func<object, IEnumerable<object>> children;
        readonly Func<Func<object>, T> wrap;

        internal ClientObjectCollection(ClientRuntimeContext ctx, Func<object> owner, Func<object, IEnumerable<object>> children, Func<Func<object>, T> wrap)
            : base(ctx, owner) { this.children = children; this.wrap = wrap; }

        internal virtual IEnumerable<object> Select(object owner) { return children(owner); }
        internal override void Fill()
        {
            var old = Items ?? new List<T>();
            Items = new List<T>();
            foreach (var c in Select(Node).ToList())
            {
                var h = old.FirstOrDefault(o => Equals(o.N, c));
                if (h == null) { var cc = c; h = Make(() => cc); h.N = c; }
                h.LoadNow();
                Items.Add(h);
            }
        }
        internal virtual T Make(Func<object> path) { return wrap(path); }
        List<T> Loaded()
        {
            if (Items == null) throw new CollectionNotInitializedException("The collection has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.");
            return Items;
        }
        public int Count { get { return Loaded().Count; } }
        public T this[int index] { get { return Loaded()[index]; } }
        public IEnumerator<T> GetEnumerator() { return Loaded().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SecurableObject : ClientObject
    {
        internal SecurableObject(ClientRuntimeContext ctx, Func<object> path) : base(ctx, path) { }
        internal SecNode Sec { get { return (SecNode)Node; } }
        public bool HasUniqueRoleAssignments { get { return G<bool>("HasUniqueRoleAssignments"); } }
        public RoleAssignmentCollection RoleAssignments { get { return K("RoleAssignments", () => new RoleAssignmentCollection(Ctx, () => Effective(Sec), this)); } }
        // The node whose role assignments apply: the object itself when unique, else the nearest unique parent.
        internal static SecNode Effective(SecNode s)
        {
            while (!s.Unique)
            {
                var i = s as ItemNode; var l = s as ListNode; var w = s as WebNode;
                if (i != null) s = i.List; else if (l != null) s = l.Web; else if (w != null && w.Parent != null) s = w.Parent; else break;
            }
            return s;
        }
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            Ctx.W(() =>
            {
                var s = Sec;
                if (s.Unique) return;
                var from = Effective(s);
                s.Roles = copyRoleAssignments ? from.Roles.Select(r => new RoleAssignmentNode { Principal = r.Principal, Roles = r.Roles.ToList() }).ToList() : new List<RoleAssignmentNode>();
                s.Unique = true;
            });
        }
        public void ResetRoleInheritance() { Ctx.W(() => { var s = Sec; var w = s as WebNode; if (w != null && w.Parent == null) return; s.Roles.Clear(); s.Unique = false; }); }
    }

    public class ClientResult<T>
    {
        internal T V;
        public T Value { get { return V; } }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request) { WebRequest = request; }
        public HttpWebRequest WebRequest { get; private set; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        readonly string password;
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            if (username == null) throw new ArgumentNullException("username");
            if (password == null) throw new ArgumentNullException("password");
            UserName = username;
            IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(password);
            try { this.password = Marshal.PtrToStringUni(p); } finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
        }
        public string UserName { get; private set; }
        public NetworkCredential GetCredential(Uri uri, string authType) { return new NetworkCredential(UserName, password); }

        internal Account Check(TenantStore store)
        {
            var a = store.SignIn(UserName, password);
            if (a == null) throw new IdcrlException("The sign-in name or password does not match one in the Microsoft account system.", -2147186655);
            return a;
        }
        /// <summary>
        /// The cookie comes from the in-process tenant store, not from the Microsoft sign-in
        /// service that the real class calls.
        /// </summary>
        public string GetAuthenticationCookie(Uri url)
        {
            var store = TenantStore.Open();
            lock (TenantStore.Lock)
            {
                var a = Check(store);
                string token = store.IssueCookie(a.Login);
                store.Save();
                return "SPOIDCRL=" + token;
            }
        }
    }

    public class ClientRequestException : Exception { public ClientRequestException(string message) : base(message) { } }
    public class PropertyOrFieldNotInitializedException : ClientRequestException { public PropertyOrFieldNotInitializedException(string message) : base(message) { } }
    public class CollectionNotInitializedException : ClientRequestException { public CollectionNotInitializedException(string message) : base(message) { } }
    public class ServerException : Exception
    {
        public ServerException(string message, int code) : base(message) { ServerErrorCode = code; }
        public int ServerErrorCode { get; private set; }
    }
    public class ServerObjectNullReferenceException : ClientRequestException
    {
        public ServerObjectNullReferenceException() : base("The property or field has not been initialized. The server object is null.") { }
    }
    public class IdcrlException : Exception
    {
        public IdcrlException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// Only two of the real enum's flags are declared here.
    /// </summary>
    public enum AddFieldOptions { DefaultValue = 0, AddFieldToDefaultView = 16 }
    public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }
    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }
    public enum FileSystemObjectType { File = 0, Folder = 1 }
    /// <summary>
    /// Only two list template types are declared here, far fewer than the real enum holds.
    /// </summary>
    public enum ListTemplateType { DiscussionBoard = 108, WebPageLibrary = 119 }
    public enum UserCustomActionRegistrationType { None = 0, List = 1, ContentType = 2, ProgId = 3, FileType = 4 }
    public enum UserCustomActionScope { Unknown = 0, Site = 2, Web = 3, List = 4 }

    /// <summary>
    /// The real class also has FolderServerRelativeUrl and DatesInUtc, which this stub leaves out.
    /// </summary>
    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }
    /// <summary>
    /// PagingInfo is an internal field here, so callers cannot read or set it. In the real class it
    /// is a public property.
    /// </summary>
    public class ListItemCollectionPosition { internal string PagingInfo; }
    public class WebCreationInformation { public string Description { get; set; } public string Title { get; set; } public string Url { get; set; } public string WebTemplate { get; set; } }
    public class FileCreationInformation { public System.IO.Stream ContentStream { get; set; } public bool Overwrite { get; set; } public string Url { get; set; } }
    public class FileSaveBinaryInformation { public byte[] Content { get; set; } public Dictionary<string, object> FieldValues { get; set; } }
    public class ListItemCreationInformation { public string FolderUrl { get; set; } public string LeafName { get; set; } public FileSystemObjectType UnderlyingObjectType { get; set; } }
    public class AttachmentCreationInformation { public System.IO.Stream ContentStream { get; set; } public string FileName { get; set; } }
    public class NavigationNodeCreationInformation { public bool AsLastNode { get; set; } public bool IsExternal { get; set; } public string Title { get; set; } public string Url { get; set; } }
    /// <summary>
    /// LookupValue is an internal field here. The real class exposes it as a public property.
    /// </summary>
    public class FieldLookupValue { public int LookupId { get; set; } internal string LookupValue; }
    public class FieldUserValue : FieldLookupValue { }
    public class FileInformation { internal FileInformation(System.IO.Stream s) { Stream = s; } public System.IO.Stream Stream { get; private set; } }
    /// <summary>
    /// This stub is empty. The real class offers Set, Clear and Has for individual permission
    /// kinds.
    /// </summary>
    public class BasePermissions { }
}

