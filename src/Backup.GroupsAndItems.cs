/*
 * Builds backup files for a SharePoint web and its lists through the client object model: content
 * types, site groups with their users, role assignments, list definitions with forms, and list
 * items with their files, attachments and web parts. Every server read follows one pattern: queue
 * Loads on ctx, then repeat connect.ExecuteQuery until utility.Success, then call
 * utility.ResetRetryVariables. Before each unit of work, the methods check stopBackup and wait on
 * run. They share class state: whole-web results come back as byte arrays, while list and item
 * output goes to fileEntityList. InitializeListItemCollection must run before BackupListItemsInc,
 * because it points ctx at the list's web and caches globalList, fieldCollection, baseTemplate and
 * rootFolderName, which the item backup then reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SeldaraSharePointOnlineEntities.Metadata;
using SeldaraSharePointOnlineEntities.PreBackup;
using SeldaraSharePointOnlineEntities.Backup;
using SP = Microsoft.SharePoint.Client;

namespace MiraRio
{
    partial class Backup
    {
        /// <summary>
        /// The web's available content types, one ContentTypeEntity element each. An empty array
        /// is returned when there are none or the backup is stopped.
        /// </summary>
        private byte[] BackupContentTypes()
        {
            // Stays empty when ctx is null, the backup is stopped or no content type was
            // collected.
            byte[] byteArray = new byte[0];

            try
            {
                if (ctx != null && !stopBackup)
                {
                    SP.ContentTypeCollection contentTypes = ctx.Web.AvailableContentTypes;

                    // The loop repeats Load and ExecuteQuery until utility.Success reports that
                    // the query went through. ResetRetryVariables follows every such loop, before
                    // the next loop checks Success.
                    while (!utility.Success)
                    {
                        ctx.Load(contentTypes);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    List<ContentTypeEntity> contentTypeList = new List<ContentTypeEntity>();
                    // A stop skips the remaining content types, but those already collected are
                    // still written, so the file can be partial.
                    foreach (SP.ContentType contentType in contentTypes)
                    {
                        if (!stopBackup)
                        {
                            run.WaitOne();
                            ContentTypeEntity contentTypeEntity = new ContentTypeEntity();
                            contentTypeEntity.Name = contentType.Name;
                            contentTypeEntity.SchemaXml = contentType.SchemaXml;
                            contentTypeList.Add(contentTypeEntity);
                        }
                    }

                    if (contentTypeList.Count > 0)
                    {
                        byteArray = WriteEntityFile("ContentTypes", "ContentTypeEntity", contentTypeList, (entity, xmlWriter) => entity.WriteXml(xmlWriter));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return byteArray;
        }

        /// <summary>
        /// The web's site groups. Each group's users are written inside its SiteGroup element,
        /// after the group's own data, so Controller.GetSiteGroupInfo adds them to that group.
        /// </summary>
        private byte[] BackupSiteGroups()
        {
            byte[] byteArray = new byte[0];

            try
            {
                if (ctx != null && !stopBackup)
                {
                    // The query loads only the groups; each group's users need their own query
                    // below.
                    SP.GroupCollection groups = ctx.Web.SiteGroups;

                    while (!utility.Success)
                    {
                        ctx.Load(groups);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    List<GroupEntity> groupList = new List<GroupEntity>();
                    foreach (SP.Group group in groups)
                    {
                        if (!stopBackup)
                        {
                            run.WaitOne();
                            // One round trip per group, as for the navigation nodes.
                            while (!utility.Success)
                            {
                                ctx.Load(group.Users);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            GroupEntity groupEntity = new GroupEntity();
                            // The numeric group id is stored as text.
                            groupEntity.Id = group.Id.ToString();
                            groupEntity.Title = group.Title;

                            List<IUserEntity> userList = new List<IUserEntity>();
                            foreach (SP.User user in group.Users)
                            {
                                UserEntity userEntity = new UserEntity();
                                // Only the login name of each user is kept.
                                userEntity.LoginName = user.LoginName;
                                userList.Add(userEntity);
                            }
                            groupEntity.Users = userList.ToArray();
                            groupList.Add(groupEntity);
                        }
                    }

                    if (groupList.Count > 0)
                    {
                        // GroupEntity.WriteXml writes its Users as UserEntity children.
                        byteArray = WriteEntityFile("SiteGroups", "SiteGroup", groupList, (entity, xmlWriter) => entity.WriteXml(xmlWriter));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return byteArray;
        }

        /// <summary>
        /// The web's role assignments as ParseRoleAssignments builds them, one
        /// RoleAssignmentEntity element each.
        /// </summary>
        private byte[] BackupRoleAssignments()
        {
            byte[] byteArray = new byte[0];

            try
            {
                if (ctx != null && !stopBackup)
                {
                    SP.RoleAssignmentCollection roleAssignments = ctx.Web.RoleAssignments;
                    // Two round trips: one for the collection, then one for each assignment's
                    // Member and bindings.
                    LoadRoleAssignments(roleAssignments);
                    RoleAssignmentEntity[] roleAssignmentEntities = ParseRoleAssignments(roleAssignments);

                    if (roleAssignmentEntities.Length > 0)
                    {
                        // Where is evaluated lazily while the file is written, so stopBackup is
                        // read once per element and a stop during writing leaves out the remaining
                        // assignments.
                        byteArray = WriteEntityFile("RoleAssignments", "RoleAssignmentEntity", roleAssignmentEntities.Where(entity => !stopBackup), (entity, xmlWriter) => entity.WriteXml(xmlWriter));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return byteArray;
        }

        /// <summary>
        /// One root element with a child element per entity, in the layout of BackupSiteColumns.
        /// </summary>
        private static byte[] WriteEntityFile<T>(string rootName, string elementName, IEnumerable<T> entities, Action<T, XmlWriter> writeEntity)
        {
            // The stream is read only after the XmlWriter's using block ends, because disposing
            // the writer flushes its buffered output into the stream.
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                {
                    xmlWriter.WriteStartElement(rootName);
                    // The entities are enumerated exactly once, during writing.
                    foreach (T entity in entities)
                    {
                        xmlWriter.WriteStartElement(elementName);
                        writeEntity(entity, xmlWriter);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Loads what ParseRoleAssignments needs: each assignment's Member and its
        /// RoleDefinitionBindings.
        /// </summary>
        private void LoadRoleAssignments(SP.RoleAssignmentCollection roleAssignments)
        {
            while (!utility.Success)
            {
                ctx.Load(roleAssignments);
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            // One batched query covers every assignment; a retry queues the Loads for all of them
            // again.
            while (!utility.Success)
            {
                foreach (SP.RoleAssignment roleAssignment in roleAssignments)
                {
                    ctx.Load(roleAssignment, ra => ra.Member, ra => ra.RoleDefinitionBindings);
                }
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// ctx already points at the list's web. This writes the list definition
        /// "\Lists\&lt;Id&gt;_&lt;RootFolder&gt;.list", the list's ".form" files and its ghost image.
        /// Items are backed up separately by BackupListItemsInc.
        /// </summary>
        private void BackupListInc(PreBackupListEntity preBackupListEntity)
        {
            // Returns before pausing when the backup is already stopped.
            if (stopBackup) return;
            run.WaitOne();

            try
            {
                // The collection is cached, so StartBackupIncremental can tell from its
                // ParentWebUrl whether the next list belongs to the same web.
                if (listCollection == null)
                {
                    listCollection = ctx.Web.Lists;
                    while (!utility.Success)
                    {
                        ctx.Load(listCollection);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                }

                // The pre-backup Id must be GUID text; anything else throws FormatException, which
                // is recorded below and rethrown.
                SP.List list = listCollection.GetById(new Guid(preBackupListEntity.Id));
                SP.Folder webRootFolder = ctx.Web.RootFolder;
                // The list's properties and the web root folder's WelcomePage come back in the
                // same query.
                while (!utility.Success)
                {
                    ctx.Load(list, l => l.Id, l => l.Title, l => l.BaseTemplate, l => l.Hidden, l => l.IsCatalog, l => l.ParentWebUrl,
                        l => l.RootFolder, l => l.SchemaXml, l => l.ImageUrl, l => l.EnableVersioning, l => l.Fields);
                    ctx.Load(webRootFolder, f => f.WelcomePage);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                // A list that BackupAllowed rejects produces no files and leaves the cached list
                // values unchanged.
                if (!BackupAllowed(list.BaseTemplate))
                {
                    return;
                }

                // Kept in fields for the form and item backup that follows.
                baseTemplate = list.BaseTemplate;
                rootFolderName = list.RootFolder.Name;
                enableVersioning = list.EnableVersioning;

                ListEntity listEntity = new ListEntity();
                listEntity.Id = list.Id.ToString();
                listEntity.Title = list.Title;
                listEntity.BaseTemplate = list.BaseTemplate;
                listEntity.Hidden = list.Hidden;
                listEntity.IsCatalog = list.IsCatalog;
                listEntity.ParentWebUrl = list.ParentWebUrl;
                listEntity.RootFolderName = list.RootFolder.Name;
                listEntity.SchemaXml = list.SchemaXml;
                // Restore puts this back on the web's root folder when it restores the page.
                listEntity.WelcomePage = webRootFolder.WelcomePage;

                // FieldName is the key of the item's FieldValuesAsTexts, which is the internal name.
                List<FieldEntity> fieldEntityList = new List<FieldEntity>();
                foreach (SP.Field field in list.Fields)
                {
                    FieldEntity fieldEntity = new FieldEntity();
                    fieldEntity.FieldName = field.InternalName;
                    fieldEntity.FieldInternalName = field.InternalName;
                    fieldEntity.SchemaXML = field.SchemaXml;
                    fieldEntityList.Add(fieldEntity);
                }
                listEntity.Fields = fieldEntityList.ToArray();

                // For list id G with root folder "Docs" this is the backup path plus
                // "\Lists\G_Docs"; the definition appends the list extension, and the forms and
                // ghost image go under the same path.
                string listFolderPath = String.Concat(backupFilePath, Constants.ListFolder, '\\', list.Id, '_', list.RootFolder.Name);
                FileEntity listFileEntity = new FileEntity();
                listFileEntity.Data = Controller.GetListBytes(listEntity);
                listFileEntity.FileName = String.Concat(listFolderPath, Constants.listExt);
                // FileGuid is the list id, which is the key that restore uses to find this list's
                // other files; ServerRelativeUrl holds the parent web URL, not the list's own URL.
                listFileEntity.FileGuid = listEntity.Id;
                listFileEntity.ServerRelativeUrl = list.ParentWebUrl;
                run.WaitOne();
                fileEntityList.Add(listFileEntity);

                // Lists keep their forms in the root folder, libraries in the "Forms" folder.
                if (Utility.ValidateListTemplate(baseTemplate))
                {
                    BackupListForms(listFolderPath, list.RootFolder, list.RootFolder.Name);
                }
                else
                {
                    BackupLibraryForms(listFolderPath, list.RootFolder, list.RootFolder.Name);
                }

                // A ghost image is fetched only when the list has an ImageUrl and the backup is
                // not stopped; a null result adds nothing.
                if (!stopBackup && !string.IsNullOrEmpty(list.ImageUrl))
                {
                    run.WaitOne();
                    FileEntity ghostImage = BackupGhostImages(list, list.Id.ToString());
                    if (ghostImage != null)
                    {
                        fileEntityList.Add(ghostImage);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is both recorded under the list's title and rethrown to the caller.
                RecordError("Failed to backup the list: " + preBackupListEntity.Title, ex.Message, ex.StackTrace, "Err_Bck");
                throw;
            }
        }

        /// <summary>
        /// Points ctx at the list's web and caches the list, its fields, base template and root
        /// folder name for BackupListItemsInc. All items are returned, 1000 per page.
        /// </summary>
        private List<SP.ListItem> InitializeListItemCollection(string listEntityId, string listParentWebUrl, MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            List<SP.ListItem> lstListItems = new List<SP.ListItem>();
            try
            {
                run.WaitOne();
                // Joins the connection's target URL with the list's parent web URL, and ctx is
                // replaced with a context for that web.
                string webURL = Utility.GetCompleteUrl(metadataConnectionInfoEntity.TargetUrl, listParentWebUrl);
                this.GetClientContext(webURL, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, metadataConnectionInfoEntity.UseProxy);

                // A null context or a stopped backup returns an empty list, and the cached fields
                // keep their old values.
                if (ctx != null && !stopBackup)
                {
                    SP.Web web = ctx.Web;
                    // Cached in fields for BackupListItemsInc and ConvertDateTimeToUTC.
                    globalList = web.Lists.GetById(new Guid(listEntityId));
                    fieldCollection = globalList.Fields;

                    while (!utility.Success)
                    {
                        // MasterUrl is loaded here because BackupListItemsInc compares each item's
                        // FileRef with it.
                        ctx.Load(web, w => w.Url, w => w.MasterUrl);
                        // Time zone and locale are loaded only when ctx.Url differs from
                        // spTimeZoneSiteUrl, and GetTimeZone below runs under the same condition.
                        if (ctx.Url != spTimeZoneSiteUrl)
                            ctx.Load(web, w => w.RegionalSettings.TimeZone, w => w.RegionalSettings.LocaleId);
                        ctx.Load(globalList, l => l.BaseTemplate, l => l.RootFolder);
                        ctx.Load(fieldCollection);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    if (ctx.Url != spTimeZoneSiteUrl)
                    {
                        GetTimeZone();
                    }
                    baseTemplate = globalList.BaseTemplate;
                    rootFolderName = globalList.RootFolder.Name;

                    SP.CamlQuery camlQuery = new SP.CamlQuery();
                    camlQuery.ViewXml = Constants.camlQueryRowLimit;
                    // Each page's ListItemCollectionPosition feeds the next query and is null
                    // after the last page; a stop ends paging and returns the pages read so far.
                    do
                    {
                        SP.ListItemCollection listItems = null;
                        while (!utility.Success)
                        {
                            // GetItems is inside the retry loop, so each attempt queues a fresh
                            // collection.
                            listItems = globalList.GetItems(camlQuery);
                            ctx.Load(listItems);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();

                        lstListItems.AddRange(listItems);
                        camlQuery.ListItemCollectionPosition = listItems.ListItemCollectionPosition;
                    } while (camlQuery.ListItemCollectionPosition != null && !stopBackup);
                }
            }
            catch (Exception ex)
            {
                RecordError("Failed to load the items of the list: " + listEntityId, ex.Message, ex.StackTrace, "Err_Bck");
                throw;
            }
            return lstListItems;
        }

        /// <summary>
        /// All items of the batch belong to the list InitializeListItemCollection cached. Each item
        /// gives "&lt;Id&gt;_ListItems.data.xml", its document or page ".library" file and its
        /// ".attachment" files, under "\Lists\&lt;listId&gt;_&lt;RootFolder&gt;".
        /// </summary>
        private void BackupListItemsInc(IPreBackupListItemEntity[] preBackupListItemEntities)
        {
            try
            {
                // The foreach casts each entry to PreBackupListItemEntity.
                foreach (PreBackupListItemEntity preBackupListItemEntity in preBackupListItemEntities)
                {
                    if (stopBackup) break;
                    run.WaitOne();

                    // An item deleted since the pre-backup is no longer in the collection.
                    SP.ListItem listItem = listItemCollection.FirstOrDefault(li => li.Id.ToString() == preBackupListItemEntity.Id);
                    if (listItem == null)
                    {
                        continue;
                    }

                    while (!utility.Success)
                    {
                        // One query per item; FieldValuesAsText supplies FileRef, FileDirRef and
                        // the values that become the data file.
                        ctx.Load(listItem, li => li.DisplayName, li => li.Id, li => li.HasUniqueRoleAssignments, li => li.FileSystemObjectType, li => li.FieldValuesAsText, li => li.FieldValuesAsHtml);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    // Anything that is not a folder counts as a file; folders produce only their
                    // data file.
                    bool isFile = listItem.FileSystemObjectType != SP.FileSystemObjectType.Folder;
                    // Counts as a document only when ValidateListTemplate rejects the base
                    // template, which is the same test that sends a list to BackupLibraryForms.
                    bool isDocument = isFile && !Utility.ValidateListTemplate(baseTemplate);
                    string listFolderPath = String.Concat(backupFilePath, Constants.ListFolder, '\\', preBackupListItemEntity.ListEntityID, '_', preBackupListItemEntity.ListEntityRootFolderName);
                    string fileRef = listItem.FieldValuesAsText["FileRef"];

                    ListItemEntity listItemEntity = new ListItemEntity();
                    listItemEntity.Id = listItem.Id;
                    listItemEntity.DisplayName = listItem.DisplayName;
                    // FileDirRef is the folder holding the item, not the item itself.
                    listItemEntity.ServerRelativeUrl = listItem.FieldValuesAsText["FileDirRef"];
                    listItemEntity.FileSystemObjectType = (int)listItem.FileSystemObjectType;
                    listItemEntity.HasUniqueRoleAssignments = listItem.HasUniqueRoleAssignments;
                    listItemEntity.IsDefaultMasterItem = fileRef == ctx.Web.MasterUrl;
                    // Empty arrays by default, so items without unique permissions or attachments
                    // still write empty arrays rather than null.
                    listItemEntity.RoleAssignments = new RoleAssignmentEntity[0];
                    listItemEntity.Attachments = new AttachmentEntity[0];

                    if (DownloadListItemRoles(listItem.HasUniqueRoleAssignments))
                    {
                        // Item permissions are loaded and parsed the same way as the web's.
                        LoadRoleAssignments(listItem.RoleAssignments);
                        listItemEntity.RoleAssignments = ParseRoleAssignments(listItem.RoleAssignments);
                    }

                    if (isDocument)
                    {
                        while (!utility.Success)
                        {
                            // File.Level is loaded only for documents.
                            ctx.Load(listItem.File, f => f.Level);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();
                        listItemEntity.FileLevel = (int)listItem.File.Level;

                        if (Utility.IsWebPage(baseTemplate))
                        {
                            BackupWebPageInc(listFolderPath, rootFolderName, listItem.FieldValuesAsText, baseTemplate);
                            // Pages also keep their shared web parts; other documents keep only
                            // their file.
                            listItemEntity.WebParts = BackupWebParts(listItem.File, fileRef);
                        }
                        else
                        {
                            BackupFilesInc(listFolderPath, rootFolderName, listItem.FieldValuesAsText, listItem.File);
                        }
                    }
                    else if (isFile)
                    {
                        // Marks where this item's attachment entries start in fileEntityList; if
                        // it held 5 entries and two attachments are added, entries 5 and 6 are
                        // this item's.
                        int firstAttachment = fileEntityList.Count;
                        BackupAttachmentsInc(listItem.AttachmentFiles, listFolderPath, globalList.RootFolder.ServerRelativeUrl);

                        // Restore looks the attachment bytes up by the item's FileRef and names
                        // the attachment after AttachmentEntity.FileName.
                        List<AttachmentEntity> attachmentList = new List<AttachmentEntity>();
                        for (int i = firstAttachment; i < fileEntityList.Count; i++)
                        {
                            AttachmentEntity attachmentEntity = new AttachmentEntity();
                            // The file name is taken from the attachment's own URL before that URL
                            // is overwritten with FileRef on the next line; swapping the two lines
                            // would store the item's name instead.
                            attachmentEntity.FileName = GetFileName(fileEntityList[i].ServerRelativeUrl);
                            attachmentList.Add(attachmentEntity);
                            fileEntityList[i].ServerRelativeUrl = fileRef;
                        }
                        listItemEntity.Attachments = attachmentList.ToArray();
                    }

                    // Date values become UTC Unix timestamps; fieldCollection is the list's.
                    listItemEntity.FieldValuesAsTexts = ConvertDateTimeToUTC(listItem);
                    listItemEntity.FieldValuesAsHtml = listItem.FieldValuesAsHtml.FieldValues;

                    // Written last, after the item's files and attachments are in fileEntityList.
                    CreateListItemXmlFile(listItemEntity, listFolderPath);
                }
            }
            catch (Exception ex)
            {
                // The failure is recorded and rethrown, so items after the failing one in this
                // batch are not backed up.
                RecordError("Failed to backup the list items.", ex.Message, ex.StackTrace, "Err_Bck");
                throw;
            }
        }

        /// <summary>
        /// The shared web parts of a page. Zone and reference id come from the page markup, the
        /// part's XML from the WebPartPages service.
        /// </summary>
        private WebPartEntity[] BackupWebParts(SP.File file, string pageServerRelativeUrl)
        {
            List<WebPartEntity> webPartList = new List<WebPartEntity>();
            // Only shared-scope web parts are read.
            SP.WebParts.WebPartDefinitionCollection webPartDefinitions = file.GetLimitedWebPartManager(SP.WebParts.PersonalizationScope.Shared).WebParts;

            while (!utility.Success)
            {
                ctx.Load(webPartDefinitions);
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            // The page markup is fetched once and passed by ref to each zone lookup, which may
            // change it and also sets referenceId.
            string webPartPage = GetWebPartsPage(pageServerRelativeUrl);
            foreach (SP.WebParts.WebPartDefinition webPartDefinition in webPartDefinitions)
            {
                // A stop returns the parts collected so far.
                if (stopBackup) break;
                run.WaitOne();

                while (!utility.Success)
                {
                    // One extra query per web part for its Id and WebPart properties.
                    ctx.Load(webPartDefinition, wp => wp.Id, wp => wp.WebPart);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                string webPartId = webPartDefinition.Id.ToString();
                string referenceId = string.Empty;
                WebPartEntity webPartEntity = new WebPartEntity();
                webPartEntity.ZoneId = GetZoneIdFromPage(webPartId, ref webPartPage, ref referenceId);
                webPartEntity.ReferenceId = referenceId;
                webPartEntity.ZoneIndex = webPartDefinition.WebPart.ZoneIndex;
                webPartEntity.Title = webPartDefinition.WebPart.Title;
                webPartEntity.TitleUrl = webPartDefinition.WebPart.TitleUrl;
                webPartEntity.PersonalizationScope = (int)SP.WebParts.PersonalizationScope.Shared;
                // The same part id string selects both the zone in the markup and the part's XML
                // from the service.
                webPartEntity.WebpartXml = GetWebPartsWS(pageServerRelativeUrl, webPartId, "Shared");
                webPartList.Add(webPartEntity);
            }

            return webPartList.ToArray();
        }
    }
}
