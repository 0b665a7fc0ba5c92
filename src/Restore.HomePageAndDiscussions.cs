/*
 * Restores pages and discussion items into a SharePoint list through the client object model. A
 * home page is replaced in two passes. The backed-up file is first uploaded under a temporary
 * randomized name and made the site's welcome page. The method then calls itself to delete the
 * existing page, upload again under the original name, point the welcome page back, remove the
 * temporary copy, and reapply content, web parts, metadata and publishing level through
 * CheckInPublishFile. Discussions are recreated one backup entity at a time, and server calls run
 * in loops on utility.Success, with ResetRetryVariables between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Metadata;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.WebParts;
using System.Net;
using File = Microsoft.SharePoint.Client.File;

namespace MiraRio
{
    partial class Restore : IDisposable
    {
        /// <summary>
        /// With randVal left at int.MinValue this is the first pass. The recursive second pass
        /// receives the chosen randVal and the temporary copy's item as newLstItem. lstItem is the
        /// existing page item that the second pass deletes, and ltItemEntity and listItemFile carry
        /// the backed-up fields and bytes.
        /// </summary>
        private void SwapHomePage(List list, ListItem lstItem, ListItemEntity ltItemEntity,
            FileEntity listItemFile, string welcomePage, int randVal = int.MinValue, ListItem newLstItem = null)
        {
            // Waits on run before starting; the same wait comes before each later step that
            // touches the server.
            run.WaitOne();
            try
            {
                // welcomePageName is cut at the first dot of welcomePage, so a name with several
                // dots keeps only the text before the first one.
                string welcomePageName = welcomePage.Substring(0, welcomePage.IndexOf('.')), newName = string.Empty;
                string strFileRef = ltItemEntity.FieldValuesAsTexts["FileRef"];
                // A randVal of int.MinValue marks the first pass, which picks the temporary name.
                if (randVal == int.MinValue)
                {
                    // The seed is the product of the current hour, minute and second, so 10:05:03
                    // gives 150, and any time with a zero field gives seed 0.
                    Random random = new Random(DateTime.Now.Hour * DateTime.Now.Minute * DateTime.Now.Second);
                    randVal = random.Next();
                    // Keeps only the text after the last slash. With welcomePage
                    // "SitePages/Home.aspx" and randVal 12345, welcomePageName becomes "Home",
                    // newName becomes "SitePages/Home12345.aspx" and a FileRef ending
                    // "/SitePages/Home.aspx" ends "/SitePages/Home12345.aspx".
                    welcomePageName = welcomePageName.Substring(welcomePageName.LastIndexOf('/') + 1, welcomePageName.Length - (welcomePageName.LastIndexOf('/') + 1));
                    newName = welcomePage.Replace(welcomePageName, welcomePageName + randVal);
                    strFileRef = strFileRef.Replace(welcomePageName, welcomePageName + randVal);
                }
                else if (lstItem != null)
                {
                    // This runs only on the second pass. Here strFileRef and welcomePage are
                    // unchanged, so the upload that follows goes back to the original name.
                    while (!utility.Success)
                    {
                        // The original page item is deleted while the first pass has already
                        // pointed the welcome page at the temporary copy, so the original URL is
                        // free for the upload below.
                        lstItem.DeleteObject();
                        newName = welcomePage;
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                }
                File file = null;
                // The same stream is handed to every upload attempt in the retry loop.
                using (MemoryStream fileContent = new MemoryStream(listItemFile.Data))
                {
                    while (!utility.Success)
                    {
                        FileCreationInformation newFile = new FileCreationInformation();
                        newFile.ContentStream = fileContent;
                        newFile.Overwrite = true;
                        string rootUrl = GetRootUrl(ctx.Url);
                        // The root URL's last character is dropped before the server-relative
                        // FileRef, which begins with '/', is appended.
                        rootUrl = rootUrl.Remove(rootUrl.Length - 1, 1);
                        newFile.Url = rootUrl + strFileRef;
                        // The folder cache is created on first use and kept for later items.
                        if (lstFolders == null)
                            lstFolders = new Dictionary<string, Folder>();

                        // The target folder is the list root when the item sits there, else a
                        // folder cached in lstFolders. Otherwise GetItemFolder resolves it and it
                        // is cached under its own ServerRelativeUrl.
                        if (ltItemEntity.ServerRelativeUrl == list.RootFolder.ServerRelativeUrl)
                            file = list.RootFolder.Files.Add(newFile);
                        else if (lstFolders.ContainsKey(ltItemEntity.ServerRelativeUrl))
                        {
                            file = lstFolders[ltItemEntity.ServerRelativeUrl].Files.Add(newFile);
                            lstFolders[ltItemEntity.ServerRelativeUrl].Update();
                        }
                        else
                        {
                            string folderUrl = Utility.GetCompleteUrl(ctx.Url, ltItemEntity.ServerRelativeUrl);
                            Folder folder = GetItemFolder(list.RootFolder, folderUrl);
                            file = folder.Files.Add(newFile);
                            lstFolders.Add(folder.ServerRelativeUrl, folder);
                        }

                        // The first pass sets the temporary name and the second pass sets the
                        // original welcomePage. These updates are only queued and reach the server
                        // with the next ExecuteQuery.
                        ctx.Web.RootFolder.WelcomePage = newName;
                        ctx.Web.RootFolder.Update();
                        list.Update();
                        ctx.Web.Update();
                        ListItem fileLstItem = file.ListItemAllFields;

                        if (newLstItem == null)
                        {
                            run.WaitOne();
                            if (!stopRestore)
                            {
                                // The temporary copy gets the backed-up MetaInfo in the same query
                                // that uploads it and switches the welcome page.
                                fileLstItem["MetaInfo"] = ltItemEntity.FieldValuesAsTexts["MetaInfo"];
                                fileLstItem.Update();
                                connect.ExecuteQuery(ctx);
                                utility.ResetRetryVariables();

                                // The recursive call runs the whole second pass inside this loop.
                                // Setting Success at the end of the loop then ends it for both
                                // passes.
                                SwapHomePage(list, lstItem, ltItemEntity, listItemFile, welcomePage, randVal, fileLstItem);
                            }
                        }
                        else
                        {
                            run.WaitOne();
                            if (!stopRestore)
                            {
                                fileLstItem["MetaInfo"] = ltItemEntity.FieldValuesAsTexts["MetaInfo"];
                                fileLstItem.Update();

                                // The temporary item from the first pass is removed in the same
                                // query that stores the re-uploaded page's MetaInfo.
                                newLstItem.DeleteObject();
                                connect.ExecuteQuery(ctx);
                                utility.ResetRetryVariables();

                                while (!utility.Success)
                                {
                                    ctx.Web.Update();
                                    // Loads Level, ID, UniqueId, the field texts and the list
                                    // settings, which the checkout, MetaInfo, Title and check-in
                                    // steps below read.
                                    ctx.Load(file, f => f.ListItemAllFields.FieldValuesAsHtml,
                                               f => f.ListItemAllFields.FieldValuesAsText,
                                               f => f.ListItemAllFields["ID"],
                                               f => f.ListItemAllFields["GUID"],
                                               f => f.ListItemAllFields["Modified"],
                                               f => f.ListItemAllFields["MetaInfo"],
                                               f => f.ListItemAllFields["UniqueId"],
                                                     f => f.Level,
                                                     f => f.Name);
                                    ctx.Load(fileLstItem);
                                    ctx.Load(fileLstItem.ParentList, p => p.EnableMinorVersions, p => p.BaseTemplate);
                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();

                                while (!utility.Success)
                                {
                                    // The page is checked out if it is not already before content
                                    // is written. Only one content field is copied, and WikiField
                                    // takes priority over PublishingPageContent.
                                    if (file.Level != FileLevel.Checkout)
                                        file.CheckOut();

                                    if (ltItemEntity.FieldValuesAsHtml.ContainsKey("WikiField"))
                                        fileLstItem["WikiField"] = ltItemEntity.FieldValuesAsHtml["WikiField"];
                                    else if (ltItemEntity.FieldValuesAsHtml.ContainsKey("PublishingPageContent"))
                                        fileLstItem["PublishingPageContent"] = ltItemEntity.FieldValuesAsHtml["PublishingPageContent"];

                                    if (ltItemEntity.WebParts != null && ltItemEntity.WebParts.Length > 0)
                                        RestoreWebParts(file, ltItemEntity.WebParts, list);

                                    // ConstructIdTime combines the backed-up item ID, the new
                                    // server ID and the saved MetaInfo. The result is written by
                                    // UpdateMetaInfo, and UpdateUniqueId records the old and new
                                    // UniqueId pair.
                                    string fileMetaInfo = ConstructIdTime(ltItemEntity.Id.ToString(), file.ListItemAllFields["ID"].ToString(), ltItemEntity.FieldValuesAsTexts["MetaInfo"]);
                                    UpdateMetaInfo(file, fileMetaInfo);
                                    UpdateUniqueId(ltItemEntity.FieldValuesAsTexts["UniqueId"], file.ListItemAllFields["UniqueId"].ToString());

                                    if (ltItemEntity.FieldValuesAsTexts.ContainsKey("Created"))
                                    {
                                        // Backup timestamps are Unix time, and the converted value
                                        // is marked UTC before it is assigned.
                                        DateTime dtUtc = DateTime.SpecifyKind(Utility.UnixTimeStampToDateTime(ltItemEntity.FieldValuesAsTexts["Created"]), DateTimeKind.Utc);
                                        fileLstItem["Created"] = dtUtc;
                                    }
                                    if (ltItemEntity.FieldValuesAsTexts.ContainsKey("Modified"))
                                    {
                                        DateTime dtUtc = DateTime.SpecifyKind(Utility.UnixTimeStampToDateTime(ltItemEntity.FieldValuesAsTexts["Modified"]), DateTimeKind.Utc);
                                        fileLstItem["Modified"] = dtUtc;
                                    }
                                    // In a web page library, a blank backed-up Title is replaced
                                    // by the entity's display name, provided the new item has a
                                    // Title field.
                                    if (fileLstItem.ParentList.BaseTemplate == (int)ListTemplateType.WebPageLibrary && fileLstItem.FieldValuesAsText.FieldValues.ContainsKey("Title") && string.IsNullOrWhiteSpace(ltItemEntity.FieldValuesAsTexts["Title"]))
                                    {
                                        fileLstItem["Title"] = ltItemEntity.DisplayName;
                                    }
                                    fileLstItem.Update();
                                    // An item backed up as checked out stays checked out. Other
                                    // levels are set by CheckInPublishFile, whose queued calls go
                                    // out with the query below.
                                    if (ltItemEntity.FileLevel != (int)FileLevel.Checkout)
                                        file = CheckInPublishFile(file, ltItemEntity.FileLevel, fileLstItem.ParentList.EnableMinorVersions);

                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();
                                // Refreshes listListItemCollection so it includes the restored
                                // page.
                                GetListItemCollection(list);
                            }
                        }
                        utility.Success = true;
                    }

                    utility.ResetRetryVariables();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Queues check-in, publish or unpublish calls that bring the file to the backed-up level.
        /// Nothing is sent here, so the caller's ExecuteQuery must follow. For Draft, a checked-out
        /// file gets a major check-in and then an unpublish, and a published file is only
        /// unpublished. For Published, a major check-in is followed by Publish only when minor
        /// versions are enabled. For Checkout, the file is checked out unless it already is, and
        /// any other level leaves it untouched.
        /// </summary>
        private File CheckInPublishFile(File file, int fileLevel, bool enableMinorVersion)
        {
            run.WaitOne();
            try
            {

                if (fileLevel == (int)FileLevel.Draft)
                {
                    if (file.Level == FileLevel.Checkout)
                    {
                        file.CheckIn("File Restoration on " + DateTime.Now.ToLongDateString(), CheckinType.MajorCheckIn);
                        file.UnPublish("File Restoration on " + DateTime.Now.ToLongDateString());
                    }
                    else if (file.Level == FileLevel.Published)
                    {
                        file.UnPublish("File Restoration on " + DateTime.Now.ToLongDateString());
                    }
                }
                else if (fileLevel == (int)FileLevel.Published)
                {
                    file.CheckIn("File Restoration on " + DateTime.Now.ToLongDateString(), CheckinType.MajorCheckIn);
                    if (enableMinorVersion)
                    {
                        file.Publish("File Restoration on " + DateTime.Now.ToLongDateString());
                    }
                }
                else if (fileLevel == (int)FileLevel.Checkout)
                {
                    if (file.Level != FileLevel.Checkout)
                        file.CheckOut();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return file;
        }

        /// <summary>
        /// Recreates each backed-up discussion or reply in order, deleting an earlier restore of
        /// the same item first. It then copies fields and attachments and records MetaInfo and
        /// UniqueId mappings for the new item.
        /// </summary>
        private void RestoreDiscussion(List list, IFieldEntity[] fieldEntities,
           IEnumerable<ListItemEntity> listItemEntityArray, FileEntity[] listItemAttachments, string[] guidCollection)
        {
            // connect is created on first use from the metadata connection credentials and proxy
            // settings.
            if (connect == null)
                connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            string disUid = string.Empty;
            run.WaitOne();
            string listItemActionText = string.Empty;
            // Fills listListItemCollection, which the reply parent lookup below reads.
            GetListItemCollection(list);
            try
            {
                foreach (var listItemEntity in listItemEntityArray)
                {
                    listItemActionText = listItemEntity.DisplayName;
                    disUid = string.Empty;
                    if (!stopRestore)
                    {
                        // An item restored earlier from the same backup ID and Created value is
                        // found and deleted, so rerunning the restore replaces it instead of
                        // adding a duplicate.
                        ListItem uploadItem = GetExistingItem(listItemEntity.Id.ToString(), listItemEntity.FieldValuesAsTexts["Created"]);
                        if (uploadItem != null)
                        {
                            // With shared navigation, the key for the backed-up UniqueId is
                            // swapped for the existing item's UniqueId. That value becomes disUid,
                            // which is mapped to the new item later.
                            if (IsNavShared && dictNavigationIds != null && dictNavigationIds.ContainsKey(listItemEntity.FieldValuesAsTexts["UniqueId"]))
                            {
                                dictNavigationIds.Remove(listItemEntity.FieldValuesAsTexts["UniqueId"]);
                                dictNavigationIds.Add(uploadItem["UniqueId"].ToString(), string.Empty);
                                disUid = uploadItem["UniqueId"].ToString();
                            }

                            // The delete is retried until utility.Success is set, and
                            // ResetRetryVariables then readies the flag for the create loop.
                            while (!utility.Success)
                            {
                                uploadItem.DeleteObject();
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();
                        }

                        // Otherwise disUid comes from CheckForSpoGuid on the FileRef. If it is
                        // still empty, the backed-up UniqueId is mapped instead.
                        if (string.IsNullOrWhiteSpace(disUid))
                            disUid = CheckForSpoGuid(listItemEntity.FieldValuesAsTexts["FileRef"]);

                        while (!utility.Success)
                        {
                            MemoryStream documentStream = null;

                            // Discussions are stored as folders and are created with the
                            // HTML-decoded display name as subject; every other item becomes a
                            // reply.
                            if (int.Parse(listItemEntity.FieldValuesAsTexts["FSObjType"]) == (int)FileSystemObjectType.Folder)
                            {
                                uploadItem = Microsoft.SharePoint.Client.Utilities.Utility.CreateNewDiscussion(ctx, list, System.Net.WebUtility.HtmlDecode(listItemEntity.DisplayName));
                            }
                            else
                            {
                                // The parent is an item whose ID equals the saved ParentFolderId,
                                // or else one whose MetaInfo ID column lists that ID, which covers
                                // parents that got a new ID on restore. Because the collection is
                                // refreshed after each item, a reply finds a discussion restored
                                // earlier in this loop.
                                ListItem discussion = listListItemCollection.FirstOrDefault(t => t["ID"].ToString() == listItemEntity.FieldValuesAsTexts["ParentFolderId"])
                                    ?? listListItemCollection.FirstOrDefault(t => Utility.GetMetaInfoIdColFromMeta(Convert.ToString(t["MetaInfo"])).FirstOrDefault(p => p == listItemEntity.FieldValuesAsTexts["ParentFolderId"]) != null);
                                uploadItem = Microsoft.SharePoint.Client.Utilities.Utility.CreateNewDiscussionReply(ctx, discussion);
                            }

                            uploadItem = UpdateListItemFields(list, uploadItem, listItemEntity.FieldValuesAsTexts, listItemEntity.FieldValuesAsHtml, fieldEntities,
                               guidCollection, list.Id.ToString());

                            uploadItem.Update();

                            if (listItemEntity.Attachments != null)
                            {
                                foreach (AttachmentEntity attachEntity in listItemEntity.Attachments)
                                {
                                    run.WaitOne();
                                    // Attachments are matched by the item's FileRef plus the
                                    // attachment's name, which the backup file is named after
                                    // ("...\<FileName>.attachment").
                                    FileEntity attachment = listItemAttachments.FirstOrDefault(p => p.ServerRelativeUrl == listItemEntity.FieldValuesAsTexts["FileRef"] && p.FileName.EndsWith("\\" + attachEntity.FileName + Constants.attachExt));
                                    documentStream = new MemoryStream(attachment.Data);
                                    AttachmentCreationInformation attachmentInfo = new AttachmentCreationInformation();
                                    attachmentInfo.ContentStream = documentStream;
                                    attachmentInfo.FileName = attachEntity.FileName;
                                    uploadItem.AttachmentFiles.Add(attachmentInfo);
                                    uploadItem.Update();
                                }
                            }

                            // Loads the new item's ID, MetaInfo, Modified and UniqueId, which the
                            // MetaInfo and UniqueId updates after the loop read.
                            ctx.Load(uploadItem, p => p.Id, p => p["MetaInfo"], p => p["Modified"], p => p["UniqueId"]);

                            connect.ExecuteQuery(ctx);

                            if (documentStream != null)
                                documentStream.Dispose();
                        }
                        utility.ResetRetryVariables();

                        // Ties the backup ID to the new server ID in the item's MetaInfo.
                        string listItemMetaInfo = ConstructIdTime(listItemEntity.Id.ToString(), uploadItem.Id.ToString(), listItemEntity.FieldValuesAsTexts["MetaInfo"]);
                        UpdateMetaInfo(uploadItem, listItemMetaInfo);
                        if (string.IsNullOrWhiteSpace(disUid))
                            UpdateUniqueId(listItemEntity.FieldValuesAsTexts["UniqueId"], uploadItem["UniqueId"].ToString());
                        else
                            UpdateUniqueId(disUid, uploadItem["UniqueId"].ToString());

                        // Refreshes the collection so replies later in the sequence can find this
                        // item as parent.
                        GetListItemCollection(list);
                        IsRestored = true;
                    }
                    // Runs even when stopRestore is set, releasing the entity's data as the loop
                    // moves on.
                    ClearListEntityCollections(listItemEntity);
                }
            }
            catch (Exception ex)
            {
                // listItemActionText names the entity being processed when the error occurred, and
                // the bare throw keeps the original stack trace.
                RecordError("Failed to restore a discussion or its reply: " + listItemActionText, ex.Message, ex.StackTrace, "Err_Restore_ListItem_Disc", listItemActionText);
                throw;
            }
        }

        /// <summary>
        /// Empties the field dictionaries in place and drops the arrays, so the entity holds no
        /// restorable data afterwards.
        /// </summary>
        private void ClearListEntityCollections(ListItemEntity listItemEntity)
        {
            if (listItemEntity.FieldValuesAsTexts != null)
            {
                listItemEntity.FieldValuesAsTexts.Clear();
            }
            if (listItemEntity.FieldValuesAsHtml != null)
            {
                listItemEntity.FieldValuesAsHtml.Clear();
            }
            listItemEntity.Attachments = null;
            listItemEntity.RoleAssignments = null;
            listItemEntity.Versions = null;
            listItemEntity.WebParts = null;
        }

        /// <summary>
        /// Searches depth first for a file named strFileName and returns the directory that holds
        /// it, not the file's path, or an empty string if none is found. Names are compared as the
        /// text after the last backslash.
        /// </summary>
        private string GetAbsoluteFilePath(string strDirectoryPath, string strFileName)
        {
            string strFilePath = string.Empty;
            string[] lstFiles = null, lstDirectories = null;
            try
            {
                lstFiles = Directory.GetFiles(strDirectoryPath);

                if (lstFiles.LastOrDefault(t => t.Split('\\').LastOrDefault() == strFileName) != null)
                    strFilePath = strDirectoryPath;
                else
                {
                    lstDirectories = Directory.GetDirectories(strDirectoryPath);
                    foreach (string dir in lstDirectories)
                    {
                        // Once a match is found, the remaining subdirectories are skipped and the
                        // first hit is returned.
                        if (strFilePath == string.Empty)
                            strFilePath = GetAbsoluteFilePath(dir, strFileName);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return strFilePath;
        }
    }
}
