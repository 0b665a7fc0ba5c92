/*
 * Restores backed-up web page library items, both files and folders, into a SharePoint list
 * through the client object model, one item at a time. For each item it removes a matching
 * existing item, uploads the file bytes or creates the folder, then writes field values, meta
 * info, the UniqueId mapping, role assignments, page HTML and web parts. It then checks the file
 * out or in as the backed-up level needs and resets Modified. Most server round trips run in a
 * loop that repeats until utility.Success is true, followed by utility.ResetRetryVariables before
 * the next step. Large files take more than one call: isStartUpload starts a chunked upload and
 * returns its byte offset, and isFinishUpload resumes the file named by globalListItem. Folders
 * found or created are kept in the lstFolders field, keyed by server-relative URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities.Backup;
using System.IO;
using Microsoft.SharePoint.Client.WebParts;
using SP = Microsoft.SharePoint.Client;
using System.Xml;

namespace MiraRio
{
    /// <summary>
    /// The restore class will process all restore of data that comes from the SharePoint backup device
    /// </summary>
    internal partial class Restore : IDisposable
    {
        /// <summary>
        /// Creates a new ListItem Web Page Document object.
        /// </summary>
        /// <param name="list">The List that the web page is to exist in.</param>
        /// <param name="fieldEntities">The array of FieldEntities containing schema to copy.</param>
        /// <param name="listItemEntities">The ListItemEntities for the web pages to create.</param>
        /// <param name="listItemFiles">The Files for the ListItemEntities to create.</param>
        /// <param name="listItemAttachments">The Attachments for the ListItemEntities to create.</param>
        /// <param name="welcomePage">The Welcome Page URL.</param>
        /// <param name="guidCollection">The Guid Collection to match up for Lookup Fields.</param>
        private long RestoreWebPageItem(List list, IFieldEntity[] fieldEntities, IEnumerable<ListItemEntity> listItemEntities, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string welcomePage, string[] guidCollection, bool isStartUpload = false, bool isFinishUpload = false, Microsoft.SharePoint.Client.File uploadFile = null)
        {
            Utility.DebugLog("RestoreWebPageItem::", true);
            try
            {
                // The connection is built on first use from the stored connection info and proxy
                // settings, and then kept for later calls.
                if (connect == null)
                {
                    connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
                }
                // Blocks here until the run handle is signalled; the same wait is repeated before
                // later steps in the loop.
                run.WaitOne();
                GetListItemCollection(list, false, false, true);
                // Each item runs in its own try block, so a failure either ends the whole restore
                // through a rethrow or is dropped and the loop moves on to the next item.
                foreach (ListItemEntity listItemEntity in listItemEntities)
                {
                    try
                    {
                        // itemDeleted is true when the old item was removed or none existed. It
                        // decides whether the file is added fresh under the root folder and
                        // whether the publishing check-out in the save step is tried.
                        bool itemDeleted = false;
                        string uniqueId = string.Empty;
                        SP.File oFile = null;
                        SP.Folder oFolder = null;
                        // An existing item is matched first by FileRef in listListItemCollection.
                        // If that fails, it is matched by the backed-up id and Created value
                        // through GetExistingItem.
                        ListItem existingItem = listListItemCollection.FirstOrDefault(li => li["FileRef"].ToString() == listItemEntity.FieldValuesAsTexts["FileRef"]);
                        if (existingItem == null)
                        {
                            existingItem = GetExistingItem(listItemEntity.Id.ToString(), listItemEntity.FieldValuesAsTexts["Created"]);
                        }
                        // With isFinishUpload set, no delete is tried, so a found item leaves
                        // itemDeleted false.
                        if (existingItem != null && !isFinishUpload)
                        {
                            try
                            {
                                Utility.DebugLog("RestoreWebPageItem:: Deleting the ListItem: " + existingItem.DisplayName, true);
                                // For shared navigation the old UniqueId key is swapped for the
                                // UniqueId of the item being deleted, which the navigation shown
                                // now may hold as a key already. uniqueId then keeps that value,
                                // so the new item's UniqueId is later mapped from it instead of
                                // from the backed-up one.
                                if (IsNavShared)
                                {
                                    if (dictNavigationIds != null && dictNavigationIds.ContainsKey(listItemEntity.FieldValuesAsTexts["UniqueId"]))
                                    {
                                        dictNavigationIds.Remove(listItemEntity.FieldValuesAsTexts["UniqueId"]);
                                        dictNavigationIds[existingItem["UniqueId"].ToString()] = string.Empty;
                                        uniqueId = existingItem["UniqueId"].ToString();
                                    }
                                }
                                // The delete is queued again on every pass, because the loop only
                                // ends once utility.Success is true.
                                while (!utility.Success)
                                {

                                    existingItem.DeleteObject();
                                    connect.ExecuteQuery(ctx);
                                }
                                itemDeleted = true;
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is only logged. itemDeleted stays false, so the
                                // later steps treat the old item as still in place.
                                Utility.DebugLog("RestoreWebPageItem:: Could not delete the ListItem: " + existingItem.DisplayName + " because " + ex.Message + Environment.NewLine + ex.StackTrace, true);

                            }
                            finally
                            {
                                utility.ResetRetryVariables();
                                // This finally block runs after both success and failure.
                                // Web.AllProperties is loaded only when the delete did not happen
                                // and isPublishCheckDone is still false, so it is loaded at most
                                // once while that field stays true. The save step reads
                                // AllProperties only when itemDeleted is false.
                                if (isPublishCheckDone == false && itemDeleted == false)
                                {
                                    while (!utility.Success)
                                    {
                                        ctx.Load(ctx.Web, p => p.AllProperties);
                                        connect.ExecuteQuery(ctx);
                                        isPublishCheckDone = true;
                                    }
                                    utility.ResetRetryVariables();
                                }
                            }
                        }
                        // With no old item there is nothing to remove, so the item is handled as
                        // freshly deleted and its file is added rather than looked up.
                        if (existingItem == null)
                        {
                            itemDeleted = true;
                        }
                        // uniqueId starts empty for each item, so a value set for one item is
                        // not used for the following items.
                        if (string.IsNullOrWhiteSpace(uniqueId))
                        {
                            // CheckForSpoGuid is asked only when the shared navigation swap above
                            // left uniqueId empty. A non-blank result replaces the backed-up
                            // UniqueId when the new id is mapped in the save step.
                            uniqueId = CheckForSpoGuid(listItemEntity.FieldValuesAsTexts["FileRef"]);
                        }
                        run.WaitOne();
                        ListItem newListItem = null;
                        // Files and pages take this branch, and folder entries take the else
                        // branch further down.
                        if (listItemEntity.FileSystemObjectType != (int)FileSystemObjectType.Folder)
                        {
                            Utility.DebugLog("RestoreWebPageItem:: Beginning the Upload of the Document: " + listItemEntity.DisplayName, true);

                            // The web's URLs are loaded before any upload starts.
                            while (!utility.Success)
                            {
                                ctx.Load(ctx.Web, w => w.ServerRelativeUrl, w => w.Url);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();
                            // The backed-up file is found by matching its ServerRelativeUrl
                            // against the item's FileRef. Its Data holds the whole file content.
                            FileEntity fileEntity = listItemFiles.FirstOrDefault(p => p.ServerRelativeUrl == listItemEntity.FieldValuesAsTexts["FileRef"]);
                            if (isStartUpload)
                            {
                                // Any queued requests are sent once here, outside a retry loop,
                                // before the large upload starts.
                                connect.ExecuteQuery(ctx);
                                utility.ResetRetryVariables();
                                Utility.DebugLog("RestoreWebPageItem:: Beginning the Upload of the Large Document: " + listItemEntity.DisplayName, true);
                                ClientResult<long> startUploadResult = null;
                                long fileOffset = 0;
                                run.WaitOne();
                                using (MemoryStream mStream = new MemoryStream())
                                {
                                    // The blank file is created from an empty stream at the item's
                                    // FileRef, and Overwrite replaces a file already there.
                                    FileCreationInformation fi = new FileCreationInformation();
                                    fi.ContentStream = mStream;
                                    fi.Url = listItemEntity.FieldValuesAsTexts["FileRef"];
                                    fi.Overwrite = true;
                                    using (MemoryStream newMemStream = new MemoryStream(fileEntity.Data))
                                    {
                                        // The blank file and the first chunk are queued again on
                                        // each pass, because a failed ExecuteQuery drops them.
                                        while (!utility.Success)
                                        {
                                            newMemStream.Position = 0;
                                            SP.File blank = list.RootFolder.Files.Add(fi);
                                            // StartUpload sends the whole Data stream as the first
                                            // chunk under the uploadId field. That same id names
                                            // the upload session for later chunk calls.
                                            startUploadResult = blank.StartUpload(uploadId, newMemStream);
                                            connect.ExecuteQuery(ctx);
                                        }
                                        // startUploadResult.Value can only be read after ExecuteQuery has
                                        // run. It is the byte offset the next chunk must continue
                                        // from.
                                        fileOffset = startUploadResult.Value;
                                    }
                                    utility.ResetRetryVariables();
                                }
                                // Start mode returns straight after the first file item. Later
                                // entries in listItemEntities are not touched in this call, and
                                // ClearListEntityCollections is not run.
                                return fileOffset;
                            }
                            // Finish mode needs globalListItem set by earlier code. It reads the
                            // file at that FileRef and clears globalListItem, so a later call
                            // cannot pick up the same item again.
                            if (isFinishUpload)
                            {
                                oFile = ctx.Web.GetFileByServerRelativeUrl(globalListItem.FieldValuesAsTexts["FileRef"]);
                                newListItem = oFile.ListItemAllFields;
                                globalListItem = null;
                            }
                            else
                            {
                                // Requests still queued on ctx are sent first, so that a failure
                                // in them is retried here and not inside the upload loop.
                                if (ctx.HasPendingRequest)
                                {
                                    while (!utility.Success)
                                    {
                                        connect.ExecuteQuery(ctx);
                                    }
                                    utility.ResetRetryVariables();
                                }
                                using (MemoryStream mStream = new MemoryStream(fileEntity.Data))
                                {
                                    FileCreationInformation fi = new FileCreationInformation();
                                    fi.ContentStream = mStream;
                                    fi.Overwrite = true;

                                    // The target URL and the target folder are worked out again on
                                    // each pass, so a retry queues a complete new Add.
                                    while (!utility.Success)
                                    {

                                        // A trailing slash is dropped from the root URL, because
                                        // FileRef starts with a slash. For example, a root ending
                                        // in "/" joined with "/sites/a/Pages/x.aspx" would
                                        // otherwise give a doubled slash.
                                        string rootUrl = GetRootUrl(ctx.Url);
                                        if (rootUrl.EndsWith(@"/"))
                                        {
                                            rootUrl = rootUrl.Remove(rootUrl.Length - 1, 1);
                                        }
                                        fi.Url = rootUrl + listItemEntity.FieldValuesAsTexts["FileRef"];
                                        // lstFolders is a field, so folders found in earlier items
                                        // or calls are reused. It is created only when still null.
                                        if (lstFolders == null)
                                        {
                                            lstFolders = new Dictionary<string, Microsoft.SharePoint.Client.Folder>();
                                        }
                                        Utility.DebugLog("RestoreWebPageItem:: processing \"" + listItemEntity.DisplayName + "\" with id " + (listItemEntity.Id) + " to \"" +
                                            listItemEntity.ServerRelativeUrl + "\"", true);
                                        // When the old item could not be deleted, the file at
                                        // FileRef is only fetched here and not overwritten, so the
                                        // backed-up bytes in fi are not sent. The null check keeps
                                        // the fetched file across retries.
                                        if (listItemEntity.ServerRelativeUrl == list.RootFolder.ServerRelativeUrl)
                                        {
                                            if (itemDeleted)
                                                oFile = list.RootFolder.Files.Add(fi);
                                            else
                                                if (oFile == null)
                                                    oFile = ctx.Web.GetFileByServerRelativeUrl(listItemEntity.FieldValuesAsTexts["FileRef"]);
                                        }
                                        else
                                        {
                                            // A folder met before is used from the cache, with no
                                            // server lookup.
                                            if (lstFolders.ContainsKey(listItemEntity.ServerRelativeUrl))
                                            {
                                                Utility.DebugLog("RestoreWebPageItem:: Item folder is known ", true);

                                                oFile = lstFolders[listItemEntity.ServerRelativeUrl].Files.Add(fi);
                                                lstFolders[listItemEntity.ServerRelativeUrl].Update();
                                            }
                                            else
                                            {
                                                Utility.DebugLog("RestoreWebPageItem:: Item folder is unknown, check on Sharepoint server ", true);
                                                SP.Folder itemFolder = null;
                                                // Some backed-up ServerRelativeUrl values start with
                                                // "http". These are turned into a complete URL
                                                // before the folder lookup.
                                                if (listItemEntity.ServerRelativeUrl.Substring(0, 4) == "http")
                                                {
                                                    string completeUrl = Utility.GetCompleteUrl(ctx.Url, listItemEntity.ServerRelativeUrl);

                                                    itemFolder = GetItemFolder(list.RootFolder, completeUrl);
                                                }
                                                else
                                                {
                                                    itemFolder = GetItemFolder(list.RootFolder, listItemEntity.ServerRelativeUrl);

                                                }
                                                if (itemFolder != null)
                                                {
                                                    Utility.DebugLog("RestoreWebPageItem:: Found folder for item on Sharepoint server ", true);
                                                    // The key can already exist when the loop runs
                                                    // again for the same item after a failed
                                                    // ExecuteQuery; it is then not added again.
                                                    if (!lstFolders.ContainsKey(itemFolder.ServerRelativeUrl))
                                                        lstFolders.Add(itemFolder.ServerRelativeUrl, itemFolder);
                                                    oFile = itemFolder.Files.Add(fi);
                                                    itemFolder.Update();
                                                }
                                                else
                                                {
                                                    // The parent folder is missing, so the chain of
                                                    // folders under the list root is created first.
                                                    Utility.DebugLog("RestoreWebPageItem:: Item folder \"" + listItemEntity.ServerRelativeUrl + "\" cannot be found, attempting to add it to the root folder.", true);
                                                    string fileDirRef = listItemEntity.FieldValuesAsTexts["FileDirRef"];
                                                    string rootFolderPath = list.RootFolder.ServerRelativeUrl;
                                                    // The root path is stripped to give a path relative
                                                    // to the root folder. For example, root
                                                    // "/sites/a/Pages" and FileDirRef
                                                    // "/sites/a/Pages/x/y" give "/x/y".
                                                    if (fileDirRef.StartsWith(rootFolderPath))
                                                    {
                                                        fileDirRef = fileDirRef.Substring(rootFolderPath.Length);
                                                    }
                                                    oFolder = CreateFolder(list.RootFolder, fileDirRef);
                                                    // The file is added through the root folder's Files
                                                    // collection, while fi.Url still carries the full
                                                    // target path.
                                                    oFile = list.RootFolder.Files.Add(fi);
                                                }
                                            }
                                        }
                                        try
                                        {
                                            // An exception here is logged with the item's id and
                                            // rethrown. This leaves the retry loop and goes to the
                                            // item-level catch.
                                            connect.ExecuteQuery(ctx);
                                        }
                                        catch(System.Exception ex)
                                        {
                                            Utility.DebugLog("RestoreWebPageItem:: processing " + listItemEntity.DisplayName + " with id " + (listItemEntity.Id) + " has excpetion " + ex.Message + ex.StackTrace, true);
                                            throw;
                                        }
                                    }
                                    utility.ResetRetryVariables();
                                }
                                // The list item behind the uploaded or fetched file is what the
                                // steps below update.
                                newListItem = oFile.ListItemAllFields;
                            }
                            // Clear out the file data from memory
                            fileEntity.Data = null;
                            {
                                // This block runs in every mode except start mode, including
                                // finish mode, and it is what loads newListItem so its ID can be
                                // read later.
                                while (!utility.Success)
                                {
                                    // This is a substring test. A welcome page path that contains
                                    // the item's display name anywhere resets the web's welcome
                                    // page to that path.
                                    if (welcomePage.Contains(listItemEntity.DisplayName))
                                    {
                                        ctx.Web.RootFolder.WelcomePage = welcomePage;
                                        ctx.Web.RootFolder.Update();
                                        Utility.DebugLog("RestoreWebPageItem:: Re-Setting the Welcome Page. The new Welcome Page is " + welcomePage, true);
                                    }
                                    // An item flagged as the default master page becomes the web's
                                    // MasterUrl.
                                    if (listItemEntity.IsDefaultMasterItem)
                                    {
                                        ctx.Web.MasterUrl = listItemEntity.FieldValuesAsTexts["FileRef"];
                                        ctx.Web.Update();
                                    }

                                    ctx.Web.RootFolder.Update();
                                    ctx.Web.Update();
                                    Utility.DebugLog("RestoreWebPageItem:: Creating the ListItem " + listItemEntity.DisplayName + " in " + listItemEntity.ServerRelativeUrl, true);

                                    // Level is loaded for the check-out test in the publish step,
                                    // and the item is loaded so its ID is readable.
                                    ctx.Load(oFile, fl => fl.Level);
                                    ctx.Load(newListItem);
                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();
                            }
                        }
                        else
                        {
                            // Folder entries also use lstFolders, so a child folder later in the
                            // sequence can find a parent created earlier.
                            if (lstFolders == null)
                            {
                                lstFolders = new Dictionary<string, Microsoft.SharePoint.Client.Folder>();
                            }
                            Utility.DebugLog("RestoreWebPageItem:: Beginning the Upload of the Folder (Document): " + listItemEntity.DisplayName, true);

                            // The parent is the list root when FileDirRef equals the root folder's
                            // server-relative URL.
                            if (listItemEntity.FieldValuesAsTexts["FileDirRef"] == list.RootFolder.ServerRelativeUrl)
                            {
                                Utility.DebugLog("RestoreWebPageItem:: Adding folder " + listItemEntity.DisplayName + " at root folder", true);

                                while (!utility.Success)
                                {

                                    // Folders.Add is given the full FileRef, not just the folder
                                    // name.
                                    oFolder = list.RootFolder.Folders.Add(listItemEntity.FieldValuesAsTexts["FileRef"]);
                                    list.RootFolder.Update();
                                    oFolder.Update();
                                    run.WaitOne();
                                    newListItem = oFolder.ListItemAllFields;
                                    ctx.Load(oFolder);
                                    ctx.Load(newListItem);

                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();
                                // The new folder is cached so that its children take the
                                // cached-parent path.
                                if (!lstFolders.ContainsKey(oFolder.ServerRelativeUrl))
                                {
                                    lstFolders.Add(oFolder.ServerRelativeUrl, oFolder);
                                }
                            }
                            else
                            {
                                // The parent folder is already in the cache, so no server lookup
                                // is needed.
                                if (lstFolders.ContainsKey(listItemEntity.FieldValuesAsTexts["FileDirRef"]))
                                {
                                    Utility.DebugLog("RestoreWebPageItem:: Adding folder " + listItemEntity.DisplayName + " at " + listItemEntity.ServerRelativeUrl, true);
                                    while (!utility.Success)
                                    {
                                        oFolder = lstFolders[listItemEntity.FieldValuesAsTexts["FileDirRef"]].Folders.Add(listItemEntity.FieldValuesAsTexts["FileRef"]);
                                        lstFolders[listItemEntity.FieldValuesAsTexts["FileDirRef"]].Update();
                                        oFolder.Update();
                                        run.WaitOne();
                                        newListItem = oFolder.ListItemAllFields;
                                        ctx.Load(oFolder);
                                        ctx.Load(newListItem);
                                        connect.ExecuteQuery(ctx);
                                    }
                                    utility.ResetRetryVariables();
                                    // The new folder is cached under its server-relative URL for
                                    // its own children.
                                    lstFolders.Add(oFolder.ServerRelativeUrl, oFolder);
                                }
                                else
                                {
                                    // The parent is not cached, so it is looked up on the server
                                    // below the list root.
                                    SP.Folder parentFolder = GetItemFolder(list.RootFolder, listItemEntity.FieldValuesAsTexts["FileDirRef"]);
                                    if (parentFolder != null)
                                    {
                                        Utility.DebugLog("RestoreWebPageItem:: Adding folder " + listItemEntity.DisplayName + " to parent " + parentFolder.ToString(), true);


                                        while (!utility.Success)
                                        {
                                            // This Add sits inside the retry loop, so a second
                                            // pass finds the key already there and skips it.
                                            if (!lstFolders.ContainsKey(parentFolder.ServerRelativeUrl))
                                                lstFolders.Add(parentFolder.ServerRelativeUrl, parentFolder);
                                            oFolder = parentFolder.Folders.Add(listItemEntity.FieldValuesAsTexts["FileRef"]);
                                            parentFolder.Update();
                                            oFolder.Update();
                                            run.WaitOne();
                                            newListItem = oFolder.ListItemAllFields;
                                            ctx.Load(oFolder);
                                            ctx.Load(newListItem);
                                            
                                            connect.ExecuteQuery(ctx);
                                        }
                                        utility.ResetRetryVariables();
                                        lstFolders.Add(oFolder.ServerRelativeUrl, oFolder);
                                    }
                                    else
                                    {
                                        // In this case the folder does not exist
                                        // we need to create a chain of folders
                                        // to be able to create the original folder
                                        while (!utility.Success)
                                        {
                                            // The relative parent path is worked out the same way
                                            // as for files: the root prefix is stripped before
                                            // CreateFolder builds the chain.
                                            string fileDirRef = listItemEntity.FieldValuesAsTexts["FileDirRef"];
                                            string rootFolderPath = list.RootFolder.ServerRelativeUrl;
                                            if (fileDirRef.StartsWith(rootFolderPath))
                                            {
                                                fileDirRef = fileDirRef.Substring(rootFolderPath.Length);
                                            }
                                            // The value CreateFolder returns is not kept here. The
                                            // new folder is then added through the root folder's
                                            // Folders with the full FileRef.
                                            CreateFolder(list.RootFolder, fileDirRef);

                                            oFolder = list.RootFolder.Folders.Add(listItemEntity.FieldValuesAsTexts["FileRef"]);
                                            list.RootFolder.Update();
                                            oFolder.Update();
                                            newListItem = oFolder.ListItemAllFields;
                                            ctx.Load(oFolder);
                                            ctx.Load(newListItem);
                                            connect.ExecuteQuery(ctx);
                                        }
                                        utility.ResetRetryVariables();
                                    }
                                }
                            }

                            // The list update is only queued and goes to the server with the next
                            // ExecuteQuery.
                            list.Update();

                        }
                        run.WaitOne();
                        // newListItem has been loaded on every path above, so its ID can be read.
                        // ConstructIdTime combines the old id, the new ID and the backed-up
                        // MetaInfo into the value written by UpdateMetaInfo.
                        string listItemMetaInfo = ConstructIdTime(listItemEntity.Id.ToString(), newListItem["ID"].ToString(), listItemEntity.FieldValuesAsTexts["MetaInfo"]);

                        // BreakRoleInheritance(false, true) copies no inherited assignments and
                        // clears unique ones on child objects. The backed-up assignments are then
                        // applied by UpdateListItemUniqueRoles in the save step.
                        if (listItemEntity.HasUniqueRoleAssignments)
                        {
                            while (!utility.Success)
                            {
                                newListItem.BreakRoleInheritance(false, true);
                                ctx.Load(newListItem, p => p.HasUniqueRoleAssignments);
                                connect.ExecuteQuery(ctx);

                            }
                            utility.ResetRetryVariables();
                        }
                        while (!utility.Success)
                        {
                            // Close & Save
                            if (!itemDeleted && ctx.Web.AllProperties.FieldValues.Keys.Contains("__PublishingFeatureActivated") && Convert.ToBoolean(ctx.Web.AllProperties["__PublishingFeatureActivated"]))
                            {
                                if (oFile != null)
                                    oFile.CheckOut();
                            }
                            // UpdateListItemFields returns the item to use from here on, so
                            // newListItem is reassigned before the meta info and the UniqueId are
                            // written.
                            newListItem = UpdateListItemFields(list, newListItem, listItemEntity.FieldValuesAsTexts, listItemEntity.FieldValuesAsHtml, fieldEntities, guidCollection, list.Id.ToString());
                            UpdateMetaInfo(newListItem, listItemMetaInfo);

                            // The backed-up UniqueId is the old key unless the shared navigation
                            // swap or CheckForSpoGuid gave uniqueId a value.
                            if (string.IsNullOrWhiteSpace(uniqueId))
                            {
                                UpdateUniqueId(listItemEntity.FieldValuesAsTexts["UniqueId"], newListItem["UniqueId"].ToString());
                            }
                            else
                            {
                                UpdateUniqueId(uniqueId, newListItem["UniqueId"].ToString());
                            }
                            UpdateListItemUniqueRoles(newListItem, listItemEntity.RoleAssignments, listItemEntity.HasUniqueRoleAssignments);
                            newListItem.Update();
                            // Outside finish mode, the fields written are loaded back with the
                            // same query. For folders, oFile is null, so the folder's item is
                            // loaded instead.
                            if (!isFinishUpload)
                            {
                                if (oFile != null)
                                {
                                    ctx.Load(oFile, fl => fl.ListItemAllFields.FieldValuesAsHtml, fl => fl.ListItemAllFields["GUID"], fl => fl.ListItemAllFields["Modified"], fl => fl.ListItemAllFields["MetaInfo"], fl => fl.Level, fl => fl.Name);
                                }
                                else
                                {
                                    ctx.Load(oFolder, pf => pf.ListItemAllFields);
                                }
                            }
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();

                        // Finish mode skipped the load above, so Level and Name are fetched here
                        // because the publish step reads Level.
                        if (isFinishUpload && oFile != null)
                        {
                            while (!utility.Success)
                            {
                                ctx.Load(oFile, fl => fl.Level, fl => fl.Name);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();
                        }
                        //---
                        // Publish and Check In
                        //---
                        if (oFile != null)
                        {
                            // The file is checked out unless it already is. A backed-up FileLevel
                            // of int.MinValue skips this check-out.
                            if (oFile.Level != SP.FileLevel.Checkout && listItemEntity.FileLevel != int.MinValue)
                            {
                                oFile.CheckOut();
                            }
                            if (!isFinishUpload)
                            {
                                // The HTML form of the page body is written last, with WikiField
                                // taking precedence when both keys are present.
                                if (listItemEntity.FieldValuesAsHtml != null)
                                {
                                    // We need to set the Html encoded field values
                                    if (listItemEntity.FieldValuesAsHtml.ContainsKey("WikiField"))
                                    {
                                        newListItem["WikiField"] = listItemEntity.FieldValuesAsHtml["WikiField"];
                                    }
                                    else if (listItemEntity.FieldValuesAsHtml.ContainsKey("PublishingPageContent"))
                                    {
                                        newListItem["PublishingPageContent"] = listItemEntity.FieldValuesAsHtml["PublishingPageContent"];
                                    }
                                }

                                // Here we insert the webparts in file oFile
                                if (listItemEntity.WebParts != null && listItemEntity.WebParts.Length > 0)
                                {
                                    // Web parts go into the page file only outside finish mode and
                                    // only when the backup holds some.
                                    RestoreWebParts(oFile, listItemEntity.WebParts, list);
                                }
                            }
                            while (!utility.Success)
                            {
                                newListItem.Update();
                                // BaseTemplate and EnableMinorVersions are loaded for the Title
                                // and check-in decisions in the next loop.
                                ctx.Load(newListItem.ParentList, p => p.EnableMinorVersions, p => p.BaseTemplate);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            while (!utility.Success)
                            {
                                // The flag is reset on each pass, so a retry decides again whether
                                // there is anything to send.
                                bool updatePublishFile = false;

                                // We need to do this, if nothing is there the update will be useless
                                if (newListItem.ParentList.BaseTemplate == (int)SP.ListTemplateType.WebPageLibrary && listItemEntity.FieldValuesAsTexts.ContainsKey("Title"))
                                {
                                    newListItem["Title"] = listItemEntity.DisplayName;
                                    newListItem.Update();
                                    updatePublishFile = true;
                                }
                                // Files not backed up as checked out are checked in or published
                                // through CheckInPublishFile, using the level and the list's minor
                                // versions setting.
                                if (listItemEntity.FileLevel != (int)SP.FileLevel.Checkout)
                                {
                                    oFile = CheckInPublishFile(oFile, listItemEntity.FileLevel, newListItem.ParentList.EnableMinorVersions);
                                    updatePublishFile = true;
                                }
                                if (updatePublishFile)
                                {
                                    ctx.Load(newListItem,
                                        p => p["Modified"]);
                                    connect.ExecuteQuery(ctx);
                                }
                                else
                                {
                                    // With nothing queued, Success is set directly so the loop
                                    // ends without a server call.
                                    utility.Success = true;
                                }
                            }
                            utility.ResetRetryVariables();
                        }



                        if (newListItem != null)
                        {
                            // Ensure that the Modified date matches what is in the list item entity
                            // otherwise there will be a mismatch
                            DateTime modified = DateTime.SpecifyKind(Utility.UnixTimeStampToDateTime(listItemEntity.FieldValuesAsTexts["Modified"]), DateTimeKind.Utc);
                            newListItem["Modified"] = modified;
                            // This update, like the DeleteAll below, is only queued on ctx and
                            // reaches the server with the next ExecuteQuery run on it.
                            newListItem.Update();
                            GetListItemCollection(list, false, false, false);
                            // Remove all versions captured
                            if (oFile != null)
                            {
                                // The versions made during the restore are queued for deletion.
                                oFile.Versions.DeleteAll();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // logEx decides whether a failure is recorded and rethrown or dropped.
                        bool logEx = true;
                        if (ex is SP.ServerException)
                        {
                            // A ServerException with this ServerErrorCode is never recorded, so
                            // that item is skipped quietly.
                            if ((ex as SP.ServerException).ServerErrorCode == -2130575223)
                            {
                                logEx = false;
                            }
                        }
                        // Only errors that ValidateDocLibrErr accepts are recorded and rethrown.
                        // Any other error is dropped, and the loop moves on to the next item.
                        if (ValidateDocLibrErr(list.RootFolder.Name, ex))
                        {
                            if (logEx)
                            {
                                RecordError("Failed to restore the document library item: " + listItemEntity.DisplayName,
                                    ex.Message, ex.StackTrace, "Err_Restore_ListItem_Web", listItemEntity.DisplayName);
                                // The rethrow reaches the outer catch, which records a list-level
                                // error as well and ends the whole restore.
                                throw;
                            }
                        }
                    }
                    // The item's collections are cleared after each item that finishes or whose
                    // error was dropped.
                    ClearListEntityCollections(listItemEntity);
                }
                
            }
            catch (Exception ex)
            {
                // The general error names the list and is recorded before the exception is passed
                // on to the caller.
                RecordError("Failed to restore one or more document library items of the List: " + list.Title,
                    ex.Message, ex.StackTrace, "Err_Restore_ListItem_Web_Gen", list.Title);
                throw;
            }
            // 0 is returned when every item was handled; only start mode returns an upload offset.
            return 0;
        }
    }
}
