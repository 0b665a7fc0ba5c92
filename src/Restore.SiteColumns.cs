using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace MiraRio
{
    /// <summary>
    /// This class holds all the methods necessary to do certain restore tasks
    /// </summary>
    internal partial class Restore: IDisposable
    {
        /// recursively checks child Url's for a GUID
        private void CacheGuidFromTopNavigation(SeldaraSharePointOnlineEntities.Backup.TopNavigationEntity[] topNavigationEntities)
        {
            foreach (SeldaraSharePointOnlineEntities.Backup.TopNavigationEntity tnEntity in topNavigationEntities)
            {
                ExtractGuid(tnEntity.Url);

                if (tnEntity.NavigationNodeEntities.Length > 0)
                {
                    CacheGuidFromNavigationNode(tnEntity.NavigationNodeEntities);
                }
            }
        }

        /// recursively checks child Url's for a GUID
        private void CacheGuidFromQuickLaunch(SeldaraSharePointOnlineEntities.Backup.QuickLaunchEntity[] quickLaunchEntities)
        {
            foreach (SeldaraSharePointOnlineEntities.Backup.QuickLaunchEntity qLEntity in quickLaunchEntities)
            {
                ExtractGuid(qLEntity.Url);

                if (qLEntity.NavigationNodeEntities.Length > 0)
                {
                    CacheGuidFromNavigationNode(qLEntity.NavigationNodeEntities);
                }
            }
        }

        /// recursively checks child Url's for a GUID
        private void CacheGuidFromNavigationNode(SeldaraSharePointOnlineEntities.Backup.NavigationNodeEntity[] navigationNodeEntities)
        {
            foreach (SeldaraSharePointOnlineEntities.Backup.NavigationNodeEntity nnEntity in navigationNodeEntities)
            {
                ExtractGuid(nnEntity.Url);

                if (nnEntity.NavigationNodeEntities.Length > 0)
                {
                    CacheGuidFromNavigationNode(nnEntity.NavigationNodeEntities);
                }
            }
        }

        /// recursively checks child Url's for a GUID.  This overload gets relevant
        /// site navigation from the current Web object
        private void CacheGuidFromCurrentSiteNavigation(NavigationNodeCollection nNodeCollection)
        {
            foreach (NavigationNode nNode in nNodeCollection)
            {
                ExtractGuid(nNode.Url);

                // there's little chance to fail two times in a row
                // but more code like this is needed elsewhere so we'll use it in this case
                while (!utility.Success)
                {
                    // Children must be loaded before the recursive call below can walk them.
                    ctx.Load(nNode.Children);
                    connect.ExecuteQuery(ctx);
                }
                // Reset after every retry loop so that the next while(!utility.Success) loop runs
                // its query again; if Success were left true, the next loop would be skipped.
                utility.ResetRetryVariables();

                // look thru children
                CacheGuidFromCurrentSiteNavigation(nNode.Children);
            }
        }

        /// <summary>
        /// Stores the reference as given; later changes to the array are visible through
        /// listTemplateCollection.
        /// </summary>
        internal void InitializeListTemplates(SeldaraSharePointOnlineEntities.Backup.IListTemplateEntity[] listTemplates)
        {
            this.listTemplateCollection = listTemplates;
        }

        private void RestoreSiteColumn(Web web, SeldaraSharePointOnlineEntities.Backup.IFieldEntity[] lstFieldEntity, bool isRootSite, ref bool ctxChanged)
        {
            Utility.DebugLog("RestoreSiteColumn::", true);
            try
            {
                // Reconnect when there is no connection yet or the context points at another URL;
                // ctxChanged tells the caller that ctx was replaced.
                if (connect == null || ctx.Url != metadataConnectionInfoEntity.TargetUrl)
                {
                    ctxChanged = true;

                    connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);

                    // Establish the connection to the current Target URL
                    GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);
                }

                // Blocks while the restore is paused; stopRestore is checked after it so a stop
                // given during the pause takes effect.
                run.WaitOne();
                if (!stopRestore)
                {
                    // The web argument is replaced by the web of the current context, so every
                    // query below runs against ctx.
                    web = ctx.Web;
                    int numberOfSiteColumnsRestored = 0;

                    // keep track of client context, whether it is equal to the current web or not, and if it is the current web
                    List<Tuple<String, ClientContext, bool>> AddedClientContexts = new List<Tuple<String, ClientContext, bool>> {};

                    if (ctx != null && lstFieldEntity.Length > 0)
                    {
                        // get all the Site (and not List) Columns
                        FieldCollection availableFields = web.AvailableFields;
                        while (!utility.Success)
                        {
                            // Web.Id is loaded here because the GUID branch compares it with
                            // SourceID and the cache keys on it.
                            ctx.Load(web, w => w.Id);
                            ctx.Load(availableFields);
                            connect.ExecuteQuery(ctx);
                        }
                        // Same retry pattern as the other loops: keep going until the query
                        // succeeds, then reset for the next one.
                        utility.ResetRetryVariables();

                        Utility.DebugLog("RestoreSiteColumn:: Fetching all the SiteColumns for the current Web.", true);

                        // always cache away the site columns of the current site to limit network calls;
                        // its entry is the one flagged as the current web
                        Tuple<String, ClientContext, bool> CurrentWebClientContextAndFields = new Tuple<String, ClientContext, bool>(web.Id.ToString(), ctx, true);
                        AddedClientContexts.Add(CurrentWebClientContextAndFields);

                        // Main loop, go thru site columns and upload them
                        foreach (SeldaraSharePointOnlineEntities.Backup.FieldEntity fEntity in lstFieldEntity)
                        {
                            // Checked on every column so a pause or stop applies between uploads,
                            // not only at the start.
                            run.WaitOne();
                            if (stopRestore)
                            {
                                break;
                            }

                            #region Core of Function

                            Utility.DebugLog("RestoreSiteColumn:: Checking the Site Column " + fEntity.FieldName, false);

                              // workaround for bug 2548 Reports to restore Lookup field already existing
                              if (availableFields.FirstOrDefault(t => t.InternalName == fEntity.FieldName) == null)
                              {
                                  Utility.DebugLog("RestoreSiteColumn:: SPO does not contain the Site Column " + fEntity.FieldName, true);

                                    string sId = string.Empty;

                                    //find out quick the SourceID attr's location
                                    int IDLoc = fEntity.SchemaXML.IndexOf("SourceID=\"") + 10;

                                    //extract SourceID's content; a schema without one is taken as the current web's
                                    sId = IDLoc > 9 ? fEntity.SchemaXML.Substring(IDLoc, fEntity.SchemaXML.IndexOf("\"", IDLoc) - IDLoc) : web.Id.ToString();

                                // test to see if SourceID holds a GUID (SourceID="7c1e6e37-6793-43f8-b1b2-2ea2bd4af1d3") or a URL
                                // Two different querie logic paths to get the data.

                                // SourceID holds a URL.  
                                if (sId.IndexOf("http") > -1)
                                    {
                                        Utility.DebugLog("RestoreSiteColumn:: SourceID contains a URL", false);

                                    // see if the current Web holds the column
                                    Tuple<String, ClientContext, bool> CurrentWeb = AddedClientContexts.Find(t => t.Item3.Equals(true));
                                        if (CurrentWeb != null)
                                        {
                                            run.WaitOne();
                                            Utility.DebugLog("RestoreSiteColumn: The selected Site Column belongs to the current Web.  Adding the SiteColumn " + fEntity.FieldName, false);
                                            UploadSiteColumn(CurrentWeb, fEntity.SchemaXML);   
                                            numberOfSiteColumnsRestored++;
                                        Utility.DebugLog("RestoreSiteColumn: Successfully restored the Site Column " + fEntity.FieldName, true);
                                    }
                                        else  // Sub Webs
                                        {


                                        run.WaitOne();

                                            // start searching up the chain of webs to find the column
                                            Utility.DebugLog("RestoreSiteColumn:: Searching the current client context for the selected Site Column", false);

                                            string rootUrl = GetRootUrl(metadataConnectionInfoEntity.TargetUrl);

                                            //might changes after figure out how to load a client context contains the Site Collection with its own Site Columns
                                            ClientContext tempCtx = null;
                                            // tempCtx stays null if no context could be made; that
                                            // case is logged and the column is not restored.
                                            GetClientContext(rootUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, ref tempCtx);

                                            if (tempCtx != null)
                                            {
                                                // to get around the "Web object has not been initialized" error, load the web and fields before accessing it
                                                 Web loadedWeb = tempCtx.Web;
                                                while (!utility.Success)
                                                {
                                                    tempCtx.Load(loadedWeb);
                                                    // Only SchemaXml of the available fields is loaded;
                                                    // the Web itself is loaded too because reading its
                                                    // Id before loading fails.
                                                    tempCtx.Load(tempCtx.Web.AvailableFields, af => af.SchemaXml);
                                                    connect.ExecuteQuery(tempCtx);
                                                }
                                                utility.ResetRetryVariables();

                                                Tuple<String, ClientContext, bool> NewWeb = new Tuple<String, ClientContext, bool>(loadedWeb.Id.ToString(), tempCtx, true);

                                                // just need to add and re-use the new client context
                                                AddedClientContexts.Add(NewWeb);
                                                Utility.DebugLog("RestoreSiteColumn: Adding the SiteColumn " + fEntity.FieldName, false);


                                            UploadSiteColumn(NewWeb, fEntity.SchemaXML);
                                                numberOfSiteColumnsRestored++;
                                                Utility.DebugLog("RestoreSiteColumn: Successfully restored the Site Column " + fEntity.FieldName, true);
                                            }
                                            else
                                            {
                                                Utility.DebugLog("RestoreSiteColumn:: Client COntext is null.", true);
                                            }
                                        }
                                    }
                                    // The SourceID contains a GUID - It does not have a distinguishable syntax
                                    else
                                    {
                                        run.WaitOne();

                                        Utility.DebugLog("RestoreSiteColumn: SourceID of the selected Site Column is GUID.", false);

                                        // Any SourceID without "http" is taken as a GUID, and new
                                        // Guid throws FormatException if the text is not one; the
                                        // outer catch rethrows it, which ends the whole column
                                        // restore.
                                        Guid guid = new Guid(sId);

                                        // see if the current Web holds the column
                                        if (web.Id == guid)
                                        {
                                            Utility.DebugLog("RestoreSiteColumn: The selected Site Column belongs to the current Web.  Adding the SiteColumn " + fEntity.FieldName, false);
                                        UploadSiteColumn(AddedClientContexts.Find(t => t.Item3.Equals(true)), fEntity.SchemaXML);
                                            numberOfSiteColumnsRestored++;
                                        Utility.DebugLog("RestoreSiteColumn: Successfully restored the Site Column " + fEntity.FieldName, true);
                                    }
                                        else // start searching up the chain of webs to find the column
                                        {
                                        // Stays false when the climb ends without reaching a web
                                        // whose id matches the SourceID.
                                        bool FieldLocationFound = false;

                                            Utility.DebugLog("RestoreSiteColumn:: Searching the current client context for the selected Site Column", false);

                                        // A local copy of the connection info, so the parent climb
                                        // starts from the target site for every column.
                                        SeldaraSharePointOnlineEntities.Metadata.MetadataConnectionInfoEntity metadataConnectionInfo = this.metadataConnectionInfoEntity;

                                        // Item1 always holds a Web.Id written with Guid.ToString,
                                        // so Guid.Parse can read every cached entry back and
                                        // compare it by value.
                                        Tuple<String, ClientContext, bool> potentialFieldOrigin = AddedClientContexts.Find(t => Guid.Parse(t.Item1).Equals(guid));

                                            // Climb the parent webs only when no cached web has
                                            // this id and the restore is not at the root site,
                                            // since a root site has no parent to climb to.
                                            if (potentialFieldOrigin == null && !isRootSite)
                                            {
                                                // get the parent webs until we have recursed to the very top
                                                while (true)
                                                {
                                                    run.WaitOne();

                                                    // Passed by ref so each call starts from the web one
                                                    // level higher than the call before.
                                                    potentialFieldOrigin = GetClientContextWebParent(ref metadataConnectionInfo);

                                                    // Only works if the first if statement found a column.  The code chooses not to attempt to get any parent webs if the entire chain does not have anything.
                                                    if (potentialFieldOrigin != null)
                                                    {
                                                        AddedClientContexts.Add(potentialFieldOrigin);

                                                        // possible hangup - make sure get a column before we go into an infinite loop
                                                        if (potentialFieldOrigin.Item1 == guid.ToString())
                                                        {
                                                            FieldLocationFound = true;
                                                            break;
                                                        }
                                                        // stop looking for parents is we got an empty web, i.e. the parent is the same as the current
                                                        else if (potentialFieldOrigin.Item3)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    // the root web itself could not be loaded, so there is no parent left to climb to
                                                    else if (CheckTargetUrlForRootUrl(metadataConnectionInfo.TargetUrl))
                                                    {
                                                        break;
                                                    }
                                                }
                                        }
                                            else
                                            {
                                                // A cached web that already has the id keeps its own
                                                // context; at the root site, which has no parent to
                                                // climb to, the column goes to the current context.
                                                potentialFieldOrigin = potentialFieldOrigin ?? new Tuple<String, ClientContext, bool>(web.Id.ToString(), ctx, true);
                                                FieldLocationFound = true;
                                            }

                                            if (FieldLocationFound)
                                            {
                                                run.WaitOne();

                                                Utility.DebugLog("RestoreSiteColumn: Adding the SiteColumn " + fEntity.FieldName, false);
                                            UploadSiteColumn(potentialFieldOrigin, fEntity.SchemaXML);
                                                numberOfSiteColumnsRestored++;
                                            Utility.DebugLog("RestoreSiteColumn: Successfully restored the Site Column " + fEntity.FieldName, true);
                                        }
                                            else
                                            {
                                                Utility.DebugLog("RestoreSiteColumn: Unable to restore the Site Column " + fEntity.FieldName + ". It beyond the current scope.", true);
                                        }
                                    }
                                }
                              }

                                #endregion
                        }
                        // Zero means every column was skipped as already present, or the loop was
                        // stopped or could not restore any column.
                        if (numberOfSiteColumnsRestored == 0)
                        {
                            Utility.DebugLog("RestoreSiteColumn:: All the SiteColumn(s) are present on the SPO. No Site Column were restored.", true);
                        }
                        else
                        {
                            Utility.DebugLog("RestoreSiteColumn:: Total number of SiteColumns actually restored = " + numberOfSiteColumnsRestored, true);
                        }
                    }
                    else
                    {
                        Utility.DebugLog("RestoreSiteColumn:: Client Context is null.", true);
                    }
                    // Drops the cached contexts; they belong to this one call only, so all but ctx
                    // are disposed.
                    foreach (Tuple<String, ClientContext, bool> addedClientContext in AddedClientContexts.Where(t => t.Item2 != ctx))
                    {
                        addedClientContext.Item2.Dispose();
                    }
                    AddedClientContexts.Clear();
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the exception and keeps its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Adds one column from its schema XML to the web behind Item2 of the tuple. The call
        /// returns without doing anything if a stop was requested while paused.
        /// </summary>
        private void UploadSiteColumn(Tuple<String, ClientContext, bool> tplClientContext, string schemaXML)
        {
            try
            {
                run.WaitOne();
                if (!stopRestore)
                {
                    while (!utility.Success)
                    {
                        // Add the column to the web
                        tplClientContext.Item2.Web.Fields.AddFieldAsXml(schemaXML, false, AddFieldOptions.AddFieldToDefaultView);
                        tplClientContext.Item2.Web.Update();

                        FieldCollection webCols = tplClientContext.Item2.Web.AvailableFields;
                        // The fields are loaded in the same batch, so one ExecuteQuery both adds
                        // the column and reads the fields back.
                        tplClientContext.Item2.Load(webCols);
                        connect.ExecuteQuery(tplClientContext.Item2);
                    }
                    utility.ResetRetryVariables();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the settings of matching list templates on the target web into the backup
        /// entities, overwriting their stored values. A backup template with no match keeps its
        /// values.
        /// </summary>
        private void RestoreListTemplates(Web web, SeldaraSharePointOnlineEntities.Backup.IListTemplateEntity[] listTemplateEntities)
        {
            run.WaitOne();
            ListTemplateCollection currentListTemplates = null;
            while (!utility.Success)
            {
                ctx.Load(web.ListTemplates);
                // Taken before ExecuteQuery; the reference is filled in when the query returns.
                currentListTemplates = web.ListTemplates;
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            // An empty array does nothing beyond the template load above.
            if (listTemplateEntities.Count() > 0)
            {
                foreach (SeldaraSharePointOnlineEntities.Backup.IListTemplateEntity listTemplateEntity in listTemplateEntities)
                {
                    // A stop skips the remaining entries one by one instead of leaving the loop;
                    // null entries are ignored.
                    if (!stopRestore && listTemplateEntity != null)
                    {
                        run.WaitOne();
                            // Matched by InternalName only; the first server template with that
                            // name is used.
                            ListTemplate listTemplateExisting = currentListTemplates.FirstOrDefault(t => t.InternalName == listTemplateEntity.InternalName);
                            if (listTemplateExisting != null)
                            {
                                listTemplateEntity.AllowsFolderCreation = listTemplateExisting.AllowsFolderCreation;
                                listTemplateEntity.BaseType = (int)listTemplateExisting.BaseType;
                                listTemplateEntity.Description = listTemplateExisting.Description;
                                listTemplateEntity.FeatureId = listTemplateExisting.FeatureId.ToString();
                                listTemplateEntity.Hidden = listTemplateExisting.Hidden;
                                listTemplateEntity.ImageUrl = listTemplateExisting.ImageUrl;
                                // Same value as the match key, so this write leaves the name
                                // unchanged.
                                listTemplateEntity.InternalName = listTemplateExisting.InternalName;
                                listTemplateEntity.IsCustomTemplate = listTemplateExisting.IsCustomTemplate;
                                listTemplateEntity.ListTemplateTypeKind = listTemplateExisting.ListTemplateTypeKind;
                                listTemplateEntity.Name = listTemplateExisting.Name;
                                listTemplateEntity.OnQuickLaunch = listTemplateExisting.OnQuickLaunch;
                                listTemplateEntity.Unique = listTemplateExisting.Unique;
                            }
                    }
                }
            }
        }

}
}
