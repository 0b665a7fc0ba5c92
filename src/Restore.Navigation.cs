/*
 * Restores navigation, page list references and list-level settings into a destination SharePoint
 * site, using the shared client context ctx. ExtractGuid collects GUIDs from navigation URLs as
 * keys of dictNavigationIds, and GetDependantUniqueId adds FileRef-to-UniqueId entries to it.
 * SwapOldGuid and UpdateNavUrl act only on keys whose value is non-empty. RestoreNavigation either
 * rebuilds node trees through RestoreQuickLaunch, RestoreTopNavigation and RestoreNodes, or
 * patches shared navigation in place. ReplaceListWebPartId and GetWebPartTag rewrite list and view
 * ids inside page markup. Many server calls loop until utility.Success is set and then call
 * ResetRetryVariables.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Metadata;
using MiraRio.Entities;
using System.Linq;
using Microsoft.SharePoint.Client.Search.Portability;
using Microsoft.SharePoint.Client.Search.Administration;
using System.Text.RegularExpressions;
using System.Xml;

namespace MiraRio
{
    partial class Restore : IDisposable
    {
        #region Private data methods
        /// <summary>
        /// Base template types that RestoreAllowed rejects before its URL check; a list with any of
        /// these three types is logged and never restored.
        /// </summary>
        private const int UserInformationListTemplate = 112;

        private const int MicroFeedListTemplate = 544;

        private const int AccessRequestListTemplate = 3300;

        /// <summary>
        /// This method replaces the old list guids with the new list guids gathered from the destination site collection.
        /// </summary>
        /// <param name="pageEntityContent"></param>
        /// <returns></returns>
        private string ReplaceListWebPartId(string pageEntityContent)
        {
            try
            {
                // Both indexes start at 0, so the first search begins at the start of the page.
                // The loop ends once GetWebPartTag finds no further __WebPartId and sets lastIndex
                // to -1; it then returns an empty tag, which fails the check below.
                int startIndex = 0;
                int lastIndex = 0;
                do
                {
                    string webPart = GetWebPartTag(pageEntityContent, "__WebPartId=\"", ref startIndex, ref lastIndex);
                    // Contains is case-sensitive and matches any tag text holding ListViewWebPart,
                    // so XsltListViewWebPart tags are handled too; other web parts are passed over
                    // unchanged.
                    if (webPart.Contains("ListViewWebPart"))
                    {
                        string listId = string.Empty;
                        string detailLink = string.Empty;

                        // ListId may be an attribute or a child element; the attribute form is
                        // tried first, and DetailLink is read in the same form.
                        if (webPart.Contains("ListId=\""))
                        {
                            listId = Utility.SearchStringValue(webPart, "ListId=\"", "\"");
                            detailLink = Utility.SearchStringValue(webPart, "DetailLink=\"", "\"");
                        }
                        else
                        {
                            // In the element form, the whole opening tag, attributes included, is
                            // given to SearchStringValue as the start marker, with '<' as the end
                            // marker. For <ListId type="x">abc</ListId> the marker is <ListId
                            // type="x"> and the value read is abc.
                            int iStartIndex = webPart.IndexOf("<ListId");
                            int iEndIndex = webPart.IndexOf('>', iStartIndex) + 1;
                            string strToFetch = webPart.Substring(iStartIndex, iEndIndex - iStartIndex);
                            listId = Utility.SearchStringValue(webPart, strToFetch, "<");

                            iStartIndex = webPart.IndexOf("<DetailLink");
                            iEndIndex = webPart.IndexOf('>', iStartIndex) + 1;
                            strToFetch = webPart.Substring(iStartIndex, iEndIndex - iStartIndex);
                            detailLink = Utility.SearchStringValue(webPart, strToFetch, "<");
                        }

                        string viewName = string.Empty;
                        string viewUrl = string.Empty;

                        // Only the text from the first <View onward is searched, so Name and Url
                        // come from the view schema and not from earlier attributes of the web
                        // part.
                        int viewStart = webPart.IndexOf("<View");
                        if (viewStart > -1)
                        {
                            string viewSchemaXml = webPart.Substring(viewStart);
                            // Name is read between "{" and "}", so viewName holds the id without
                            // its braces.
                            viewName = Utility.SearchStringValue(viewSchemaXml, "Name=\"{", "}");
                            viewUrl = Utility.SearchStringValue(viewSchemaXml, "Url=\"", "\"");
                        }

                        string newViewId = string.Empty;
                        // GetLatestListGuid is given the old list id, detail link and view URL; it
                        // returns the id to write into the page and may set newViewId.
                        string newListId = GetLatestListGuid(listId, detailLink, viewUrl, ref newViewId);

                        // The comparison ignores case. The replacement is global and
                        // case-insensitive over the whole page, so every occurrence of the old id,
                        // in this web part or any other, is rewritten at once.
                        if (newListId.ToLower() != listId.ToLower())
                        {
                            pageEntityContent = Regex.Replace(pageEntityContent, listId, newListId, RegexOptions.IgnoreCase);
                        }

                        // The view id is replaced only when both the old view name and the new
                        // view id are known; otherwise the old one stays in the page.
                        if (!string.IsNullOrWhiteSpace(viewName) && !string.IsNullOrWhiteSpace(newViewId))
                        {
                            pageEntityContent = Regex.Replace(pageEntityContent, viewName, newViewId, RegexOptions.IgnoreCase);
                        }
                    }
                } while (lastIndex != -1);
            }
            catch (System.Exception)
            {
                throw;
            }

            return pageEntityContent;
        }

        /// <summary>
        /// Finds the next tag holding webPartID, matched case-insensitively from lastIndex on. It
        /// returns the tag's text from just after the opening '&lt;' up to the next occurrence of
        /// the tag name, normally inside its closing tag. For &lt;wp:X a="1"
        /// __WebPartId="{..}"&gt;body&lt;/wp:X&gt; the type is wp:X and the result is wp:X a="1"
        /// __WebPartId="{..}"&gt;body&lt;/ . lastIndex is left at that closing name, so the next
        /// call searches after this web part. When nothing is found, both indexes become -1 and the
        /// result is empty.
        /// </summary>
        private string GetWebPartTag(string webPartPage, string webPartID, ref int startIndex, ref int lastIndex)
        {
            string webPart = string.Empty;
            try
            {
                int index = webPartPage.ToLower().IndexOf(webPartID.ToLower(), lastIndex);
                if (index > -1)
                {
                    // Steps back from the attribute to the '<' that opens its tag; the tag name
                    // then runs up to the first space after it.
                    startIndex = webPartPage.LastIndexOf('<', index);
                    int endIndex = webPartPage.IndexOf(' ', startIndex);
                    startIndex = startIndex + 1;
                    string type = webPartPage.Substring(startIndex, endIndex - startIndex);
                    lastIndex = webPartPage.IndexOf(type, endIndex);
                    webPart = webPartPage.Substring(startIndex, lastIndex - startIndex);
                    index = lastIndex;
                }
                else
                {
                    startIndex = -1;
                    lastIndex = -1;
                }
            }
            catch
            {
                throw;
            }

            return webPart;
        }

        private void ImportSearchConfiguration(string searchConfiguration)
        {
            try
            {
                // Nothing is imported for an empty or whitespace configuration, or once
                // stopRestore is set.
                if (!string.IsNullOrWhiteSpace(searchConfiguration) && !stopRestore)
                {
                    SearchConfigurationPortability scp = new SearchConfigurationPortability(ctx);
                    // The configuration is imported at site (SPWeb) level on the shared ctx; a
                    // failure is recorded and then rethrown.
                    SearchObjectOwner searchObjectOwner = new SearchObjectOwner(ctx, SearchObjectLevel.SPWeb);
                    scp.ImportSearchConfiguration(searchObjectOwner, searchConfiguration);
                }
            }
            catch (System.Exception e)
            {
                RecordError("Failed to restore the Search configuration for this site. ", e.Message, e.StackTrace, "Err_Restore_Search", "");
                throw;
            }
        }

        /// <summary>
        /// Records every GUID found in a navigation URL as a key of dictNavigationIds with an empty
        /// value, creating the dictionary on first use. Blank matches and keys already present are
        /// skipped, so the first sighting of a GUID decides its entry.
        /// </summary>
        private void ExtractGuid(string navNodeUrl)
        {
            MatchCollection matches = Utility.GetGuidFromString(navNodeUrl);
            foreach (Match m in matches)
            {
                if (dictNavigationIds == null)
                {
                    dictNavigationIds = new Dictionary<string, string>();
                }

                if (!string.IsNullOrWhiteSpace(m.Value) && !dictNavigationIds.ContainsKey(m.Value))
                {
                    dictNavigationIds.Add(m.Value, string.Empty);
                }
            }
        }

        /// <summary>
        /// Takes one of two paths. When the backup has its own navigation, the existing quick
        /// launch and top bar nodes are removed and rebuilt from the backup. When it uses shared
        /// navigation and entries were collected, node URLs are patched in place and the web is set
        /// back to shared navigation. Any exception is recorded and rethrown.
        /// </summary>
        private void RestoreNavigation(ref Web web, NavigationEntity navigationEntity)
        {
            try
            {
                if (!navigationEntity.UseShared && !stopRestore)
                {
                    NavigationNodeCollection navNodeQuickLaunch = web.Navigation.QuickLaunch;
                    NavigationNodeCollection navNodeTopNavigation = web.Navigation.TopNavigationBar;
                    // The load is repeated until utility.Success is set; ResetRetryVariables then
                    // clears the retry state so the next retry loop in this class starts fresh.
                    while (!utility.Success)
                    {
                        ctx.Load(navNodeQuickLaunch);
                        ctx.Load(navNodeTopNavigation);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    // Inheritance is turned off before the deletes; this change and the deletions
                    // reach the server with the ExecuteQuery below, before any new node is added.
                    web.Navigation.UseShared = false;

                    // Nodes are deleted from the last index down, each by its own index, so two
                    // nodes with the same title are both deleted.
                    for (int i = navNodeQuickLaunch.Count - 1; i >= 0; i--)
                    {
                        NavigationNode nodeToDelete = navNodeQuickLaunch[i];
                        nodeToDelete.DeleteObject();
                    }
                    for (int i = navNodeTopNavigation.Count - 1; i >= 0; i--)
                    {
                        NavigationNode nodeToDelete = navNodeTopNavigation[i];
                        nodeToDelete.DeleteObject();
                    }
                    connect.ExecuteQuery(ctx);

                    // The quick launch is rebuilt before the top bar. The new nodes are only
                    // queued on ctx, and this method does not execute them.
                    RestoreQuickLaunch(ref web, navigationEntity.QuickLaunchEntities);
                    RestoreTopNavigation(ref web, navigationEntity.TopNavigationEntities);
                }
                else if (dictNavigationIds != null && dictNavigationIds.Values.Count > 0)
                {
                    // Navigation is loaded with both node collections, so UpdateNavUrl can walk
                    // their top-level nodes without another load.
                    while (!utility.Success)
                    {
                        ctx.Load(web.Navigation, t => t.QuickLaunch, t => t.TopNavigationBar, t => t.UseShared);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    bool blnUpdated = false;
                    // Keys whose value is still empty are skipped, and the loop stops after the
                    // first key that produced an update, so at most one URL change is made per
                    // call.
                    foreach (string key in dictNavigationIds.Keys)
                    {
                        /// quick loop breaker
                        if (blnUpdated)
                        {
                            break;
                        }

                        if (!string.IsNullOrWhiteSpace(dictNavigationIds[key]))
                        {
                            // The quick launch tree is searched first; the top bar is searched
                            // only when no quick launch node held the key.
                            blnUpdated = UpdateNavUrl(key, dictNavigationIds[key], web.Navigation.QuickLaunch);
                            if (!blnUpdated)
                            {
                                blnUpdated = UpdateNavUrl(key, dictNavigationIds[key], web.Navigation.TopNavigationBar);
                            }
                        }
                    }
                    // UseShared is set on ctx.Web rather than on the web parameter. The URL
                    // updates and this change are queued, and this method runs no ExecuteQuery for
                    // them.
                    ctx.Web.Navigation.UseShared = true;
                    ctx.Web.Update();
                }
            }
            catch (System.Exception ex)
            {
                RecordError("Failed to restore some of the Navigations, Top/Quick.", ex.Message, ex.StackTrace, "Err_Restore_Nav", "");
                throw;
            }
        }

        /// <summary>
        /// Runs a depth-first search of a collection whose nodes are already loaded. The first node
        /// whose URL contains strKey has every occurrence of it replaced by strVal, is updated, and
        /// true is returned at once. A node without the key has its children loaded, one round trip
        /// per such node, and searched before its next sibling. With key K and value N,
        /// /sites/a/x?id=K becomes /sites/a/x?id=N. The match is case-sensitive.
        /// </summary>
        private bool UpdateNavUrl(string strKey, string strVal, NavigationNodeCollection nNodeCollection)
        {
            bool blnUpdated = false;
            foreach (NavigationNode nNode in nNodeCollection)
            {
                /// quick loop breaker
                if (blnUpdated)
                {
                    break;
                }

                if (nNode.Url.Contains(strKey))
                {
                    nNode.Url = nNode.Url.Replace(strKey, strVal);
                    nNode.Update();
                    blnUpdated = true;
                    return blnUpdated;
                }
                else
                {
                    // Children are loaded lazily here, since only the top-level collection was
                    // loaded by the caller.
                    while (!utility.Success)
                    {
                        ctx.Load(nNode.Children);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                    blnUpdated = UpdateNavUrl(strKey, strVal, nNode.Children);
                }
            }
            return blnUpdated;
        }

        /// <summary>
        /// Each node is added at the end to keep the backup order. A failure on one node is caught
        /// and recorded, so the remaining nodes are still restored.
        /// </summary>
        private void RestoreTopNavigation(ref Web web, TopNavigationEntity[] topNavigationEntities)
        {
            foreach (TopNavigationEntity topNavigation in topNavigationEntities)
            {
                try
                {
                    NavigationNodeCreationInformation newNavNode = new NavigationNodeCreationInformation();
                    newNavNode.IsExternal = topNavigation.IsExternal;
                    newNavNode.Title = topNavigation.Title;
                    // The URL goes through SwapOldGuid, which replaces its first GUID when a new
                    // value for that GUID is known.
                    newNavNode.Url = SwapOldGuid(topNavigation.Url);
                    newNavNode.AsLastNode = true;

                    // The node is queued on ctx; nothing in this method executes it, so a failure
                    // caught below comes from building the request, not from the server.
                    NavigationNode newNode = web.Navigation.TopNavigationBar.Add(newNavNode);

                    if (topNavigation.NavigationNodeEntities.Length > 0)
                    {
                        // Children are added under the new node recursively; a node with no
                        // children gets no Update call.
                        RestoreNodes(ref newNode, topNavigation.NavigationNodeEntities);
                        newNode.Update();
                    }
                }
                catch (Exception ex)
                {
                    // errorDetails is a newline, the message, " Stack trace: ", the stack trace
                    // and another newline; the stack trace is also passed on its own.
                    string errorDetails = string.Format("{0}{1} Stack trace: {2}{0}", Environment.NewLine, ex.Message, ex.StackTrace);
                    RecordError("Failed to restore some of the Navigations, Top/Quick.", errorDetails, ex.StackTrace, "Err_Restore_Nav", "");
                }
            }
        }

        /// <summary>
        /// Does for the quick launch what RestoreTopNavigation does for the top bar. Nodes are
        /// appended in backup order, URLs pass through SwapOldGuid, children are restored through
        /// RestoreNodes, and a failing node is recorded without stopping the rest.
        /// </summary>
        private void RestoreQuickLaunch(ref Web web, QuickLaunchEntity[] quickLaunchEntities)
        {
            foreach (QuickLaunchEntity quickLaunch in quickLaunchEntities)
            {
                try
                {
                    NavigationNodeCreationInformation newNavNode = new NavigationNodeCreationInformation();
                    newNavNode.IsExternal = quickLaunch.IsExternal;
                    newNavNode.Title = quickLaunch.Title;
                    newNavNode.Url = SwapOldGuid(quickLaunch.Url);
                    newNavNode.AsLastNode = true;

                    NavigationNode newNode = web.Navigation.QuickLaunch.Add(newNavNode);

                    if (quickLaunch.NavigationNodeEntities.Length > 0)
                    {
                        RestoreNodes(ref newNode, quickLaunch.NavigationNodeEntities);
                        newNode.Update();
                    }
                }
                catch (Exception ex)
                {
                    string errorDetails = string.Format("{0}{1} Stack trace: {2}{0}", Environment.NewLine, ex.Message, ex.StackTrace);
                    RecordError("Failed to restore some of the Navigations, Top/Quick.", errorDetails, ex.StackTrace, "Err_Restore_Nav", "");
                }
            }
        }

        /// <summary>
        /// Adds each entity as the last child of parentNode and recurses into its own children, so
        /// the backed-up tree shape and order are rebuilt. Errors are caught per node: a failing
        /// node loses its subtree, but its siblings are still added.
        /// </summary>
        private void RestoreNodes(ref NavigationNode parentNode, NavigationNodeEntity[] navigationNodeEntities)
        {
            foreach (NavigationNodeEntity navigationNodeEntity in navigationNodeEntities)
            {
                try
                {
                    NavigationNodeCreationInformation newNavNode = new NavigationNodeCreationInformation();
                    newNavNode.IsExternal = navigationNodeEntity.IsExternal;
                    newNavNode.Title = navigationNodeEntity.Title;
                    newNavNode.Url = SwapOldGuid(navigationNodeEntity.Url);
                    newNavNode.AsLastNode = true;

                    NavigationNode childNode = parentNode.Children.Add(newNavNode);
                    if (navigationNodeEntity.NavigationNodeEntities.Length > 0)
                    {
                        RestoreNodes(ref childNode, navigationNodeEntity.NavigationNodeEntities);
                        childNode.Update();
                    }
                }
                catch (Exception ex)
                {
                    string errorDetails = string.Format("{0}{1} Stack trace: {2}{0}", Environment.NewLine, ex.Message, ex.StackTrace);
                    RecordError("Failed to restore some of the Navigations, Top/Quick.", errorDetails, ex.StackTrace, "Err_Restore_Nav", "");
                }
            }
        }

        /// <summary>
        /// Only the first GUID found in the URL is looked up. When dictNavigationIds holds it with
        /// a non-empty value, every occurrence of it in the URL is replaced. A null dictionary, a
        /// URL with no GUID, or an unknown or unfilled key returns the URL as given. With K1 and K2
        /// both mapped and a URL holding K1 then K2, only K1 changes.
        /// </summary>
        private string SwapOldGuid(string navNodeUrl)
        {
            if (dictNavigationIds != null)
            {
                MatchCollection collection = Utility.GetGuidFromString(navNodeUrl);
                if (collection.Count >= 1)
                {
                    string key = collection[0].Value;
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        if (dictNavigationIds.ContainsKey(key))
                        {
                            if (!string.IsNullOrWhiteSpace(dictNavigationIds[key]))
                            {
                                navNodeUrl = navNodeUrl.Replace(key, dictNavigationIds[key]);
                            }
                        }
                    }
                }
            }
            return navNodeUrl;
        }

        /// <summary>
        /// Returns null when no context could be created or the web id could not be loaded (that
        /// context is disposed); the bool tells whether the parent URL is the root URL.
        /// </summary>
        private Tuple<string, ClientContext, bool> GetClientContextWebParent(ref MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            Tuple<string, ClientContext, bool> parentWebEntry = null;
            try
            {
                int lastIndexOf = metadataConnectionInfoEntity.TargetUrl.LastIndexOf('/');
                string newTargetUrl = metadataConnectionInfoEntity.TargetUrl.Count(t => t == '/') > 2 ? metadataConnectionInfoEntity.TargetUrl.Substring(0, lastIndexOf) : metadataConnectionInfoEntity.TargetUrl;

                metadataConnectionInfoEntity.TargetUrl = newTargetUrl;
                ClientContext cctx = null;
                GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, ref cctx);

                if (cctx != null)
                {
                    bool blnLoaded = false;
                    Web web = cctx.Web;
                    // IOExceptions and timed-out WebExceptions are retried until
                    // RetryAttemptExceeded says to stop, and any other WebException ends the loop
                    // at once. blnLoaded becomes true only when ExecuteQuery returns; other
                    // exception types propagate.
                    while (!utility.Success)
                    {
                        try
                        {
                            cctx.Load(web, p => p.Id);
                            connect.ExecuteQuery(cctx);
                            blnLoaded = true;
                        }
                        catch (IOException ex)
                        {
                            if (utility.RetryAttemptExceeded(ex, true))
                            {
                                break;
                            }
                        }
                        catch (WebException wex)
                        {
                            if (wex.Message.Contains("timed out"))
                            {
                                if (!utility.RetryAttemptExceeded(wex, true))
                                {
                                    continue;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    utility.ResetRetryVariables();

                    if (blnLoaded)
                    {
                        // The tuple's bool is CheckTargetUrlForRootUrl's result for the shortened
                        // URL. The context is returned undisposed, so disposing it is left to the
                        // caller.
                        if (CheckTargetUrlForRootUrl(metadataConnectionInfoEntity.TargetUrl))
                        {
                            parentWebEntry = new Tuple<string, ClientContext, bool>(web.Id.ToString(), cctx, true);
                        }
                        else
                        {
                            parentWebEntry = new Tuple<string, ClientContext, bool>(web.Id.ToString(), cctx, false);
                        }
                    }
                    else
                    {
                        cctx.Dispose();
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return parentWebEntry;
        }

        /// <summary>
        /// Finds the first item in listListItemCollection whose UniqueId is already a key of
        /// dictNavigationIds. It then adds a new entry from that item's FileRef to its UniqueId,
        /// leaving the existing key's value unchanged. Only one item is handled per call, and
        /// Dictionary.Add throws if that FileRef is already a key.
        /// </summary>
        private void GetDependantUniqueId()
        {
            ListItem sourceListItem = listListItemCollection.FirstOrDefault(p => dictNavigationIds.ContainsKey(p["UniqueId"].ToString()));

            if (sourceListItem != null)
            {
                dictNavigationIds.Add(sourceListItem["FileRef"].ToString(), sourceListItem["UniqueId"].ToString());
            }
        }

        /// <summary>
        /// Survey settings are pushed only when the backup allows multiple responses or hides the
        /// user, matched case-insensitively. AllowMultiResponses="TRUE" with ShowUser="True"
        /// triggers the update; "False" with "True" does not.
        /// </summary>
        private void CheckForExclusiveSurveyProperties(string backupSchemaXml, string title, string description, string direction, string newListId, string newListSchemaXml)
        {
            string multiResponse = Utility.SearchStringValue(backupSchemaXml, "AllowMultiResponses=\"", "\"");
            string showUser = Utility.SearchStringValue(backupSchemaXml, "ShowUser=\"", "\"");

            if (string.Equals(multiResponse, "True", StringComparison.OrdinalIgnoreCase) || string.Equals(showUser, "False", StringComparison.OrdinalIgnoreCase))
            {
                // The leading space keeps the search from matching attributes whose names merely
                // end in Version.
                string version = Utility.SearchStringValue(newListSchemaXml, " Version=\"", "\"");

                UpdateSurveyList(newListId, version, title, description, direction, multiResponse, showUser);
            }
        }

        /// <summary>
        /// Sends a SOAP UpdateList call to the site's Lists.asmx that sets title, description,
        /// direction, AllowMultiResponses and ShowUser on list id, authenticated by an SPOIDCRL
        /// cookie. The whole request is rebuilt on each pass of the retry loop.
        /// </summary>
        private void UpdateSurveyList(string id, string version, string title, string description, string direction, string multiResponse, string showUser)
        {
            while (!utility.Success)
            {
                try
                {
                    // Building the List element through XmlDocument escapes the attribute values
                    // when OuterXml is written, so a title holding & or quotes stays well-formed.
                    XmlDocument doc = new XmlDocument();
                    XmlNode newNode = doc.CreateNode(XmlNodeType.Element, "List", "");
                    XmlAttribute xTitle = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "Title", "");
                    XmlAttribute xDescription = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "Description", "");
                    XmlAttribute xDirection = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "Direction", "");
                    XmlAttribute xmlMultiResponse = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "AllowMultiResponses", "");
                    XmlAttribute xShowUser = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "ShowUser", "");

                    xTitle.Value = title;
                    xDescription.Value = description;
                    // A null or empty direction is sent as LTR.
                    xDirection.Value = !string.IsNullOrEmpty(direction) ? direction : "LTR";
                    xmlMultiResponse.Value = multiResponse;
                    xShowUser.Value = showUser;

                    newNode.Attributes.Append(xTitle);
                    newNode.Attributes.Append(xDescription);
                    newNode.Attributes.Append(xDirection);
                    newNode.Attributes.Append(xmlMultiResponse);
                    newNode.Attributes.Append(xShowUser);

                    string fullUrl = ctx.Web.Url + "/_vti_bin/Lists.asmx";
                    StringBuilder soap = new StringBuilder();
                    soap.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    soap.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                    // newFields, updateFields and deleteFields are empty, so only list properties
                    // change; listVersion is the Version read from the new list's schema.
                    soap.Append(string.Format("<soap:Body>" +
                                    "<UpdateList xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\">" +
                                        "<listName>{0}</listName>" +
                                        "<listProperties>{1}</listProperties>" +
                                        "<newFields>{2}</newFields>" +
                                        "<updateFields>{3}</updateFields>" +
                                        "<deleteFields>{4}</deleteFields>" +
                                        "<listVersion>{5}</listVersion>" +
                                    "</UpdateList>" +
                                "</soap:Body>", id, newNode.OuterXml, string.Empty, string.Empty, string.Empty, version));
                    soap.Append("</soap:Envelope>");

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fullUrl);

                    request.Method = "POST";
                    request.ContentType = "text/xml; charset=\"utf-8\"";
                    request.Accept = "text/xml";
                    request.Headers.Add("SOAPAction", "\"http://schemas.microsoft.com/sharepoint/soap/UpdateList\"");
                    request.UserAgent = "FrontPage";
                    request.UseDefaultCredentials = false;

                    Uri contentUri = new Uri(ctx.Web.Url);

                    // The cookie is fetched once and cached in authCookieValue for later calls.
                    // When none can be obtained, no request body is written and nothing is sent on
                    // this pass.
                    if (string.IsNullOrEmpty(authCookieValue))
                    {
                        authCookieValue = connect.GetAuthenticationCookie(ctx, contentUri);
                    }

                    if (!string.IsNullOrEmpty(authCookieValue))
                    {
                        request.CookieContainer = new CookieContainer();
                        // TrimStart strips leading characters found in "SPOIDCRL=" from the cached
                        // value before it is set as the SPOIDCRL cookie for the site's host.
                        request.CookieContainer.Add(new Cookie("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, contentUri.Authority));

                        using (Stream stream = request.GetRequestStream())
                        using (StreamWriter streamWriter = new StreamWriter(stream))
                        {
                            streamWriter.Write(soap.ToString());
                        }
                        // GetResponse is passed the survey's error text and code along with the
                        // request that was just written.
                        string strLstSurvResp = connect.GetResponse(request, "Failed to restore some of the Exclusive properties of this Survey:  " + title, "Err_lst_Surv", title, false);
                        XmlDocument documentXml = new XmlDocument();
                        // XmlResolver is null, so no external DTD or entity is fetched while the
                        // response is parsed.
                        documentXml.XmlResolver = null;
                        documentXml.LoadXml(strLstSurvResp);
                        if (documentXml.DocumentElement != null)
                        {
                            int len = documentXml.DocumentElement.InnerText.Length;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // "AttemptRetry" errors and IOExceptions loop again until RetryAttemptExceeded
                    // is true, and are then recorded and rethrown. Any other error is recorded and
                    // rethrown at once.
                    if (ex.Message == "AttemptRetry" || ex is IOException)
                    {
                        if (utility.RetryAttemptExceeded(ex, true))
                        {
                            RecordError("Failed to restore some of the Exclusive properties of this Survey:  " + title, ex.Message, ex.StackTrace, "Err_lst_Surv", title);
                            throw;
                        }
                    }
                    else
                    {
                        RecordError("Failed to restore some of the Exclusive properties of this Survey:  " + title, ex.Message, ex.StackTrace, "Err_lst_Surv", title);
                        throw;
                    }
                }
            }
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// Searches guidCollection for the first entry containing the field id, ignoring case. The
        /// part after '|' returned by GetLastValueAfterSplit becomes the new id. When no entry
        /// matches, the id is kept and the id Replace below changes nothing.
        /// </summary>
        private Field AddLookupFields(string schemaXML, string fieldInternalName, string[] guidCollection, ref List list)
        {
            Field fld = null;
            try
            {
                string fieldId = Utility.GetFieldId(schemaXML);

                string strMatch = guidCollection.FirstOrDefault(p => p.ToLower().Contains(fieldId.ToLower()));
                string guidOfLookup = strMatch != null ? Utility.GetLastValueAfterSplit(strMatch, '|') : fieldId;

                string lookupFieldName = Utility.SearchStringValue(schemaXML, "DisplayName=\"", "\"");
                // The DisplayName attribute takes the internal name, so the field is created under
                // it, and the old id is replaced; the display title is restored afterwards.
                string updatedSchemaXml = schemaXML.Replace("DisplayName=\"" + lookupFieldName + "\"", "DisplayName=\"" + fieldInternalName + "\"").Replace(fieldId, guidOfLookup);

                // The false argument keeps the field out of the default view.
                fld = list.Fields.AddFieldAsXml(updatedSchemaXml, false, AddFieldOptions.DefaultValue);

                // The title is HTML-decoded, since the value was read raw from XML, so &amp; in
                // the schema becomes &.
                fld.Title = WebUtility.HtmlDecode(lookupFieldName);
            }
            catch (System.Exception)
            {
                throw;
            }

            return fld;
        }

        /// <summary>
        /// Overwrites newGUIDLine with the old id, '|', the new id, ',' and the Unix timestamp of
        /// the last item change. For example, oldId A, newId B and a timestamp of 1500 give
        /// A|B,1500.
        /// </summary>
        private void UpdateNewIdInfo(string newId, string oldId, DateTime lastItemModifiedDate)
        {
            this.newGUIDLine = string.Concat(oldId, '|', newId, ',', Utility.DateTimeToUnixTimeStamp(lastItemModifiedDate));
        }

        /// <summary>
        /// Builds the same line format from a date given as a string, converted by the string
        /// overload of DateTimeToUnixTimeStamp.
        /// </summary>
        private void UpdateNewIdInfo(string newId, string oldId, string lastItemModifiedDate)
        {
            this.newGUIDLine = string.Concat(oldId, '|', newId, ',', Utility.DateTimeToUnixTimeStamp(lastItemModifiedDate));
        }

        /// <summary>
        /// A list is refused when its base template is one of the three constants above, which is
        /// logged, or when its root folder URL ends with the description of any BlockedListRestore
        /// value. Otherwise it is allowed.
        /// </summary>
        private bool RestoreAllowed(int baseTemplateType, string listTitle, string rootFolderUrl)
        {
            bool blnAllowed = false;
            try
            {
                switch (baseTemplateType)
                {
                    case UserInformationListTemplate:
                    case MicroFeedListTemplate:
                    case AccessRequestListTemplate:
                        Utility.DebugLog("RestoreAllowed:: Restoration of this List is forbidden. " + listTitle, true);
                        blnAllowed = false;
                        break;
                    default:
                        blnAllowed = true;
                        break;
                }

                if (blnAllowed)
                {
                    string blockedUrlEnding = string.Empty;
                    foreach (int i in Enum.GetValues(typeof(BlockedListRestore)))
                    {
                        blockedUrlEnding = Utility.GetEnumDescription((BlockedListRestore)i);

                        // EndsWith is case-sensitive and uses the current culture; the first
                        // matching description ends the scan.
                        if (rootFolderUrl.EndsWith(blockedUrlEnding))
                        {
                            blnAllowed = false;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return blnAllowed;
        }

        /// <summary>
        /// Returns the Name attribute of each FieldRef under View/ViewFields in document order,
        /// keeping duplicates. The XPath is absolute, so the root element must be View; another
        /// root, or a view with no ViewFields, yields an empty array. A FieldRef without Name
        /// throws, as does XML that fails to parse.
        /// </summary>
        private string[] GetViewFields(string strListViewXml)
        {
            List<string> fields = new List<string>();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // No external resources are resolved while the view XML is loaded.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(strListViewXml);
                XmlNodeList viewFieldRefNodes = xDoc.SelectNodes("/View/ViewFields/FieldRef");
                foreach (XmlNode node in viewFieldRefNodes)
                {
                    fields.Add(node.Attributes["Name"].Value);
                }
            }
            catch
            {
                throw;
            }
            return fields.ToArray();
        }

        private void UploadFile(byte[] bytes, string strServerRelativeUrl)
        {
            try
            {
                // The same stream is passed on each retry, rewound first, so a retry after a
                // partial read sends the whole file again.
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    // The upload is repeated until utility.Success is set, and the retry state is
                    // then reset for the next loop.
                    while (!utility.Success)
                    {
                        ms.Position = 0;
                        this.connect.SaveBinaryDirect(ctx, strServerRelativeUrl, ms, true);
                    }
                    utility.ResetRetryVariables();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
