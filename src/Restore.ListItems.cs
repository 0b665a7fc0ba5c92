/*
 * Restores SharePoint list items from backup entities through the client object model. Each item
 * is matched against a live one and deleted if found, then recreated with its fields, attachments,
 * permissions and Modified date. It is then linked to its backup through a MetaInfo id list and a
 * navigation id map. Large files go through a chunked upload: StartUpload comes first,
 * ContinueUpload may repeat with the offset it returns, and FinishUpload ends it; the three share
 * globalListItem and uploadId. Every ExecuteQuery here runs in a loop until utility.Success is
 * set, and ResetRetryVariables afterwards lets the next loop run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using System.Net;
using File = Microsoft.SharePoint.Client.File;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        /// <summary>
        /// Begins a chunked upload. It stores the backup item for the later calls, prepares the
        /// target list and draws the uploadId that ContinueUpload and FinishUpload must reuse.
        /// RestoreWebPageItem gets a single item and file, with the flags after the null guid
        /// collection set to true and false, the reverse of FinishUpload, and its long result is
        /// returned unchanged.
        /// </summary>
        internal long StartUpload(string strListId, string strListTitle, int listBaseTemplate, string listRootFolder,
            ListItemEntity listItemEntity, FileEntity listItemFile)
        {
            // ContinueUpload and FinishUpload read this for the file URL, so it must be set before
            // either runs.
            globalListItem = listItemEntity;
            List oList = InitializeListItemRestore(strListId, strListTitle, listBaseTemplate, listRootFolder, listItemEntity.DisplayName);
            // The same id has to reach every ContinueUpload and FinishUpload call of this session.
            uploadId = Guid.NewGuid();
            return RestoreWebPageItem(oList, null, new[] { listItemEntity },
                new[] { listItemFile }, null, string.Empty, null, true, false, null);
        }

        /// <summary>
        /// Sends one middle chunk at fileoffset and returns the offset the server reports after it,
        /// which the caller passes to the next ContinueUpload or to FinishUpload. For example, a
        /// 10-byte chunk sent at offset 0 comes back as 10.
        /// </summary>
        internal long ContinueUpload(FileEntity listItemFile, long fileoffset)
        {
            ClientResult<long> result = null;

            // The file is found again by the FileRef saved in StartUpload, so it is the file named
            // there.
            File file = ctx.Web.GetFileByServerRelativeUrl(globalListItem.FieldValuesAsTexts["FileRef"]);

            run.WaitOne();

            using (MemoryStream mem = new MemoryStream(listItemFile.Data))
            {
                // The chunk is queued again on each pass, from the start of its stream, because a
                // failed ExecuteQuery drops what was queued.
                while (!utility.Success)
                {
                    mem.Position = 0;
                    result = file.ContinueUpload(uploadId, fileoffset, mem);
                    connect.ExecuteQuery(ctx);
                }

                // result is read only after a pass has succeeded, since ExecuteQuery is what fills
                // in its value.
                fileoffset = result.Value;
            }

            // Clears the retry state so the next retry loop in this class does not skip its work.
            utility.ResetRetryVariables();

            return fileoffset;
        }

        /// <summary>
        /// Ends the upload begun by StartUpload, sending only listItemFiles[0] as the last chunk.
        /// The whole array still goes on to RestoreWebPageItem, together with spList, which this
        /// file reads but never sets.
        /// </summary>
        internal void FinishUpload(IFieldEntity[] fieldEntities, FileEntity[] listItemFiles, FileEntity[] listItemAttachments,
            string welcomePage, string[] guidCollection, long fileoffset)
        {
            // Looked up again from the FileRef kept in globalListItem; the File object used by
            // ContinueUpload is not kept.
            File file = ctx.Web.GetFileByServerRelativeUrl(globalListItem.FieldValuesAsTexts["FileRef"]);

            run.WaitOne();

            using (MemoryStream mem = new MemoryStream(listItemFiles[0].Data))
            {
                // The final chunk goes at fileoffset, queued again on each pass, and the committed
                // file is then handed to RestoreWebPageItem so it can apply fields and metadata.
                while (!utility.Success)
                {
                    mem.Position = 0;
                    file.FinishUpload(uploadId, fileoffset, mem);
                    connect.ExecuteQuery(ctx);
                }
                
                utility.ResetRetryVariables();
            }

            RestoreWebPageItem(spList, fieldEntities, new[] { globalListItem },
                listItemFiles, listItemAttachments, welcomePage, guidCollection, false, true, file);
        }

        /// <summary>
        /// True when the root folder URL contains "/_catalogs/", for example
        /// "/sites/a/_catalogs/masterpage"; the match is a case-sensitive substring test.
        /// </summary>
        private bool CatalogList(string rootFolderUrl)
        {
            if (rootFolderUrl.Contains("/_catalogs/"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores each backup entity into list in order, replacing any live item matched by its
        /// backup id and Created value. For each item it deletes the match and creates the new item
        /// with fields and attachments in one round trip. It then merges ids into MetaInfo, remaps
        /// its navigation key, applies permissions and Modified, and reloads the item collection.
        /// Any exception is recorded under the current entity and rethrown, so later items are not
        /// restored.
        /// </summary>
        private void RestoreListItems(List list, IFieldEntity[] fieldEntities, 
            IEnumerable<ListItemEntity> lstListItemEntity, 
            FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string[] guidCollection)
        {
            // Kept outside the try so the catch block can name the failing entity; it stays empty
            // if the failure comes before the first item.
            string entityName = string.Empty;

            try
            {
                // The connection is built only when none exists yet, and is then reused.
                if (connect == null)
                {
                    connect = new Connect(utility, metadataConnectionInfoEntity.User,
                            metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain,
                            useProxy, proxyUrl, proxyUserName, proxyPassword);
                }

                ListItem oListItem = null;

                run.WaitOne();

                // Runs once with true before the loop; after each restored item it runs again with
                // false.
                GetListItemCollection(list, true, false, false);

                run.WaitOne();

                foreach (ListItemEntity listItemEntity in lstListItemEntity)
                {
                    entityName = listItemEntity.DisplayName;

                    run.WaitOne();

                    // Once stopRestore is set, the remaining entities are still iterated, but
                    // nothing is done for them.
                    if (!stopRestore)
                    {
                        string uniqueId = string.Empty;

                        // A live item is matched on the backup's Id and Created text; a match is
                        // deleted before the new item is created.
                        oListItem = GetExistingItem(listItemEntity.Id.ToString(), listItemEntity.FieldValuesAsTexts["Created"]);

                        if (oListItem != null)
                        {
                            // When navigation is shared and the existing item's UniqueId is a
                            // navigation key, the key moves from the backed-up UniqueId to the
                            // live one, which is already a key and is set again, not added. The
                            // live id is then kept in uniqueId, so UpdateUniqueId remaps that key
                            // instead of the backed-up one.
                            if (IsNavShared && dictNavigationIds != null && dictNavigationIds.ContainsKey(oListItem["UniqueId"].ToString()))
                            {
                                dictNavigationIds.Remove(listItemEntity.FieldValuesAsTexts["UniqueId"]);
                                dictNavigationIds[oListItem["UniqueId"].ToString()] = string.Empty;
                                uniqueId = oListItem["UniqueId"].ToString();
                            }
                            // Deleting first means the restored item replaces the live one rather
                            // than sitting beside it.
                            while (!utility.Success)
                            {
                                oListItem.DeleteObject();

                                connect.ExecuteQuery(ctx);
                            }

                            utility.ResetRetryVariables();
                        }

                        // uniqueId is still empty unless the navigation branch filled it. In that
                        // case an id comes from the backed-up FileRef through CheckForSpoGuid, and
                        // that value decides below which key is remapped.
                        if (string.IsNullOrWhiteSpace(uniqueId))
                        {
                            uniqueId = CheckForSpoGuid(listItemEntity.FieldValuesAsTexts["FileRef"]);
                        }

                        // Declared outside the retry loop so it can be disposed once the item has
                        // been created.
                        MemoryStream attachmentStream = null;

                        // The whole item is rebuilt on each pass, because a failed ExecuteQuery
                        // drops what was queued. AddItem, field values, attachments and Load are
                        // therefore queued again every time.
                        while (!utility.Success)
                        {
                            ListItemCreationInformation itemCreationInfo = new ListItemCreationInformation();

                            // FolderUrl comes from the backup's ServerRelativeUrl, and the leaf
                            // name is set only when FileLeafRef was backed up.
                            itemCreationInfo.FolderUrl = listItemEntity.ServerRelativeUrl;

                            if (listItemEntity.FieldValuesAsTexts.ContainsKey("FileLeafRef"))
                            {
                                itemCreationInfo.LeafName = listItemEntity.FieldValuesAsTexts["FileLeafRef"];
                            }
                            // The backed-up object type is cast straight to the client enum, so a
                            // folder entity is recreated as a folder.
                            itemCreationInfo.UnderlyingObjectType = (FileSystemObjectType)listItemEntity.FileSystemObjectType;

                            oListItem = list.AddItem(itemCreationInfo);
                            // Field values are set on the queued item before its first Update, so
                            // the item is created with them.
                            oListItem = UpdateListItemFields(list, oListItem, listItemEntity.FieldValuesAsTexts,
                                listItemEntity.FieldValuesAsHtml, fieldEntities, guidCollection, list.Id.ToString());

                            Utility.DebugLog("RestoreListItems:: Creating the ListItem " + listItemEntity.DisplayName, true);

                            oListItem.Update();

                            if (listItemEntity.Attachments != null)
                            {
                                foreach (AttachmentEntity attachment in listItemEntity.Attachments)
                                {
                                    run.WaitOne();

                                    if (!stopRestore)
                                    {
                                        // The attachment bytes are matched on the item's FileRef
                                        // and on the attachment's own name, which the backup file
                                        // is named after ("...\<FileName>.attachment").
                                        FileEntity fileEntity =
                                            listItemAttachments.FirstOrDefault(
                                                p => p.ServerRelativeUrl == listItemEntity.FieldValuesAsTexts["FileRef"]
                                                    && p.FileName.EndsWith("\\" + attachment.FileName + Constants.attachExt));

                                        // Only the last stream created is disposed after the loop,
                                        // because attachmentStream is overwritten on each attachment.
                                        attachmentStream = new MemoryStream(fileEntity.Data);
                                        AttachmentCreationInformation attchInfo = new AttachmentCreationInformation();
                                        attchInfo.ContentStream = attachmentStream;

                                        attchInfo.FileName = attachment.FileName;
                                        oListItem.AttachmentFiles.Add(attchInfo);
                                        oListItem.Update();
                                    }
                                }
                            }

                            // ID, MetaInfo, Modified, UniqueId and HasUniqueRoleAssignments are
                            // needed by the steps after the loop, so they load in the same round
                            // trip that creates the item.
                            ctx.Load(oListItem,
                               p => p["ID"],
                               p => p["MetaInfo"],
                               p => p["Modified"],
                               p => p["UniqueId"],
                               p => p.HasUniqueRoleAssignments
                               );

                            connect.ExecuteQuery(ctx);
                        }

                        utility.ResetRetryVariables();

                        if (attachmentStream != null)
                        {
                            attachmentStream.Dispose();
                        }

                        // Merges the backup id and the new live ID into the id list from the
                        // backed-up MetaInfo; ConstructIdTime has a worked case.
                        string meta = ConstructIdTime(listItemEntity.Id.ToString(), oListItem["ID"].ToString(), listItemEntity.FieldValuesAsTexts["MetaInfo"]);

                        UpdateMetaInfo(oListItem, meta);

                        // The backed-up UniqueId is remapped unless an earlier step put a
                        // different key into uniqueId.
                        if (string.IsNullOrWhiteSpace(uniqueId))
                        {
                            UpdateUniqueId(listItemEntity.FieldValuesAsTexts["UniqueId"], oListItem["UniqueId"].ToString());
                        }
                        else
                        {
                            UpdateUniqueId(uniqueId, oListItem["UniqueId"].ToString());
                        }
                        UpdateListItemUniqueRoles(oListItem, listItemEntity.RoleAssignments, listItemEntity.HasUniqueRoleAssignments);

                        // Modified is set only when the backup has it. The stored Unix timestamp
                        // is turned into a DateTime marked as UTC.
                        bool modify = false;

                        if (listItemEntity.FieldValuesAsTexts.ContainsKey("Modified"))
                        {
                            var mod = DateTime.SpecifyKind(Utility.UnixTimeStampToDateTime(listItemEntity.FieldValuesAsTexts["Modified"]),
                                    DateTimeKind.Utc);

                            oListItem["Modified"] = mod;

                            modify = true;
                        }

                        if (modify)
                        {
                            // This Update is only queued; no ExecuteQuery follows it in this
                            // method.
                            oListItem.Update();
                        }

                        GetListItemCollection(list, false, false, false);

                        // Restore the theme when themes are composed.
                        if (listItemEntity.DisplayName == "Current" && Utility.IsComposedLook(list.BaseTemplate))
                        {
                            // The three theme URLs are kept in fields of the class, not applied
                            // here.
                            colorUrl = listItemEntity.FieldValuesAsTexts["ThemeUrl"];
                            fontUrl = listItemEntity.FieldValuesAsTexts["FontSchemeUrl"];
                            backImageUrl = listItemEntity.FieldValuesAsTexts["ImageUrl"];
                        }

                        // Stays true even if a later item in the loop fails.
                        IsRestored = true;

                        // Releases the entity's collected values once its item has been written;
                        // the entity is not used again in this loop.
                        ClearListEntityCollections(listItemEntity);
                    }
                }
            }
            catch (Exception ex)
            {
                // Two action keys are recorded with the entity and list titles as their values,
                // and the exception is then rethrown.
                string action1 = "Err_Restore_ListItem";
                string action2 = "Err_Restore_List_View2";

                string[] actionValue = new[] { entityName, list.Title };

                RecordError("Failed to restore the ListItem or some of its values: " + entityName + " for the List: " + list.Title,
                    ex.Message, ex.StackTrace, new[] { action1, action2 }, actionValue);

                throw;
            }
        }

        /// <summary>
        /// Builds a comma-separated id list from the id part of MetaInfo, adding backupId and then
        /// currentId when each is missing. For example, an id part of "3,7" with backupId "7" and
        /// currentId "12" gives "3,7,12". An empty id part with backupId "5" and currentId "9"
        /// gives "5,9".
        /// </summary>
        private string ConstructIdTime(string backupId, string currentId, string fullMetaInfo)
        {
            string metaIdStr = Utility.GetMetaInfoKeyWithoutTime(fullMetaInfo);

            if (!string.IsNullOrWhiteSpace(metaIdStr))
            {
                string[] existingIds = metaIdStr.Split(new char[] { ',' });

                if (existingIds.FirstOrDefault(p => p == backupId) == null)
                {
                    // A trailing comma is reused, not doubled: "3," plus "7" gives "3,7".
                    if (!metaIdStr.EndsWith(","))
                        metaIdStr = metaIdStr + ',' + backupId;
                    else
                        metaIdStr = metaIdStr + backupId;
                }
            }
            else
            {
                // With no earlier ids, the list starts with the backup id alone.
                metaIdStr = string.Concat(new[] { backupId });
            }

            var mergedIds = metaIdStr.Split(new char[] { ',' });

            // When both ids are equal, for example "5" and "5", this check finds it and the result
            // stays "5".
            if (mergedIds.FirstOrDefault(p => p == currentId) == null)
            {
                if (!metaIdStr.EndsWith(","))
                    metaIdStr = metaIdStr + ',' + currentId;
                else
                    metaIdStr = metaIdStr + currentId;
            }

            return metaIdStr;
        }
        
        /// <summary>
        /// Copies each backed-up value onto oListItem, choosing a conversion from the field's
        /// schema XML: lookups, self lookups, users, currency, numbers, percents, booleans and
        /// dates. Keys failing ValidateKey, blank values and read-only fields are skipped. Values
        /// are set on the client object only; nothing is sent here, and the same item is returned.
        /// </summary>
        private ListItem UpdateListItemFields(List list, ListItem oListItem, Dictionary<string, string> fieldValuesAsTexts,
            Dictionary<string, string> fieldValuesAsHtml, IFieldEntity[] fieldEntities, string[] guidCollection, string listId)
        {
            try
            {
                // Keeps each field with the first value assigned to it, so later lookup and user
                // fields can write those values onto the item again.
                Dictionary<string, object> setFieldValues = new Dictionary<string, object>();

                foreach (string key in fieldValuesAsTexts.Keys)
                {
                    run.WaitOne();

                    if (ValidateKey(key) && !string.IsNullOrWhiteSpace(fieldValuesAsTexts[key]))
                    {
                        // The entity is matched on FieldName, but the value is written under
                        // FieldInternalName.
                        IFieldEntity fieldEntity = fieldEntities.FirstOrDefault(t => t.FieldName == key);
                        string field = fieldEntity.FieldInternalName;

                        if (!ReadOnly(fieldEntity.SchemaXML, fieldEntity.FieldInternalName))
                        {
                            if (Utility.IsLookupField(fieldEntity.SchemaXML, true))
                            {
                                int lookupId;
                                // A lookup value that is already a plain integer is written as it
                                // is, with no mapping to a new list.
                                if (!int.TryParse(fieldValuesAsTexts[key], out lookupId))
                                {
                                    if (!Utility.IsSelfLookupField(fieldEntity.SchemaXML))
                                    {
                                        #region Lookup Field

                                        string lookupFieldId = Utility.GetFieldId(fieldEntity.SchemaXML);
                                        string showField = Utility.SearchStringValue(fieldEntity.SchemaXML, "ShowField=\"", "\"");

                                        // An entry that contains this field's id supplies the list
                                        // id after its last '|'. When no entry matches, the field
                                        // id itself is passed on as the list id.
                                        string tempValue = guidCollection.FirstOrDefault(p => p.ToLower().Contains(lookupFieldId.ToLower()));

                                        string listInnerId = tempValue == null ? lookupFieldId : Utility.GetLastValueAfterSplit(tempValue, '|');

                                        oListItem[field] =
                                            GetLookupValueCollection(fieldValuesAsTexts[field], listInnerId, showField);

                                        #endregion
                                    }
                                    else
                                    {
                                        // A self lookup here resolves against this same list by
                                        // listId, with the field's internal name as the shown
                                        // field.
                                        oListItem[field] =
                                            GetLookupValueCollection(fieldValuesAsTexts[field], listId, field);
                                    }

                                    // Every value set earlier in this call is written onto the
                                    // item again after the lookup value is assigned.
                                    if (setFieldValues.Keys.Count > 0)
                                    {
                                        foreach (string setFieldName in setFieldValues.Keys)
                                        {
                                            oListItem[setFieldName] = setFieldValues[setFieldName];
                                        }
                                    }
                                }
                                else
                                {
                                    oListItem[field] = fieldValuesAsTexts[key];
                                }
                            }
                            else if (Utility.IsSelfLookupField(fieldEntity.SchemaXML))
                            {
                                #region Self Lookup Field

                                string showField = Utility.SearchStringValue(fieldEntity.SchemaXML, "ShowField=\"", "\"");
                                
                                // Resolved against the list being restored, showing the field
                                // named in the ShowField attribute.
                                oListItem[field] = GetLookupValue(list,
                                    fieldValuesAsTexts[field],
                                    showField);

                                #endregion
                            }
                            else if (Utility.IsUserField(fieldEntity.SchemaXML))
                            {
                                #region User Field

                                oListItem[field] = GetUserValues(fieldValuesAsTexts[field]);

                                // Same rewrite of earlier values as for lookup fields.
                                if (setFieldValues.Keys.Count > 0)
                                {
                                    foreach (string setFieldName in setFieldValues.Keys)
                                    {
                                        oListItem[setFieldName] = setFieldValues[setFieldName];
                                    }
                                }

                                #endregion
                            }
                            else if (Utility.IsCurrencyField(fieldEntity.SchemaXML))
                            {
                                #region Currency Field
                                
                                // The first extracted number that parses as a decimal is stored;
                                // if none parses, the field is left unset.
                                string strDecimal = System.Net.WebUtility.HtmlDecode(fieldValuesAsTexts[key]);

                                string[] strDecimals = Utility.ExtractDecimalsFromString(strDecimal);

                                foreach (string str in strDecimals)
                                {
                                    if (!string.IsNullOrWhiteSpace(str))
                                    {
                                        decimal res = new decimal();

                                        bool success = decimal.TryParse(str, out res);

                                        if (success)
                                        {
                                            oListItem[field] = res;
                                            break;
                                        }
                                    }
                                }
                                #endregion
                            }
                            else if (Utility.IsNumericColumn(fieldEntity.SchemaXML))
                            {
                                #region Column Field

                                // Every character but digits, the decimal point and the minus
                                // sign is removed. For example, "-1,250.5 %" becomes "-1250.5".
                                string strValue = Regex.Replace(System.Net.WebUtility.HtmlDecode(fieldValuesAsTexts[key]), @"[^\d.\-]", "");

                                // Percent columns store a fraction, so "45" becomes 0.45. The
                                // regex above has already removed any "%".
                                if (Utility.IsPercentColumn(fieldEntity.SchemaXML))
                                {
                                    decimal percentVal = decimal.Parse(strValue.Replace("%", ""));
                                    decimal decimalVal = percentVal / 100.00m;
                                    strValue = decimalVal.ToString(); 
                                }
                                
                                oListItem[field] = strValue;

                                #endregion
                            }
                            else
                            {
                                #region Other Fields

                                // The HTML form is used only when HTML values were passed and
                                // ReadFromHtml accepts it for this key. Otherwise the text form is
                                // used, and both forms are HTML-decoded.
                                string valueString = fieldValuesAsHtml == null ? System.Net.WebUtility.HtmlDecode(fieldValuesAsTexts[key]) :
                                    ReadFromHtml(key, fieldValuesAsHtml[key], fieldEntity.SchemaXML) ?
                                    System.Net.WebUtility.HtmlDecode(fieldValuesAsHtml[key]) :
                                    System.Net.WebUtility.HtmlDecode(fieldValuesAsTexts[key]);

                                // Yes and No text, in any case and with surrounding spaces, maps
                                // to "1" and "0" for boolean fields only.
                                bool isBoolean = fieldEntity.SchemaXML.Contains("Type=\"Boolean\"");
                                if (isBoolean && valueString.ToLower().Trim() == "yes")
                                    valueString = "1";
                                else if (isBoolean && valueString.ToLower().Trim() == "no")
                                    valueString = "0";
                                else if (Utility.IsNumericPercentColumn(fieldEntity.SchemaXML))
                                {
                                    // A numeric percent value such as "12.5%" becomes 0.125.
                                    decimal percentVal = decimal.Parse(valueString.Replace("%", ""));
                                    decimal decimalVal = percentVal / 100.00m;
                                    valueString = decimalVal.ToString();
                                }
                                try
                                {
                                    // Date fields hold Unix timestamps in the backup and are
                                    // converted to a DateTime marked as UTC.
                                    if (Utility.IsDateTimeField(fieldEntity.SchemaXML))
                                    {
                                        oListItem[field] = DateTime.SpecifyKind(Utility.UnixTimeStampToDateTime(valueString), DateTimeKind.Utc);
                                    }
                                    else
                                    {
                                        oListItem[field] = valueString;
                                    }
                                }
                                catch (ArgumentException aex)
                                {
                                    // When the assignment fails with a message about a hexadecimal
                                    // value, the text goes into FieldValuesAsText on the client
                                    // object instead; other argument errors are rethrown.
                                    if (aex.Message.Contains(" hexadecimal value "))
                                    {
                                        oListItem.FieldValuesAsText.FieldValues[field] = valueString;
                                    }
                                    else
                                        throw;
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                                #endregion
                            }

                            // Only the first value assigned to a field is kept.
                            if (!setFieldValues.ContainsKey(field))
                            {
                                setFieldValues.Add(field,oListItem[field]);
                            }
                        }
                    }
                }

                // The kept values last for this call only.
                setFieldValues.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return oListItem;
        }

        /// <summary>
        /// Builds a new MetaInfo from the item's loaded Modified and the given id string, then
        /// queues an Update with no ExecuteQuery. Modified is read with the site's locale culture
        /// and converted to UTC, then to a Unix timestamp. Modified and MetaInfo must already be
        /// loaded, as RestoreListItems loads them.
        /// </summary>
        private void UpdateMetaInfo(ListItem oListItem, string backupListItemID)
        {
            // Declared outside the try so the hexadecimal fallback can write the value that was
            // built.
            string metaInfo = string.Empty;
            try
            {

                string metaInfoNew = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(oListItem["Modified"], (Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId)))));

                metaInfo = GetMetaInfoString(oListItem["MetaInfo"], backupListItemID, metaInfoNew);

                oListItem["MetaInfo"] = metaInfo;
                oListItem.Update();
            }
            catch (ArgumentException aex)
            {
                if (aex.Message.Contains(" hexadecimal value "))
                {
                    oListItem.FieldValuesAsText.FieldValues["MetaInfo"] = metaInfo;
                }
                else
                    throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same MetaInfo update for a file's list item, but sent at once through the retry loop;
        /// Modified and MetaInfo on ListItemAllFields must be loaded first.
        /// </summary>
        private void UpdateMetaInfo(File file, string backupListItemID)
        {
            try
            {
                string metaInfoNew = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(file.ListItemAllFields["Modified"], (Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId)))));

                file.ListItemAllFields["MetaInfo"] = GetMetaInfoString(file.ListItemAllFields["MetaInfo"], backupListItemID, metaInfoNew);

                while (!utility.Success)
                {
                    file.ListItemAllFields.Update();

                    connect.ExecuteQuery(ctx);
                }

                utility.ResetRetryVariables();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the file overload for a folder's list item, except the Update is only queued; no
        /// ExecuteQuery runs here.
        /// </summary>
        private void UpdateMetaInfo(Folder folder, string backupListItemID)
        {
            try
            {
                string metaInfoNew = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(folder.ListItemAllFields["Modified"], (Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId)))));

                folder.ListItemAllFields["MetaInfo"] = GetMetaInfoString(folder.ListItemAllFields["MetaInfo"], backupListItemID, metaInfoNew);
                
                folder.ListItemAllFields.Update();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Points an existing navigation key at the restored item's UniqueId. The first and last
        /// characters of a braced old id are dropped, so "{ab12}" becomes "ab12". An id that is not
        /// already a key adds nothing.
        /// </summary>
        private void UpdateUniqueId(string oldUniqueId, string newUniqueId)
        {
            if (oldUniqueId.StartsWith("{"))
            {
                oldUniqueId = oldUniqueId.Substring(1, oldUniqueId.Length - 2);
            }

            if (dictNavigationIds != null && dictNavigationIds.ContainsKey(oldUniqueId))
            {
                dictNavigationIds[oldUniqueId] = newUniqueId;
            }
        }

        /// <summary>
        /// Like the two-argument overload, but when the old id is not a key, the stripped
        /// newSharePointId is tried instead. newUniqueId is stored as given, without stripping.
        /// </summary>
        private void UpdateUniqueId(string oldUniqueId, string newSharePointId, string newUniqueId)
        {
            if (oldUniqueId.StartsWith("{"))
            {
                oldUniqueId = oldUniqueId.Substring(1, oldUniqueId.Length - 2);
            }

            if (newSharePointId.StartsWith("{"))
            {
                newSharePointId = newSharePointId.Substring(1, newSharePointId.Length - 2);
            }

            if (dictNavigationIds != null)
            {
                if (dictNavigationIds.ContainsKey(oldUniqueId))
                {
                    dictNavigationIds[oldUniqueId] = newUniqueId;
                }
                else if (dictNavigationIds.ContainsKey(newSharePointId))
                {
                    dictNavigationIds[newSharePointId] = newUniqueId;
                }
            }
        }
    }
}
