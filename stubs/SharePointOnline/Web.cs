// Stand-in for the SharePoint Online client library (Microsoft.SharePoint.Client): site, web and what hangs off a web
// (regional settings, navigation, features, custom actions, users, groups, roles), over the in-process tenant.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        SiteNode S { get { return (SiteNode)Node; } }
        public string Url { get { return G<string>("Url"); } }
        public int CompatibilityLevel { get { return G("CompatibilityLevel", 15); } }
        public Web RootWeb { get { return K("RootWeb", () => new Web(Ctx, () => S.RootWeb)); } }
        public Web OpenWeb(string strUrl)
        {
            return new Web(Ctx, () =>
            {
                string path = TenantStore.PathPart(strUrl);
                var w = S.RootWeb.Tree().FirstOrDefault(x => string.Equals(x.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
                if (w == null) throw new ServerException("File Not Found.", -2147024894);
                return w;
            });
        }
    }

    public class Web : SecurableObject
    {
        internal Web(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal WebNode W { get { return (WebNode)Node; } }
        internal override void Fill()
        {
            var w = W;
            Bag["Url"] = w.AbsoluteUrl;
            Bag["HasUniqueRoleAssignments"] = w.Parent == null || w.Unique;
            RegionalSettings.LoadNow(); RegionalSettings.TimeZone.LoadNow();
            Bag["LastItemModifiedDate"] = w.Lists.Select(l => l["LastItemModifiedDate"] ?? l["Created"]).Concat(new[] { w["LastItemModifiedDate"], w["Created"] })
                .Where(x => x != null).Select(x => (DateTime)ClientRuntimeContext.Conv(x, typeof(DateTime))).DefaultIfEmpty().Max();
        }
        public bool AllowDesignerForCurrentUser { get { return G("AllowDesignerForCurrentUser", true); } }
        public bool AllowMasterPageEditingForCurrentUser { get { return G("AllowMasterPageEditingForCurrentUser", true); } }
        public bool AllowRevertFromTemplateForCurrentUser { get { return G("AllowRevertFromTemplateForCurrentUser", false); } }
        public bool AllowRssFeeds { get { return G("AllowRssFeeds", true); } }
        public DateTime Created { get { return G<DateTime>("Created"); } }
        public string CustomMasterUrl { get { return G<string>("CustomMasterUrl"); } set { S("CustomMasterUrl", value); } }
        public string Description { get { return G("Description", ""); } set { S("Description", value); } }
        public Guid Id { get { return G<Guid>("Id"); } }
        public uint Language { get { return G("Language", 1033u); } }
        public DateTime LastItemModifiedDate { get { return G<DateTime>("LastItemModifiedDate"); } }
        public string MasterUrl { get { return G<string>("MasterUrl"); } set { S("MasterUrl", value); } }
        public bool QuickLaunchEnabled { get { return G("QuickLaunchEnabled", true); } set { S("QuickLaunchEnabled", value); } }
        public bool RecycleBinEnabled { get { return G("RecycleBinEnabled", true); } }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
        public bool ShowUrlStructureForCurrentUser { get { return G("ShowUrlStructureForCurrentUser", true); } }
        public bool SyndicationEnabled { get { return G("SyndicationEnabled", true); } set { S("SyndicationEnabled", value); } }
        public string Title { get { return G("Title", ""); } set { S("Title", value); } }
        public bool TreeViewEnabled { get { return G("TreeViewEnabled", false); } set { S("TreeViewEnabled", value); } }
        public int UIVersion { get { return G("UIVersion", 15); } set { S("UIVersion", value); } }
        public bool UIVersionConfigurationEnabled { get { return G("UIVersionConfigurationEnabled", false); } set { S("UIVersionConfigurationEnabled", value); } }
        public string Url { get { return G<string>("Url"); } }
        public string WebTemplate { get { return G("WebTemplate", "STS"); } }
        /// <summary>
        /// This stub always returns a new, empty BasePermissions, whatever the user or the web,
        /// whereas the real library reports the current user's effective permissions on the web
        /// once they are loaded.
        /// </summary>
        public BasePermissions EffectiveBasePermissions { get { return new BasePermissions(); } }

        public PropertyValues AllProperties { get { return K("AllProperties", () => new PropertyValues(Ctx, () => W.Props)); } }
        public Group AssociatedMemberGroup { get { return K("AssociatedMemberGroup", () => AssocGroup("AssociatedMemberGroup", " Members")); } }
        public Group AssociatedOwnerGroup { get { return K("AssociatedOwnerGroup", () => AssocGroup("AssociatedOwnerGroup", " Owners")); } }
        public Group AssociatedVisitorGroup { get { return K("AssociatedVisitorGroup", () => AssocGroup("AssociatedVisitorGroup", " Visitors")); } }
        Group AssocGroup(string attr, string suffix)
        {
            return new Group(Ctx, () => { var w = W; string n = w.Root[attr]; return w.Root.Groups.FirstOrDefault(g => n != null ? g["Title"] == n : (g["Title"] ?? "").EndsWith(suffix)); }, true);
        }
        public ContentTypeCollection AvailableContentTypes { get { return K("AvailableContentTypes", () => new ContentTypeCollection(Ctx, () => W, n => ContentTypeCollection.BuiltIn.Concat(Chain((WebNode)n).SelectMany(x => x.ContentTypes)))); } }
        public ContentTypeCollection ContentTypes { get { return K("ContentTypes", () => new ContentTypeCollection(Ctx, () => W, n => ((WebNode)n).ContentTypes)); } }
        public FieldCollection AvailableFields { get { return K("AvailableFields", () => new FieldCollection(Ctx, () => W, n => Chain((WebNode)n).SelectMany(x => x.Fields))); } }
        public FieldCollection Fields { get { return K("Fields", () => new FieldCollection(Ctx, () => W, n => ((WebNode)n).Fields)); } }
        internal static IEnumerable<WebNode> Chain(WebNode w) { for (; w != null; w = w.Parent) yield return w; }
        public FeatureCollection Features { get { return K("Features", () => new FeatureCollection(Ctx, () => W.Features)); } }
        public FolderCollection Folders { get { return RootFolder.Folders; } }
        public Folder RootFolder { get { return K("RootFolder", () => new Folder(Ctx, () => FolderRef.At(W, W.ServerRelativeUrl))); } }
        public ListCollection Lists { get { return K("Lists", () => new ListCollection(Ctx, () => W)); } }
        public ListTemplateCollection ListTemplates { get { return K("ListTemplates", () => new ListTemplateCollection(Ctx, () => W)); } }
        public Navigation Navigation { get { return K("Navigation", () => new Navigation(Ctx, () => W)); } }
        public WebInformation ParentWeb { get { return K("ParentWeb", () => new WebInformation(Ctx, () => W.Parent)); } }
        public RegionalSettings RegionalSettings { get { return K("RegionalSettings", () => new RegionalSettings(Ctx, () => Chain(W).Select(x => x.Regional).FirstOrDefault(r => r.A.Count > 0) ?? W.Regional)); } }
        public RoleDefinitionCollection RoleDefinitions { get { return K("RoleDefinitions", () => new RoleDefinitionCollection(Ctx, () => W.Root.RoleDefs)); } }
        public GroupCollection SiteGroups { get { return K("SiteGroups", () => new GroupCollection(Ctx, () => W.Root)); } }
        public UserCollection SiteUsers { get { return K("SiteUsers", () => new UserCollection(Ctx, () => W.Root.Users)); } }
        public List SiteUserInfoList
        {
            get
            {
                return K("SiteUserInfoList", () => new List(Ctx, () =>
                {
                    var w = W;
                    var l = new ListNode { Web = w };
                    l["Title"] = "User Information List"; l["Id"] = new Guid(w.Root["Id"]).ToString(); l["BaseTemplate"] = "112"; l["BaseType"] = "0"; l["Hidden"] = "true";
                    l["RootFolder"] = w.Root.ServerRelativeUrl.TrimEnd('/') + "/_catalogs/users"; l["Created"] = w.Root["Created"];
                    return l;
                }));
            }
        }
        public UserCustomActionCollection UserCustomActions { get { return K("UserCustomActions", () => new UserCustomActionCollection(Ctx, () => W.CustomActions)); } }
        public WebCollection Webs { get { return K("Webs", () => new WebCollection(Ctx, () => W)); } }

        /// <summary>
        /// Update does nothing in this stub, whereas in the real library Web.Update queues the
        /// changed web properties so the next ExecuteQuery saves them.
        /// </summary>
        public void Update() { }
        /// <summary>
        /// This stub only records the three theme URLs on the web and ignores shareGenerated,
        /// whereas the real ApplyTheme applies the composed look to the site.
        /// </summary>
        public void ApplyTheme(string colorPaletteUrl, string fontSchemeUrl, string backgroundImageUrl, bool shareGenerated)
        {
            Ctx.W(() => { var w = W; w["ThemeUrl"] = colorPaletteUrl; w["FontSchemeUrl"] = fontSchemeUrl; w["ImageUrl"] = backgroundImageUrl; });
        }
        public User EnsureUser(string logonName)
        {
            Ctx.W(() => Users.Ensure(Ctx, W, logonName));
            return new User(Ctx, () => Users.Ensure(Ctx, W, logonName));
        }
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Ctx, () =>
            {
                var w = W;
                var f = TenantStore.FindFile(TenantStore.FindWeb(w.Site, TenantStore.PathPart(serverRelativeUrl)), serverRelativeUrl);
                if (f == null) throw new ServerException("File Not Found.", -2147024894);
                return f;
            });
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((WebNode)n).Webs, x => new Web(c, x)) { }
        public Web Add(WebCreationInformation parameters)
        {
            string url = parameters.Url, title = parameters.Title, desc = parameters.Description, tpl = parameters.WebTemplate;
            WebNode made = null;
            Ctx.W(() =>
            {
                var parent = (WebNode)Node;
                string rel = parent.ServerRelativeUrl.TrimEnd('/') + "/" + url.Trim('/');
                if (parent.Webs.Any(x => string.Equals(x.ServerRelativeUrl, rel, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("The Web site address \"" + rel + "\" is already in use.", -2147024713);
                made = Users.NewWeb(parent.Site, parent, rel, title, desc, tpl);
                parent.Webs.Add(made);
            });
            return new Web(Ctx, () => made);
        }
    }

    public class WebInformation : ClientObject
    {
        internal WebInformation(ClientRuntimeContext c, Func<object> p) : base(c, p) { MayBeNull = true; }
        public Guid Id { get { return G<Guid>("Id"); } }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
    }

    public class RegionalSettings : ClientObject
    {
        internal RegionalSettings(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public uint LocaleId { get { return G("LocaleId", 1033u); } }
        public TimeZone TimeZone { get { return K("TimeZone", () => new TimeZone(Ctx, () => Node)); } }
    }

    public class TimeZone : ClientObject
    {
        internal TimeZone(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill() { var r = (MNode)Node; Bag["Description"] = r["TimeZone"] ?? "UTC"; Bag["Id"] = r["TimeZoneId"] ?? "0"; }
        public string Description { get { return G<string>("Description"); } }
        internal static TimeZoneInfo Find(string description)
        {
            string d = (description ?? "UTC").Replace(" and ", " & ");
            return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z => z.DisplayName == d) ?? TimeZoneInfo.Utc;
        }
        internal static TimeZoneInfo Of(WebNode w)
        {
            var r = Web.Chain(w).Select(x => x.Regional).FirstOrDefault(x => x["TimeZone"] != null);
            return Find(r == null ? null : r["TimeZone"]);
        }
        public ClientResult<DateTime> LocalTimeToUTC(DateTime date)
        {
            var r = new ClientResult<DateTime>();
            Ctx.Q(() => { var n = (MNode)Node; r.V = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), Find(n["TimeZone"])), DateTimeKind.Utc); });
            return r;
        }
    }

    public class PropertyValues : ClientObject
    {
        internal PropertyValues(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill() { Bag.Clear(); foreach (var kv in (Dictionary<string, string>)Node) Bag[kv.Key] = kv.Value; }
        public Dictionary<string, object> FieldValues { get { return Bag ?? (Bag = new Dictionary<string, object>()); } }
        public object this[string propertyName]
        {
            get { object v; if (Bag == null || !Bag.TryGetValue(propertyName, out v)) v = G<object>(propertyName); return v; }
            set { S(propertyName, value); }
        }
        internal override void Apply(string name, object value) { ((Dictionary<string, string>)Node)[name] = ClientRuntimeContext.Str(value); }
    }

    public class Navigation : ClientObject
    {
        internal Navigation(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        WebNode W { get { return (WebNode)Node; } }
        internal override void Fill() { Bag["UseShared"] = W.Parent != null && W.Bool("UseShared"); }
        public bool UseShared { get { return G<bool>("UseShared"); } set { S("UseShared", value); } }
        public NavigationNodeCollection QuickLaunch { get { return K("QuickLaunch", () => new NavigationNodeCollection(Ctx, () => W.QuickLaunch)); } }
        public NavigationNodeCollection TopNavigationBar { get { return K("TopNavigationBar", () => new NavigationNodeCollection(Ctx, () => W.TopNav)); } }
    }

    public class NavigationNodeCollection : ClientObjectCollection<NavigationNode>
    {
        internal NavigationNodeCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<NavNode>)n, null) { }
        internal override IEnumerable<object> Select(object owner) { return ((List<NavNode>)owner).Cast<object>(); }
        internal override NavigationNode Make(Func<object> p) { return new NavigationNode(Ctx, p, this); }
        public NavigationNode Add(NavigationNodeCreationInformation parameters)
        {
            var n = new NavNode();
            n["Title"] = parameters.Title; n["Url"] = parameters.Url; n["IsExternal"] = parameters.IsExternal ? "true" : "false";
            bool last = parameters.AsLastNode;
            Ctx.W(() =>
            {
                var list = (List<NavNode>)Node;
                n["Id"] = (TenantStore.Current.Sites.SelectMany(s => s.RootWeb.Tree()).SelectMany(w => w.QuickLaunch.Concat(w.TopNav)).SelectMany(AllNav).Select(x => x.Int("Id")).DefaultIfEmpty(1000).Max() + 1).ToString();
                if (last) list.Add(n); else list.Insert(0, n);
            });
            return Make(() => n);
        }
        internal static IEnumerable<NavNode> AllNav(NavNode n) { yield return n; foreach (var c in n.Children) foreach (var x in AllNav(c)) yield return x; }
    }

    public class NavigationNode : ClientObject
    {
        readonly NavigationNodeCollection owner;
        internal NavigationNode(ClientRuntimeContext c, Func<object> p, NavigationNodeCollection owner) : base(c, p) { this.owner = owner; }
        NavNode Nn { get { return (NavNode)Node; } }
        public NavigationNodeCollection Children { get { return K("Children", () => new NavigationNodeCollection(Ctx, () => Nn.Children)); } }
        public int Id { get { return G<int>("Id"); } }
        public bool IsDocLib { get { return G<bool>("IsDocLib"); } }
        public bool IsExternal { get { return G<bool>("IsExternal"); } }
        public bool IsVisible { get { return G("IsVisible", true); } }
        public string Title { get { return G<string>("Title"); } }
        public string Url { get { return G<string>("Url"); } set { S("Url", value); } }
        /// <summary>
        /// Update does nothing in this stub, whereas in the real library NavigationNode.Update
        /// queues the changed node properties so the next ExecuteQuery saves them.
        /// </summary>
        public void Update() { }
        public void DeleteObject() { Ctx.W(() => ((List<NavNode>)owner.Node).Remove(Nn)); }
    }

    public class Feature : ClientObject
    {
        internal Feature(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public Guid DefinitionId { get { return G<Guid>("DefinitionId"); } }
    }

    public class FeatureCollection : ClientObjectCollection<Feature>
    {
        internal FeatureCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<MNode>)n, x => new Feature(c, x)) { }
        /// <summary>
        /// The featdefScope argument is ignored in this stub, whereas the real
        /// FeatureCollection.Add uses it to find the feature definition.
        /// </summary>
        public Feature Add(Guid featureId, bool force, FeatureDefinitionScope featdefScope)
        {
            MNode made = null;
            Ctx.W(() =>
            {
                var list = (List<MNode>)Node;
                made = list.FirstOrDefault(f => f["DefinitionId"] != null && new Guid(f["DefinitionId"]) == featureId);
                if (made != null && !force) throw new ServerException("Feature with Id '" + featureId + "' is already activated at scope.", -2146232832);
                if (made == null) { made = new MNode(); made["DefinitionId"] = featureId.ToString(); list.Add(made); }
            });
            return new Feature(Ctx, () => made);
        }
    }

    public enum FeatureDefinitionScope { None = 0, Farm = 1, Site = 2, Web = 3 }

    public class GroupCreationInformation { public string Title { get; set; } }


    public class UserCustomAction : ClientObject
    {
        internal UserCustomAction(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public string CommandUIExtension { get { return G<string>("CommandUIExtension"); } }
        public string Description { get { return G<string>("Description"); } }
        public string Group { get { return G<string>("Group"); } }
        public Guid Id { get { return G<Guid>("Id"); } }
        public string ImageUrl { get { return G<string>("ImageUrl"); } }
        public string Location { get { return G<string>("Location"); } }
        public string Name { get { return G<string>("Name"); } }
        public string RegistrationId { get { return G<string>("RegistrationId"); } }
        public UserCustomActionRegistrationType RegistrationType { get { return G<UserCustomActionRegistrationType>("RegistrationType"); } }
        public UserCustomActionScope Scope { get { return G("Scope", UserCustomActionScope.Web); } }
        public string ScriptBlock { get { return G<string>("ScriptBlock"); } }
        public string ScriptSrc { get { return G<string>("ScriptSrc"); } }
        public int Sequence { get { return G<int>("Sequence"); } }
        public string Title { get { return G<string>("Title"); } }
        public string Url { get { return G<string>("Url"); } }
        public string VersionOfUserCustomAction { get { return G("VersionOfUserCustomAction", "1.0.1.0"); } }
    }

    public class UserCustomActionCollection : ClientObjectCollection<UserCustomAction>
    {
        internal UserCustomActionCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<MNode>)n, x => new UserCustomAction(c, x)) { }
    }

    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill() { if (Node is GroupNode) Bag["LoginName"] = ((GroupNode)Node)["Title"]; }
        public int Id { get { return G<int>("Id"); } }
        public string LoginName { get { return G<string>("LoginName"); } }
        public string Title { get { return G<string>("Title"); } }
    }

    public class User : Principal
    {
        internal User(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public string Email { get { return G("Email", ""); } }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<MNode>)n, x => new User(c, x)) { }
        internal UserCollection(ClientRuntimeContext c, Func<object> p, Func<object, IEnumerable<object>> kids) : base(c, p, kids, x => new User(c, x)) { }
        public User AddUser(User user)
        {
            Ctx.W(() =>
            {
                var g = Node as GroupNode;
                if (g == null) return;
                string login = ((MNode)user.Node)["LoginName"];
                if (!g.Members.Contains(login, StringComparer.OrdinalIgnoreCase)) g.Members.Add(login);
            });
            return user;
        }
    }

    public class Group : Principal
    {
        internal Group(ClientRuntimeContext c, Func<object> p, bool mayBeNull = false) : base(c, p) { MayBeNull = mayBeNull; }
        public UserCollection Users
        {
            get { return K("Users", () => new UserCollection(Ctx, () => Node, n => { var g = (GroupNode)n; var root = Ctx.Store.Sites.Select(x => x.RootWeb).First(r => r.Groups.Contains(g)); return g.Members.Select(m => TenantStore.FindUser(root, m)).Where(u => u != null); })); }
        }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((WebNode)n).Groups, x => new Group(c, x)) { }
        public Group Add(GroupCreationInformation parameters)
        {
            string title = parameters.Title;
            GroupNode made = null;
            Ctx.W(() =>
            {
                var w = (WebNode)Node;
                if (w.Groups.Any(g => string.Equals(g["Title"], title, StringComparison.OrdinalIgnoreCase)) || w.Users.Any(u => string.Equals(u["Title"], title, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("The specified name is already in use.", -2130575293);
                made = new GroupNode();
                made["Id"] = (w.Groups.Select(g => g.Int("Id")).Concat(w.Users.Select(u => u.Int("Id"))).DefaultIfEmpty(0).Max() + 1).ToString();
                made["Title"] = title; made["OwnerTitle"] = Users.Current(Ctx, w)["Title"];
                w.Groups.Add(made);
            });
            return new Group(Ctx, () => made);
        }
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public string Name { get { return G<string>("Name"); } }
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        internal RoleDefinitionCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<MNode>)n, x => new RoleDefinition(c, x)) { }
    }

    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        internal readonly List<RoleDefinition> Local;
        internal RoleDefinitionBindingCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, null, x => new RoleDefinition(c, x)) { }
        public RoleDefinitionBindingCollection(ClientRuntimeContext context) : base(context, null, null, x => new RoleDefinition(context, x))
        {
            Local = new List<RoleDefinition>(); Items = Local; Bag = new Dictionary<string, object>();
        }
        internal override IEnumerable<object> Select(object owner)
        {
            var ra = (RoleAssignmentNode)owner;
            var defs = ((RoleAssignmentCollection.Owned)PathOwner).Web.Root.RoleDefs;
            return ra.Roles.Select(r => defs.FirstOrDefault(d => d["Name"] == r)).Where(d => d != null).Cast<object>();
        }
        internal object PathOwner;
        public void Add(RoleDefinition roleDefinition) { Local.Add(roleDefinition); }
    }

    public class RoleAssignment : ClientObject
    {
        internal RoleAssignmentCollection.Owned Where;
        internal RoleAssignment(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        RoleAssignmentNode Ra { get { return (RoleAssignmentNode)Node; } }
        public Principal Member { get { return K("Member", () => new Principal(Ctx, () => Users.FindPrincipal(Where.Web, Ra.Principal))); } }
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get { return K("RoleDefinitionBindings", () => new RoleDefinitionBindingCollection(Ctx, () => Ra) { PathOwner = Where }); } }
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        internal class Owned { public WebNode Web; }
        readonly SecurableObject owner;
        internal RoleAssignmentCollection(ClientRuntimeContext c, Func<object> p, SecurableObject owner)
            : base(c, p, n => ((SecNode)n).Roles, null) { this.owner = owner; }
        internal override IEnumerable<object> Select(object n) { return ((SecNode)n).Roles.Cast<object>(); }
        internal override void Fill()
        {
            var where = new Owned { Web = Users.WebOf((SecNode)Node) };
            var old = Items ?? new List<RoleAssignment>();
            Items = new List<RoleAssignment>();
            foreach (var r in ((SecNode)Node).Roles)
            {
                var h = old.FirstOrDefault(o => ReferenceEquals(o.N, r));
                if (h == null) { var rr = r; h = new RoleAssignment(Ctx, () => rr) { N = r }; }
                h.Where = where;
                h.LoadNow();
                Items.Add(h);
            }
        }
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            if (principal == null) throw new ArgumentNullException("principal");
            var bindings = (roleBindings.Local ?? new List<RoleDefinition>()).ToList();
            RoleAssignmentNode made = null;
            var web = new Owned();
            Ctx.W(() =>
            {
                var s = owner.Sec;
                web.Web = Users.WebOf(s);
                if (!s.Unique && !(s is WebNode && ((WebNode)s).Parent == null))
                    throw new ServerException("This operation is not allowed on an object that inherits permissions.", -2147024891);
                var p = principal.Node as MNode;
                string name = p is GroupNode ? p["Title"] : p["LoginName"];
                made = s.Roles.FirstOrDefault(r => string.Equals(r.Principal, name, StringComparison.OrdinalIgnoreCase));
                if (made == null) { made = new RoleAssignmentNode { Principal = name }; s.Roles.Add(made); }
                foreach (var b in bindings) { string rn = ((MNode)b.Node)["Name"]; if (!made.Roles.Contains(rn)) made.Roles.Add(rn); }
            });
            return new RoleAssignment(Ctx, () => made) { Where = web };
        }
    }

    // Site users: lookup, EnsureUser, the signed-in user, and new webs.
    internal static class Users
    {
        internal static WebNode WebOf(SecNode s)
        {
            var i = s as ItemNode; if (i != null) return i.List.Web;
            var l = s as ListNode; if (l != null) return l.Web;
            return (WebNode)s;
        }
        internal static MNode FindPrincipal(WebNode web, string name)
        {
            return (MNode)TenantStore.FindUser(web, name) ?? web.Root.Groups.FirstOrDefault(g => string.Equals(g["Title"], name, StringComparison.OrdinalIgnoreCase));
        }
        // EnsureUser: a login, e-mail or display name of an account, or a site group's title (backups name users
        // by display name and role assignments by group title).
        internal static MNode Ensure(ClientRuntimeContext ctx, WebNode web, string login)
        {
            var u = TenantStore.FindUser(web, login);
            if (u != null) return u;
            var g = web.Root.Groups.FirstOrDefault(x => string.Equals(x["Title"], login, StringComparison.OrdinalIgnoreCase));
            if (g != null) return g;
            var store = ctx.Store;
            var byName = web.Root.Users.Where(x => string.Equals(x["Title"], login, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0];
            var a = store.FindAccount(login) ?? store.Accounts.SingleOrDefault(x => string.Equals(x["DisplayName"], login, StringComparison.OrdinalIgnoreCase) || string.Equals(x["Email"], login, StringComparison.OrdinalIgnoreCase));
            if (a != null && (u = TenantStore.FindUser(web, a.Login)) != null) return u;
            bool claim = (login ?? "").StartsWith("c:0");
            if (a == null && !claim) throw new ServerException("The specified user " + login + " could not be found.", -2146232832);
            u = new MNode();
            var root = web.Root;
            u["Id"] = (root.Users.Select(x => x.Int("Id")).DefaultIfEmpty(9).Max() + 1).ToString();
            if (claim) { u["LoginName"] = login; u["Title"] = login; }
            else
            {
                u["LoginName"] = "i:0#.f|membership|" + a.Login.ToLowerInvariant();
                u["Email"] = a["Email"] ?? a.Login;
                u["Title"] = a["DisplayName"] ?? a.Login.Split('@')[0];
            }
            root.Users.Add(u);
            ctx.Changed = true;
            return u;
        }
        internal static MNode Current(ClientRuntimeContext ctx, WebNode web)
        {
            var c = ctx.Credentials as SharePointOnlineCredentials;
            return Ensure(ctx, web, c == null ? "c:0(.s|true" : c.UserName);
        }
        internal static WebNode NewWeb(SiteNode site, WebNode parent, string rel, string title, string desc, string template)
        {
            var w = new WebNode { Site = site, Parent = parent };
            w["ServerRelativeUrl"] = rel; w["Title"] = title ?? ""; w["Description"] = desc ?? "";
            w["WebTemplate"] = (template ?? "STS").Split('#')[0]; w["Configuration"] = (template ?? "STS#0").Contains("#") ? template.Split('#')[1] : "0";
            w["Id"] = Guid.NewGuid().ToString(); w["Created"] = ClientRuntimeContext.Str(DateTime.UtcNow); w["Language"] = "1033";
            if (parent == null) { TenantStore.DefaultRoles(w); w.Unique = true; }
            w.Lists.Add(Lists.NewList(w, "Documents", "Shared Documents", 101, ""));
            var design = Lists.NewList(w, "Composed Looks", "_catalogs/design", 124, "");
            design["Hidden"] = design["IsCatalog"] = "true";
            foreach (var f in new[] { "MasterPageUrl", "ThemeUrl", "ImageUrl", "FontSchemeUrl" })
                design.Fields.Add(TenantStore.Field(new System.Xml.Linq.XElement("Field", new System.Xml.Linq.XAttribute("Name", f), new System.Xml.Linq.XAttribute("DisplayName", f), new System.Xml.Linq.XAttribute("Type", "URL")), design));
            w.Lists.Add(design);
            var office = new ItemNode { List = design };
            office["ID"] = "1"; office["Title"] = "Office"; office["UniqueId"] = Guid.NewGuid().ToString(); office["FileDirRef"] = design.RootUrl; office["FileLeafRef"] = "1_.000"; office["FSObjType"] = "0";
            office["Created"] = office["Modified"] = w["Created"]; office["MasterPageUrl"] = "/_catalogs/masterpage/seattle.master, /_catalogs/masterpage/seattle.master";
            office["ThemeUrl"] = "/_catalogs/theme/15/palette011.spcolor, /_catalogs/theme/15/palette011.spcolor"; office["FontSchemeUrl"] = "/_catalogs/theme/15/SharePointPersonality.spfont, /_catalogs/theme/15/SharePointPersonality.spfont";
            design.Items.Add(office); design["LastItemId"] = "1";
            return w;
        }
    }
}
