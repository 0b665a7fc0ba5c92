// BackupHost: does the host backup client's part for MiraRio.Controller, and no more (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MiraRio;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Live;
using SeldaraSharePointOnlineEntities.PreBackup;

namespace BackupHost
{
    internal static class Program
    {
        /// <summary>
        /// Passed as the set name to the pre-backup, each StartBackup call and the backup pause,
        /// resume and stop calls, so all of them address the same backup set.
        /// </summary>
        private const string SetName = "BackupHost";
        /// <summary>
        /// Shared by every method here and by the standard-input thread that WithKeys starts.
        /// </summary>
        private static Controller controller;
        /// <summary>
        /// Written on the main thread before WithKeys starts the key thread, and read on that
        /// thread to choose between the restore and backup variants of pause, resume and stop;
        /// volatile makes the write visible to the reader.
        /// </summary>
        private static volatile bool restoring;

        private static int Main(string[] args)
        {
            // Minimum argument count per command, counting the command word itself; for example,
            // "backup" needs 6: backup, siteUrl, webServerRelativeUrl, login, password, folder.
            Dictionary<string, int> least = new Dictionary<string, int> { { "browse", 4 }, { "users", 5 }, { "backup", 6 }, { "restore", 5 } };
            // An unknown command or too few arguments prints the usage text and exits with 2
            // before any controller is created.
            if (args.Length == 0 || !least.ContainsKey(args[0]) || args.Length < least[args[0]])
            {
                Console.WriteLine("usage: browse <adminUrl> <login> <password> [domain]");
                Console.WriteLine("       users <adminUrl> <login> <password> <domain> [targetSiteUrl]");
                Console.WriteLine("       backup <siteUrl> <webServerRelativeUrl> <login> <password> <folder>");
                Console.WriteLine("       restore <folder> <targetWebUrl> <login> <password> [chunkBytes]");
                return 2;
            }
            controller = new Controller();
            // The last argument is a folder under the system temp path and ends with a directory
            // separator.
            controller.InitializeController(10 * 1024 * 1024, 3, 500, Path.Combine(Path.GetTempPath(), "BackupHost") + Path.DirectorySeparatorChar);
            controller.SetProxy(false, "", "", "");
            controller.ClearMessage();
            Console.WriteLine("MiraRio " + controller.CurrentAssemblyVersionBLL() + ", entities " + controller.CurrentAssemblyVersionEntities());
            try
            {
                switch (args[0])
                {
                    case "browse": Browse(args[1], args[2], args[3], args.Length > 4 ? args[4] : ""); break;
                    case "users": Users(args); break;
                    case "backup": WithKeys(() => Backup(args[1], args[2], args[3], args[4], args[5])); break;
                    // The optional sixth argument is the chunk size in bytes; the default 0
                    // disables chunked item upload, because RestoreItem only chunks when
                    // chunkBytes is above zero.
                    case "restore": restoring = true; WithKeys(() => Restore(args[1], args[2], args[3], args[4], args.Length > 5 ? long.Parse(args[5]) : 0)); break;
                }
                // Exit code 0 for success; failures exit with 1 from the handler below, and usage
                // errors exit with 2.
                return 0;
            }
            catch (Exception ex)
            {
                // Prints whatever the failing call recorded before the exception's own message.
                Drain();
                Console.WriteLine("failed: " + ex.Message);
                return 1;
            }
            finally
            {
                // Runs after success and failure alike, but not after a usage error, which returns
                // before the controller exists.
                controller.Dispose();
            }
        }

        /// <summary>Prints the messages the last call recorded (ErrorReported is false while any is pending).</summary>
        private static void Drain()
        {
            // Messages are printed only when ErrorReported is false; a null array from
            // ReportProgress counts as no messages.
            if (!controller.ErrorReported())
            {
                foreach (string message in controller.ReportProgress() ?? new string[0])
                {
                    Console.WriteLine("  | " + message);
                }
            }
        }

        /// <summary>
        /// Every controller call is followed by Drain, so each batch of recorded messages is
        /// printed right after the call that produced it.
        /// </summary>
        private static void Browse(string adminUrl, string login, string password, string domain)
        {
            controller.ConnectToSharePointAdmin(adminUrl, login, password, domain);
            Drain();
            ILiveSiteEntity[] sites = controller.GetSiteCollections();
            Drain();
            // The foreach casts each element to LiveSiteEntity, so a site of any other
            // implementing type would throw InvalidCastException.
            foreach (LiveSiteEntity site in sites)
            {
                Console.WriteLine("site " + site.SiteURL + " (" + site.SiteName + ")");
                if (site.LiveWebEntity != null)
                {
                    BrowseWeb(site.SiteURL, site.LiveWebEntity.ServerRelativeURL, "  ");
                }
            }
            // Fetches the first site collection again by its URL with the given credentials; this
            // needs at least one site, because indexing an empty array throws.
            LiveSiteEntity first = (LiveSiteEntity)controller.GetSiteCollection(sites[0].SiteURL, login, password, domain);
            Drain();
            Console.WriteLine("first site: " + first.SiteURL + " (" + first.SiteName + ")");
        }

        private static void BrowseWeb(string siteUrl, string serverRelativeUrl, string indent)
        {
            // The sub-webs are fetched before this web's lists are printed, but they are only
            // walked after the lists.
            ILiveWebEntity[] webs = controller.GetLiveWebs(siteUrl, serverRelativeUrl);
            Drain();
            Console.WriteLine(indent + "web " + serverRelativeUrl);
            foreach (LiveListEntity list in controller.GetLiveLists(siteUrl, serverRelativeUrl))
            {
                Console.WriteLine(indent + "  list " + list.Title + " (" + list.ItemCount + " items)");
                // A null result is treated as no items.
                ILiveListItemEntity[] items = controller.GetLiveListItems(siteUrl, serverRelativeUrl, list.Title);
                Drain();
                // The first two items returned are not printed.
                foreach (LiveListItemEntity item in (items ?? new ILiveListItemEntity[0]).Skip(2))
                {
                    Console.WriteLine(indent + "    item " + item.Id + " " + item.Title);
                }
            }
            Drain();
            // Every web after the first one returned is walked recursively with the indent two
            // spaces deeper, so the tree's depth shows in the output.
            foreach (LiveWebEntity web in webs.Skip(1))
            {
                BrowseWeb(siteUrl, web.ServerRelativeURL, indent + "  ");
            }
        }

        private static void Users(string[] args)
        {
            // The domain (args[4]) is required here; the target site URL is optional and defaults
            // to "".
            string[] users = controller.GetAllowedUsers(args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : "");
            Drain();
            foreach (string user in users ?? new string[0])
            {
                Console.WriteLine("user " + user);
            }
        }

        /// <summary>Runs a backup or restore while the lines pause, resume and stop on standard input steer it.</summary>
        private static void WithKeys(Action job)
        {
            // Reads standard input on its own thread while the job blocks the calling thread; the
            // loop ends when input reaches its end and ReadLine returns null.
            Thread keys = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    try
                    {
                        switch (line.Trim())
                        {
                            // The restoring flag chooses the restore or the backup call; the
                            // backup calls also take the set name and the controller itself.
                            case "pause": if (restoring) controller.PauseRestore(); else controller.PauseBackup(SetName, controller); break;
                            case "resume": if (restoring) controller.ResumeRestore(); else controller.ResumeBackup(SetName, controller); break;
                            case "stop": if (restoring) controller.StopRestore(); else controller.StopBackup(SetName, controller); break;
                        }
                        // Every line is echoed, including lines that match no command.
                        Console.WriteLine("  " + line.Trim());
                    }
                    catch (NullReferenceException)
                    {
                        Console.WriteLine("  nothing runs yet");
                    }
                }
            });
            // Background, so the thread blocked in ReadLine does not keep the process alive once
            // the job returns.
            keys.IsBackground = true;
            keys.Start();
            // The job runs on the calling thread, so its exceptions reach Main's handler.
            job();
        }

        private static void Backup(string siteUrl, string webPath, string login, string password, string folder)
        {
            // Succeeds when the folder already exists.
            Directory.CreateDirectory(folder);
            // ReSetMREUIController comes before GetPreBackupInfo, and WaitMREUIController then
            // blocks until the inventory is done; the wait runs on its own thread so this thread
            // can give up after ten minutes.
            controller.ReSetMREUIController();
            controller.GetPreBackupInfo(login, password, new[] { webPath }, new[] { siteUrl }, new[] { true }, null, null, null, null, SetName);
            Thread wait = new Thread(() => controller.WaitMREUIController());
            wait.Start();
            if (!wait.Join(TimeSpan.FromMinutes(10)))
            {
                // Called before throwing, so the waiting thread is not left blocked.
                controller.SetMREUIController();
                throw new TimeoutException("the pre-backup inventory did not finish");
            }
            Drain();
            // Checked only after Drain, so the recorded messages are already printed when this
            // throws.
            if (controller.IsError)
            {
                throw new InvalidOperationException("the pre-backup inventory failed");
            }
            // The manifest is overwritten, not appended, on every backup into the folder.
            using (StreamWriter manifest = new StreamWriter(Path.Combine(folder, "manifest.txt"), false))
            {
                // For each web, the web files are saved under kind "web" with the web id as owner;
                // each list's files go under kind "list", and its items' files under kind "items",
                // both with the list id as owner. Restore groups files by exactly these kinds and
                // owners.
                foreach (PreBackupWebEntity web in controller.PreBackupWebEntities)
                {
                    controller.StartBackupWeb(login, password, web.ServerRelativeUrl, web.SiteUrl, web.Id, SetName);
                    Save(folder, manifest, "web", web.Id);
                    foreach (PreBackupListEntity list in web.PreBackupLists ?? new IPreBackupListEntity[0])
                    {
                        controller.StartBackupList(login, password, list.ServerRelativeUrl, list.SiteUrl, list.Id, list.Title, SetName);
                        Save(folder, manifest, "list", list.Id);
                        // Cast throws InvalidCastException for any item that is not a
                        // PreBackupListItemEntity.
                        PreBackupListItemEntity[] items = (list.PreBackupListItems ?? new IPreBackupListItemEntity[0]).Cast<PreBackupListItemEntity>().ToArray();
                        if (items.Length > 0)
                        {
                            // Six parallel arrays, index-aligned with items, so entry i of each
                            // array describes the same item.
                            controller.StartBackupListItems(login, password, items.Select(i => i.Id).ToArray(), items.Select(i => i.ServerRelativeUrl).ToArray(),
                                items.Select(i => i.ListEntityID).ToArray(), items.Select(i => i.ListEntityRootFolderName).ToArray(),
                                items.Select(i => i.ListParentWebUrl).ToArray(), items.Select(i => i.SiteUrl).ToArray(), SetName);
                            Save(folder, manifest, "items", list.Id);
                        }
                        // Runs after every list, whether or not it had items.
                        controller.ClearListCache();
                    }
                }
            }
        }

        /// <summary>Writes the last call's files under the folder and adds them to the manifest (FileName|ServerRelativeUrl|FileGuid|kind|owner).</summary>
        private static void Save(string folder, StreamWriter manifest, string kind, string owner)
        {
            // Drain comes first, so the messages of the Start call just made are printed before
            // its files are listed.
            Drain();
            IFileEntity[] files = controller.Files ?? new IFileEntity[0];
            foreach (FileEntity file in files)
            {
                // The backed-up name, such as "\Lists\x_Docs.list", becomes a path under the
                // folder, and its subfolders are created as needed.
                string path = LocalPath(folder, file.FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // In-memory data is written directly; otherwise the temp file is copied and its
                // temp folder deleted, so each temp file is consumed once.
                if (file.Data != null)
                {
                    System.IO.File.WriteAllBytes(path, file.Data);
                }
                else if (!string.IsNullOrEmpty(file.TempFileLocation))
                {
                    System.IO.File.Copy(file.TempFileLocation, path, true);
                    controller.DeleteFolder(Path.GetDirectoryName(file.TempFileLocation), true);
                }
                // One pipe-separated line per file; Restore splits the line on '|' and reads the
                // five fields in this order.
                manifest.WriteLine(string.Join("|", file.FileName, file.ServerRelativeUrl, file.FileGuid, kind, owner));
                Console.WriteLine(kind + " " + owner + ": " + file.FileName);
            }
            // Index files are written only after a batch holding a webs.xml or .list file; they
            // overwrite earlier copies and are not listed in the manifest.
            if (files.Any(f => f.FileName.EndsWith("webs.xml") || f.FileName.EndsWith(".list")) && controller.IndexFile != null)
            {
                foreach (IFileEntity index in controller.IndexFile)
                {
                    System.IO.File.WriteAllBytes(LocalPath(folder, index.FileName), index.Data);
                }
            }
            // Flushed after each batch, so the lines written so far are on disk even if a later
            // call throws.
            manifest.Flush();
        }

        private static string LocalPath(string folder, string fileName)
        {
            // Backslashes become slashes and leading slashes are dropped, because Path.Combine
            // would otherwise return the rooted second path alone; for example,
            // "\Lists\x_Docs.list" under "out" becomes "out/Lists/x_Docs.list".
            return Path.Combine(folder, fileName.Replace('\\', '/').TrimStart('/'));
        }

        /// <summary>
        /// One manifest line: the file with its bytes, plus the kind and owner it was saved under.
        /// </summary>
        private class Entry
        {
            public FileEntity File;
            public string Kind;
            public string Owner;
        }

        private static void Restore(string folder, string targetUrl, string login, string password, long chunkBytes)
        {
            List<Entry> entries = new List<Entry>();
            // Every file listed in the manifest is read fully into memory before anything is
            // restored.
            foreach (string line in System.IO.File.ReadAllLines(Path.Combine(folder, "manifest.txt")))
            {
                string[] parts = line.Split('|');
                FileEntity file = new FileEntity { FileName = parts[0], ServerRelativeUrl = parts[1], FileGuid = parts[2], Data = System.IO.File.ReadAllBytes(LocalPath(folder, parts[0])) };
                entries.Add(new Entry { File = file, Kind = parts[3], Owner = parts[4] });
            }
            string guidPath = Path.Combine(folder, "GuidList.txt");
            // Lines kept from earlier restores into this folder, with blank lines dropped; the
            // list is updated as objects are restored and written back at the end.
            List<string> guids = System.IO.File.Exists(guidPath) ? System.IO.File.ReadAllLines(guidPath).Where(l => l.Length > 0).ToList() : new List<string>();
            // Returns every file with that owner, whatever its kind; for a list id this means the
            // list files and the item files together.
            Func<string, FileEntity[]> group = owner => entries.Where(e => e.Owner == owner).Select(e => e.File).ToArray();
            // Web ids in manifest order, without duplicates; webIds[0] below needs at least one
            // web entry.
            string[] webIds = entries.Where(e => e.Kind == "web").Select(e => e.Owner).Distinct().ToArray();
            // The first web's site column and content type files are used for the whole target.
            FileEntity[] firstWeb = group(webIds[0]);
            try
            {
                // Site columns and content types first, where the target web exists already; RestoreWeb restores them too.
                controller.RestoreSiteColumn(controller.GetSiteColumnFieldEntityInfo(Kind(firstWeb, "_SiteColumns.xml")), login, password, targetUrl);
                Drain();
                controller.RestoreContentTypes(controller.GetContentTypeFieldEntityInfo(Kind(firstWeb, "_ContentTypes.xml")), login, password, targetUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine("site columns and content types: " + ex.Message);
            }
            Drain();
            // Each web is restored, then its lists in dependency order, then the items of those
            // lists, and then the web's properties.
            foreach (string webId in webIds)
            {
                FileEntity[] webFiles = group(webId);
                WebEntity web = controller.GetWebItemInfo(Kind(webFiles, "_webs.xml"));
                // Joins the target URL with the web's backed-up server-relative URL; the lists and
                // items of this web are restored there.
                string webUrl = controller.GetCompleteUrl(targetUrl, web.ServerRelativeURL);
                // RestoreWeb receives a shallow copy of the array, so webFiles keeps its own array
                // for the Kind lookups that follow.
                controller.RestoreWeb((FileEntity[])webFiles.Clone(), login, password, targetUrl);
                Drain();
                // Records the id mapping that RestoreWeb left in NewGuidLine, so later list and
                // item restores receive it in guids.
                AddGuid(guids, webId);
                Console.WriteLine("web " + web.ServerRelativeURL + " -> " + webUrl);
                // Loaded before any list of this web is restored.
                controller.InitializeListTemplates(Kind(webFiles, "_ListTemplates.xml"));
                // Keeps only the .list definitions whose backed-up ParentWebUrl equals this web's
                // server-relative URL, so each list is restored under its own web.
                FileEntity[] lists = entries.Where(e => e.Kind == "list" && e.File.FileName.EndsWith(".list")).Select(e => e.File)
                    .Where(f => controller.GetListInfo(f).ParentWebUrl == web.ServerRelativeURL).ToArray();
                // Sorted only when there is at least one list; otherwise the loops below do
                // nothing.
                FileEntity[] order = lists.Length > 0 ? controller.SortDependantLists(lists) : new FileEntity[0];
                foreach (FileEntity sorted in order)
                {
                    // Each list gets its kind-"list" files (definition, forms, ghost image) plus
                    // every guid line collected so far; a list's FileGuid is its list id, which is
                    // also the manifest owner of its files.
                    controller.RestoreList(entries.Where(e => e.Kind == "list" && e.Owner == sorted.FileGuid).Select(e => e.File).ToArray(), guids.ToArray(), login, password, webUrl);
                    Drain();
                    AddGuid(guids, sorted.FileGuid);
                    Console.WriteLine("  list " + controller.GetListInfo(sorted).Title);
                }
                // Loaded after all of this web's lists exist, before any of their items are
                // restored.
                controller.LoadListCollection(login, password, webUrl);
                Drain();
                // Items follow the same dependency order as the lists.
                foreach (FileEntity sorted in order)
                {
                    RestoreItems(entries.Where(e => e.Kind == "items" && e.Owner == sorted.FileGuid).Select(e => e.File).ToArray(),
                        controller.GetListDefnFile(group(sorted.FileGuid)), guids, login, password, webUrl, chunkBytes);
                    // A stop ends the item loop for this web; the concluding calls below still run
                    // for it.
                    if (controller.IsProcessStopped) break;
                }
                controller.ConcludeListAndItemRestore();
                Drain();
                controller.RestoreWebProperties();
                Drain();
                // Runs for every web, including one that was stopped.
                controller.ClearWebReference();
                if (controller.IsProcessStopped)
                {
                    Console.WriteLine("restore stopped");
                    // Leaves the web loop; the guid list is still written below.
                    break;
                }
            }
            // Written only when the restore returns normally, including after a stop, but not when
            // an exception escapes.
            System.IO.File.WriteAllLines(guidPath, guids);
        }

        private static void RestoreItems(FileEntity[] files, FileEntity listFile, List<string> guids, string login, string password, string webUrl, long chunkBytes)
        {
            ListEntity list = controller.GetListInfo(listFile);
            // Only item data files are restored, ordered by the number before the first '_' in the
            // file name, parsed as an integer so that "9_ListItems.data.xml" comes before
            // "10_ListItems.data.xml".
            foreach (FileEntity data in files.Where(f => f.FileName.EndsWith("ListItems.data.xml")).OrderBy(f => int.Parse(Path.GetFileName(f.FileName.Replace('\\', '/')).Split('_')[0])))
            {
                // A failing item is printed and skipped, and the loop moves on to the next one.
                try
                {
                    RestoreItem(files, listFile, list, data, guids, login, password, webUrl, chunkBytes);
                }
                catch (Exception ex)
                {
                    Drain();
                    Console.WriteLine("    item " + data.FileName + " failed: " + ex.Message);
                }
                if (controller.IsProcessStopped) return;
            }
        }

        private static void RestoreItem(FileEntity[] files, FileEntity listFile, ListEntity list, FileEntity data, List<string> guids, string login, string password, string webUrl, long chunkBytes)
        {
            // Uses the first entry of what GetListItemInfo returns.
            ListItemEntity item = controller.GetListItemInfo(data)[0];
            string fileRef = item.FieldValuesAsTexts != null && item.FieldValuesAsTexts.ContainsKey("FileRef") ? item.FieldValuesAsTexts["FileRef"] : null;
            // The document or page file is the ".library" file whose ServerRelativeUrl equals the
            // item's FileRef; there is none when FileRef is missing.
            FileEntity library = files.FirstOrDefault(f => f.FileName.EndsWith(".library") && f.ServerRelativeUrl == fileRef);
            // Attachments are picked by this folder in their file names; for item 7 the folder is
            // "\Attachments\7\".
            string attachmentFolder = "\\Attachments\\" + item.Id + "\\";
            List<FileEntity> itemFiles = new List<FileEntity> { data };
            // Chunking happens only when there is a library file, chunkBytes is positive, the file
            // is larger than one chunk and ValidateListTemplate rejects the list's base template;
            // otherwise the whole file goes in one call.
            if (library != null && chunkBytes > 0 && library.Data.Length > chunkBytes && !controller.ValidateListTemplate(list.BaseTemplate))
            {
                // The first chunk goes with the item's data file. For 2500 bytes and a chunk size
                // of 1000, if each call returns where the next chunk starts, bytes 0–999 go here
                // and bytes 1000–1999 go in the loop, and the last 500 bytes go to
                // FinishListItemRestore.
                long offset = controller.StartListItemRestore(listFile, new[] { data, Chunk(library, 0, chunkBytes) }, login, password, webUrl);
                while (offset >= 0 && library.Data.Length - offset > chunkBytes)
                {
                    offset = controller.ContinueListItemRestore(new[] { Chunk(library, offset, chunkBytes) }, offset);
                }
                // A negative offset ends the upload without calling FinishListItemRestore.
                if (offset >= 0)
                {
                    // The finishing call gets the last chunk plus the attachments, but not the
                    // data file, which went with the first chunk.
                    itemFiles = new List<FileEntity> { Chunk(library, offset, chunkBytes) };
                    itemFiles.AddRange(files.Where(f => f.FileName.Contains(attachmentFolder)));
                    controller.FinishListItemRestore(itemFiles.ToArray(), guids.ToArray(), offset);
                }
                Console.WriteLine("    item " + item.Id + " in chunks");
            }
            else
            {
                // Without chunking, a single call receives the data file, the library file if any,
                // and the attachments.
                if (library != null) itemFiles.Add(library);
                itemFiles.AddRange(files.Where(f => f.FileName.Contains(attachmentFolder)));
                controller.RestoreListItem(listFile, itemFiles.ToArray(), guids.ToArray(), login, password, webUrl);
                Console.WriteLine("    item " + item.Id);
            }
            Drain();
        }

        private static FileEntity Chunk(FileEntity file, long offset, long size)
        {
            // Copies bytes from offset up to offset plus size, stopping at the end of the data;
            // for 2500 bytes at offset 2000 with size 1000 this gives 500 bytes.
            byte[] data = file.Data.Skip((int)offset).Take((int)Math.Min(size, file.Data.Length - offset)).ToArray();
            return new FileEntity { FileName = file.FileName, ServerRelativeUrl = file.ServerRelativeUrl, FileGuid = file.FileGuid, Data = data };
        }

        private static FileEntity Kind(FileEntity[] files, string suffix)
        {
            // First throws InvalidOperationException when no file name ends with the suffix.
            return files.First(f => f.FileName.EndsWith(suffix));
        }

        /// <summary>Keeps the line NewGuidLine gives for the object just restored (old|new,time), replacing an older one.</summary>
        private static void AddGuid(List<string> guids, string oldId)
        {
            string line = controller.NewGuidLine;
            // A line is kept only when it is non-empty, starts with the old id
            // (case-insensitively) and is not already present; for old id "abc", a new "abc|…"
            // line replaces any earlier "ABC|…" line.
            if (!string.IsNullOrEmpty(line) && line.StartsWith(oldId, StringComparison.OrdinalIgnoreCase) && !guids.Contains(line))
            {
                guids.RemoveAll(l => l.StartsWith(oldId + "|", StringComparison.OrdinalIgnoreCase));
                guids.Add(line);
            }
        }
    }
}
