// Stand-in for the SharePoint Online client library (Microsoft.SharePoint.Client): lists, fields, views, list templates,
// content types and list items (with the built-in fields computed as SharePoint does), over the in-process tenant.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class List : SecurableObject
    {
        internal List(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal ListNode L { get { return (ListNode)Node; } }
        internal override void Fill()
        {
            var l = L;
            Bag["ParentWebUrl"] = l.Web.ServerRelativeUrl;
            Bag["ItemCount"] = l.Items.Count;
            Bag["HasUniqueRoleAssignments"] = l.Unique;
            if (l["LastItemModifiedDate"] == null) Bag["LastItemModifiedDate"] = l["Created"];
            if (l["LastItemDeletedDate"] == null) Bag["LastItemDeletedDate"] = l["Created"];
            Bag["SchemaXml"] = new XElement("List", new XAttribute("ID", "{" + l["Id"] + "}"), new XAttribute("Title", l["Title"] ?? ""),
                new XAttribute("RootFolder", l.RootUrl), new XAttribute("BaseType", l.Int("BaseType")), new XAttribute("ServerTemplate", l.BaseTemplate),
                new XAttribute("FeatureId", "{" + (l["TemplateFeatureId"] ?? Lists.Templates.Where(t => t.Int("ListTemplateTypeKind") == l.BaseTemplate).Select(t => t["FeatureId"]).FirstOrDefault() ?? Guid.Empty.ToString()) + "}"),
                new XAttribute("Description", l["Description"] ?? ""), new XAttribute("EnableVersioning", l.Bool("EnableVersioning") ? "TRUE" : "FALSE"),
                new XAttribute("EnableMinorVersions", l.Bool("EnableMinorVersions") ? "TRUE" : "FALSE"), new XAttribute("Version", l["Version"] ?? "1"),
                new XAttribute("Direction", l["Direction"] ?? "none"), new XAttribute("AllowMultiResponses", l["AllowMultiResponses"] ?? "False"),
                new XAttribute("ShowUser", l["ShowUser"] ?? "True")).ToString(SaveOptions.DisableFormatting);
        }
        public int BaseTemplate { get { return G<int>("BaseTemplate"); } }
        public DateTime Created { get { return G<DateTime>("Created"); } }
        public string Description { get { return G("Description", ""); } }
        public bool EnableMinorVersions { get { return G<bool>("EnableMinorVersions"); } }
        public bool EnableVersioning { get { return G<bool>("EnableVersioning"); } set { S("EnableVersioning", value); } }
        public bool Hidden { get { return G<bool>("Hidden"); } }
        public Guid Id { get { return G<Guid>("Id"); } }
        public string ImageUrl { get { return G("ImageUrl", BaseTemplate == 101 ? "/_layouts/15/images/itdl.png?rev=44" : "/_layouts/15/images/itgen.png?rev=44"); } }
        public bool IsCatalog { get { return G<bool>("IsCatalog"); } }
        public int ItemCount { get { return G<int>("ItemCount"); } }
        public DateTime LastItemDeletedDate { get { return G<DateTime>("LastItemDeletedDate"); } }
        public DateTime LastItemModifiedDate { get { return G<DateTime>("LastItemModifiedDate"); } }
        public string ParentWebUrl { get { return G<string>("ParentWebUrl"); } }
        public string SchemaXml { get { return G<string>("SchemaXml"); } }
        public string Title { get { return G<string>("Title"); } set { S("Title", value); } }
        public View DefaultView { get { return K("DefaultView", () => new View(Ctx, () => L.Views.FirstOrDefault(v => v.Bool("DefaultView")) ?? L.Views.FirstOrDefault())); } }
        public FieldCollection Fields { get { return K("Fields", () => new FieldCollection(Ctx, () => L, n => Lists.AllFields((ListNode)n))); } }
        public Folder RootFolder { get { return K("RootFolder", () => new Folder(Ctx, () => FolderRef.At(L.Web, L.RootUrl))); } }
        public ViewCollection Views { get { return K("Views", () => new ViewCollection(Ctx, () => L.Views)); } }
        /// <summary>
        /// Update has an empty body in this stub. In CSOM, List.Update queues the changed list
        /// properties, and SharePoint saves them only when ExecuteQuery runs after that call.
        /// </summary>
        public void Update() { }
        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Ctx, () => L, query.ViewXml, query.ListItemCollectionPosition);
        }
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            string folder = parameters.FolderUrl, leaf = parameters.LeafName;
            bool isFolder = parameters.UnderlyingObjectType == FileSystemObjectType.Folder;
            ItemNode made = null;
            Ctx.W(() =>
            {
                var l = L;
                string dir = string.IsNullOrEmpty(folder) ? l.RootUrl : TenantStore.PathPart(folder);
                if (!TenantStore.Under(dir, l.RootUrl)) dir = l.RootUrl + "/" + folder.Trim('/');
                made = Lists.NewItem(Ctx, l, dir, isFolder ? leaf : null, isFolder);
            });
            return new ListItem(Ctx, () => made) { Bag = new Dictionary<string, object>() };
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((WebNode)n).Lists, x => new List(c, x)) { }
        public List GetById(Guid id)
        {
            return new List(Ctx, () => ((WebNode)Node).Lists.FirstOrDefault(l => new Guid(l["Id"]) == id) ?? NotFound(id.ToString()));
        }
        public List GetByTitle(string title)
        {
            return new List(Ctx, () => ((WebNode)Node).Lists.FirstOrDefault(l => string.Equals(l["Title"], title, StringComparison.OrdinalIgnoreCase)) ?? NotFound(title));
        }
        public List Add(ListCreationInformation parameters)
        {
            string title = parameters.Title, desc = parameters.Description, url = parameters.Url; int template = parameters.TemplateType; Guid feature = parameters.TemplateFeatureId;
            ListNode made = null;
            Ctx.W(() =>
            {
                var w = (WebNode)Node;
                if (w.Lists.Any(l => string.Equals(l["Title"], title, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.", -2130575342);
                string u = string.IsNullOrEmpty(url) ? (Lists.BaseTypeOf(template) == 1 ? "" : "Lists/") + title.Replace(" ", "") : url.Contains("://") || url.StartsWith("/") ? TenantStore.PathPart(url).Substring(w.ServerRelativeUrl.TrimEnd('/').Length + 1) : url;
                if (w.Lists.Any(l => string.Equals(l.RootUrl, w.ServerRelativeUrl.TrimEnd('/') + "/" + u.Trim('/'), StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A list, survey, discussion board, or document library with the specified URL already exists in this Web site.", -2130575342);
                made = Lists.NewList(w, title, u, template, desc);
                if (feature != Guid.Empty) made["TemplateFeatureId"] = feature.ToString();
                w.Lists.Add(made);
            });
            return new List(Ctx, () => made);
        }
        ListNode NotFound(string what)
        {
            throw new ServerException("List '" + what + "' does not exist at site with URL '" + ((WebNode)Node).AbsoluteUrl + "'.", -2130575322);
        }
    }

    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill()
        {
            var s = ((FieldNode)Node).Schema;
            foreach (var a in s.Attributes()) Bag[a.Name.LocalName] = a.Value;
            Bag["InternalName"] = (string)s.Attribute("Name");
            Bag["StaticName"] = (string)s.Attribute("StaticName") ?? (string)s.Attribute("Name");
            Bag["Title"] = (string)s.Attribute("DisplayName");
            Bag["Id"] = (string)s.Attribute("ID");
            Bag["TypeAsString"] = (string)s.Attribute("Type");
            Bag["SchemaXml"] = s.ToString(SaveOptions.DisableFormatting);
        }
        internal override void Apply(string name, object value)
        {
            ((FieldNode)Node).Schema.SetAttributeValue(name == "Title" ? "DisplayName" : name, ClientRuntimeContext.Str(value));
        }
        public string InternalName { get { return G<string>("InternalName"); } }
        public string SchemaXml { get { return G<string>("SchemaXml"); } }
        public string StaticName { get { return G<string>("StaticName"); } }
        public string Title { get { return G<string>("Title"); } set { S("Title", value); } }
        /// <summary>
        /// Update has an empty body here. In CSOM, Field.Update queues the field's changed
        /// properties to be saved at the next ExecuteQuery.
        /// </summary>
        public void Update() { }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext c, Func<object> p, Func<object, IEnumerable<object>> kids) : base(c, p, kids, x => new Field(c, x)) { }
        internal override void Fill()
        {
            base.Fill();
            Bag["SchemaXml"] = "<Fields>" + string.Concat(Items.Select(f => f.SchemaXml)) + "</Fields>";
        }
        public string SchemaXml { get { return G<string>("SchemaXml"); } }
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            FieldNode made = null;
            Ctx.W(() =>
            {
                var owner = Node;
                var web = owner as WebNode; var list = owner as ListNode;
                var s = XElement.Parse(schemaXml);
                string display = (string)s.Attribute("DisplayName") ?? (string)s.Attribute("Name") ?? (string)s.Attribute("StaticName");
                string name = (string)s.Attribute("Name") ?? (string)s.Attribute("StaticName");
                if (string.IsNullOrEmpty(name)) name = Lists.Encode(display);
                var existing = list != null ? Lists.AllFields(list).Cast<FieldNode>().Select(f => f.Name) : Web.Chain(web).SelectMany(w => w.Fields).Select(f => f.Name);
                string baseName = name;
                for (int i = 0; existing.Contains(name, StringComparer.OrdinalIgnoreCase); i++) name = baseName + i;
                string id = (string)s.Attribute("ID");
                if (string.IsNullOrEmpty(id)) id = "{" + Guid.NewGuid() + "}";
                var all = list != null ? list.Web.Site.RootWeb.Tree().SelectMany(w => w.Lists.SelectMany(x => x.Fields).Concat(w.Fields)) : Web.Chain(web).SelectMany(w => w.Fields);
                if (list == null && all.Any(f => string.Equals((string)f.Schema.Attribute("ID"), id, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A duplicate field name \"" + name + "\" was found.", -2130575340);
                s.SetAttributeValue("ID", id); s.SetAttributeValue("Name", name); s.SetAttributeValue("StaticName", name); s.SetAttributeValue("DisplayName", display);
                if (s.Attribute("Type") == null) s.SetAttributeValue("Type", "Text");
                made = TenantStore.Field(s, list ?? (MNode)web);
                if (list != null)
                {
                    list.Fields.Add(made);
                    // Of the AddFieldOptions flags, only AddFieldToDefaultView is read here. The
                    // others, such as AddToDefaultContentType and AddToAllContentTypes, link the
                    // new field into the list's content types in SharePoint. This stub ignores
                    // them, so no content type gains a field reference through this call.
                    if (addToDefaultView || (options & AddFieldOptions.AddFieldToDefaultView) != 0)
                    {
                        var v = list.Views.FirstOrDefault(x => x.Bool("DefaultView")) ?? list.Views.FirstOrDefault();
                        if (v != null) v["ViewFields"] = string.IsNullOrEmpty(v["ViewFields"]) ? name : v["ViewFields"] + ";" + name;
                    }
                }
                else web.Fields.Add(made);
            });
            return new Field(Ctx, () => made);
        }
    }

    public class View : ClientObject
    {
        internal View(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill() { Bag["ServerRelativeUrl"] = ((MNode)Node)["Url"]; }
        public Guid Id { get { return G<Guid>("Id"); } }
        public string ServerRelativeUrl { get { return G<string>("ServerRelativeUrl"); } }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        internal ViewCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => (List<MNode>)n, x => new View(c, x)) { }
    }

    public class ListTemplate : ClientObject
    {
        internal ListTemplate(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public bool AllowsFolderCreation { get { return G("AllowsFolderCreation", true); } }
        public BaseType BaseType { get { return G<BaseType>("BaseType"); } }
        public string Description { get { return G("Description", ""); } }
        public Guid FeatureId { get { return G<Guid>("FeatureId"); } }
        public bool Hidden { get { return G<bool>("Hidden"); } }
        public string ImageUrl { get { return G("ImageUrl", "/_layouts/15/images/itgen.png?rev=44"); } }
        public string InternalName { get { return G<string>("InternalName"); } }
        public bool IsCustomTemplate { get { return G<bool>("IsCustomTemplate"); } }
        public int ListTemplateTypeKind { get { return G<int>("ListTemplateTypeKind"); } }
        public string Name { get { return G<string>("Name"); } }
        public bool OnQuickLaunch { get { return G<bool>("OnQuickLaunch"); } }
        public bool Unique { get { return G<bool>("Unique"); } }
    }

    public class ListTemplateCollection : ClientObjectCollection<ListTemplate>
    {
        internal ListTemplateCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => Lists.Templates.Concat(((WebNode)n).Root.ListTemplates), x => new ListTemplate(c, x)) { }
    }

    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill()
        {
            var ct = (ContentTypeNode)Node;
            Bag["SchemaXml"] = new XElement("ContentType", ct.A.Select(a => new XAttribute(a.Key, a.Value)), new XElement("FieldRefs", ct.FieldRefs)).ToString(SaveOptions.DisableFormatting);
        }
        public string Name { get { return G<string>("Name"); } }
        public string SchemaXml { get { return G<string>("SchemaXml"); } }
        public FieldLinkCollection FieldLinks { get { return K("FieldLinks", () => new FieldLinkCollection(Ctx, () => Node)); } }
        /// <summary>
        /// Both the body and the updateChildren argument are ignored in this stub. In CSOM, Update
        /// queues the content type's changes, and passing true also pushes them down to the content
        /// types that inherit from it.
        /// </summary>
        public void Update(bool updateChildren) { }
    }

    public class FieldLink : ClientObject
    {
        internal FieldLink(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill() { var x = (XElement)Node; Bag["Name"] = (string)x.Attribute("Name"); }
        public string Name { get { return G<string>("Name"); } }
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        internal FieldLinkCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((ContentTypeNode)n).FieldRefs, x => new FieldLink(c, x)) { }
        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            var field = parameters.Field;
            XElement made = null;
            Ctx.W(() =>
            {
                var ct = (ContentTypeNode)Node; var f = (FieldNode)field.Node;
                made = ct.FieldRefs.FirstOrDefault(r => (string)r.Attribute("Name") == f.Name);
                if (made == null) { made = new XElement("FieldRef", new XAttribute("ID", (string)f.Schema.Attribute("ID")), new XAttribute("Name", f.Name)); ct.FieldRefs.Add(made); }
            });
            return new FieldLink(Ctx, () => made);
        }
    }

    public class FieldLinkCreationInformation { public Field Field { get; set; } }
    public class ContentTypeCreationInformation { public string Id { get; set; } public string Name { get; set; } public string Description { get; set; } public string Group { get; set; } }
    public class ListCreationInformation { public string Title { get; set; } public string Description { get; set; } public int TemplateType { get; set; } public string Url { get; set; } public Guid TemplateFeatureId { get; set; } }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientRuntimeContext c, Func<object> p, Func<object, IEnumerable<object>> kids) : base(c, p, kids, x => new ContentType(c, x)) { }
        internal static readonly List<ContentTypeNode> BuiltIn = new[] { Ct("0x01", "Item", "Title"), Ct("0x0101", "Document", "FileLeafRef", "Title"), Ct("0x0120", "Folder", "FileLeafRef"), Ct("0x012002", "Discussion", "Title", "Body"), Ct("0x0107", "Message", "Body") }.ToList();
        static ContentTypeNode Ct(string id, string name, params string[] fields)
        {
            var n = new ContentTypeNode(); n["ID"] = id; n["Name"] = name; n["Group"] = "_Hidden"; n["Description"] = "";
            n.FieldRefs.AddRange(fields.Select(f => new XElement("FieldRef", new XAttribute("Name", f))));
            return n;
        }
        public ContentType Add(ContentTypeCreationInformation parameters)
        {
            string id = parameters.Id, name = parameters.Name, desc = parameters.Description, group = parameters.Group;
            ContentTypeNode made = null;
            Ctx.W(() =>
            {
                var w = (WebNode)Node;
                var all = BuiltIn.Concat(Web.Chain(w).SelectMany(x => x.ContentTypes)).ToList();
                if (all.Any(c => string.Equals(c["Name"], name, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(id) && string.Equals(c["ID"], id, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A duplicate content type \"" + name + "\" was found.", -2146233088);
                string ctId = string.IsNullOrEmpty(id) ? "0x0100" + Guid.NewGuid().ToString("N").ToUpperInvariant() : id;
                var parent = all.Where(c => ctId.StartsWith(c["ID"], StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c["ID"].Length).FirstOrDefault();
                made = new ContentTypeNode();
                made["ID"] = ctId; made["Name"] = name; made["Description"] = desc ?? ""; made["Group"] = group ?? "Custom Content Types";
                if (parent != null) made.FieldRefs.AddRange(parent.FieldRefs.Select(r => new XElement(r)));
                w.ContentTypes.Add(made);
            });
            return new ContentType(Ctx, () => made);
        }
    }

    public class ListItem : SecurableObject
    {
        internal Dictionary<string, object> Pending = new Dictionary<string, object>();
        internal ListItem(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal ItemNode I { get { return (ItemNode)Node; } }
        internal override void Fill()
        {
            var it = I;
            Bag.Clear();
            foreach (var kv in Lists.Values(Ctx, it)) Bag[kv.Key] = Lists.Typed(it, kv.Key, kv.Value);
            Bag["Id"] = it.Id;
            Bag["DisplayName"] = it.IsFolder || it.File != null ? (it.File != null && it.Leaf.Contains('.') ? it.Leaf.Substring(0, it.Leaf.LastIndexOf('.')) : it.Leaf) : it["Title"] ?? "";
            Bag["FileSystemObjectType"] = it.IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;
            Bag["HasUniqueRoleAssignments"] = it.Unique;
        }
        public string DisplayName { get { return G<string>("DisplayName"); } }
        public int Id { get { return G<int>("Id"); } }
        public FileSystemObjectType FileSystemObjectType { get { return G<FileSystemObjectType>("FileSystemObjectType"); } }
        public object this[string fieldName]
        {
            get
            {
                if (Bag == null) G<object>(fieldName);
                object v; return Bag.TryGetValue(fieldName, out v) ? v : null;
            }
            set
            {
                var s = value as string;
                if (s != null)
                    foreach (char ch in s)
                        if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r' || ch == 0xFFFE || ch == 0xFFFF)
                            throw new ArgumentException("'" + ch + "', hexadecimal value 0x" + ((int)ch).ToString("X2") + ", is an invalid character.");
                if (Bag == null) Bag = new Dictionary<string, object>();
                Bag[fieldName] = value; Pending[fieldName] = value;
            }
        }
        public AttachmentCollection AttachmentFiles { get { return K("AttachmentFiles", () => new AttachmentCollection(Ctx, () => I)); } }
        public FieldStringValues FieldValuesAsText { get { return K("FieldValuesAsText", () => new FieldStringValues(Ctx, () => I, false)); } }
        public FieldStringValues FieldValuesAsHtml { get { return K("FieldValuesAsHtml", () => new FieldStringValues(Ctx, () => I, true)); } }
        public File File { get { return K("File", () => new File(Ctx, () => I.File) { MayBeNull = true }); } }
        public List ParentList { get { return K("ParentList", () => new List(Ctx, () => I.List)); } }
        public void Update()
        {
            var values = new Dictionary<string, object>(Pending);
            Pending.Clear();
            Ctx.W(() => Lists.Update(Ctx, I, values));
        }
        public void DeleteObject()
        {
            Ctx.W(() =>
            {
                var it = I; var l = it.List;
                l.Items.RemoveAll(x => x == it || it.IsFolder && TenantStore.Under(x.Dir, it.Ref));
                l["LastItemDeletedDate"] = ClientRuntimeContext.Str(DateTime.UtcNow);
            });
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        readonly string viewXml; readonly ListItemCollectionPosition start;
        internal ListItemCollection(ClientRuntimeContext c, Func<object> p, string viewXml, ListItemCollectionPosition start)
            : base(c, p, null, x => new ListItem(c, x)) { this.viewXml = viewXml; this.start = start; }
        public ListItemCollectionPosition ListItemCollectionPosition { get { return G<ListItemCollectionPosition>("ListItemCollectionPosition"); } }
        /// <summary>
        /// Of the CAML query, only the View's Scope attribute, its RowLimit and the p_ID in the
        /// paging position are read. The Query's Where and OrderBy and the ViewFields are never
        /// applied. Every item in scope therefore comes back in ascending ID order, with all its
        /// values, whereas SharePoint filters, sorts and trims by them. For example, a RowLimit of
        /// 2 over items 1, 2 and 3 returns 1 and 2 with "Paged=TRUE&amp;p_ID=2", and the next call
        /// returns only 3.
        /// </summary>
        internal override IEnumerable<object> Select(object owner)
        {
            var l = (ListNode)owner;
            var view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            string scope = (string)view.Attribute("Scope") ?? "";
            IEnumerable<ItemNode> items = l.Items.OrderBy(i => i.Id);
            // Only "RecursiveAll" reaches items below the root folder. Every other scope keeps
            // just the root folder's own items. In SharePoint, "Recursive" also returns files from
            // all subfolders, and a query's FolderServerRelativeUrl can select another folder.
            // This stub treats "Recursive" like the default scope and reads no
            // FolderServerRelativeUrl at all.
            if (scope != "RecursiveAll") items = items.Where(i => string.Equals(i.Dir, l.RootUrl, StringComparison.OrdinalIgnoreCase));
            if (start != null) { int after = int.Parse(Regex.Match(start.PagingInfo ?? "p_ID=0", @"p_ID=(\d+)").Groups[1].Value); items = items.Where(i => i.Id > after); }
            var list = items.ToList();
            int limit; var rl = view.Descendants("RowLimit").FirstOrDefault();
            if (rl != null && int.TryParse(rl.Value, out limit) && limit > 0 && list.Count > limit)
            {
                list = list.Take(limit).ToList();
                Bag["ListItemCollectionPosition"] = new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + list.Last().Id };
            }
            else Bag["ListItemCollectionPosition"] = null;
            return list.Cast<object>();
        }
    }

    public class FieldStringValues : ClientObject
    {
        readonly bool html;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        internal FieldStringValues(ClientRuntimeContext c, Func<object> p, bool html) : base(c, p) { this.html = html; }
        internal override void Fill() { values.Clear(); foreach (var kv in Lists.Texts(Ctx, (ItemNode)Node, html)) values[kv.Key] = kv.Value; }
        public Dictionary<string, string> FieldValues { get { return values; } }
        public string this[string fieldName] { get { string v; if (!values.TryGetValue(fieldName, out v)) G<object>(fieldName); return v; } }
    }

    // Lists and items: creation, built-in fields, typed values and their text.
    internal static class Lists
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static string Now { get { return ClientRuntimeContext.Str(DateTime.UtcNow); } }

        internal static int BaseTypeOf(int template)
        {
            switch (template)
            {
                case 101: case 700: case 109: case 110: case 111: case 113: case 114: case 115: case 116: case 119: case 121: case 122: case 123: case 130: case 175: case 433: case 544: case 850: case 851: case 1302: case 10102: return 1;
                case 102: return 4;
                case 108: return 3;
                case 1100: return 5;
            }
            return 0;
        }

        internal static ListNode NewList(WebNode w, string title, string url, int template, string desc)
        {
            var l = new ListNode { Web = w };
            l["Title"] = title; l["Id"] = Guid.NewGuid().ToString(); l["BaseTemplate"] = template.ToString(); l["BaseType"] = BaseTypeOf(template).ToString();
            l["Description"] = desc ?? ""; l["Created"] = Now; l["RootFolder"] = w.ServerRelativeUrl.TrimEnd('/') + "/" + url.Trim('/');
            var v = new MNode();
            v["Id"] = Guid.NewGuid().ToString(); v["Title"] = l.IsLibrary ? "All Documents" : "All Items"; v["DefaultView"] = "true";
            v["Url"] = l.RootUrl + (l.IsLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx");
            l.Views.Add(v);
            TenantStore.DefaultForms(l);
            return l;
        }

        static FieldNode F(string name, string display, string type, string id, bool hidden = false)
        {
            return new FieldNode { Schema = new XElement("Field", new XAttribute("ID", "{" + id + "}"), new XAttribute("Name", name), new XAttribute("StaticName", name), new XAttribute("DisplayName", display), new XAttribute("Type", type), new XAttribute("SourceID", "http://schemas.microsoft.com/sharepoint/v3"), new XAttribute("FromBaseType", "TRUE"), hidden ? new XAttribute("Hidden", "TRUE") : null, new XAttribute("ReadOnly", name == "Title" ? "FALSE" : "TRUE")) };
        }
        static readonly FieldNode[] Common =
        {
            F("ContentTypeId", "Content Type ID", "ContentTypeId", "03e45e84-1992-4d42-9116-26f756012634", true),
            F("Title", "Title", "Text", "fa564e0f-0c70-4ab9-b863-0177e6ddd247"),
            F("ID", "ID", "Counter", "1d22ea11-1e32-424e-89ab-9fedbadb6ce1"),
            F("ContentType", "Content Type", "Computed", "c042a256-787d-4a6f-8a8a-cf6ab767f12d"),
            F("Modified", "Modified", "DateTime", "28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f"),
            F("Created", "Created", "DateTime", "8c06beca-0777-48f7-91c7-6da68bc07b69"),
            F("Author", "Created By", "User", "1df5e554-ec7e-46a6-901d-d85a3881cb18"),
            F("Editor", "Modified By", "User", "d31655d1-1d5b-4511-95a1-7a09e9b75bf2"),
            F("_UIVersionString", "Version", "Text", "dce8262a-3ae9-45aa-aab4-83bd75fb738a"),
            F("FileRef", "URL Path", "Lookup", "94f89715-e097-4e8b-ba79-ea02aa8b7adb", true),
            F("FileDirRef", "Path", "Lookup", "56605df6-8fa1-47e4-a04c-5b384d59609f", true),
            F("FileLeafRef", "Name", "File", "8553196d-ec8d-4564-9861-3dbe931050c8"),
            F("FSObjType", "Item Type", "Lookup", "30bb605f-5bae-48fe-b4e3-1f81d9772af9", true),
            F("UniqueId", "Unique Id", "Lookup", "4b7403de-8d94-43e8-9f0f-137a3e298126", true),
            F("GUID", "GUID", "Guid", "ae069f25-3ac2-4256-b9c3-15dbc15da0e0", true),
            F("MetaInfo", "Property Bag", "Lookup", "687c7f94-686a-42d3-9b67-2782eac4b4f8", true),
        };
        static readonly FieldNode[] ForLists = { F("Attachments", "Attachments", "Attachments", "67df98f4-9dec-48ff-a553-29bece9c5bf4") };
        static readonly FieldNode[] ForLibraries =
        {
            F("File_x0020_Size", "File Size", "Lookup", "8fca95c0-9b7d-456f-8dae-b41ee2728b85", true),
            F("CheckoutUser", "Checked Out To", "User", "3881510a-4e4a-4ee8-b102-8ee8e2d0dd4b"),
        };
        internal static IEnumerable<object> AllFields(ListNode l) { return Common.Concat(l.IsLibrary ? ForLibraries : ForLists).Concat(l.Fields).Cast<object>(); }
        static string TypeOf(ListNode l, string name)
        {
            var f = AllFields(l).Cast<FieldNode>().FirstOrDefault(x => x.Name == name);
            return f == null ? null : (string)f.Schema.Attribute("Type");
        }

        internal static readonly List<MNode> Templates = new[]
        {
            T("Custom List", "custlist", 100), T("Document Library", "doclib", 101), T("Survey", "survey", 102), T("Links", "links", 103),
            T("Announcements", "announce", 104), T("Contacts", "contacts", 105), T("Calendar", "events", 106), T("Tasks", "tasks", 107),
            T("Discussion Board", "discuss", 108), T("Picture Library", "piclib", 109), T("Wiki Page Library", "webpagelib", 119), T("Issue Tracking", "issuetracking", 1100),
        }.ToList();
        static MNode T(string name, string internalName, int kind)
        {
            var n = new MNode();
            n["Name"] = name; n["InternalName"] = internalName; n["ListTemplateTypeKind"] = kind.ToString(); n["BaseType"] = BaseTypeOf(kind).ToString();
            n["FeatureId"] = new Guid(0x00bfea71, 0, 0, BitConverter.GetBytes((long)kind)).ToString(); n["OnQuickLaunch"] = "true"; n["AllowsFolderCreation"] = kind == 102 ? "false" : "true";
            n["Description"] = "Create a " + name.ToLowerInvariant() + ".";
            return n;
        }

        // Internal names as SharePoint makes them from a display name: non-alphanumerics as _xHHHH_, at most 32 characters.
        internal static string Encode(string display)
        {
            var sb = new StringBuilder();
            foreach (char c in display ?? "")
            {
                string part = char.IsLetterOrDigit(c) && c < 128 ? c.ToString() : "_x" + ((int)c).ToString("x4") + "_";
                if (sb.Length + part.Length > 32) break;
                sb.Append(part);
            }
            return sb.Length == 0 ? "Field" : sb.ToString();
        }

        internal static ItemNode NewItem(ClientRuntimeContext ctx, ListNode l, string dir, string leaf, bool folder)
        {
            var it = new ItemNode { List = l };
            int id = Math.Max(l.Int("LastItemId"), l.Items.Select(x => x.Id).DefaultIfEmpty(0).Max()) + 1;
            l["LastItemId"] = id.ToString();
            string user = Users.Current(ctx, l.Web)["Id"];
            it["ID"] = id.ToString(); it["UniqueId"] = Guid.NewGuid().ToString(); it["GUID"] = Guid.NewGuid().ToString();
            it["Created"] = it["Modified"] = Now; it["Author"] = it["Editor"] = user;
            it["FileDirRef"] = dir; it["FSObjType"] = folder ? "1" : "0";
            it["FileLeafRef"] = leaf ?? (id + "_.000");
            it["ContentTypeId"] = folder ? (l.BaseTemplate == 108 ? "0x012002" : "0x0120") : l.IsLibrary ? "0x0101" : l.BaseTemplate == 108 ? "0x0107" : "0x0100";
            if (folder) it["Title"] = leaf;
            it["_UIVersionString"] = "1.0";
            l.Items.Add(it);
            l["LastItemModifiedDate"] = Now;
            return it;
        }

        // Raw (stored) values of an item, built-ins included.
        internal static Dictionary<string, string> Values(ClientRuntimeContext ctx, ItemNode it)
        {
            var d = new Dictionary<string, string>(it.A);
            d.Remove("HasUniqueRoleAssignments");
            d["ID"] = it.Id.ToString(); d["FileRef"] = it.Ref; d["FileDirRef"] = it.Dir; d["FileLeafRef"] = it.Leaf; d["FSObjType"] = it.IsFolder ? "1" : "0";
            if (!d.ContainsKey("MetaInfo")) d["MetaInfo"] = "";
            if (!d.ContainsKey("GUID")) d["GUID"] = it["UniqueId"];
            if (!d.ContainsKey("_UIVersionString")) d["_UIVersionString"] = it.File != null ? it.File["UIVersionLabel"] ?? "1.0" : "1.0";
            if (!it.List.IsLibrary) d["Attachments"] = it.Attachments.Count > 0 ? "true" : "false";
            if (it.File != null) { d["File_x0020_Size"] = it.File.Content.Length.ToString(); d["_UIVersionString"] = it.File["UIVersionLabel"] ?? "1.0"; if (it.File.Int("Level") == 255) d["CheckoutUser"] = it.File["CheckOutUserId"]; }
            if (!d.ContainsKey("ContentTypeId")) d["ContentTypeId"] = it.IsFolder ? "0x0120" : it.List.IsLibrary ? "0x0101" : "0x0100";
            return d;
        }
        internal static string Raw(ItemNode it, string name)
        {
            switch (name)
            {
                case "ID": return it.Id.ToString();
                case "FileRef": return it.Ref;
                case "FSObjType": return it.IsFolder ? "1" : "0";
            }
            return it[name];
        }

        internal static object Typed(ItemNode it, string name, string v)
        {
            if (v == null) return null;
            switch (name)
            {
                case "ID": return int.Parse(v, Inv);
                case "UniqueId": case "GUID": return new Guid(v);
                case "FileRef": case "FileDirRef": case "FileLeafRef": case "FSObjType": case "MetaInfo": case "ContentTypeId": case "File_x0020_Size": return v;
            }
            string type = TypeOf(it.List, name);
            try
            {
                switch (type)
                {
                    case "DateTime": return v == "" ? null : ClientRuntimeContext.Conv(v, typeof(DateTime));
                    case "Number": case "Currency": return v == "" ? null : (object)double.Parse(v, Inv);
                    case "Integer": case "Counter": return v == "" ? null : (object)int.Parse(v, Inv);
                    case "Boolean": case "Attachments": return ClientRuntimeContext.Conv(v, typeof(bool));
                    case "Lookup": case "LookupMulti": case "User": case "UserMulti":
                        {
                            var ids = LookupIds(v);
                            bool user = type.StartsWith("User");
                            var f = AllFields(it.List).Cast<FieldNode>().First(x => x.Name == name);
                            bool multi = type.EndsWith("Multi") || (string)f.Schema.Attribute("Mult") == "TRUE";
                            var vals = ids.Select(i => user ? UserValue(it.List.Web, i) : LookupValue(it.List, f, i)).ToList();
                            if (!multi) return vals.FirstOrDefault();
                            return user ? (object)vals.Cast<FieldUserValue>().ToArray() : vals.ToArray();
                        }
                }
            }
            catch (FormatException) { }
            return v;
        }
        internal static List<int> LookupIds(string v)
        {
            var ids = new List<int>();
            foreach (var p in (v ?? "").Split(new[] { ";#", "," }, StringSplitOptions.RemoveEmptyEntries)) { int i; if (int.TryParse(p.Trim(), out i)) ids.Add(i); }
            return ids;
        }
        static FieldUserValue UserValue(WebNode w, int id)
        {
            var u = w.Root.Users.FirstOrDefault(x => x.Int("Id") == id);
            return new FieldUserValue { LookupId = id, LookupValue = u == null ? "" : u["Title"] };
        }
        static FieldLookupValue LookupValue(ListNode l, FieldNode f, int id)
        {
            string target = (string)f.Schema.Attribute("List") ?? "";
            string show = (string)f.Schema.Attribute("ShowField") ?? "Title";
            Guid g;
            var tl = target == "Self" || target == "" ? l : Guid.TryParse(target, out g) ? l.Web.Lists.FirstOrDefault(x => new Guid(x["Id"]) == g) : l.Web.Lists.FirstOrDefault(x => x.RootUrl.EndsWith("/" + target.Trim('/')) || x["Title"] == target);
            var ti = tl == null ? null : tl.Items.FirstOrDefault(x => x.Id == id);
            return new FieldLookupValue { LookupId = id, LookupValue = ti == null ? "" : Raw(ti, show) ?? "" };
        }

        // FieldValuesAsText / FieldValuesAsHtml: dates in the web's time zone and locale, lookups and users by their text.
        internal static Dictionary<string, string> Texts(ClientRuntimeContext ctx, ItemNode it, bool html)
        {
            var web = it.List.Web;
            var reg = Web.Chain(web).Select(x => x.Regional).FirstOrDefault(x => x["LocaleId"] != null);
            var culture = new CultureInfo(reg == null ? 1033 : reg.Int("LocaleId"));
            var tz = TimeZone.Of(web);
            var d = new Dictionary<string, string>();
            foreach (var kv in Values(ctx, it))
            {
                object v = Typed(it, kv.Key, kv.Value);
                string type = TypeOf(it.List, kv.Key);
                string s;
                if (v == null) s = "";
                else if (v is DateTime) { var local = TimeZoneInfo.ConvertTimeFromUtc((DateTime)v, tz); s = local.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern, culture); }
                else if (v is bool) s = (bool)v ? "Yes" : "No";
                else if (v is double) s = ((double)v).ToString(culture);
                else if (v is FieldLookupValue) s = ((FieldLookupValue)v).LookupValue;
                else if (v is FieldLookupValue[]) s = string.Join("; ", ((FieldLookupValue[])v).Select(x => x.LookupValue));
                else s = Convert.ToString(v, Inv);
                bool rich = type == "Note" || type == "HTML";
                if (!html && rich) s = System.Net.WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
                else if (html && !rich) s = System.Net.WebUtility.HtmlEncode(s);
                d[kv.Key] = s;
            }
            return d;
        }

        internal static void Update(ClientRuntimeContext ctx, ItemNode it, Dictionary<string, object> values)
        {
            foreach (var kv in values)
            {
                object v = kv.Value;
                it[kv.Key] = v == null ? "" : ClientRuntimeContext.Str(v);
            }
            if (!values.ContainsKey("Modified")) it["Modified"] = Now;
            if (!values.ContainsKey("Editor")) it["Editor"] = Users.Current(ctx, it.List.Web)["Id"];
            it.List["LastItemModifiedDate"] = Now;
        }
    }
}
