// Stand-in for the SharePoint Online client library: web parts, discussions, search settings and tenant administration
// (Microsoft.SharePoint.Client.WebParts/.Utilities/.Search.*, Microsoft.Online.SharePoint.TenantAdministration).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Microsoft.SharePoint.Client.WebParts
{
    public enum PersonalizationScope { User = 0, Shared = 1 }

    public class WebPart : ClientObject
    {
        internal string Xml;
        internal WebPart(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill()
        {
            var n = (BinNode)Node; string x = n["Xml"] ?? "";
            Bag["Title"] = Prop(x, "Title"); Bag["TitleUrl"] = Prop(x, "TitleUrl"); Bag["ZoneIndex"] = n["ZoneIndex"] ?? "0";
        }
        static string Prop(string xml, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(xml, "<(?:\\w+:)?" + name + ">([^<]*)<|<property name=\"" + name + "\"[^>]*>([^<]*)<");
            return System.Net.WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }
        public string Title { get { return G<string>("Title"); } }
        public string TitleUrl { get { return G<string>("TitleUrl"); } }
        public int ZoneIndex { get { return G<int>("ZoneIndex"); } }
    }

    public class WebPartDefinition : ClientObject
    {
        internal WebPartDefinition(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        public Guid Id { get { return G<Guid>("Id"); } }
        public WebPart WebPart { get { return K("WebPart", () => new WebPart(Ctx, () => Node)); } }
    }

    public class WebPartDefinitionCollection : ClientObjectCollection<WebPartDefinition>
    {
        internal WebPartDefinitionCollection(ClientRuntimeContext c, Func<object> p) : base(c, p, n => ((FileNode)n).WebParts, x => new WebPartDefinition(c, x)) { }
    }

    public class LimitedWebPartManager : ClientObject
    {
        readonly PersonalizationScope scope;
        internal LimitedWebPartManager(ClientRuntimeContext c, Func<object> p, PersonalizationScope scope) : base(c, p) { this.scope = scope; }
        public WebPartDefinitionCollection WebParts { get { return K("WebParts", () => new WebPartDefinitionCollection(Ctx, () => Node)); } }
        public WebPartDefinition ImportWebPart(string webPartXml)
        {
            var n = new BinNode();
            n["Xml"] = webPartXml;
            var d = new WebPartDefinition(Ctx, () => n);
            d.WebPart.Xml = webPartXml;
            return d;
        }
        public WebPartDefinition AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            string xml = webPart.Xml;
            BinNode made = null;
            Ctx.W(() =>
            {
                var f = (FileNode)Node;
                if (string.IsNullOrWhiteSpace(xml) || !xml.TrimStart().StartsWith("<")) throw new ServerException("Cannot import this Web Part.", -2146233088);
                made = new BinNode();
                made["Id"] = Guid.NewGuid().ToString(); made["ZoneId"] = zoneId; made["ZoneIndex"] = zoneIndex.ToString();
                made["Scope"] = ((int)scope).ToString(); made["Xml"] = xml;
                f.WebParts.Add(made);
            });
            return new WebPartDefinition(Ctx, () => made);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public static class Utility
    {
        public static ListItem CreateNewDiscussion(ClientRuntimeContext context, List list, string title)
        {
            ItemNode made = null;
            context.W(() =>
            {
                var l = list.L;
                string leaf = System.Text.RegularExpressions.Regex.Replace(title ?? "", "[\\\\/:*?\"<>|#%{}~&]", "").Trim();
                if (leaf.Length == 0) leaf = "Discussion";
                string name = leaf;
                for (int i = 1; l.Items.Any(x => string.Equals(x.Ref, l.RootUrl + "/" + name, StringComparison.OrdinalIgnoreCase)); i++) name = leaf + i;
                made = Lists.NewItem(context, l, l.RootUrl, name, true);
                made["Title"] = title;
            });
            return new ListItem(context, () => made) { Bag = new Dictionary<string, object>() };
        }
        public static ListItem CreateNewDiscussionReply(ClientRuntimeContext context, ListItem parent)
        {
            ItemNode made = null;
            context.W(() =>
            {
                var p = parent.I;
                string dir = p.IsFolder ? p.Ref : p.Dir;
                made = Lists.NewItem(context, p.List, dir, null, false);
                made["ParentItemID"] = p.Id.ToString();
            });
            return new ListItem(context, () => made) { Bag = new Dictionary<string, object>() };
        }
    }
}

namespace Microsoft.SharePoint.Client.Search.Administration
{
    public enum SearchObjectLevel { SPWeb = 0, SPSite = 1 }

    public class SearchObjectOwner : ClientObject
    {
        internal readonly SearchObjectLevel Level;
        public SearchObjectOwner(ClientRuntimeContext context, SearchObjectLevel lowestCurrentLevelToUse)
            : base(context, () => lowestCurrentLevelToUse == SearchObjectLevel.SPWeb ? (object)((ClientContext)context).Web.Node : ((ClientContext)context).ResolveSite().RootWeb)
        { Level = lowestCurrentLevelToUse; }
    }
}

namespace Microsoft.SharePoint.Client.Search.Portability
{
    using Microsoft.SharePoint.Client.Search.Administration;

    public class SearchConfigurationPortability : ClientObject
    {
        public SearchConfigurationPortability(ClientRuntimeContext context) : base(context, null) { }
        public ClientResult<string> ExportSearchConfiguration(SearchObjectOwner owner)
        {
            var r = new ClientResult<string>();
            Ctx.Q(() =>
            {
                var w = (WebNode)owner.Node;
                r.V = w["SearchConfiguration"] ?? "<SearchConfigurationSettings xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://schemas.datacontract.org/2004/07/Microsoft.Office.Server.Search.Portability\"><SearchQueryConfigurationSettings><SearchQueryConfigurationSettings><BestBets/><DefaultSourceId>00000000-0000-0000-0000-000000000000</DefaultSourceId><DefaultSourceIdSet>false</DefaultSourceIdSet><DeployToParent>false</DeployToParent><DisableInheritanceOnImport>false</DisableInheritanceOnImport><QueryRuleGroups/><QueryRules/><ResultTypes/><Sources/><UserSegments/></SearchQueryConfigurationSettings></SearchQueryConfigurationSettings><SearchRankingModelConfigurationSettings/><SearchSchemaConfigurationSettings/><SearchSubscriptionSettingsConfigurationSettings i:nil=\"true\"/><SearchTaxonomyConfigurationSettings i:nil=\"true\"/></SearchConfigurationSettings>";
            });
            return r;
        }
        public void ImportSearchConfiguration(SearchObjectOwner owner, string searchConfiguration)
        {
            // Only checks that the text is well-formed XML, then stores it whole; the client
            // library's import applies the search settings the configuration contains to the
            // owner.
            Ctx.W(() =>
            {
                System.Xml.Linq.XDocument.Parse(searchConfiguration);
                ((WebNode)owner.Node)["SearchConfiguration"] = searchConfiguration;
            });
        }
    }
}

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SpoOperation : ClientObject
    {
        internal SpoOperation(ClientRuntimeContext c) : base(c, () => c.Store) { }
    }

    public class SiteCreationProperties
    {
        public int CompatibilityLevel { get; set; }
        public string Owner { get; set; }
        public long StorageMaximumLevel { get; set; }
        public string Template { get; set; }
        public string Url { get; set; }
        public double UserCodeMaximumLevel { get; set; }
    }

    public class SiteProperties : ClientObject
    {
        internal SiteProperties(ClientRuntimeContext c, Func<object> p) : base(c, p) { }
        internal override void Fill()
        {
            var s = (SiteNode)Node;
            Bag["Title"] = s.RootWeb["Title"];
            if (TenantStore.PathPart(s.Url) == "/") Bag["Url"] = s.Url.TrimEnd('/') + "/";
        }
        public int CompatibilityLevel { get { return G("CompatibilityLevel", 15); } }
        public string Owner { get { return G("Owner", ""); } }
        public long StorageMaximumLevel { get { return G("StorageMaximumLevel", 26214400L); } }
        public string Template { get { return G("Template", "STS#0"); } }
        public string Title { get { return G("Title", ""); } }
        public string Url { get { return G<string>("Url"); } }
        public double UserCodeMaximumLevel { get { return G("UserCodeMaximumLevel", 300.0); } }
    }

    // One batch of at most 300 sites from startIndex, as SharePoint Online returns them; NextStartIndex is -1 after the last.
    public class SPOSitePropertiesEnumerable : ClientObjectCollection<SiteProperties>
    {
        readonly int start;
        internal SPOSitePropertiesEnumerable(ClientRuntimeContext c, Func<object> p, int startIndex)
            : base(c, p, n => All(n).Skip(startIndex).Take(300), x => new SiteProperties(c, x)) { start = startIndex; }
        static IEnumerable<SiteNode> All(object n) { return ((TenantStore)n).Sites.Where(s => !s.Url.ToLowerInvariant().Contains("-my.sharepoint.com")); }
        internal override void Fill() { base.Fill(); Bag["NextStartIndex"] = All(Node).Count() > start + 300 ? start + 300 : -1; }
        public int NextStartIndex { get { return G("NextStartIndex", -1); } }
    }

    public class Tenant : ClientObject
    {
        public Tenant(ClientRuntimeContext context) : base(context, () => Admin(context)) { }
        static TenantStore Admin(ClientRuntimeContext c)
        {
            if (!c.Store.IsAdminUrl(c.Url)) throw new ServerException("Access denied. You do not have permission to perform this action or access this resource.", -2147024891);
            return c.Store;
        }
        TenantStore T { get { return (TenantStore)Node; } }
        /// <summary>
        /// Only the two allocated totals are filled; nothing fills ResourceQuota or StorageQuota.
        /// </summary>
        internal override void Fill()
        {
            var t = T;
            Bag["ResourceQuotaAllocated"] = t.Sites.Sum(s => s["UserCodeMaximumLevel"] == null ? 300.0 : double.Parse(s["UserCodeMaximumLevel"], System.Globalization.CultureInfo.InvariantCulture));
            Bag["StorageQuotaAllocated"] = t.Sites.Sum(s => s["StorageMaximumLevel"] == null ? 26214400L : long.Parse(s["StorageMaximumLevel"]));
        }
        /// <summary>
        /// Because no total quota is stored, ResourceQuota and StorageQuota always give their fixed
        /// defaults in this stub, unlike SharePoint Online, which reports the tenant's own quotas.
        /// </summary>
        public double ResourceQuota { get { return G("ResourceQuota", 5300.0); } }
        public double ResourceQuotaAllocated { get { return G<double>("ResourceQuotaAllocated"); } }
        public long StorageQuota { get { return G("StorageQuota", 1099511627776L); } }
        public long StorageQuotaAllocated { get { return G<long>("StorageQuotaAllocated"); } }

        /// <summary>
        /// includeDetail is ignored in this stub; in the client library it decides whether the
        /// detailed site properties are loaded.
        /// </summary>
        public SPOSitePropertiesEnumerable GetSiteProperties(int startIndex, bool includeDetail) { return new SPOSitePropertiesEnumerable(Ctx, () => T, startIndex); }
        public SiteProperties GetSitePropertiesByUrl(string url, bool includeDetail)
        {
            return new SiteProperties(Ctx, () =>
            {
                var s = T.Sites.FirstOrDefault(x => TenantStore.Norm(x.Url) == TenantStore.Norm(url));
                if (s == null) throw new ServerException("Cannot get site " + url + ".", -2147024809);
                return s;
            });
        }
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            var p = siteCreationProperties;
            string url = p.Url, owner = p.Owner, template = p.Template, title = "";
            int level = p.CompatibilityLevel; long storage = p.StorageMaximumLevel; double code = p.UserCodeMaximumLevel;
            Ctx.W(() =>
            {
                var t = T;
                if (t.FindSite(url) != null && TenantStore.Norm(t.FindSite(url).Url) == TenantStore.Norm(url))
                    throw new ServerException("A site already exists at url " + url + ".", -2147024713);
                if (t.Deleted.Any(x => TenantStore.Norm(x.Url) == TenantStore.Norm(url)))
                    throw new ServerException("A site already exists at url " + url + ". It is in the recycle bin.", -2147024713);
                var s = new SiteNode();
                s["Url"] = url.TrimEnd('/'); s["Id"] = Guid.NewGuid().ToString(); s["Owner"] = owner; s["Template"] = string.IsNullOrEmpty(template) ? "STS#0" : template;
                s["CompatibilityLevel"] = (level == 0 ? 15 : level).ToString(); s["StorageMaximumLevel"] = storage.ToString(); s["UserCodeMaximumLevel"] = code.ToString(System.Globalization.CultureInfo.InvariantCulture);
                s.RootWeb = Users.NewWeb(s, null, TenantStore.PathPart(url), title ?? "", "", s["Template"]);
                t.Sites.Add(s);
                if (!string.IsNullOrEmpty(owner)) Users.Ensure(Ctx, s.RootWeb, owner)["IsSiteAdmin"] = "true";
            });
            // The site already exists once the write runs, so the returned operation carries no
            // completion or polling state, unlike SharePoint Online, where site creation runs on
            // the server and the operation's IsComplete is polled.
            return new SpoOperation(Ctx);
        }
        public SpoOperation RemoveDeletedSite(string siteUrl)
        {
            Ctx.W(() =>
            {
                var t = T;
                if (t.Deleted.RemoveAll(x => TenantStore.Norm(x.Url) == TenantStore.Norm(siteUrl)) == 0)
                    throw new ServerException("Cannot remove site " + siteUrl + " because the site is not in the recycle bin.", -2147024809);
            });
            return new SpoOperation(Ctx);
        }
        public void SetSiteAdmin(string siteUrl, string loginName, bool isSiteAdmin)
        {
            Ctx.W(() =>
            {
                var s = T.Sites.FirstOrDefault(x => TenantStore.Norm(x.Url) == TenantStore.Norm(siteUrl));
                if (s == null) throw new ServerException("Cannot get site " + siteUrl + ".", -2147024809);
                Users.Ensure(Ctx, s.RootWeb, loginName)["IsSiteAdmin"] = isSiteAdmin ? "true" : "false";
            });
        }
    }
}
