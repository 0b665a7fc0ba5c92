using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        #region Lists

        /// <summary>
        /// Finds the list on the target web by id, title or root folder, or creates it from its
        /// template. Then it adds the missing columns, the survey options and the form and view
        /// pages, and leaves "oldId|newId,timestamp" in newGUIDLine.
        /// </summary>
        internal void RestoreList(ListEntity lEntity, FileEntity[] listFiles, string[] guidCollection)
        {
            try
            {
                Utility.DebugLog("RestoreList:: Restoring the List " + lEntity.Title, true);
                run.WaitOne();
                connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
                GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);

                // The backed-up root folder, e.g. "/sites/a/Lists/Tasks"; the list element's own
                // attributes are read from its opening tag only, since the columns carry the same names.
                string rootFolderUrl = Utility.SearchStringValue(lEntity.SchemaXml, "RootFolder=\"", "\"");
                string listTag = lEntity.SchemaXml.Substring(0, lEntity.SchemaXml.IndexOf('>') + 1);
                string description = System.Net.WebUtility.HtmlDecode(Utility.SearchStringValue(listTag, " Description=\"", "\""));

                if (ctx != null && !stopRestore && RestoreAllowed(lEntity.BaseTemplate, lEntity.Title, rootFolderUrl))
                {
                    // Read again for every list, so the lists made by earlier calls, or another web's
                    // lists, are seen.
                    listCol = ctx.Web.Lists;
                    LoadListCollection();

                    List list = listCol.FirstOrDefault(p => p.Id.ToString().ToLower() == lEntity.Id.ToLower()) ?? listCol.FirstOrDefault(p => p.Title.Trim() == lEntity.Title.Trim())
                        ?? listCol.FirstOrDefault(p => p.RootFolder.Name == lEntity.RootFolderName);
                    ListCreationInformation listInfo = null;

                    if (list == null)
                    {
                        Utility.DebugLog("RestoreList:: Creating the List " + lEntity.Title, true);
                        listInfo = new ListCreationInformation();
                        listInfo.Title = lEntity.Title;
                        listInfo.Description = description;
                        listInfo.TemplateType = lEntity.BaseTemplate;
                        // The url is the root folder relative to its web, e.g. "Lists/Tasks".
                        listInfo.Url = rootFolderUrl.StartsWith(lEntity.ParentWebUrl) ? rootFolderUrl.Substring(lEntity.ParentWebUrl.TrimEnd('/').Length + 1) : lEntity.RootFolderName;

                        // A list made from a custom template names that template's feature in its
                        // schema; the template entry is first refreshed from the target web.
                        string featureId = Utility.SearchStringValue(listTag, " FeatureId=\"", "\"").Trim('{', '}');
                        IListTemplateEntity template = listTemplateCollection == null ? null : listTemplateCollection.FirstOrDefault(t => t != null && t.IsCustomTemplate
                            && t.ListTemplateTypeKind == lEntity.BaseTemplate && string.Equals(t.FeatureId.Trim('{', '}'), featureId, StringComparison.OrdinalIgnoreCase));
                        if (template != null)
                        {
                            RestoreListTemplates(ctx.Web, listTemplateCollection);
                            listInfo.TemplateFeatureId = new Guid(template.FeatureId);
                        }
                    }
                    else
                    {
                        // A list found by its root folder takes the backed-up title, which the item restore looks it up by.
                        list.Title = lEntity.Title;
                    }

                    while (!utility.Success)
                    {
                        if (listInfo != null)
                        {
                            list = ctx.Web.Lists.Add(listInfo);
                        }
                        ctx.Load(list, l => l.Id, l => l.RootFolder, l => l.Fields);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    // A lookup into this list itself is pointed at the id the list has now.
                    string[] guidLines = new[] { lEntity.Id + "|" + list.Id }.Concat(guidCollection).ToArray();

                    run.WaitOne();
                    // The columns are queued again on a retry, and sent together with the list update.
                    while (!utility.Success)
                    {
                        foreach (IFieldEntity fEntity in lEntity.Fields)
                        {
                            if (list.Fields.FirstOrDefault(f => f.InternalName == fEntity.FieldInternalName) == null)
                            {
                                if (Utility.IsLookupField(fEntity.SchemaXML, true))
                                {
                                    AddLookupFields(fEntity.SchemaXML, fEntity.FieldInternalName, guidLines, ref list).Update();
                                }
                                else
                                {
                                    list.Fields.AddFieldAsXml(fEntity.SchemaXML, false, AddFieldOptions.AddFieldToDefaultView);
                                }
                            }
                        }
                        list.Update();
                        ctx.Load(list, l => l.SchemaXml);
                        ctx.Load(ctx.Web, w => w.Url);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    // 102 is the survey template.
                    if (lEntity.BaseTemplate == 102)
                    {
                        CheckForExclusiveSurveyProperties(lEntity.SchemaXml, lEntity.Title, description, Utility.SearchStringValue(listTag, " Direction=\"", "\""), list.Id.ToString(), list.SchemaXml);
                    }

                    // The form and view pages go under the target's root folder, with the old list
                    // id in their markup replaced by the new one.
                    foreach (FileEntity formFile in Utility.GetSpecificFile(listFiles, BackupFiles.FormsViews))
                    {
                        run.WaitOne();
                        if (stopRestore)
                        {
                            break;
                        }
                        string formUrl = formFile.ServerRelativeUrl.StartsWith(rootFolderUrl, StringComparison.OrdinalIgnoreCase) ? list.RootFolder.ServerRelativeUrl + formFile.ServerRelativeUrl.Substring(rootFolderUrl.Length) : formFile.ServerRelativeUrl;
                        string formContent = System.Text.RegularExpressions.Regex.Replace(Encoding.UTF8.GetString(formFile.Data), lEntity.Id, list.Id.ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        UploadFile(Encoding.UTF8.GetBytes(formContent), formUrl);
                    }

                    while (!utility.Success)
                    {
                        ctx.Load(list, l => l.LastItemModifiedDate);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    UpdateNewIdInfo(list.Id.ToString(), lEntity.Id, list.LastItemModifiedDate);

                    // The item restore that follows loads the collection again and so finds this list.
                    listCol = null;
                    Utility.DebugLog("RestoreList:: List restored successfully: " + lEntity.Title, true);
                }
            }
            catch (Exception ex)
            {
                RecordError("RestoreList: Unable to restore the List or some of its properties: " + lEntity.Title, ex.Message, ex.StackTrace, "Err_Restore_List", lEntity.Title);
                utility.ResetRetryVariables();
                throw;
            }
        }

        /// <summary>
        /// Loads the web's lists with what the callers read: Id, Title, BaseTemplate, the root
        /// folder and the views. It runs the query itself, which also sends whatever the caller
        /// queued before.
        /// </summary>
        private void LoadListCollection()
        {
            if (listCol == null)
            {
                listCol = ctx.Web.Lists;
            }

            while (!utility.Success)
            {
                ctx.Load(listCol);
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            while (!utility.Success)
            {
                foreach (List list in listCol)
                {
                    ctx.Load(list, l => l.Id, l => l.Title, l => l.BaseTemplate, l => l.RootFolder, l => l.Views);
                }
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// The Restore may hold only the connection info, so the connection and context are made
        /// for the target URL before the lists are read again.
        /// </summary>
        internal void LoadListCollectionReConnect()
        {
            run.WaitOne();
            connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);
            listCol = null;
            LoadListCollection();
        }

        #endregion

        #region List items

        /// <summary>
        /// The flags say what the caller reads: the items to match restored ones, FieldValuesAsText
        /// for a lookup by text, FileRef for a page. The one load below gives all of them.
        /// </summary>
        private void GetListItemCollection(List list, bool forItemRestore, bool forLookupText, bool forFileRef)
        {
            GetListItemCollection(list);
        }

        /// <summary>
        /// Replaces listListItemCollection with every item of the list. The queries also send the
        /// updates the caller queued before.
        /// </summary>
        private void GetListItemCollection(List list)
        {
            run.WaitOne();
            listListItemCollection.Clear();
            listListItemCollection.AddRange(LoadListItems(list));
        }

        /// <summary>
        /// Reads all items of a list, 1000 a page and folders included, each with its field values,
        /// DisplayName and FieldValuesAsText.
        /// </summary>
        private List<ListItem> LoadListItems(List list)
        {
            List<ListItem> items = new List<ListItem>();
            CamlQuery camlQuery = new CamlQuery();
            camlQuery.ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit>1000</RowLimit></View>";

            do
            {
                ListItemCollection page = null;
                while (!utility.Success)
                {
                    page = list.GetItems(camlQuery);
                    ctx.Load(page);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                while (!utility.Success)
                {
                    foreach (ListItem item in page)
                    {
                        ctx.Load(item, i => i.DisplayName, i => i.FieldValuesAsText);
                    }
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                items.AddRange(page);
                camlQuery.ListItemCollectionPosition = page.ListItemCollectionPosition;
            } while (camlQuery.ListItemCollectionPosition != null);

            return items;
        }

        /// <summary>
        /// Returns the ID of the item in the lookup list whose text in the given field equals the
        /// value. The items go to a collection of their own, so the cached items of the list being
        /// restored stay as they are. No match records the error and throws.
        /// </summary>
        private int GetLookupItemId(string lookupListId, string value, string fieldInternalName)
        {
            List<ListItem> lookupItems = LoadListItems(ctx.Web.Lists.GetById(new Guid(lookupListId)));
            return GetLookupItemIdFromItem(lookupItems, fieldInternalName, value);
        }

        /// <summary>
        /// Returns the user for a login, from the cache or through EnsureUser. A login that the
        /// site cannot resolve is logged and its ServerException rethrown. The role definitions,
        /// when given, are loaded on every call, because each caller passes a fresh collection.
        /// </summary>
        private User GetCachedUser(string login, RoleDefinitionCollection roleDefinitions)
        {
            User user = null;
            // Users belong to a site, so the cache is keyed by the site too.
            string key = ctx.Url + "|" + login;
            try
            {
                if (roleDefinitions != null)
                {
                    while (!utility.Success)
                    {
                        ctx.Load(roleDefinitions);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                }

                if (dictSpUser != null && dictSpUser.ContainsKey(key))
                {
                    return dictSpUser[key];
                }

                while (!utility.Success)
                {
                    user = ctx.Web.EnsureUser(login);
                    ctx.Load(user);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                CacheUser(key, user);
            }
            catch (ServerException ex)
            {
                Utility.DebugLog("GetCachedUser:: The login could not be resolved on the site: " + login + " " + ex.Message, true);
                utility.ResetRetryVariables();
                throw;
            }
            return user;
        }

        #endregion

        #region Web

        internal void RestoreContentTypes(ContentTypeEntity[] lstCtypeEntity)
        {
            if (connect == null)
            {
                connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            run.WaitOne();
            GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);

            RestoreContentTypes(ctx.Web, lstCtypeEntity);
        }

        /// <summary>
        /// Adds every content type that the web does not have by name, with the id, group and
        /// description of its schema, and links the columns of its schema that the web has.
        /// </summary>
        private void RestoreContentTypes(Web web, ContentTypeEntity[] contentTypes)
        {
            string contentTypeName = string.Empty;
            try
            {
                run.WaitOne();
                if (ctx != null && !stopRestore && contentTypes.Length > 0)
                {
                    ContentTypeCollection availableContentTypes = web.AvailableContentTypes;
                    FieldCollection availableFields = web.AvailableFields;
                    while (!utility.Success)
                    {
                        ctx.Load(availableContentTypes);
                        ctx.Load(availableFields);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    foreach (ContentTypeEntity ctEntity in contentTypes)
                    {
                        run.WaitOne();
                        if (stopRestore)
                        {
                            break;
                        }
                        contentTypeName = ctEntity.Name;

                        if (availableContentTypes.FirstOrDefault(c => c.Name == ctEntity.Name) == null)
                        {
                            Utility.DebugLog("RestoreContentTypes:: Adding the Content Type " + ctEntity.Name, true);
                            XmlDocument schema = new XmlDocument();
                            schema.XmlResolver = null;
                            schema.LoadXml(ctEntity.SchemaXml);

                            ContentType contentType = null;
                            while (!utility.Success)
                            {
                                ContentTypeCreationInformation ctInfo = new ContentTypeCreationInformation();
                                ctInfo.Id = schema.DocumentElement.GetAttribute("ID");
                                ctInfo.Name = ctEntity.Name;
                                ctInfo.Description = schema.DocumentElement.GetAttribute("Description");
                                ctInfo.Group = schema.DocumentElement.GetAttribute("Group");
                                contentType = web.ContentTypes.Add(ctInfo);
                                ctx.Load(contentType.FieldLinks);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            // The new type already has its parent's columns; only the others are linked.
                            while (!utility.Success)
                            {
                                foreach (XmlElement fieldRef in schema.SelectNodes("//*[local-name()='FieldRef' or local-name()='Field']"))
                                {
                                    string fieldName = fieldRef.GetAttribute("Name");
                                    Field field = availableFields.FirstOrDefault(f => f.InternalName == fieldName);
                                    if (field != null && contentType.FieldLinks.FirstOrDefault(l => l.Name == fieldName) == null)
                                    {
                                        FieldLinkCreationInformation linkInfo = new FieldLinkCreationInformation();
                                        linkInfo.Field = field;
                                        contentType.FieldLinks.Add(linkInfo);
                                    }
                                }
                                contentType.Update(false);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RecordError("RestoreContentTypes: Unable to restore the Content Type: " + contentTypeName, ex.Message, ex.StackTrace, "Err_Restore_CType", contentTypeName);
                utility.ResetRetryVariables();
                throw;
            }
        }

        /// <summary>
        /// Creates the site groups the web does not have by title and adds their users. A user
        /// that the site cannot resolve is left out.
        /// </summary>
        private void RestoreSiteGroups(Web web, GroupEntity[] groups)
        {
            string groupTitle = string.Empty;
            try
            {
                run.WaitOne();
                if (ctx != null && !stopRestore && groups.Length > 0)
                {
                    GroupCollection siteGroups = web.SiteGroups;
                    while (!utility.Success)
                    {
                        ctx.Load(siteGroups);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    foreach (GroupEntity gEntity in groups)
                    {
                        run.WaitOne();
                        if (stopRestore)
                        {
                            break;
                        }
                        groupTitle = gEntity.Title;

                        // The users are resolved first, since GetCachedUser runs its own queries.
                        List<User> users = new List<User>();
                        if (gEntity.Users != null)
                        {
                            foreach (IUserEntity uEntity in gEntity.Users)
                            {
                                try
                                {
                                    users.Add(GetCachedUser(((UserEntity)uEntity).LoginName, null));
                                }
                                catch (ServerException) { }
                            }
                        }

                        Group existingGroup = siteGroups.FirstOrDefault(g => g.Title == gEntity.Title);
                        while (!utility.Success)
                        {
                            Group group = existingGroup;
                            if (group == null)
                            {
                                GroupCreationInformation groupInfo = new GroupCreationInformation();
                                groupInfo.Title = gEntity.Title;
                                group = siteGroups.Add(groupInfo);
                            }
                            foreach (User user in users)
                            {
                                group.Users.AddUser(user);
                            }
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();
                    }
                }
            }
            catch (Exception ex)
            {
                RecordError("RestoreSiteGroups: Unable to restore the Site Group: " + groupTitle, ex.Message, ex.StackTrace, "Err_Restore_Group", groupTitle);
                utility.ResetRetryVariables();
                throw;
            }
        }

        /// <summary>
        /// Activates on the web every backed-up feature it does not have. parentWeb and parentCtx
        /// are null for a site collection or a My Site; web features need nothing from the parent.
        /// A feature the target cannot activate is logged and skipped.
        /// </summary>
        private void RestoreFeatures(Web parentWeb, ClientContext parentCtx, Web web, FeatureEntity[] features)
        {
            string featureId = string.Empty;
            try
            {
                // The caller's loop may already have set Success with the parent web's queries.
                // This query also sends the web load the caller queued.
                utility.ResetRetryVariables();
                run.WaitOne();
                FeatureCollection webFeatures = web.Features;
                while (!utility.Success)
                {
                    ctx.Load(webFeatures);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                foreach (FeatureEntity fEntity in features)
                {
                    run.WaitOne();
                    if (stopRestore)
                    {
                        break;
                    }
                    featureId = fEntity.DefinitionId;
                    Guid definitionId = new Guid(fEntity.DefinitionId);

                    if (webFeatures.FirstOrDefault(f => f.DefinitionId == definitionId) == null)
                    {
                        try
                        {
                            while (!utility.Success)
                            {
                                webFeatures.Add(definitionId, false, FeatureDefinitionScope.None);
                                connect.ExecuteQuery(ctx);
                            }
                        }
                        catch (ServerException ex)
                        {
                            Utility.DebugLog("RestoreFeatures:: Unable to activate the feature " + featureId + ": " + ex.Message, true);
                        }
                        utility.ResetRetryVariables();
                    }
                }
            }
            catch (Exception ex)
            {
                RecordError("RestoreFeatures: Unable to restore the Feature: " + featureId, ex.Message, ex.StackTrace, "Err_Restore_Feature", featureId);
                utility.ResetRetryVariables();
                throw;
            }
        }

        /// <summary>
        /// For a web on shared navigation: caches the backed-up properties like the other overload,
        /// then also the GUIDs in the urls of the navigation the web shows now.
        /// </summary>
        private void CacheWebProperties(WebEntity webEntity, Navigation navigation)
        {
            CacheWebProperties(webEntity);

            NavigationNodeCollection quickLaunch = navigation.QuickLaunch;
            NavigationNodeCollection topNavigationBar = navigation.TopNavigationBar;
            while (!utility.Success)
            {
                ctx.Load(quickLaunch);
                ctx.Load(topNavigationBar);
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            CacheGuidFromCurrentSiteNavigation(quickLaunch);
            CacheGuidFromCurrentSiteNavigation(topNavigationBar);
        }

        #endregion
    }
}
