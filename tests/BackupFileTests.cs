/*
 * Three xUnit facts drive the backup controller: one parses each kind of backup file produced from
 * the root web and checks the values against the sample tenant's known content, one checks that a
 * failed admin sign-in is both thrown and recorded, and one checks that after StopRestore every
 * restore call is a no-op. Each fact builds its controller with Env.NewController, which sets
 * http_proxy first so the controller's requests reach the in-process tenant. The last fact also
 * snapshots the tenant file, so "nothing happened" is checked on disk and not only by return
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldaraSharePointOnlineEntities.Backup;
using Xunit;

namespace MiraRio.Tests
{
    // The rules that need the tenant: parsers on files Backup wrote, a wrong password, a stopped restore.
    public class BackupFileTests
    {
        [Fact]
        public void Parsers_ReadEveryKindOfBackupFileWhole()
        {
            List<Entry> b = Host.RootBackup();
            Controller c = Env.NewController();
            FileEntity[] web = Host.Group(b, JobTests.RootWebId, "web");
            WebEntity w = c.GetWebItemInfo(Host.Kind(web, "_webs.xml"));
            // The u suffix makes the expected language a uint; object arrays are compared element
            // by element with Equals, and a boxed int 1033 would not equal a boxed uint.
            Assert.Equal(new object[] { JobTests.RootWebId, "/", "Contoso", "Contoso team site", 1033u, "/_catalogs/masterpage/seattle.master" },
                new object[] { w.Id, w.ServerRelativeURL, w.Title, w.Description, w.Language, w.MasterUrl });
            Assert.Equal(new[] { "Home", "Documents", "Projects" }, w.Navigation.QuickLaunchEntities.Select(n => n.Title).ToArray());
            // Index 1 is Documents, per the order checked just above, and its single child node
            // must be Reports.
            Assert.Equal("Reports", w.Navigation.QuickLaunchEntities[1].NavigationNodeEntities.Single().Title);
            Assert.True(w.Navigation.TopNavigationEntities.Single(n => n.Title == "Contoso on the web").IsExternal);
            FieldEntity column = c.GetSiteColumnFieldEntityInfo(Host.Kind(web, "_SiteColumns.xml")).Single(f => f.FieldName == "ProjectCode");
            Assert.Contains("MaxLength=\"20\"", column.SchemaXML);
            Assert.Contains("ProjectCode", c.GetContentTypeFieldEntityInfo(Host.Kind(web, "_ContentTypes.xml")).Single(t => t.Name == "Project Item").SchemaXml);
            Assert.Equal(new[] { "00bfea71-4ea5-48d4-a4ad-7ea5c011abe5", "fa6a1bcc-fb4b-446c-8460-f4a5ab16d9e3" },
                c.GetFeaturesFieldEntityInfo(Host.Kind(web, "_Features.xml")).Select(f => f.DefinitionId).ToArray());
            ListTemplateEntity doclib = c.GetListTemplateInfo(Host.Kind(web, "_ListTemplates.xml")).Single(t => t.InternalName == "doclib");
            Assert.Equal(new object[] { 101, 1, "Document Library" }, new object[] { doclib.ListTemplateTypeKind, doclib.BaseType, doclib.Name });
            RoleAssignmentEntity[] roles = c.GetRolesInfo(Host.Kind(web, "_RoleAssignments.xml"));
            Assert.Equal(4, roles.Length);
            Assert.Equal("Edit", roles.Single(r => r.MemberLoginName == "Contoso Members").RoleDefinitionNames.Single().RoleDefinitionName);
            GroupEntity[] groups = c.GetSiteGroupInfo(Host.Kind(web, "_SiteGroups.xml"));
            Assert.Equal(new[] { "Contoso Owners", "Contoso Members", "Contoso Visitors" }, groups.Select(g => g.Title).ToArray());
            // groups[1] is Contoso Members, per the title order checked above; its second user
            // must carry the claims-encoded login.
            Assert.Equal("i:0#.f|membership|adele@contoso.onmicrosoft.com", ((UserEntity)groups[1].Users[1]).LoginName);
            // A group without members must parse to null Users, not to an empty array.
            Assert.Null(groups[2].Users);
            UserCustomActionEntity action = c.GetCustomActionInfo(Host.Kind(web, "_UserCustomActions.xml")).Single();
            Assert.Equal(new object[] { "ContosoBanner", "ScriptLink", 100, "~sitecollection/SiteAssets/banner.js" }, new object[] { action.Name, action.Location, action.Sequence, action.ScriptSrc });

            ListEntity list = c.GetListInfo(c.GetListDefnFile(Host.Group(b, JobTests.ProjectsList)));
            Assert.Equal(new object[] { "Projects", "Projects", "/", 100 }, new object[] { list.Title, list.RootFolderName, list.ParentWebUrl, list.BaseTemplate });
            // The Department lookup column must keep its reference to the Departments list as the
            // braced id, so a restore can remap it.
            Assert.Contains("List=\"{" + JobTests.DepartmentsList + "}\"", list.Fields.Single(f => f.FieldInternalName == "Department").SchemaXML);
            ListItemEntity item = c.GetListItemInfo(Host.Kind(Host.Group(b, JobTests.ProjectsList, "items"), "1_ListItems.data.xml")).Single();
            Assert.Equal(new object[] { 1, "Website redesign", "Engineering", "brief.txt" },
                new object[] { item.Id, item.FieldValuesAsTexts["Title"], item.FieldValuesAsTexts["Department"], item.Attachments.Single().FileName });
            // The group is picked by a literal id; its single item must bring back exactly one web
            // part, with zone, title and reference id intact.
            ListItemEntity page = c.GetListItemInfo(Host.Kind(Host.Group(b, "5e1d0000-0000-0000-0000-000000000014", "items"), "1_ListItems.data.xml")).Single();
            IWebPartEntity part = page.WebParts.Single();
            Assert.Equal(new object[] { "wpz", "Welcome", "5e1d0000-0000-0000-0000-000000000385" }, new object[] { part.ZoneId, part.Title, part.ReferenceId });
            Assert.Contains("ContentEditorWebPart", part.WebpartXml);
        }

        [Fact]
        public void WrongPassword_RecordsTheMessageAndThrows()
        {
            Env.Tenant();
            Controller c = Env.NewController();
            // ThrowsAny accepts any exception type, so only the fact of the throw and its message
            // are pinned.
            Exception ex = Assert.ThrowsAny<Exception>(() => c.ConnectToSharePointAdmin(Env.Admin, Env.User, "wrong", ""));
            // Drain reads ReportProgress only when ErrorReported is false, so these are the
            // recorded progress messages: first the fixed text, then the thrown exception's own
            // message.
            string[] messages = Env.Drain(c);
            Assert.Equal("Failed to connect to the SharePoint admin center.", messages[0]);
            Assert.Equal(ex.Message, messages[1]);
        }

        [Fact]
        public void StoppedRestore_ChunkedCallsReturnMinusOneAndLaterCallsDoNothing()
        {
            List<Entry> b = Host.RootBackup();
            string tenant = Env.Tenant();
            // The tenant file's bytes before any restore call; the final assert compares them with
            // the file afterwards.
            byte[] before = File.ReadAllBytes(tenant);
            Controller c = Env.NewController();
            FileEntity[] web = Host.Group(b, JobTests.RootWebId, "web"), docs = Host.Group(b, JobTests.DocumentsList);
            FileEntity def = c.GetListDefnFile(docs), data = Host.Kind(docs, "2_ListItems.data.xml"), library = Host.Kind(docs, "Welcome.txt.library");
            // Templates are loaded before StopRestore, so only the calls made after the stop are
            // under test.
            c.InitializeListTemplates(Host.Kind(web, "_ListTemplates.xml"));
            c.StopRestore();
            Assert.True(c.IsProcessStopped);
            // Once stopped, both chunked start and continue calls must return -1 rather than an
            // offset.
            Assert.Equal(-1L, c.StartListItemRestore(def, new[] { data, Host.Chunk(library, 0, 10) }, Env.User, Env.Pwd, JobTests.Projects));
            Assert.Equal(-1L, c.ContinueListItemRestore(new[] { Host.Chunk(library, 10, 10) }, 10));
            c.FinishListItemRestore(new[] { Host.Chunk(library, 20, 100) }, new string[0], 20);
            c.RestoreWeb((FileEntity[])web.Clone(), Env.User, Env.Pwd, JobTests.Projects);
            c.RestoreList(Host.Group(b, JobTests.DepartmentsList, "list"), new string[0], Env.User, Env.Pwd, JobTests.Projects);
            c.RestoreListItem(def, new[] { data, library }, new string[0], Env.User, Env.Pwd, JobTests.Projects);
            c.LoadListCollection(Env.User, Env.Pwd, JobTests.Projects);
            c.RestoreWebProperties();
            c.ConcludeListAndItemRestore();
            // No call after the stop may set NewGuidLine, record a message or change the tenant
            // file.
            Assert.Null(c.NewGuidLine);
            Env.NoErrors(c);
            Assert.Equal(before, File.ReadAllBytes(tenant));
        }
    }
}
