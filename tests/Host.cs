/*
 * Drives a Controller through whole backup and restore runs against the test tenant and keeps the
 * results in memory as Entry records tagged by kind and owner id. Backup runs the pre-backup
 * inventory, then backs up each web, its lists and their items, copying the controller's Files
 * after every call because the next call replaces them. The restore side reads those entries back:
 * RestoreWebAndLists restores the web and its lists in dependency order while collecting guid
 * lines, and Restore adds each list's items, in chunks when asked, before concluding. Entries from
 * RootBackup are cached once and handed out as copies with their own bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.PreBackup;

namespace MiraRio.Tests
{
    /// <summary>
    /// One saved backup file, with the kind of job that produced it ("web", "list" or "items") and
    /// the id of the web or list it belongs to; Group selects on these two fields.
    /// </summary>
    internal class Entry
    {
        public FileEntity File;
        public string Kind, Owner;
    }

    // The host's part, as example/BackupHost/Program.cs does it, kept in memory.
    internal static class Host
    {
        /// <summary>
        /// Backup set name passed to every controller job and to the pause, resume and stop calls.
        /// </summary>
        internal const string Set = "tests";
        /// <summary>
        /// Filled by the first RootBackup call and never reset, so later tests reuse one backup of
        /// the root web.
        /// </summary>
        static List<Entry> rootBackup;

        /// <summary>
        /// Runs the pre-backup inventory for one web with true as its one flag, then joins
        /// WaitMREUIController on a separate thread for at most two minutes. On timeout it calls
        /// SetMREUIController and throws TimeoutException instead of returning a partial inventory;
        /// a null result becomes an empty array.
        /// </summary>
        internal static PreBackupWebEntity[] PreBackup(Controller c, string site, string web)
        {
            c.ReSetMREUIController();
            c.GetPreBackupInfo(Env.User, Env.Pwd, new[] { web }, new[] { site }, new[] { true }, null, null, null, null, Set);
            Thread wait = new Thread(c.WaitMREUIController);
            wait.Start();
            if (!wait.Join(TimeSpan.FromMinutes(2)))
            {
                c.SetMREUIController();
                throw new TimeoutException("pre-backup");
            }
            return (c.PreBackupWebEntities ?? new IPreBackupWebEntity[0]).Cast<PreBackupWebEntity>().ToArray();
        }

        internal static void Save(Controller c, List<Entry> into, string kind, string owner)
        {
            // c.Files holds only the last job's output, so this must run right after each backup
            // call. Each file is copied into a new FileEntity, and when Data is null the bytes are
            // read from TempFileLocation, so every saved entry carries its bytes in memory.
            foreach (FileEntity f in c.Files ?? new IFileEntity[0])
            {
                byte[] data = f.Data ?? System.IO.File.ReadAllBytes(f.TempFileLocation);
                into.Add(new Entry { File = new FileEntity { FileName = f.FileName, ServerRelativeUrl = f.ServerRelativeUrl, FileGuid = f.FileGuid, Data = data }, Kind = kind, Owner = owner });
            }
        }

        internal static void BackupItems(Controller c, PreBackupListEntity list)
        {
            // The controller takes parallel arrays, one per field: index i of every array
            // describes item i, so all six are built from the same items array in the same order.
            // A list with no items sends six empty arrays.
            PreBackupListItemEntity[] items = (list.PreBackupListItems ?? new IPreBackupListItemEntity[0]).Cast<PreBackupListItemEntity>().ToArray();
            c.StartBackupListItems(Env.User, Env.Pwd, items.Select(i => i.Id).ToArray(), items.Select(i => i.ServerRelativeUrl).ToArray(),
                items.Select(i => i.ListEntityID).ToArray(), items.Select(i => i.ListEntityRootFolderName).ToArray(),
                items.Select(i => i.ListParentWebUrl).ToArray(), items.Select(i => i.SiteUrl).ToArray(), Set);
        }

        internal static List<Entry> Backup(Controller c, string site, string web)
        {
            List<Entry> all = new List<Entry>();
            // For each web, the web is backed up first, then each list, then that list's items
            // when it has any, with a Save after every call. ClearListCache runs after every list,
            // whether or not items were backed up.
            foreach (PreBackupWebEntity w in PreBackup(c, site, web))
            {
                c.StartBackupWeb(Env.User, Env.Pwd, w.ServerRelativeUrl, w.SiteUrl, w.Id, Set);
                Save(c, all, "web", w.Id);
                foreach (PreBackupListEntity l in w.PreBackupLists ?? new IPreBackupListEntity[0])
                {
                    c.StartBackupList(Env.User, Env.Pwd, l.ServerRelativeUrl, l.SiteUrl, l.Id, l.Title, Set);
                    Save(c, all, "list", l.Id);
                    if (l.PreBackupListItems != null && l.PreBackupListItems.Length > 0)
                    {
                        BackupItems(c, l);
                        Save(c, all, "items", l.Id);
                    }
                    c.ClearListCache();
                }
            }
            return all;
        }

        // A backup of the sample's root web, made once from its own tenant copy (backups do not change
        // the tenant); each caller gets its own copy, as a restore drops the Data it has sent.
        internal static List<Entry> RootBackup()
        {
            // Env.Tenant() runs before the one backup, and the controller is disposed once its
            // files are saved.
            if (rootBackup == null)
            {
                Env.Tenant();
                Controller c = Env.NewController();
                rootBackup = Backup(c, Env.Root, "/");
                c.Dispose();
            }
            // Entry and FileEntity are rebuilt and Data cloned for every caller, so a caller that
            // edits or drops bytes leaves the cache intact.
            return rootBackup.Select(e => new Entry { Kind = e.Kind, Owner = e.Owner, File = new FileEntity { FileName = e.File.FileName, ServerRelativeUrl = e.File.ServerRelativeUrl, FileGuid = e.File.FileGuid, Data = (byte[])e.File.Data.Clone() } }).ToList();
        }

        internal static FileEntity[] Group(List<Entry> entries, string owner, string kind = null)
        {
            // A null kind matches every kind, so Group(b, ProjectsList) returns that list's "list"
            // and "items" files together.
            return entries.Where(e => e.Owner == owner && (kind == null || e.Kind == kind)).Select(e => e.File).ToArray();
        }

        internal static FileEntity Kind(IEnumerable<FileEntity> files, string suffix)
        {
            // First throws InvalidOperationException when no name ends with the suffix, so a
            // missing backup file fails the test at once.
            return files.First(f => f.FileName.EndsWith(suffix));
        }

        internal static void AddGuid(Controller c, List<string> guids, string oldId)
        {
            string line = c.NewGuidLine;
            // Guid lines have the form "oldId|newId,..."; a line is taken only when it starts with
            // oldId (case ignored) and is not already held. Older lines for the same oldId are
            // removed first, so holding "X|A,1" and reading "X|B,2" leaves only "X|B,2".
            if (!string.IsNullOrEmpty(line) && line.StartsWith(oldId, StringComparison.OrdinalIgnoreCase) && !guids.Contains(line))
            {
                guids.RemoveAll(l => l.StartsWith(oldId + "|", StringComparison.OrdinalIgnoreCase));
                guids.Add(line);
            }
        }

        // RestoreWeb, the web's lists in dependency order and LoadListCollection; returns the sorted list files.
        internal static FileEntity[] RestoreWebAndLists(Controller c, List<Entry> entries, string webId, string target, List<string> guids)
        {
            FileEntity[] webFiles = Group(entries, webId, "web");
            WebEntity web = c.GetWebItemInfo(Kind(webFiles, "_webs.xml"));
            // webUrl is resolved from the backed-up web's server-relative URL under target before
            // RestoreWeb runs; the list restores and LoadListCollection below use it.
            string webUrl = c.GetCompleteUrl(target, web.ServerRelativeURL);
            // webFiles is read again below for _ListTemplates.xml, so the restore is given a
            // shallow copy of the array.
            c.RestoreWeb((FileEntity[])webFiles.Clone(), Env.User, Env.Pwd, target);
            AddGuid(c, guids, webId);
            // List templates are initialized before any RestoreList call.
            c.InitializeListTemplates(Kind(webFiles, "_ListTemplates.xml"));
            // Only ".list" files whose ParentWebUrl equals this web's URL are taken, so lists of
            // other webs in the same backup are left out.
            FileEntity[] lists = entries.Where(e => e.Kind == "list" && e.File.FileName.EndsWith(".list")).Select(e => e.File)
                .Where(f => c.GetListInfo(f).ParentWebUrl == web.ServerRelativeURL).ToArray();
            // In the tests, SortDependantLists puts Departments before Projects, whose lookup
            // points at it. Each RestoreList gets every guid line gathered so far, and AddGuid
            // records the list's own new line for the lists after it.
            FileEntity[] order = c.SortDependantLists(lists);
            foreach (FileEntity sorted in order)
            {
                c.RestoreList(Group(entries, sorted.FileGuid, "list"), guids.ToArray(), Env.User, Env.Pwd, webUrl);
                AddGuid(c, guids, sorted.FileGuid);
            }
            // LoadListCollection runs once, after all lists exist.
            c.LoadListCollection(Env.User, Env.Pwd, webUrl);
            return order;
        }

        // The example's whole restore of one web; chunk > 0 restores larger documents in chunks of that size,
        // and messages, when given, collects what each item's restore recorded.
        internal static void Restore(Controller c, List<Entry> entries, string webId, string target, List<string> guids, int chunk, List<string> messages = null)
        {
            // The web's info is read here as well, to build the same webUrl that the item restores
            // below target.
            WebEntity web = c.GetWebItemInfo(Kind(Group(entries, webId, "web"), "_webs.xml"));
            string webUrl = c.GetCompleteUrl(target, web.ServerRelativeURL);
            foreach (FileEntity sorted in RestoreWebAndLists(c, entries, webId, target, guids))
            {
                FileEntity listFile = c.GetListDefnFile(Group(entries, sorted.FileGuid, "list"));
                ListEntity list = c.GetListInfo(listFile);
                FileEntity[] files = Group(entries, sorted.FileGuid, "items");
                // Item data files are ordered by the number before the first "_" of their file
                // name, so "2_ListItems.data.xml" comes before "12_ListItems.data.xml", which
                // string order would not give. Backslashes become "/" before Path.GetFileName so
                // the name is split the same way whatever the separator; a name without a leading
                // number makes int.Parse throw.
                foreach (FileEntity data in files.Where(f => f.FileName.EndsWith("ListItems.data.xml")).OrderBy(f => int.Parse(Path.GetFileName(f.FileName.Replace('\\', '/')).Split('_')[0])))
                {
                    ListItemEntity item = c.GetListItemInfo(data)[0];
                    // FileRef links the item to its document, which is the ".library" file with
                    // that ServerRelativeUrl, if any. Attachments are matched on the path segment
                    // "\Attachments\<item id>\" after "/" is turned into "\".
                    string fileRef = item.FieldValuesAsTexts != null && item.FieldValuesAsTexts.ContainsKey("FileRef") ? item.FieldValuesAsTexts["FileRef"] : null;
                    FileEntity library = files.FirstOrDefault(f => f.FileName.EndsWith(".library") && f.ServerRelativeUrl == fileRef);
                    List<FileEntity> attachments = files.Where(f => f.FileName.Replace('/', '\\').Contains("\\Attachments\\" + item.Id + "\\")).ToList();
                    // The chunked path needs a document, a positive chunk, a document longer than
                    // chunk and a list template that ValidateListTemplate rejects; otherwise the
                    // whole item goes in one RestoreListItem call.
                    if (library != null && chunk > 0 && library.Data.Length > chunk && !c.ValidateListTemplate(list.BaseTemplate))
                    {
                        // Start sends the item data with the first piece and returns the offset to
                        // continue from. ContinueListItemRestore runs while more than one chunk
                        // remains, and a negative offset stops it. With 47 bytes and chunk 10,
                        // once the offset reaches 40 only 7 bytes remain, so the loop stops and
                        // the final 7-byte piece leads the attachments sent to
                        // FinishListItemRestore.
                        long offset = c.StartListItemRestore(listFile, new[] { data, Chunk(library, 0, chunk) }, Env.User, Env.Pwd, webUrl);
                        while (offset >= 0 && library.Data.Length - offset > chunk)
                        {
                            offset = c.ContinueListItemRestore(new[] { Chunk(library, offset, chunk) }, offset);
                        }
                        attachments.Insert(0, Chunk(library, offset, chunk));
                        c.FinishListItemRestore(attachments.ToArray(), guids.ToArray(), offset);
                    }
                    else
                    {
                        if (library != null) attachments.Insert(0, library);
                        // The item data goes first and the document, when present, second, ahead
                        // of the attachments.
                        attachments.Insert(0, data);
                        c.RestoreListItem(listFile, attachments.ToArray(), guids.ToArray(), Env.User, Env.Pwd, webUrl);
                    }
                    if (messages != null) messages.AddRange(Env.Drain(c));
                }
            }
            // Concluding, restoring web properties and clearing the web reference run once, after
            // every list's items, in this order.
            c.ConcludeListAndItemRestore();
            c.RestoreWebProperties();
            c.ClearWebReference();
        }

        internal static FileEntity Chunk(FileEntity file, long offset, long size)
        {
            // Math.Min trims the last piece to what remains, so Chunk(file, 40, 10) on 47 bytes
            // gives 7 bytes; the new FileEntity keeps the file's name, URL and guid.
            byte[] data = file.Data.Skip((int)offset).Take((int)Math.Min(size, file.Data.Length - offset)).ToArray();
            return new FileEntity { FileName = file.FileName, ServerRelativeUrl = file.ServerRelativeUrl, FileGuid = file.FileGuid, Data = data };
        }
    }
}
