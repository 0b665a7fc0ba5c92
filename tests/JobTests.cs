/*
 * Runs each public Controller job against the sample tenant and checks its outcome. Most tests
 * first build the tenant through Env.Tenant, often with a lambda that edits its XML to set up the
 * case, and then create a Controller with Env.NewController. Restore tests take a backup through
 * Host, usually the cached root-web backup, and alter the tenant so that the target differs from
 * the source. They then restore and verify through a second controller, either by backing up the
 * result again or by browsing it live. The closing tests cover pausing, error reporting and small
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Live;
using SeldaraSharePointOnlineEntities.PreBackup;
using Xunit;

namespace MiraRio.Tests
{
    // One test per job of the controller, each through Controller as the example host calls it.
    public class JobTests
    {
        /// <summary>
        /// Ids of sample tenant objects, the root web and its lists; the tests use them as backup
        /// owners and to check restored guid lines.
        /// </summary>
        internal const string RootWebId = "5e1d0000-0000-0000-0000-000000000002", ProjectsList = "5e1d0000-0000-0000-0000-000000000028";
        internal const string DepartmentsList = "5e1d0000-0000-0000-0000-00000000001e", DocumentsList = "5e1d0000-0000-0000-0000-00000000000a";
        internal const string Projects = Env.Root + "/sites/projects";

        /// <summary>
        /// Live objects come back as different types, so Title is read by reflection. An object
        /// without a public Title property makes GetProperty return null, and the call then throws.
        /// </summary>
        static string[] Titles(IEnumerable<object> live)
        {
            return live.Select(o => (string)o.GetType().GetProperty("Title").GetValue(o)).ToArray();
        }

        [Fact]
        public void Browse()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            Assert.True(c.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, ""));
            LiveSiteEntity[] sites = c.GetSiteCollections().Cast<LiveSiteEntity>().ToArray();
            Assert.Equal(new[] { Env.Root + "/", Projects }, sites.Take(2).Select(s => s.SiteURL).ToArray());
            Assert.Equal("https://contoso-my.sharepoint.com/personal/admin_contoso_onmicrosoft_com/", sites[2].SiteURL);
            Assert.Equal("/sites/projects", sites[1].LiveWebEntity.ServerRelativeURL);
            ILiveWebEntity[] webs = c.GetLiveWebs(Projects, "/sites/projects");
            Assert.Contains("/sites/projects/alpha", webs.Cast<LiveWebEntity>().Select(w => w.ServerRelativeURL));
            Assert.Contains("Alpha Documents", Titles(c.GetLiveLists(Projects, "/sites/projects/alpha")));
            LiveListEntity[] lists = c.GetLiveLists(Env.Root, "/").Cast<LiveListEntity>().ToArray();
            Assert.Superset(new HashSet<string> { "Documents", "Site Pages", "Departments", "Projects", "Employee Survey" }, new HashSet<string>(Titles(lists)));
            Assert.Equal(2, lists.Single(l => l.Title == "Projects").ItemCount);
            Assert.Equal(new[] { "Website redesign", "Sales kickoff" }, Titles(c.GetLiveListItems(Env.Root, "/", "Projects").Skip(2)));
            LiveSiteEntity site = (LiveSiteEntity)c.GetSiteCollection(Projects, Env.User, Env.Pwd, "");
            Assert.Equal("Projects", site.SiteName);
            Assert.Equal(15, site.CompatibilityLevel);
            // Adding 300 sites to the three of the sample must yield 303, which checks that a
            // larger tenant is listed in full. Removing every Site element then yields an empty
            // array.
            Env.Tenant(x => x.Root.Add(Enumerable.Range(0, 300).Select(i => new XElement("Site", new XAttribute("Url", Env.Root + "/sites/s" + i), new XElement("Web", new XAttribute("ServerRelativeUrl", "/sites/s" + i))))));
            // After each tenant change, a new controller is created and connected again before
            // listing.
            c = Env.NewController();
            Assert.True(c.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, ""));
            Assert.Equal(303, c.GetSiteCollections().Length);
            Env.Tenant(x => x.Root.Elements("Site").Remove());
            c = Env.NewController();
            Assert.True(c.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, ""));
            Assert.Empty(c.GetSiteCollections());
        }

        [Fact]
        public void AllowedUsers()
        {
            const string Adele = "adele@contoso.onmicrosoft.com";
            // Marking the second account as company administrator makes it an allowed user next to
            // Env.User.
            Env.Tenant(x => x.Root.Elements("Account").Single(a => (string)a.Attribute("Login") == Adele).SetAttributeValue("CompanyAdministrator", "true"));
            Controller c = Env.NewController();
            Assert.Equal(new[] { Env.User, Adele }, c.GetAllowedUsers(Env.Admin, Env.User, Env.Pwd, "", ""));
            Assert.Equal(new[] { Env.User, Adele }, c.GetAllowedUsers(Env.Admin, Env.User, Env.Pwd, "contoso.com", Projects));
            // For a personal site URL only Env.User is returned, even with the administrator flag
            // set.
            Assert.Equal(new[] { Env.User }, c.GetAllowedUsers(Env.Admin, Env.User, Env.Pwd, "", "https://contoso-my.sharepoint.com/personal/admin_contoso_onmicrosoft_com"));
            // A custom domain whose lookup finds no initial domain keeps the given admin URL.
            Env.Tenant(x => x.Root.Attribute("InitialDomain").Remove());
            Assert.Equal(new[] { Env.User }, c.GetAllowedUsers(Env.Admin, Env.User, Env.Pwd, "contoso.com", Projects));
            Env.NoErrors(c);
        }

        [Fact]
        public void PreBackupInventory()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            c.ReSetMREUIController();
            // The first three arrays name one web with false as its flag, and the next four name
            // one list, Projects on the root web. The inventory still lists the alpha subweb, and
            // it puts the named list in PreBackupListEntities.
            c.GetPreBackupInfo(Env.User, Env.Pwd, new[] { "/sites/projects" }, new[] { Projects }, new[] { false },
                new[] { "/" }, new[] { Env.Root }, new[] { ProjectsList }, new[] { "Projects" }, Host.Set);
            Thread wait = new Thread(c.WaitMREUIController);
            wait.Start();
            // WaitMREUIController is joined on another thread with a two-minute limit, so a hung
            // job fails the test instead of blocking it.
            Assert.True(wait.Join(TimeSpan.FromMinutes(2)));
            Assert.False(c.IsError);
            Assert.Equal(SeldaraSharePointOnlineEntities.NotificationType.Consume, c.NotificationType);
            PreBackupWebEntity[] webs = c.PreBackupWebEntities.Cast<PreBackupWebEntity>().ToArray();
            Assert.Equal(new[] { "/sites/projects", "/sites/projects/alpha" }, webs.Select(w => w.ServerRelativeUrl).ToArray());
            PreBackupListEntity alphaDocs = webs[1].PreBackupLists.Cast<PreBackupListEntity>().Single(l => l.Title == "Alpha Documents");
            PreBackupListItemEntity charter = (PreBackupListItemEntity)alphaDocs.PreBackupListItems.Single();
            Assert.Equal("1", charter.Id);
            Assert.Equal("/sites/projects/alpha/Shared Documents", charter.ServerRelativeUrl);
            PreBackupListEntity projects = (PreBackupListEntity)c.PreBackupListEntities.Single();
            Assert.Equal("Projects", projects.Title);
            Assert.Equal(new[] { "1", "2" }, projects.PreBackupListItems.Cast<PreBackupListItemEntity>().Select(i => i.Id).ToArray());
        }

        [Fact]
        public void BackupWeb()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            c.StartBackupWeb(Env.User, Env.Pwd, "/", Env.Root, RootWebId, Host.Set);
            string[] kinds = { "webs.xml", "SiteColumns.xml", "ContentTypes.xml", "Features.xml", "UserCustomActions.xml", "SiteGroups.xml", "RoleAssignments.xml", "ListTemplates.xml" };
            // The eight web files must come back in exactly this order, each named from a
            // backslash, the web id, an underscore and the kind.
            Assert.Equal(kinds.Select(k => "\\" + RootWebId + "_" + k).ToArray(), c.Files.Select(f => f.FileName).ToArray());
            Assert.All(c.Files, f => Assert.NotEmpty(f.Data));
            Assert.Equal("Contoso", c.GetWebItemInfo(Env.One(c.Files, "webs.xml")).Title);
            // The index file holds one entry, for the backed-up web.
            IndexFileEntity index = c.GetIndexItemInfo((FileEntity)c.IndexFile.Single(f => f.FileName == "\\Index.xml")).Single();
            Assert.Equal(RootWebId, index.Id);
            Assert.Equal("/", index.Url);
            Env.NoErrors(c);
        }

        [Fact]
        public void BackupList()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            c.StartBackupList(Env.User, Env.Pwd, "/", Env.Root, ProjectsList, "Projects", Host.Set);
            FileEntity list = Env.One(c.Files, ".list");
            Assert.Equal(ProjectsList, list.FileGuid);
            Assert.Equal("Projects", c.GetListInfo(list).Title);
            // Besides the .list definition, the backup holds the AllItems.aspx page as a
            // ".aspx.form" file.
            Assert.Contains(c.Files, f => f.FileName.EndsWith("AllItems.aspx.form"));
            // The list's image is kept byte for byte (a PNG starts with 0x89 "PNG").
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Env.One(c.Files, "_itgen.png").Data.Take(4));
            Assert.Equal(ProjectsList, c.GetIndexItemInfo((FileEntity)c.IndexFile.Single()).Single().Id);
            Env.NoErrors(c);
        }

        [Fact]
        public void BackupListItems()
        {
            // The page content is decoded, given a non-ASCII word after <body>, and encoded again,
            // so the backup must keep UTF-8 bytes intact.
            Env.Tenant(x => { XElement home = x.Descendants("Item").First(i => (string)i.Attribute("FileLeafRef") == "Home.aspx").Element("File").Element("Content");
                home.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(home.Value)).Replace("<body>", "<body>Café"))); });
            Controller c = Env.NewController();
            PreBackupListEntity[] lists = Host.PreBackup(c, Env.Root, "/")[0].PreBackupLists.Cast<PreBackupListEntity>().ToArray();
            Host.BackupItems(c, lists.Single(l => l.Title == "Site Pages"));
            Assert.Contains("<body>Café", Encoding.UTF8.GetString(Env.One(c.Files, "Home.aspx.library").Data));
            PreBackupListEntity docs = lists.Single(l => l.Title == "Documents");
            Host.BackupItems(c, docs);
            // Files is replaced per call: after the Documents items only their three data files
            // remain, not the Site Pages ones.
            Assert.Equal(3, c.Files.Count(f => f.FileName.EndsWith("ListItems.data.xml")));
            FileEntity welcome = (FileEntity)c.Files.Single(f => f.FileName.EndsWith("Welcome.txt.library"));
            Assert.Equal("Welcome to Contoso. This is the second version.", Encoding.UTF8.GetString(welcome.Data));
            Assert.Equal("/Shared Documents/Welcome.txt", welcome.ServerRelativeUrl);
            // Item backups produce no index file.
            Assert.Empty(c.IndexFile);
            PreBackupListEntity projects = Host.PreBackup(c, Env.Root, "/")[0].PreBackupLists.Cast<PreBackupListEntity>().Single(l => l.Title == "Projects");
            PreBackupListItemEntity first = (PreBackupListItemEntity)projects.PreBackupListItems[0];
            // The single-item job takes the same fields as BackupItems for one item, and its
            // output includes the item's attachment.
            c.StartBackupListItem(Env.User, Env.Pwd, first.Id, first.ServerRelativeUrl, first.ListEntityID, first.ListEntityRootFolderName, first.ListParentWebUrl, first.SiteUrl, Host.Set);
            FileEntity brief = Env.One(c.Files, ".attachment");
            Assert.EndsWith("brief.txt.attachment", brief.FileName);
            Assert.Equal("Redesign the public website by June.", Encoding.UTF8.GetString(brief.Data));
            // Three items of Documents then two of Projects: each list's items are read from that list.
            Host.BackupItems(c, new PreBackupListEntity { PreBackupListItems = docs.PreBackupListItems.Concat(projects.PreBackupListItems).ToArray() });
            Assert.Equal(5, c.Files.Count(f => f.FileName.EndsWith("ListItems.data.xml")));
            Assert.Equal("Redesign the public website by June.", Encoding.UTF8.GetString(Env.One(c.Files, "brief.txt.attachment").Data));
            Env.NoErrors(c);
        }

        [Fact]
        public void ReadBackupFiles()
        {
            // These checks only read the cached backup; the tenant is not edited.
            List<Entry> b = Host.RootBackup();
            Controller c = Env.NewController();
            FileEntity[] lists = b.Where(e => e.File.FileName.EndsWith(".list")).Select(e => e.File).ToArray();
            string[] order = c.SortDependantLists(lists).Select(f => c.GetListInfo(f).Title).ToArray();
            // Projects must follow Departments in the sorted order, since its lookup ids include
            // Departments, and Site Pages comes last.
            Assert.True(Array.IndexOf(order, "Departments") < Array.IndexOf(order, "Projects"));
            Assert.Equal("Site Pages", order.Last());
            FileEntity def = c.GetListDefnFile(Host.Group(b, ProjectsList));
            Assert.Equal(ProjectsList, def.FileGuid);
            Assert.Contains(DepartmentsList, c.GetLookupListIds(def));
            // GetLookupId is given guid list text. With no line for Departments the result still
            // holds its id, and a line that starts with the id in upper case is matched and found
            // in the result.
            Assert.Contains(DepartmentsList, c.GetLookupId(def, Env.Text("GuidList.txt", "a|b,1")));
            string line = DepartmentsList.ToUpper() + "|5e1d0000-0000-0000-0000-0000000000ff,1000";
            Assert.Contains(line, c.GetLookupId(def, Env.Text("GuidList.txt", "a|b,1\r\n" + line + "\r\n")));
        }

        [Fact]
        public void RestoreSiteColumnsAndContentTypes()
        {
            // The tenant is rebuilt without the ProjectCode column of the root web and without the
            // Project Item content type, so both exist only in the backup.
            FileEntity[] web = Host.Group(Host.RootBackup(), RootWebId, "web");
            Env.Tenant(x =>
            {
                x.Descendants("Field").Single(f => (string)f.Attribute("Name") == "ProjectCode" && f.Parent.Name == "Web").Remove();
                x.Descendants("ContentType").Single(t => (string)t.Attribute("Name") == "Project Item").Remove();
            });
            Controller c = Env.NewController();
            c.RestoreSiteColumn(c.GetSiteColumnFieldEntityInfo(Host.Kind(web, "_SiteColumns.xml")), Env.User, Env.Pwd, Env.Root);
            c.RestoreContentTypes(c.GetContentTypeFieldEntityInfo(Host.Kind(web, "_ContentTypes.xml")), Env.User, Env.Pwd, Env.Root);
            Env.NoErrors(c);
            // A separate controller backs up the web again to read back what the restore created.
            Controller check = Env.NewController();
            check.StartBackupWeb(Env.User, Env.Pwd, "/", Env.Root, RootWebId, Host.Set);
            Assert.Contains(check.GetSiteColumnFieldEntityInfo(Env.One(check.Files, "_SiteColumns.xml")), f => f.FieldName == "ProjectCode");
            Assert.Contains(check.GetContentTypeFieldEntityInfo(Env.One(check.Files, "_ContentTypes.xml")), t => t.Name == "Project Item" && t.SchemaXml.Contains("ProjectCode"));

            // Two columns of the parent web, restored at its subweb, both go to the parent web.
            const string projectsWebId = "5e1d0000-0000-0000-0000-000000000004";
            // The field schemas get fresh ids from Guid.NewGuid on every run, and their SourceID
            // names the projects web.
            c.RestoreSiteColumn(new[] { "Phase", "Sponsor" }.Select(n => new FieldEntity { FieldName = n, SchemaXML = "<Field ID=\"{" + Guid.NewGuid() + "}\" Name=\"" + n
                + "\" StaticName=\"" + n + "\" DisplayName=\"" + n + "\" Type=\"Text\" SourceID=\"{" + projectsWebId + "}\" />" }).ToArray(), Env.User, Env.Pwd, Projects + "/alpha");
            Env.NoErrors(c);
            check.StartBackupWeb(Env.User, Env.Pwd, "/sites/projects", Projects, projectsWebId, Host.Set);
            Assert.Equal(2, check.GetSiteColumnFieldEntityInfo(Env.One(check.Files, "_SiteColumns.xml")).Count(f => f.FieldName == "Phase" || f.FieldName == "Sponsor"));
        }

        [Fact]
        public void RestoreWeb()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            const string alphaId = "5e1d0000-0000-0000-0000-000000000005";
            // The projects site is backed up before the Alpha web is deleted, so the restore
            // recreates a web that no longer exists.
            List<Entry> b = Host.Backup(c, Projects, "/sites/projects");
            FileEntity[] web = Host.Group(b, alphaId, "web");
            Env.Tenant(x => x.Descendants("Web").Single(w => (string)w.Attribute("Title") == "Alpha").Remove());
            c = Env.NewController();
            c.RestoreWeb((FileEntity[])web.Clone(), Env.User, Env.Pwd, Projects);
            Assert.StartsWith(alphaId + "|", c.NewGuidLine);
            // The steps follow the order Host uses: RestoreWeb, InitializeListTemplates, then
            // RestoreWebProperties and ClearWebReference, here with no lists in between.
            c.InitializeListTemplates(Host.Kind(web, "_ListTemplates.xml"));
            c.RestoreWebProperties();
            c.ClearWebReference();
            Env.NoErrors(c);
            Controller check = Env.NewController();
            // The part of NewGuidLine after "|" and before "," is the restored web's new id, used
            // to back it up.
            check.StartBackupWeb(Env.User, Env.Pwd, "/sites/projects/alpha", Projects, c.NewGuidLine.Split('|', ',')[1], Host.Set);
            WebEntity restored = check.GetWebItemInfo(Env.One(check.Files, "_webs.xml"));
            Assert.Equal(new[] { "Alpha", "Project Alpha", "/sites/projects/alpha" }, new[] { restored.Title, restored.Description, restored.ServerRelativeURL });
            Assert.Equal("Alpha", restored.Navigation.TopNavigationEntities.Single().Title);
        }

        [Fact]
        public void RestoreLists()
        {
            List<Entry> b = Host.RootBackup();
            Env.Tenant();
            Controller c = Env.NewController();
            List<string> guids = new List<string>();
            // The root web's backup is restored into the projects site, a different web. The lists
            // land there, and a guid line for Departments is recorded.
            Host.RestoreWebAndLists(c, b, RootWebId, Projects, guids);
            Env.NoErrors(c);
            Assert.Contains(guids, g => g.StartsWith(DepartmentsList + "|"));
            Controller check = Env.NewController();
            check.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, "");
            Assert.Superset(new HashSet<string> { "Tasks", "Documents", "Departments", "Projects", "Employee Survey" }, new HashSet<string>(Titles(check.GetLiveLists(Projects, "/sites/projects"))));
        }

        // A copy of the sample whose root web lost its own lists (not the catalogs): the web restores into its place.
        internal static void TenantWithoutRootLists(Action<XDocument> more = null)
        {
            Env.Tenant(x =>
            {
                // List elements whose RootFolder contains "/_catalogs/" are kept. A List without
                // RootFolder makes the cast null, and Contains then throws. more runs inside the
                // same edit, after the removal.
                x.Root.Element("Site").Element("Web").Elements("List").Where(l => !((string)l.Attribute("RootFolder")).Contains("/_catalogs/")).Remove();
                if (more != null) more(x);
            });
        }

        [Fact]
        public void RestoreListItems()
        {
            const string Adele = "i:0#.f|membership|adele@contoso.onmicrosoft.com";
            Env.Tenant(x =>
            {
                XElement item = x.Descendants("Item").Single(i => (string)i.Attribute("Title") == "Website redesign");
                // Each change below adds a case the restore must keep: a negative decimal, an
                // added attachment, and unique role assignments for two principals.
                item.SetAttributeValue("Budget", "-1250.5");
                item.Add(new XAttribute("HasUniqueRoleAssignments", "true"),
                    new XElement("Attachment", new XAttribute("FileName", "scope.txt"), new XElement("Content", Convert.ToBase64String(Encoding.UTF8.GetBytes("Home page and news only.")))),
                    new XElement("RoleAssignment", new XAttribute("Principal", "Contoso Owners"), new XAttribute("Roles", "Full Control")),
                    new XElement("RoleAssignment", new XAttribute("Principal", Adele), new XAttribute("Roles", "Read")));
                XElement page = x.Descendants("Item").Single(i => (string)i.Attribute("FileLeafRef") == "Home.aspx");
                // A double space inside the text and an empty paragraph holding spaces; the checks
                // below expect the double space kept and the empty paragraph's spaces dropped.
                page.SetAttributeValue("WikiField", ((string)page.Attribute("WikiField")).Replace("Welcome to Contoso.</p>", "Welcome  to Contoso.</p><p>  </p>"));
                XElement part = page.Descendants("WebPart").Single();
                // An empty ListName property is added to the web part's properties.
                part.Value = part.Value.Replace("<properties>", "<properties><property name=\"ListName\" type=\"string\" />");
                // A lookup titled "Type", a word its schema also holds, under another internal name.
                x.Descendants("Field").Single(f => (string)f.Attribute("Name") == "Department").AddAfterSelf(new XElement("Field", new XAttribute("ID", "{5e1d0000-0000-0000-0000-000000000038}"),
                    new XAttribute("Name", "ProjectType"), new XAttribute("StaticName", "ProjectType"), new XAttribute("DisplayName", "Type"), new XAttribute("Type", "Lookup"), new XAttribute("List", "{" + DepartmentsList + "}"), new XAttribute("ShowField", "Title")));
                item.Add(new XAttribute("ProjectType", "1"));
                XElement answer = x.Descendants("Item").Single(i => (string)i.Attribute("Title") == "Response 1");
                // Response 2 is a copy of Response 1 with new ids, title, comment and author 7,
                // and LastItemId is raised to match.
                XElement mine = new XElement(answer);
                foreach (string[] v in new[] { new[] { "ID", "2" }, new[] { "UniqueId", "5e1d0000-0000-0000-0000-0000000000f1" }, new[] { "GUID", "5e1d0000-0000-0000-0000-0000000000f2" }, new[] { "Title", "Response 2" }, new[] { "Comments", "Yes" }, new[] { "Author", "7" } })
                    mine.SetAttributeValue(v[0], v[1]);
                answer.AddAfterSelf(mine);
                answer.Parent.SetAttributeValue("LastItemId", "2");
                XElement reports = x.Descendants("Item").Single(i => (string)i.Attribute("Title") == "Reports");
                // Folders Archive (ID 4) and Archive/2019 (ID 5) are added to Documents, with
                // LastItemId set to 5.
                reports.Parent.Add(new XElement("Item", new XAttribute("ID", "4"), new XAttribute("FSObjType", "1"), new XAttribute("FileDirRef", "/Shared Documents"), new XAttribute("FileLeafRef", "Archive"), new XAttribute("Title", "Archive"), new XAttribute("Created", "2019-04-02T08:00:00Z"), new XAttribute("Modified", "2019-04-02T08:00:00Z"), new XAttribute("Author", "7"), new XAttribute("Editor", "7"), new XAttribute("ContentTypeId", "0x0120")),
                    new XElement("Item", new XAttribute("ID", "5"), new XAttribute("FSObjType", "1"), new XAttribute("FileDirRef", "/Shared Documents/Archive"), new XAttribute("FileLeafRef", "2019"), new XAttribute("Title", "Archive of 2019"), new XAttribute("Created", "2019-04-02T08:00:00Z"), new XAttribute("Modified", "2019-04-02T08:00:00Z"), new XAttribute("Author", "7"), new XAttribute("Editor", "7"), new XAttribute("ContentTypeId", "0x0120")));
                reports.Parent.SetAttributeValue("LastItemId", "5");
            });
            // A fresh controller backs up the edited tenant, so the backup holds every case set up
            // above.
            List<Entry> b = Host.Backup(Env.NewController(), Env.Root, "/");
            // A batch of two survey answers, one by the restoring user (held back to the end) and one by another author.
            Entry[] answers = b.Where(e => e.Owner == "5e1d0000-0000-0000-0000-000000000032" && e.File.FileName.EndsWith("ListItems.data.xml")).ToArray();
            // Both data files are parsed with any leading byte order mark trimmed. The second
            // file's item elements are appended to the first root and its entry removed, so one
            // data file carries two items.
            XDocument both = XDocument.Parse(Encoding.UTF8.GetString(answers[0].File.Data).TrimStart('\uFEFF'));
            both.Root.Add(XDocument.Parse(Encoding.UTF8.GetString(answers[1].File.Data).TrimStart('\uFEFF')).Root.Elements());
            answers[0].File.Data = Encoding.UTF8.GetBytes(both.ToString(SaveOptions.DisableFormatting));
            b.Remove(answers[1]);
            // Folder 4's data file is dropped, so folder 5 is restored without its parent in the
            // backup.
            b.RemoveAll(e => e.Owner == DocumentsList && e.File.FileName.EndsWith("/4_ListItems.data.xml"));
            // The target lost a site column of its own web and has two quick launch nodes of one title.
            TenantWithoutRootLists(x =>
            {
                // The last assertions expect ProjectCode back on the web and Home only once in the
                // quick launch.
                x.Descendants("Field").Single(f => (string)f.Attribute("Name") == "ProjectCode" && f.Parent.Name == "Web").Remove();
                x.Root.Element("Site").Element("Web").Element("QuickLaunch").Add(new XElement("Node", new XAttribute("Id", "1040"), new XAttribute("Title", "Home"), new XAttribute("Url", "/")));
            });
            Controller c = Env.NewController();
            // Chunk 0 restores every document in one call.
            Host.Restore(c, b, RootWebId, Env.Root, new List<string>(), 0);
            Env.NoErrors(c);
            Controller check = Env.NewController();
            check.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, "");
            Assert.Equal(new[] { "Website redesign", "Sales kickoff" }, Titles(check.GetLiveListItems(Env.Root, "/", "Projects").Skip(2)));
            Assert.Equal(new[] { "Response 1", "Response 2" }, Titles(check.GetLiveListItems(Env.Root, "/", "Employee Survey").Skip(2)));
            PreBackupListEntity[] lists = Host.PreBackup(check, Env.Root, "/")[0].PreBackupLists.Cast<PreBackupListEntity>().ToArray();
            Host.BackupItems(check, lists.Single(l => l.Title == "Site Pages"));
            ListItemEntity home = check.GetListItemInfo((FileEntity)check.Files.First(f => f.FileName.EndsWith("ListItems.data.xml")))[0];
            Assert.Contains("<property name=\"Content\" type=\"string\">Welcome to Contoso</property>", home.WebParts.Single().WebpartXml);
            Assert.StartsWith("<div class=\"ExternalClass\"><p>Welcome  to Contoso.</p><p></p><div", home.FieldValuesAsHtml["WikiField"]);
            Host.BackupItems(check, lists.Single(l => l.Title == "Documents"));
            // A folder whose parent folder is not in the backup still gets its own values.
            Assert.Equal("Archive of 2019", check.GetListItemInfo(Env.One(check.Files, "/5_ListItems.data.xml"))[0].FieldValuesAsTexts["Title"]);
            Host.BackupItems(check, lists.Single(l => l.Title == "Employee Survey"));
            Assert.Equal("Yes", check.GetListItemInfo(Env.One(check.Files, "/2_ListItems.data.xml"))[0].FieldValuesAsTexts["Comments"]);
            Host.BackupItems(check, lists.Single(l => l.Title == "Projects"));
            ListItemEntity redesign = check.GetListItemInfo((FileEntity)check.Files.First(f => f.FileName.EndsWith("ListItems.data.xml")))[0];
            Assert.Equal("Website redesign", redesign.FieldValuesAsTexts["Title"]);
            Assert.Equal("Engineering", redesign.FieldValuesAsTexts["Department"]);
            // The lookup added above resolves item value 1 to a Departments title.
            Assert.Equal("Sales", redesign.FieldValuesAsTexts["ProjectType"]);
            Assert.Equal("-1250.5", redesign.FieldValuesAsTexts["Budget"]);
            Assert.Equal("Redesign the public website by June.", Encoding.UTF8.GetString(Env.One(check.Files, "brief.txt.attachment").Data));
            Assert.Equal("Home page and news only.", Encoding.UTF8.GetString(Env.One(check.Files, "scope.txt.attachment").Data));
            Assert.True(redesign.HasUniqueRoleAssignments);
            // Role assignments are compared as "login:roles" strings, sorted, so their order in
            // the backup does not matter.
            Assert.Equal(new[] { "Contoso Owners:Full Control", Adele + ":Read" }, redesign.RoleAssignments.Select(r => r.MemberLoginName + ":" + string.Join(";", r.RoleDefinitionNames.Select(d => d.RoleDefinitionName))).OrderBy(n => n));
            check.StartBackupWeb(Env.User, Env.Pwd, "/", Env.Root, RootWebId, Host.Set);
            Assert.Contains(check.GetSiteColumnFieldEntityInfo(Env.One(check.Files, "_SiteColumns.xml")), f => f.FieldName == "ProjectCode");
            Assert.Equal(new[] { "Home", "Documents", "Projects" }, check.GetWebItemInfo(Env.One(check.Files, "_webs.xml")).Navigation.QuickLaunchEntities.Select(n => n.Title));
        }

        [Fact]
        public void RestoreLargeDocumentInChunks()
        {
            // The chunk size is 10 bytes. Welcome.txt holds 47 bytes and Q1 Report.txt 30, so when
            // ValidateListTemplate rejects the Documents template, both go through start, continue
            // and finish.
            List<Entry> b = Host.RootBackup();
            TenantWithoutRootLists();
            Controller c = Env.NewController();
            Host.Restore(c, b, RootWebId, Env.Root, new List<string>(), 10);
            Env.NoErrors(c);
            Controller check = Env.NewController();
            PreBackupListEntity docs = Host.PreBackup(check, Env.Root, "/")[0].PreBackupLists.Cast<PreBackupListEntity>().Single(l => l.Title == "Documents");
            Host.BackupItems(check, docs);
            Assert.Equal("Welcome to Contoso. This is the second version.", Encoding.UTF8.GetString(Env.One(check.Files, "Welcome.txt.library").Data));
            Assert.Equal("Q1 revenue grew by 12 percent.", Encoding.UTF8.GetString(Env.One(check.Files, "Q1 Report.txt.library").Data));
        }

        [Fact]
        public void PauseResumeAndStop()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            c.StartBackupWeb(Env.User, Env.Pwd, "/", Env.Root, RootWebId, Host.Set);
            // The backup is paused before a job starts on another thread. A 500 ms join that fails
            // shows the job waits, and after ResumeBackup it finishes within a minute.
            c.PauseBackup(Host.Set, c);
            Thread backup = new Thread(() => c.StartBackupList(Env.User, Env.Pwd, "/", Env.Root, ProjectsList, "Projects", Host.Set));
            backup.Start();
            Assert.False(backup.Join(500));
            c.ResumeBackup(Host.Set, c);
            Assert.True(backup.Join(TimeSpan.FromMinutes(1)));
            Assert.Equal(ProjectsList, Env.One(c.Files, ".list").FileGuid);
            // After StopBackup, the next web backup yields no files.
            c.StopBackup(Host.Set, c);
            c.StartBackupWeb(Env.User, Env.Pwd, "/", Env.Root, RootWebId, Host.Set);
            Assert.Empty(c.Files);

            List<Entry> b = Host.RootBackup();
            Controller r = Env.NewController();
            r.InitializeListTemplates(Host.Kind(Host.Group(b, RootWebId, "web"), "_ListTemplates.xml"));
            // The same pause and resume are checked for a restore, after the list templates are
            // initialized as Host does before RestoreList.
            r.PauseRestore();
            Thread restore = new Thread(() => r.RestoreList(Host.Group(b, DepartmentsList, "list"), new string[0], Env.User, Env.Pwd, Projects));
            restore.Start();
            Assert.False(restore.Join(500));
            r.ResumeRestore();
            Assert.True(restore.Join(TimeSpan.FromMinutes(1)));
            Assert.StartsWith(DepartmentsList + "|", r.NewGuidLine);
        }

        [Fact]
        public void ErrorReporting()
        {
            // ErrorReported returns true on a fresh controller and false once a failure is
            // waiting. ReportProgress hands out the waiting messages, three after two failures
            // with two wordings for the same failure, and then resets.
            Controller c = Env.NewController();
            Assert.True(c.ErrorReported());
            Assert.Throws<ApplicationException>(() => c.RestoreWebProperties());
            Assert.Throws<ApplicationException>(() => c.RestoreWebProperties());
            Assert.False(c.ErrorReported());
            string[] messages = c.ReportProgress();
            Assert.Equal(3, messages.Length);
            Assert.Equal("Web properties cannot be restored until the web restore has started.", messages[0]);
            Assert.Equal("Web properties cannot be restored until Web restore is started.", messages[1]);
            Assert.True(c.ErrorReported());
            Assert.Empty(c.ReportProgress());
            Assert.Throws<ApplicationException>(() => c.RestoreWebProperties());
            // ClearMessage also discards a waiting failure without reading it.
            c.ClearMessage();
            Assert.True(c.ErrorReported());
        }

        [Fact]
        public void Helpers()
        {
            Controller c = Env.NewController();
            // LookupMulti counts as a lookup type; template 100 passes ValidateListTemplate and
            // 101 does not.
            Assert.True(c.IsLookupField("<Field Type=\"LookupMulti\" List=\"Self\" />"));
            Assert.False(c.IsLookupField("<Field Type=\"Text\" />"));
            Assert.False(c.ValidateListTemplate(101));
            Assert.True(c.ValidateListTemplate(100));
            string dir = Path.Combine(Env.Dir, "helpers"), sub = Path.Combine(dir, "set", "sub");
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(sub, "GuidList.txt"), "");
            // GetAbsoluteFilePath finds the folder holding the file below dir, here two levels
            // down, and returns "" when no folder holds it.
            Assert.Equal(sub, c.GetAbsoluteFilePath(dir, "GuidList.txt"));
            Assert.Equal("", c.GetAbsoluteFilePath(dir, "missing.txt"));
            // DeleteFolder with false empties the folder but keeps it. With true it removes the
            // folder, and it returns false when the folder is already gone.
            Assert.True(c.DeleteFolder(Path.Combine(dir, "set"), false));
            Assert.True(Directory.Exists(Path.Combine(dir, "set")) && Directory.GetFileSystemEntries(Path.Combine(dir, "set")).Length == 0);
            Assert.True(c.DeleteFolder(dir, true));
            Assert.False(Directory.Exists(dir));
            Assert.False(c.DeleteFolder(dir, true));
            // CurrentAssemblyVersionBLL/Entities read the dlls beside the host (BaseDirectory + name); the test
            // host's BaseDirectory has no trailing separator under Mono, so they are checked by the example instead.
        }
    }
}
