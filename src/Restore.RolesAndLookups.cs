/*
 * Restores backed-up SharePoint list items, their permissions and their lookup and user field
 * values through the client object model. RestoreListItems is the entry point:
 * InitializeListItemRestore sets up the connection and client context, loads the time zone, the
 * connected user and the list collection, and resolves the target list, keeping it in spList.
 * ItemsCached then holds back some items of base template 102 in dictCachedItems, and the
 * remaining items go to BeginListItemRestore. The role helpers turn backed-up role definition
 * names into bindings on the web's role definitions, and the lookup and user helpers turn text
 * values into item and user ids. Many steps share the utility retry state: some loops repeat a
 * query until utility.Success is true, and ResetRetryVariables runs after most steps.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.IO;
using System.Linq;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Metadata;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        /// <summary>
        /// For each backed-up assignment, resolves the member with GetCachedUser and binds every
        /// web role definition whose Name equals a backed-up name, skipping "Limited Access". The
        /// assignment is added only when at least one name matched. For example, names "Limited
        /// Access" and "Read", with Read present on the web, give one binding and the assignment is
        /// added. "Limited Access" alone gives a count of 0 and nothing is added. The cast to the
        /// concrete entity type is outside the try block, so another implementation of the
        /// interface throws before any finally runs.
        /// </summary>
        private void UpdateUniqueRoles(RoleAssignmentCollection roleCollection, IRoleAssignmentEntity[] roleAssignmentEntities, bool backupHasUniqueRoles, bool currentHasUniqueRoles)
        {
            if (backupHasUniqueRoles && roleAssignmentEntities != null)
            {
                RoleDefinitionCollection roleCol = ctx.Web.RoleDefinitions;
                foreach (IRoleAssignmentEntity roleAssignment in roleAssignmentEntities)
                {
                    SeldaraSharePointOnlineEntities.Backup.RoleAssignmentEntity roleAssignmentEntity = (SeldaraSharePointOnlineEntities.Backup.RoleAssignmentEntity)roleAssignment;
                    try
                    {
                        // The stop flag is checked once per entity, so a stop request skips the
                        // remaining entities while the loop still runs the finally reset for each
                        // one.
                        if (!stopRestore)
                        {
                            User user = GetCachedUser(roleAssignmentEntity.MemberLoginName, roleCol);
                            int validRoleCount = 0;
                            RoleDefinitionBindingCollection roleDefinitionBindingCollection = new RoleDefinitionBindingCollection(ctx);
                            foreach (RoleDefinitionEntity rDefEntity in roleAssignmentEntity.RoleDefinitionNames)
                            {
                                if (rDefEntity.RoleDefinitionName != "Limited Access")
                                {
                                    // Searches roleCol on the client side; no query is sent here.
                                    // Names are compared exactly and case-sensitively.
                                    RoleDefinition roleDef = roleCol.FirstOrDefault(p => p.Name == rDefEntity.RoleDefinitionName);
                                    if (roleDef != null)
                                    {
                                        roleDefinitionBindingCollection.Add(roleDef);
                                        validRoleCount++;
                                    }
                                }
                            }
                            if (validRoleCount > 0)
                            {
                                // Add only queues the assignment in the client context. It reaches
                                // the server with a later ExecuteQuery on ctx, not in this method.
                                roleCollection.Add(user, roleDefinitionBindingCollection);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are rethrown unchanged, and the finally block still resets
                        // the retry state before they leave the method.
                        throw;
                    }
                    finally
                    {
                        utility.ResetRetryVariables();
                    }
                }
            }
        }
        /// <summary>
        /// When the backup had unique roles, breaks inheritance without copying the parent's
        /// assignments and clears child scopes, so only the backed-up assignments are added.
        /// Otherwise it resets inheritance and ignores any failure.
        /// </summary>
        private void UpdateListItemUniqueRoles(ListItem listItem, RoleAssignmentEntity[] roleAssignmentEntities, bool backupHasUniqueRoles)
        {
            if (backupHasUniqueRoles)
            {
                // The break, load and query are queued again on each pass, and the loop ends only
                // once utility.Success is true.
                while (!utility.Success)
                {
                    listItem.BreakRoleInheritance(false, true);
                    // Loads HasUniqueRoleAssignments so the value passed on below comes from the
                    // server after the break.
                    ctx.Load(listItem, p => p.HasUniqueRoleAssignments);
                    connect.ExecuteQuery(ctx);
                }
                // Clears the shared retry state before the role updates, which read and reset it
                // themselves.
                utility.ResetRetryVariables();
                if (roleAssignmentEntities != null)
                {
                    // The role additions queued by this call are not executed in this method.
                    UpdateUniqueRoles(listItem.RoleAssignments, roleAssignmentEntities, backupHasUniqueRoles, listItem.HasUniqueRoleAssignments);
                    utility.ResetRetryVariables();
                }
            }
            else
            {
                try
                {
                    listItem.ResetRoleInheritance(); //implicitly performs resetting unique roles, (No need for explicitly setting unique role to false)
                    connect.ExecuteQuery(ctx);
                }
                catch (Exception ex) { }
                // Runs whether the reset succeeded or its exception was swallowed.
                utility.ResetRetryVariables();
            }
        }
        /// <summary>
        /// Builds a map from user to role bindings instead of adding to a collection. Unlike the
        /// other overload, an entity whose names all fail to match is still kept, with an empty
        /// binding collection. Any exception for one entity is swallowed, so that entity is left
        /// out and the loop goes on. If GetCachedUser returns the same User instance twice,
        /// Dictionary.Add throws and the later entry is dropped.
        /// </summary>
        private Dictionary<User, RoleDefinitionBindingCollection> UpdateUniqueRoles(IRoleAssignmentEntity[] roleAssignmentEntities)
        {
            Dictionary<User, RoleDefinitionBindingCollection> dictRoleDefCollection = new Dictionary<User, RoleDefinitionBindingCollection>();
            if (roleAssignmentEntities != null)
            {
                RoleDefinitionCollection roleCol = ctx.Web.RoleDefinitions;
                foreach (IRoleAssignmentEntity roleAssignment in roleAssignmentEntities)
                {
                    SeldaraSharePointOnlineEntities.Backup.RoleAssignmentEntity roleAssignmentEntity = (SeldaraSharePointOnlineEntities.Backup.RoleAssignmentEntity)roleAssignment;
                    try
                    {
                        if (!stopRestore)
                        {
                            User user = GetCachedUser(roleAssignmentEntity.MemberLoginName, roleCol);
                            RoleDefinitionBindingCollection roleDefinitionBindingCollection = new RoleDefinitionBindingCollection(ctx);
                            foreach (RoleDefinitionEntity rDefEntity in roleAssignmentEntity.RoleDefinitionNames)
                            {
                                if (rDefEntity.RoleDefinitionName != "Limited Access")
                                {
                                    RoleDefinition roleDef = roleCol.FirstOrDefault(p => p.Name == rDefEntity.RoleDefinitionName);
                                    if (roleDef != null)
                                    {
                                        roleDefinitionBindingCollection.Add(roleDef);
                                    }
                                }
                            }
                            dictRoleDefCollection.Add(user, roleDefinitionBindingCollection);
                            utility.ResetRetryVariables();
                        }
                    }
                    catch (Exception ex) { }
                    finally
                    {
                        utility.ResetRetryVariables();
                    }
                }
            }
            return dictRoleDefCollection;
        }

        /// <summary>
        /// Creates dictSpUser on first use and stores the user under the key, overwriting any
        /// earlier entry, so the last user cached for a key wins.
        /// </summary>
        private void CacheUser(string key, Microsoft.SharePoint.Client.User user)
        {
            if (dictSpUser == null)
                dictSpUser = new Dictionary<string, Microsoft.SharePoint.Client.User>();

            if (!dictSpUser.ContainsKey(key))
                dictSpUser.Add(key, user);
            else
                dictSpUser[key] = user;
        }

        /// <summary>
        /// backup source_item_id details are added in the File meta data on restore..
        /// </summary>
        private string GetMetaInfoString(object metaInfo, string backupListItemID, string lastModifiedDate)
        {
            // Calls ToString on metaInfo before the try block, so a null metaInfo throws
            // NullReferenceException here.
            string strMetaInfo = metaInfo.ToString();
            try
            {
                string[] metaInfoColl = Utility.GetMetaInfoKeyValues(metaInfo.ToString());
                if (metaInfoColl.Length == 0)
                {
                    // With no entries parsed, the source id line is appended to the original text.
                    // Example: id "12" and date "D" append "source_item_id_Col:SR|12__D" followed
                    // by CRLF.
                    strMetaInfo = metaInfo + "source_item_id_Col:SR|" + backupListItemID + "__" + lastModifiedDate + "\r\n";
                }
                else
                {
                    Dictionary<string, string> metaInfoDictionary = new Dictionary<string, string>();
                    foreach (string keyValuePair in metaInfoColl)
                    {
                        // Only the text between the first and second '|' is kept as the value. For
                        // "k|a|b" the stored value is "a", so the Replace below swaps only "k|a"
                        // and leaves "|b" in place.
                        string[] keyValue = keyValuePair.Split('|');
                        if (keyValue.Length > 1)
                            metaInfoDictionary.Add(keyValue[0], keyValue[1]);
                    }
                    // Matches on the part before ':' only, so the existing suffix (":SR" or
                    // another one) is kept in the rewritten key.
                    string strMetaKey = metaInfoDictionary.Keys.FirstOrDefault(p => p.Split(':')[0] == "source_item_id_Col");

                    string strPreviousKeyValue = string.Empty;

                    string strMetaKeyValue = string.Empty;
                    if (!String.IsNullOrWhiteSpace(strMetaKey))
                    {
                        strPreviousKeyValue = strMetaKey + '|' + metaInfoDictionary[strMetaKey];
                        strMetaKeyValue = strMetaKey + '|' + backupListItemID + "__" + lastModifiedDate;
                    }
                    else
                        strMetaKeyValue = "source_item_id_Col:SR|" + backupListItemID + "__" + lastModifiedDate;

                    if (!String.IsNullOrWhiteSpace(strPreviousKeyValue))
                    {
                        // Replaces every occurrence. Example: "source_item_id_Col:SR|7__old"
                        // becomes "source_item_id_Col:SR|12__D" for id "12" and date "D".
                        strMetaInfo = strMetaInfo.Replace(strPreviousKeyValue, strMetaKeyValue);
                    }
                    else                                    //previous key not found
                    {
                        strMetaInfo = strMetaInfo + "source_item_id_Col:SR|" + backupListItemID + "__" + lastModifiedDate + "\r\n";
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return strMetaInfo;
        }

        private bool ReadOnly(string schemaXml, string fieldName)
        {
            bool isReadOnly = false;
            try
            {
                // Created, Modified, Author and Editor are always reported writable, whatever
                // their schema says. Other fields count as read-only only when the schema XML
                // contains the exact, case-sensitive text ReadOnly="TRUE". A null schema for those
                // fields throws.
                switch (fieldName)
                {
                    case "Created":
                    case "Modified":
                    case "Author":
                    case "Editor":
                        isReadOnly = false;
                        break;
                    default:
                        isReadOnly = schemaXml.Contains("ReadOnly=\"TRUE\"");
                        break;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return isReadOnly;
        }

        /// <summary>
        /// returns the UserID corresponding to corresponding to the email ids in the collection
        /// </summary>
        private FieldUserValue[] GetUserValues(string fieldValues)
        {
            List<FieldUserValue> fieldUserValues = new List<FieldUserValue>();

            try
            {
                // Split keeps empty entries, so "a;b;" yields three entries and the empty third
                // one is still passed to GetCachedUser.
                string[] emailIdCol = fieldValues.Split(';');
                int i = 0;
                foreach (string userEmailId in emailIdCol)
                {
                    // A user missing on the server shows up as a ServerException from GetCachedUser,
                    // and is then recorded and skipped. The returned array can therefore be
                    // shorter than the number of ';'-separated entries.
                    try
                    {
                        User user = GetCachedUser(userEmailId, null);
                        FieldUserValue fieldUserValue = new FieldUserValue();
                        // Only LookupId is set. Display text is left empty.
                        fieldUserValue.LookupId = user.Id;
                        fieldUserValues.Add(fieldUserValue);
                        i++;
                    }
                    catch (ServerException ex)    //new user loginname was not found.
                    {
                        RecordError("The given user is not found on Office365: " + userEmailId, ex.Message, ex.StackTrace, "Err_Restore_User", userEmailId);
                    }
                }
            }
            catch (Exception ex)          //to catch the user not present on the ClientContext
            {
                throw ex;
            }
            finally
            {
                utility.ResetRetryVariables();
            }
            return fieldUserValues.ToArray();
        }

        private FieldLookupValue[] GetLookupValueCollection(string fieldValues, string strLookupListId, string strFieldName)
        {
            // The result has one slot per ';'-separated part. Each part is trimmed before lookup,
            // so "A; B" gives two values with the ids found for "A" and "B". Any failing part
            // aborts the whole conversion.
            string[] lookupValues = fieldValues.Split(';');
            FieldLookupValue[] fieldLookupValueCollection = new FieldLookupValue[lookupValues.Length];
            try
            {
                int i = 0;
                foreach (string parentValue in lookupValues)
                {
                    int id = GetLookupItemId(strLookupListId, parentValue.Trim(), strFieldName);
                    FieldLookupValue fieldLookupValue = new FieldLookupValue();
                    fieldLookupValue.LookupId = id;
                    fieldLookupValueCollection.SetValue(fieldLookupValue, i++);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fieldLookupValueCollection;
        }

        private FieldLookupValue GetLookupValue(string fieldValues, string strLookupListId, string strFieldName)
        {
            FieldLookupValue fieldLookupItemValue = new FieldLookupValue();

            try
            {
                // The single value is trimmed and resolved through the same GetLookupItemId path
                // as the collection form.
                int id = GetLookupItemId(strLookupListId, fieldValues.Trim(), strFieldName);
                fieldLookupItemValue.LookupId = id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fieldLookupItemValue;
        }

        /// <summary>
        /// Any value that parses as an integer is treated as an item id, so "12" never goes to the
        /// text match. It is looked up in listListItemCollection and then through the meta info
        /// fallback. If neither finds an item, an ArgumentException with the lookup ParamName is
        /// thrown. Other values reload the list's items and match on field text.
        /// </summary>
        private int GetLookupValue(List list, string fieldValue, string listItemInternalName)
        {
            int fieldLookupItemId = 0;
            try
            {
                int itemId;

                bool IdProvided = int.TryParse(fieldValue, out itemId);
                if (IdProvided)                             //LookupItemFormId
                {
                    // Searches whatever listListItemCollection already holds; this branch does not
                    // reload it.
                    ListItem item = listListItemCollection.FirstOrDefault(p => p.Id == itemId);
                    if (item == null)
                    {
                        item = Utility.GetListItemFromMetaInfo(listListItemCollection, fieldValue);     //LookupItemFromMetaInfo
                    }

                    if (item != null)
                        fieldLookupItemId = item.Id;
                    else
                    {
                        throw new ArgumentException(@"Unable to restore the current ListItem. 
                                              Parent Item for the current Lookup item is not found on the server.", "SeldaraLookUp");
                    }
                }
                else                                        //LookupItemFromCurrList::LookupItemByColleagues
                {
                    // Reloads listListItemCollection for this list before matching, so the text
                    // match sees the list's current items.
                    GetListItemCollection(list, false, true, false);
                    fieldLookupItemId = GetLookupItemIdFromItem(listListItemCollection, listItemInternalName, fieldValue);
                }
            }
            catch (Exception ex)
            {
                ArgumentException argException = ex as ArgumentException;
                // Only the "SeldaraLookUp" failure raised above is recorded here. Errors from the
                // text match are recorded in GetLookupItemIdFromItem, and every error is rethrown.
                if (argException != null && argException.ParamName == "SeldaraLookUp")
                    RecordError(argException.Message, argException.Message, ex.StackTrace, "Err_Restore_ListItem_Lookup", "");
                throw;
            }
            return fieldLookupItemId;
        }

        private bool ReadFromHtml(string strKey, string strVal, string schemaXml)
        {
            bool read;
            try
            {
                // Returns false for blank values, for fields the Utility helpers report as URL,
                // date-time or lookup, and for the five keys below. All other fields return true.
                if (String.IsNullOrWhiteSpace(strVal) || Utility.IsUrlField(schemaXml) || Utility.IsDateTimeField(schemaXml) || Utility.IsLookupField(schemaXml, false))
                    read = false;
                else
                {
                    switch (strKey)
                    {
                        case "LikedBy":
                        case "MasterPageUrl":
                        case "ThemeUrl":
                        case "ImageUrl":
                        case "FontSchemeUrl":
                            read = false;
                            break;
                        default:
                            read = true;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return read;
        }

        private int GetLookupItemIdFromItem(List<ListItem> ltListItemCollection, string listItemInternalName, string fieldValue)
        {
            int lookupId;
            // Picks the first item whose text value for the internal name equals fieldValue
            // exactly and case-sensitively. This line is outside the try block, so a missing field
            // key in FieldValues is neither recorded nor converted here.
            ListItem item = ltListItemCollection.FirstOrDefault(t => t.FieldValuesAsText.FieldValues[listItemInternalName] == fieldValue);
            try
            {
                // When no item matched, item is null, and the resulting NullReferenceException is
                // recorded with both error codes and then rethrown.
                lookupId = item.Id;
            }
            catch (Exception ex)   //To catch NullReferenceException: coming for consequent case:: when Item is not found in the list
            {
                string[] errorCodes = new string[] { "Err_Restore_ListItem_Lookup_Id", "Err_Restore_ListItem_Lookup_Id2" };
                string[] errorParams = new string[] { fieldValue, listItemInternalName };
                RecordError("Unable to locate the Lookup value:: " + fieldValue + " for the field:: " + listItemInternalName, ex.Message, ex.StackTrace, errorCodes, errorParams);
                throw;
            }
            return lookupId;
        }

        private bool ItemsCached(IFieldEntity[] fieldEntities, ListItemEntity[] listItemEntity, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string welcomePage, string[] guidCollection, string listId, string listTitle, int baseTemplate)
        {
            bool cached = false;
            // Only lists with base template 102 are checked. For any other template nothing is
            // stored and false is returned.
            if (baseTemplate == 102)
            {
                foreach (ListItemEntity itemEntity in listItemEntity)
                {
                    // An item is held back only when its backed-up Author text equals the
                    // connected user's Title, ignoring case. The return value is true if at least
                    // one such item was found; the caller restores the batch's other items at once.
                    if (String.Equals(itemEntity.FieldValuesAsTexts["Author"], currentUser.Title, StringComparison.OrdinalIgnoreCase))
                    {
                        cached = true;
                        // The key is the list id and title joined by '|'. This is the same form
                        // RestoreListItems uses to read the held-back items back out.
                        string Key = listId + '|' + listTitle;
                        if (dictCachedItems == null)
                            dictCachedItems = new Dictionary<string, Tuple<List<ListItemEntity>, IFieldEntity[], FileEntity[], FileEntity[], string, string[]>>();
                        if (dictCachedItems.ContainsKey(Key))
                            dictCachedItems[Key].Item1.Add(itemEntity);
                        else
                        {
                            List<ListItemEntity> listItems = new List<ListItemEntity>();
                            listItems.Add(itemEntity);
                            Tuple<List<ListItemEntity>, IFieldEntity[], FileEntity[], FileEntity[], string, string[]> itemEntities = new Tuple<List<ListItemEntity>, IFieldEntity[], FileEntity[], FileEntity[], string, string[]>(listItems, fieldEntities, listItemFiles, listItemAttachments, welcomePage, guidCollection);
                            dictCachedItems.Add(Key, itemEntities);
                        }
                    }
                }
            }

            return cached;
        }

        /// <summary>
        /// Begins ListItem restore by establishing ClientContext, Loading ListCollection Thereafter Calls ListItem Restore
        /// </summary>
        internal void RestoreListItems(string strListId, string strListTitle, int listBaseTemplate, string listRootFolder, IFieldEntity[] fieldEntities, ListItemEntity[] listItemEntity, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string welcomePage, string[] guidCollection)
        {
            try
            {
                utility.ClearMessage();
                // Reads listItemEntity[0] for the log, so an empty or null batch throws here; the
                // general catch records the error and rethrows it.
                Utility.DebugLog(string.Concat("RestoreListItems:: ListTitle: \"", strListTitle, "\"\t\tlistItemEntity: \"", listItemEntity[0].DisplayName, "\" with id ", listItemEntity[0].Id, "\t\tlistRootFolder: \"", listRootFolder, "\""), true);

                if (RestoreAllowed(listBaseTemplate, strListTitle, listRootFolder))
                {
                    List currList = InitializeListItemRestore(strListId, strListTitle, listBaseTemplate, listRootFolder, listItemEntity[0].DisplayName);
                    // Items held back by ItemsCached are not passed to BeginListItemRestore here,
                    // only the batch's other items; the list's Id, Title and BaseTemplate from the
                    // server, not the backup, form the cache key.
                    if (!ItemsCached(fieldEntities, listItemEntity, listItemFiles, listItemAttachments, welcomePage, guidCollection, currList.Id.ToString(), currList.Title, currList.BaseTemplate))
                    {
                        BeginListItemRestore(currList, fieldEntities, listItemEntity, listItemFiles, listItemAttachments, welcomePage, guidCollection);
                    }
                    else
                    {
                        // Except uses the default equality of ListItemEntity and removes every
                        // item held under this list's key, including items held from earlier
                        // batches. Example: a batch of 5 with 2 held back passes 3 on.
                        ListItemEntity[] otherItems = listItemEntity.Except(dictCachedItems[currList.Id.ToString() + '|' + currList.Title].Item1).ToArray();
                        if (otherItems.Length > 0)
                            BeginListItemRestore(currList, fieldEntities, otherItems, listItemFiles, listItemAttachments, welcomePage, guidCollection);
                    }
                }
            }
            catch (ArgumentException argEx)
            {
                // This ParamName must stay identical to the one thrown in
                // InitializeListItemRestore, or a missing list is recorded under the general error
                // code.
                if (argEx.ParamName == "LisstNotFound")
                    RecordError("Failed to restore the ListItem as the List is not found: " + strListTitle, argEx.Message, argEx.StackTrace, "Err_Restore_ListItem_List_Abst", strListTitle);
                else
                    RecordError("Failed to restore the ListItem of the List: " + strListTitle, argEx.Message, argEx.StackTrace, "Err_Restore_ListItem_Gen", strListTitle);
                throw;
            }
            catch (Exception ex)
            {
                RecordError("Failed to restore the ListItem of the List: " + strListTitle, ex.Message, ex.StackTrace, "Err_Restore_ListItem_Gen", strListTitle);
                throw;
            }
            finally
            {
                utility.ResetRetryVariables();
            }
        }
        private List InitializeListItemRestore(string strListId, string strListTitle, int listBaseTemplate, string listRootFolder, string displayName)
        {
            List targetList = null;
            utility.ClearMessage();
            if (RestoreAllowed(listBaseTemplate, strListTitle, listRootFolder))
            {
                // Blocks on run until it is signaled, before any connection work is done.
                run.WaitOne();
                // The connection is re-initialized on every call, while the client context is
                // created only when ctx is null.
                connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
                if (ctx == null)
                    GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);

                while (!utility.Success)
                {
                    if (ctx.Url != spTimeZoneSiteUrl)       //spTimeZoneSiteUrl::SPUrl with this property set (fetched from web.RegionalSettings.TimeZone)
                        ctx.Load(ctx.Web, w => w.RegionalSettings.TimeZone, w => w.RegionalSettings.LocaleId);

                    // The connected user is ensured and loaded once and then reused. ItemsCached
                    // compares authors against its Title.
                    if (currentUser == null)
                    {
                        currentUser = ctx.Web.EnsureUser(connect.userName);
                        ctx.Load(currentUser);
                    }

                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();
                // The list collection is fetched once per instance, so lists created on the server
                // later are not seen through listCol.
                if (listCol == null)
                {
                    listCol = ctx.Web.Lists;
                    LoadListCollection();         //loading the List Collection
                }

                if (ctx.Url != spTimeZoneSiteUrl)
                    GetTimeZone();

                if (!IsListCached(strListId, strListTitle))            //List is not cached
                {
                    // Matches on the id, ignoring case, or on the trimmed title, case-sensitively,
                    // and takes the first such list in collection order. A list with a matching
                    // title but a different id can therefore be chosen.
                    targetList = listCol.FirstOrDefault(p => p.Id.ToString().ToLower() == strListId.ToLower() || p.Title.Trim() == strListTitle.Trim());
                    if (targetList == null)
                    {
                        throw new ArgumentException("Unable to locate the List, ID: " + strListId + " Title: " + strListTitle
                                                    + " on the server. First restore the List before restoring its Items", "LisstNotFound");
                    }
                    else
                    {
                        // The resolved list is kept in spList, so later batches for the same list
                        // skip the search through IsListCached.
                        spList = targetList;
                    }
                }
                else
                    targetList = spList;
            }
            return targetList;
        }

        private bool IsListCached(string strListId, string strListTitle)
        {
            if (spList != null)
            {
                // Returns true when the cached list matches on id, ignoring case, or on trimmed
                // title, case-sensitively. Returns false when no list is cached yet.
                return String.Equals(spList.Id.ToString(), strListId, StringComparison.OrdinalIgnoreCase) || String.Equals(spList.Title.Trim(), strListTitle.Trim());
            }
            return false;
        }

    }
}
