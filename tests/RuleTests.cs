/*
 * Tests the controller's rules one at a time: ordering lists by lookup dependencies, splitting the
 * index into site and list files, parsing meta-info strings, joining URLs, millisecond Unix
 * timestamps, the retry limit, and three restore paths against a tenant set up through Env. Most
 * facts build a fresh Controller with Env.NewController, so controller state does not carry from
 * one fact to the next. Non-public members are reached by reflection. The restore facts reshape
 * the tenant or the backup entries, run the restore, and then back up again with a second
 * controller to read what the target now holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MiraRio;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.PreBackup;
using Xunit;

namespace MiraRio.Tests
{
    // The rules the jobs rest on, and their error paths.
    public class RuleTests
    {
        /// <summary>
        /// Wraps a bare ListEntity whose title and root folder are both root. Each schema string
        /// becomes one field named f, so lookup dependencies come only from the SchemaXML the
        /// caller passes.
        /// </summary>
        static FileEntity ListFile(Controller c, string id, string root, int template, params string[] schemas)
        {
            return c.GetListFileEntity(new ListEntity
            {
                Id = id, Title = root, RootFolderName = root, ParentWebUrl = "/", BaseTemplate = template,
                Fields = schemas.Select(s => (IFieldEntity)new FieldEntity { FieldName = "f", FieldInternalName = "f", SchemaXML = s }).ToArray()
            });
        }

        [Fact]
        public void SortDependantLists_PutsLookupTargetsAndSpecialLibrariesFirstAndPagesLast()
        {
            Controller c = Env.NewController();
            FileEntity[] input =
            {
                ListFile(c, "p1", "SitePages", 119),
                ListFile(c, "aaaa", "A", 100, "<Field Type=\"Lookup\" List=\"{BBBB}\" />"),
                ListFile(c, "bbbb", "B", 100),
                ListFile(c, "dddd", "D", 100, "<Field Type=\"Lookup\" List=\"{cccc}\" Required=\"TRUE\" />"),
                ListFile(c, "cccc", "C", 100, "<Field Type=\"Lookup\" List=\"{dddd}\" />"),
                ListFile(c, "d1", "design", 101),
                ListFile(c, "eeee", "E", 100, "<Field Type=\"Lookup\" List=\"{ffff}\" ReadOnly=\"TRUE\" />", "<Field Type=\"Lookup\" List=\"{9999}\" />"),
                ListFile(c, "ffff", "F", 100),
                ListFile(c, "m1", "masterpage", 116),
                ListFile(c, "p2", "Pages", 850),
                ListFile(c, "t1", "theme", 123),
            };
            // A's lookup names B as {BBBB} while B's id is bbbb, so the expected order shows that
            // matching a lookup target ignores case. F stays after E even though E looks it up,
            // because that lookup is read-only.
            FileEntity[] sorted = c.SortDependantLists(input);
            // theme, masterpage, design first; B (looked up by A) before A; C and D look each other up,
            // D's lookup is the required one, so C comes first; E keeps its place (read-only lookup,
            // unknown target); page libraries last in their input order.
            Assert.Equal(new[] { "theme", "masterpage", "design", "B", "A", "C", "D", "E", "F", "SitePages", "Pages" },
                sorted.Select(f => c.GetListInfo(f).RootFolderName).ToArray());
            // The list file name is built from the id, an underscore and the root folder name,
            // then .list.
            Assert.Equal("bbbb_B.list", sorted[3].FileName);
            // Lookup ids come back without braces and in the case written in the schema, not the
            // case of the target list's id.
            Assert.Equal(new[] { "BBBB" }, c.GetLookupListIds(input[1]));
        }

        [Fact]
        public void CreateIndexFileBytes_SplitsSiteAndListIndexOnTheListsSegment()
        {
            Controller c = Env.NewController();
            // CreateIndexFileBytes is non-public, so the test calls it through reflection with the
            // entry list as its only argument.
            MethodInfo create = typeof(Controller).GetMethod("CreateIndexFileBytes", BindingFlags.NonPublic | BindingFlags.Instance);
            List<IndexFileEntity> entries = new List<IndexFileEntity>
            {
                new IndexFileEntity { Url = "/sites/a/Lists/Tasks", Id = "1" },
                new IndexFileEntity { Url = "/sites/a/lists/x", Id = "2" },
            };
            create.Invoke(c, new object[] { entries });
            // The method consumes its input: the list it was given is empty afterwards.
            Assert.Empty(entries);
            // The split is case-sensitive. /sites/a/lists/x has a lowercase segment, so it lands
            // in the site index with id 2, and only the /Lists/ URL goes to Lists\Index.xml.
            Assert.Equal(new[] { "\\Index.xml", "\\Lists\\Index.xml" }, c.IndexFile.Select(f => f.FileName).ToArray());
            Assert.Equal("2", c.GetIndexItemInfo((FileEntity)c.IndexFile[0]).Single().Id);
            IndexFileEntity list = c.GetIndexItemInfo((FileEntity)c.IndexFile[1]).Single();
            Assert.Equal("/sites/a/Lists/Tasks", list.Url);
            // Only a side that received entries gets a file.
            create.Invoke(c, new object[] { new List<IndexFileEntity> { new IndexFileEntity { Url = "/sites/b", Id = "5" } } });
            // A second call replaces IndexFile instead of adding to it. With only a site entry,
            // Index.xml is the single file left.
            Assert.Equal("\\Index.xml", c.IndexFile.Single().FileName);
        }

        [Fact]
        public void MetaInfoParsers_ReadSourceItemIdsAndTime()
        {
            Controller c = Env.NewController();
            string meta = "vti_title|Doc\r\nsource_item_id_Col:SW|5,7_1400000000000\r\nnoseparator\n";
            // Lines split on either CRLF or LF and empty lines are dropped. A line with no bar
            // separator is still returned whole.
            Assert.Equal(new[] { "vti_title|Doc", "source_item_id_Col:SW|5,7_1400000000000", "noseparator" }, c.GetMetaInfoKeyValues(meta));
            // A whitespace-only string yields no lines at all.
            Assert.Empty(c.GetMetaInfoKeyValues("  "));
            // With true, the key argument is ignored and the source_item_id value is returned.
            Assert.Equal("5,7_1400000000000", c.GetSpecificMetaInfoKeyValue(meta, "ignored", true));
            // In meta the key carries a :SW suffix, and asking for the bare key with false gives
            // an empty string.
            Assert.Equal("", c.GetSpecificMetaInfoKeyValue(meta, "source_item_id_Col", false));
            // A line whose key is exactly source_item_id_Col yields its value even when the key
            // argument is x.
            Assert.Equal("9_1", c.GetSpecificMetaInfoKeyValue("source_item_id_Col|9_1", "x", false));
            // The ids are the part before the underscore, split on commas with empty pieces
            // dropped: 5,,7_1400000000000 gives 5 and 7.
            Assert.Equal(new[] { "5", "7" }, c.GetMetaInfoIdColFromTime("5,,7_1400000000000"));
            // From a whole meta string this returns the id list before the underscore as a string,
            // here 5,7.
            Assert.Equal("5,7", c.GetMetaInfoIdStringColFromMeta(meta));
            // A key that appears on two lines makes the lookup throw ArgumentException.
            Assert.Throws<ArgumentException>(() => c.GetSpecificMetaInfoKeyValue("k|1\nk|2", "k", false));
        }

        [Fact]
        public void GetCompleteUrl_JoinsSiteAndServerRelativeUrl()
        {
            Controller c = Env.NewController();
            // The result is the scheme and host of the site URL followed by the server-relative
            // path.
            Assert.Equal("https://contoso.sharepoint.com/sites/a/sub", c.GetCompleteUrl("https://contoso.sharepoint.com/sites/a", "/sites/a/sub"));
            // A relative path of / gives back the site URL itself without its trailing slash.
            Assert.Equal("https://contoso.sharepoint.com/sites/a", c.GetCompleteUrl("https://contoso.sharepoint.com/sites/a/", "/"));
            // The site URL's own path is dropped, so a deeper site URL still gives /sites/a/sub.
            Assert.Equal("https://contoso.sharepoint.com/sites/a/sub", c.GetCompleteUrl("https://contoso.sharepoint.com/sites/a/sub/deeper", "/sites/a/sub"));
            Assert.Equal("https://contoso.sharepoint.com/sites/a/sub", c.GetCompleteUrl("https://contoso.sharepoint.com/sites/a/", "/sites/a/sub"));
        }

        [Fact]
        public void UnixTimeStamps_AreLocalMillisecondsSinceTheEpoch()
        {
            Controller c = Env.NewController();
            // The epoch is taken in local time, so the timestamp counts milliseconds from a local
            // epoch.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
            // 15000 ticks are 1.5 milliseconds. The expected value uses the current culture's
            // decimal format, because the fraction is kept.
            Assert.Equal((1.5).ToString(), c.DateTimeToUnixTimeStamp(epoch.AddTicks(15000)));
            DateTime back = c.UnixTimeStampToDateTime("1400000000000");
            Assert.Equal(DateTimeKind.Local, back.Kind);
            // A value converted to a DateTime and back gives the same millisecond string.
            Assert.Equal("1400000000000", c.DateTimeToUnixTimeStamp(back));
            Assert.Equal(new DateTime(2014, 5, 13, 16, 53, 20, DateTimeKind.Utc), back.ToUniversalTime());
        }

        [Fact]
        public void RetryAttemptExcedded_GivesUpAtTheRetryCountAndRecordsOneError()
        {
            Env.NewController();
            // Constants are static and shared by every test, so the old values are saved here and
            // restored in finally.
            int count = Constants.retryCount, wait = Constants.waitTime;
            try
            {
                // A limit of three and a wait of 1 keep the retries short.
                Constants.retryCount = 3;
                Constants.waitTime = 1;
                Utility u = new Utility();
                u.ResetRetryVariables();
                Exception ex = null;
                try { throw new Exception("server busy"); } catch (Exception e) { ex = e; }
                // The first two failures are under the limit and record nothing; the third reaches
                // retryCount and returns true.
                Assert.False(u.RetryAttemptExceeded(ex));
                Assert.False(u.RetryAttemptExceeded(ex));
                Assert.True(u.ErrorNotRecorded());
                Assert.True(u.RetryAttemptExceeded(ex));
                string[] messages = u.ReportProgress();
                // The report holds three messages: the first ends with the attempt count 3, the
                // second is the exception's message.
                Assert.Equal(3, messages.Length);
                Assert.EndsWith("3", messages[0]);
                Assert.Equal("server busy", messages[1]);
                // Once past the limit, a call with false still returns true, and ErrorNotRecorded
                // is true again afterwards.
                Assert.True(u.RetryAttemptExceeded(ex, false));
                Assert.True(u.ErrorNotRecorded());
                // After the reset the count starts over, so the next failure is attempt one and
                // returns false.
                u.ResetRetryVariables();
                Assert.False(u.RetryAttemptExceeded(ex));
                // A web error that carries the server's answer (a 401 from the web endpoints, which start with
                // the first context) still gives up at the limit.
                Env.Tenant();
                new Microsoft.SharePoint.Client.ClientContext(Env.Root).Dispose();
                Func<WebException> denied = () =>
                {
                    try { WebRequest.Create(Env.Root + "/x").GetResponse(); } catch (WebException e) { return e; }
                    return null;
                };
                // Counting from the reset, this failure is attempt two (false) and the next is
                // attempt three (true), so a WebException with a response hits the same limit.
                Assert.False(u.RetryAttemptExceeded(denied()));
                Assert.True(u.RetryAttemptExceeded(denied()));
            }
            finally
            {
                Constants.retryCount = count;
                Constants.waitTime = wait;
            }
        }

        [Fact]
        public void RestoreListItems_RecordsAUserTheTargetLacksAndRestoresTheRestOfTheItem()
        {
            // The root backup is taken before the tenant is rebuilt without its root lists and
            // without one user's account, membership and root-web entries.
            List<Entry> b = Host.RootBackup();
            JobTests.TenantWithoutRootLists(x =>
            {
                x.Descendants().Where(e => ((string)e.Attribute("Login") ?? (string)e.Attribute("LoginName") ?? "").EndsWith("adele@contoso.onmicrosoft.com")
                    && (e.Name == "Account" || e.Name == "Member" || e.Parent.Attribute("ServerRelativeUrl").Value == "/")).Remove();
            });
            Controller c = Env.NewController();
            List<string> messages = new List<string>();
            // The restore reports the missing user by display name in messages and carries on with
            // the item.
            Host.Restore(c, b, JobTests.RootWebId, Env.Root, new List<string>(), 0, messages);
            Assert.Contains("The user was not found in Office 365: Adele Vance", messages);
            Controller check = Env.NewController();
            // A separate controller backs up the restored Projects list so the test can read the
            // item's other field values from the target.
            PreBackupListEntity projects = Host.PreBackup(check, Env.Root, "/")[0].PreBackupLists.Cast<PreBackupListEntity>().Single(l => l.Title == "Projects");
            Host.BackupItems(check, projects);
            ListItemEntity redesign = check.GetListItemInfo((FileEntity)check.Files.First(f => f.FileName.EndsWith("ListItems.data.xml")))[0];
            Assert.Equal("Website redesign", redesign.FieldValuesAsTexts["Title"]);
            Assert.Equal("Engineering", redesign.FieldValuesAsTexts["Department"]);
        }

        [Fact]
        public void CreateSite_EndsWithoutASiteWhenTheRestoreIsStopped()
        {
            // The projects site collection is removed, so CreateSite has no existing site to find.
            Env.Tenant(x => x.Root.Elements("Site").Single(s => (string)s.Attribute("Url") == "http://contoso.sharepoint.com/sites/projects").Remove());
            Controller c = Env.NewController();
            // RestoreSiteColumn is called with no columns before the private restore field is read
            // through reflection.
            c.RestoreSiteColumn(new FieldEntity[0], Env.User, Env.Pwd, Env.Root);
            Restore r = (Restore)typeof(Controller).GetField("restore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
            // The restore is stopped before CreateSite runs, so the call is expected to end
            // without creating a site.
            c.StopRestore();
            // web starts as a non-null marker, so Assert.Null proves CreateSite actually returned
            // null.
            object web = "not returned";
            Thread create = new Thread(() => web = typeof(Restore).GetMethod("CreateSite", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(r, new object[] { 15, Env.User, JobTests.Projects, 1048576L, "STS#0", 100.0 }));
            // A background thread joined with a 30-second limit keeps a CreateSite that never
            // returns from holding the test run open.
            create.IsBackground = true;
            create.Start();
            Assert.True(create.Join(TimeSpan.FromSeconds(30)));
            Assert.Null(web);
            Controller check = Env.NewController();
            // Listing site collections through the admin endpoint confirms the stopped call left
            // no projects site behind.
            check.ConnectToSharePointAdmin(Env.Admin, Env.User, Env.Pwd, "");
            Assert.DoesNotContain(check.GetSiteCollections().Cast<SeldaraSharePointOnlineEntities.Live.LiveSiteEntity>(), s => s.SiteURL == JobTests.Projects);
        }

        [Fact]
        public void RestoreListItems_SharedNavigationLinkFollowsItsOwnItemOnEveryRestore()
        {
            const string Alpha = "5e1d0000-0000-0000-0000-000000000005", Tasks = "5e1d0000-0000-0000-0000-0000000000ec";
            Env.Tenant(x =>
            {
                XElement alpha = x.Descendants("Web").Single(w => (string)w.Attribute("Id") == Alpha);
                // The Tasks list is copied into the alpha subsite: its URLs are rewritten and one
                // id fragment is replaced in its text, so the copy's ids differ from the
                // original's.
                XElement tasks = XElement.Parse(x.Descendants("List").Single(l => (string)l.Attribute("Title") == "Tasks").ToString().Replace("/sites/projects/Lists", "/sites/projects/alpha/Lists").Replace("00000000003", "0000000000e"));
                // The second item is a copy of the first with a new ID, UniqueId, GUID and title,
                // and LastItemId is raised to 2 to match.
                XElement second = new XElement(tasks.Element("Item"));
                foreach (string[] v in new[] { new[] { "ID", "2" }, new[] { "UniqueId", "5e1d0000-0000-0000-0000-0000000000e5" }, new[] { "GUID", "5e1d0000-0000-0000-0000-0000000000e6" }, new[] { "Title", "Book the room" } })
                    second.SetAttributeValue(v[0], v[1]);
                tasks.Add(second);
                tasks.SetAttributeValue("LastItemId", "2");
                // alpha uses shared navigation, and its single quick-launch node links to the
                // first task's display form by UniqueId.
                alpha.SetAttributeValue("UseShared", "true");
                alpha.Add(new XElement("QuickLaunch", new XElement("Node", new XAttribute("Id", "1050"), new XAttribute("Title", "Kickoff"),
                    new XAttribute("Url", "/sites/projects/alpha/Lists/Tasks/DispForm.aspx?UniqueId=5e1d0000-0000-0000-0000-0000000000ee"), new XAttribute("IsVisible", "true"))), tasks);
            });
            List<Entry> b = Host.Backup(Env.NewController(), JobTests.Projects, "/sites/projects/alpha");
            // Both tasks in one batch: the first is linked from the navigation, the second is not.
            Entry[] items = b.Where(e => e.Owner == Tasks && e.File.FileName.EndsWith("ListItems.data.xml")).ToArray();
            // The backup data starts with a byte-order mark, which is trimmed before parsing. The
            // second file's item elements are then appended to the first, and the second entry is
            // removed.
            XDocument both = XDocument.Parse(Encoding.UTF8.GetString(items[0].File.Data).TrimStart('\uFEFF'));
            both.Root.Add(XDocument.Parse(Encoding.UTF8.GetString(items[1].File.Data).TrimStart('\uFEFF')).Root.Elements());
            items[0].File.Data = Encoding.UTF8.GetBytes(both.ToString(SaveOptions.DisableFormatting));
            b.Remove(items[1]);
            // Restored twice: the second time the item on the site, and the link, have the id the first restore gave it.
            for (int run = 0; run < 2; run++)
            {
                Controller c = Env.NewController();
                // Each run restores a fresh copy of the entries with cloned data, so both runs
                // start from the same bytes.
                Host.Restore(c, b.Select(e => new Entry { Kind = e.Kind, Owner = e.Owner, File = new FileEntity { FileName = e.File.FileName, ServerRelativeUrl = e.File.ServerRelativeUrl, FileGuid = e.File.FileGuid, Data = (byte[])e.File.Data.Clone() } }).ToList(), Alpha, JobTests.Projects, new List<string>(), 0);
                Env.NoErrors(c);
                Controller check = Env.NewController();
                List<Entry> now = Host.Backup(check, JobTests.Projects, "/sites/projects/alpha");
                // The first task is found by display name, because its UniqueId on the site can
                // change between restores.
                ListItemEntity first = now.Where(e => e.Owner == Tasks && e.File.FileName.EndsWith("ListItems.data.xml")).SelectMany(e => check.GetListItemInfo(e.File)).Single(i => i.DisplayName == "Plan the kickoff");
                WebEntity web = check.GetWebItemInfo(Host.Kind(Host.Group(now, Alpha, "web"), "_webs.xml"));
                // The navigation link must end with the UniqueId the item holds on the site after
                // this run's restore.
                Assert.EndsWith("UniqueId=" + first.FieldValuesAsTexts["UniqueId"], web.Navigation.QuickLaunchEntities.Single().Url);
            }
        }
    }
}
