/*
 * Restores web parts onto SharePoint Online pages during a restore. Each web part's XML first has
 * its list, view and web ids rewritten to match the target site. It is then imported into its zone
 * through a LimitedWebPartManager and embedded into the page's wiki or publishing HTML. The class
 * also hands cached list items to BeginListItemRestore and searches a folder tree for a folder by
 * URL. Its methods share the client context `ctx`, the `connect` executor, the `utility` retry
 * state, the `run` pause handle, the `stopRestore` flag and the cached list collection `listCol`.
 * Each `while (!utility.Success)` retry loop is followed by `utility.ResetRetryVariables()` before
 * the next remote call.
 */
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Xml;
namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        #region VALIDATION_METHODS

        /// <summary>
        /// Method to validate the exception returned when trying to sync the document librabries
        /// </summary>
        /// <param name="listRootFolderName">Storees the value of list root folder name</param>
        /// <param name="ex">The exception to check</param>
        /// <returns></returns>
        bool ValidateDocLibrErr(string listRootFolderName, Exception ex)
        {
            // Returns true unless the message contains "Version conflict.", or it contains "File
            // Not Found" and the root folder is "theme". For example, "File Not Found" with
            // "theme" gives false, but with "Documents" gives true.
            if ((ex.Message.Contains("Version conflict.") == false) && ((ex.Message.Contains("File Not Found") == false) ||
                (listRootFolderName != "theme")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method checks whether a too has shared navigation, If so it returns the associated GUID for the entity
        /// </summary>
        /// <param name="fileLocation">Name of the quay location of the entity</param>
        /// <returns>Return a GUID if found null otherwise</returns>
        string CheckForSpoGuid(string fileLocation)
        {
            // An empty string stands for "no shared id", and it is returned whenever any of the
            // three nested checks fails.
            string uniqueId = string.Empty;

            if (IsNavShared)
                if (dictNavigationIds != null)
                    if (dictNavigationIds.ContainsKey(fileLocation))
                    {
                        // The lookup is chained: the value stored for the location counts only if
                        // it is itself a key. With {"a":"b","b":"c"} and location "a", the result
                        // is "b".
                        string idVal = dictNavigationIds[fileLocation];
                        if (dictNavigationIds.ContainsKey(idVal))
                        {
                            // The location entry is removed once it is used, so a second call for
                            // the same location returns an empty string. The entry keyed by the id
                            // stays.
                            dictNavigationIds.Remove(fileLocation);
                            uniqueId = idVal;
                        }
                    }

            return uniqueId;
        }
        #endregion SYNC_METHOD
        #region RESTORE_EVENTS
        /// <summary>
        /// Web Part restore demands special considerarion so that the restore has to be performaed within the ItemWrting Layer.
        /// </summary>
        /// <param name="file">SPO object holding the items</param>
        /// <param name="iWebPartEntities">Contains a list of webpart entities</param>
        void RestoreWebParts(Microsoft.SharePoint.Client.File file, IWebPartEntity[] iWebPartEntities, List list)
        {
            try
            {
                // One list item serves every web part on this page, so all field edits build up on
                // it and are saved once after the loop.
                ListItem listItem = file.ListItemAllFields;
                string currentListId = list.Id.ToString();
                // The page HTML is read and normalised only once per page, when the first zone
                // "wpz" part finds the field set. After that, each part's old markup is looked up
                // in this copy.
                string pageHtmlContent = string.Empty;
                bool isWPListItemUpdateRequired = false;
                foreach (IWebPartEntity iWebPart in iWebPartEntities)
                {
                    // Blocks while the restore is paused. The stop flag is checked after the wait,
                    // so a stop requested during a pause takes effect before the next part.
                    run.WaitOne();
                    if (stopRestore) break;
                    try
                    {
                        // Ids are rewritten before import so that list view parts point at the
                        // lists and views in the target site rather than those in the backup.
                        iWebPart.WebpartXml = RemoveOldListGuid(iWebPart.WebpartXml, iWebPart.TitleUrl, currentListId);

                        // The stored scope is compared as an int; any value other than Shared
                        // imports the part into the user scope.
                        LimitedWebPartManager webPartManager =
                            iWebPart.PersonalizationScope == (int)PersonalizationScope.Shared ? file.GetLimitedWebPartManager(PersonalizationScope.Shared)
                            : file.GetLimitedWebPartManager(PersonalizationScope.User);
                        var WebPartsName = webPartManager.WebParts;

                        // ImportWebPart and AddWebPart only queue requests. Nothing reaches the
                        // server until the retry loop below runs ExecuteQuery.
                        WebPartDefinition importedPart = webPartManager.ImportWebPart(iWebPart.WebpartXml);

                        WebPartDefinition addedPart = webPartManager.AddWebPart(importedPart.WebPart, iWebPart.ZoneId, iWebPart.ZoneIndex);
                        // Loading the new part's Id is needed because that id goes into the
                        // embedded markup written into the page HTML.
                        while (!utility.Success)
                        {
                            ctx.Load(addedPart, w => w.Id);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();
                        // Only parts in zone "wpz" are written into page HTML. Parts in other
                        // zones are placed by the web part manager alone.
                        if (iWebPart.ZoneId == "wpz")
                        {
                            if (listItem.FieldValuesAsHtml.FieldValues.ContainsKey("WikiField"))
                            {
                                // The field is stored back without "\r\n" and with whitespace runs
                                // between tags removed. This makes its text identical to
                                // pageHtmlContent, so the markup found in the copy can be replaced
                                // in the field.
                                if (pageHtmlContent == string.Empty)
                                    if (listItem["WikiField"] != null)
                                    {
                                        pageHtmlContent = listItem["WikiField"].ToString().Replace("\r\n", "");
                                        pageHtmlContent = RemoveSpace(pageHtmlContent);
                                        listItem["WikiField"] = pageHtmlContent;
                                    }
                                // Finds the markup wrapper of the part with this reference id in
                                // the normalised copy. An empty result means the page holds no
                                // such wrapper.
                                string oldWebPartText = GetOldWebPartText(iWebPart.ReferenceId, ref pageHtmlContent);
                                if (!string.IsNullOrWhiteSpace(oldWebPartText))
                                {
                                    // Swaps the old wrapper in place so the restored part keeps
                                    // its position in the page text.
                                    listItem["WikiField"] = listItem["WikiField"].ToString().Replace(oldWebPartText, GetEmbeddedWPString(addedPart.Id));
                                }
                                else
                                {
                                    // With no old wrapper to replace, the new part is appended to
                                    // the end of the content between two line breaks.
                                    listItem["WikiField"] = listItem["WikiField"] + "<br/>" + GetEmbeddedWPString(addedPart.Id) + "<br/>";
                                }
                            }
                            else if (listItem.FieldValuesAsHtml.FieldValues.ContainsKey("PublishingPageContent"))
                            {
                                if (pageHtmlContent == string.Empty)
                                    if (listItem["PublishingPageContent"] != null)
                                    {
                                        pageHtmlContent = listItem["PublishingPageContent"].ToString().Replace("\r\n", "");
                                        pageHtmlContent = RemoveSpace(pageHtmlContent);
                                        listItem["PublishingPageContent"] = pageHtmlContent;
                                    }
                                string oldWebPartText = GetOldWebPartText(iWebPart.ReferenceId, ref pageHtmlContent);
                                if (!string.IsNullOrWhiteSpace(oldWebPartText))
                                {
                                    listItem["PublishingPageContent"] = listItem["PublishingPageContent"].ToString().Replace(oldWebPartText, GetEmbeddedWPString(addedPart.Id));
                                }
                                else
                                {
                                    listItem["PublishingPageContent"] = listItem["PublishingPageContent"] + "<br/>" + GetEmbeddedWPString(addedPart.Id) + "<br/>";
                                }
                            }
                            // Update only queues the change; the save happens in the retry loop
                            // after all parts are done.
                            listItem.Update();
                            isWPListItemUpdateRequired = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one part does not stop the others; after the reload below,
                        // the loop goes on to the next part.
                        string errorMessage = "Unable to add the Web Part " + iWebPart.Title + " - " + ex.Message;
                        while (!utility.Success)
                        {
                            // Reloads the item and file after the failure so the next part works
                            // on current server state.
                            ctx.Load(listItem);
                            ctx.Load(file);
                            connect.ExecuteQuery(ctx);

                        }
                        utility.ResetRetryVariables();
                        // Refreshes the cached item collection for this list after a failure.
                        GetListItemCollection(list, false, false, false);
                    }
                }

                // Set only when at least one zone "wpz" part edited the page HTML, so pages
                // without such parts are not saved again here.
                if (isWPListItemUpdateRequired)
                {
                    while (!utility.Success)
                    {
                        listItem.Update();
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack, then rethrows with the original stack trace kept.
                Utility.DebugLog("RestoreWebParts:: Exception" + ex.Message + ex.StackTrace, true);
                throw;
            }
        }

        /// <summary>
        /// Perform list and listitem restoration for all libraries completed processing by this point
        /// </summary>
        internal void ConcludeListAndItemRestore()
        {
            // Cache keys have the form "listId|title", and each value is a tuple of the arguments
            // for BeginListItemRestore.
            if (dictCachedItems != null)
                if (dictCachedItems.Count > 0)
                {
                    List includedList;
                    string[] splitList;
                    foreach (string key in dictCachedItems.Keys)
                    {
                        //To suppress warning as we cannot use a for statement here
#pragma warning disable 168
                        {
                            // A key with no '|' makes splitList[1] throw, so every key must carry
                            // both parts.
                            splitList = key.Split('|');
                            string strListId = splitList[0];
                            string strListTitle = splitList[1];
                            // Matches on the id ignoring case, or on the trimmed title, and takes
                            // the first such list. With no match, null is passed on.
                            includedList = listCol.FirstOrDefault(p => p.Id.ToString().ToLower() == strListId.ToLower()
                            || p.Title.Trim() == strListTitle.Trim());

                            // Item2 is passed before Item1, so the tuple order differs from the
                            // parameter order.
                            BeginListItemRestore(
                                                    includedList,
                                                    dictCachedItems[key].Item2,
                                                    dictCachedItems[key].Item1,
                                                    dictCachedItems[key].Item3,
                                                    dictCachedItems[key].Item4,
                                                    dictCachedItems[key].Item5,
                                                    dictCachedItems[key].Item6
                                                );
                        }
#pragma warning restore 168
                    }
                    // The cache is cleared only after every entry has been handed on, because
                    // clearing it inside the foreach would break the enumeration.
                    dictCachedItems.Clear();
                }

            // Folder and item caches are cleared even when nothing was cached.
            ClearFolderCollectionMemory();
            listListItemCollection.Clear();
        }
        #endregion RESTORE
        /// <summary>
        /// Replaces old list id with current id for list view webpart.
        /// </summary>
        /// <param name="webpartXml">Existing web part xml</param>
        /// <param name="titleUrl">listTitleUrl</param>
        /// <param name="currentListId">current list id</param>
        /// <returns>New webpart xml</returns>
        private string RemoveOldListGuid(string webpartXml, string titleUrl, string currentListId)
        {
            try
            {

                // List view parts are found by type marker. The "<type name=" form belongs to the
                // newer web part XML format and "<TypeName>" to the older one. Any other part only
                // has its ListName id swapped.
                if (webpartXml.Contains("<type name=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart") || webpartXml.Contains("<TypeName>Microsoft.SharePoint.WebPartPages.ListViewWebPart"))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(webpartXml);
                    // In the older format, ListId, ListName, ListViewXml and WebId are direct
                    // children of the root.
                    XmlElement xEleListId = xmlDocument.DocumentElement["ListId"];
                    XmlElement xEleListName = null, xEleListView = null, xElewebId = null;
                    if (xEleListId != null)
                    {
                        xEleListName = xmlDocument.DocumentElement["ListName"];
                        xEleListView = xmlDocument.DocumentElement["ListViewXml"];
                        xElewebId = xmlDocument.DocumentElement["WebId"];
                    }
                    else
                    {
                        // In the newer format, values live in property elements under
                        // "properties", told apart by their name attribute. Here the view
                        // definition is the "XmlDefinition" property.
                        XmlElement xmlElement = xmlDocument.DocumentElement;
                        XmlNode xNode = SelectNode(ref xmlElement, "properties");
                        xEleListId = GetPropertyNode(ref xNode, "name", "ListId") as XmlElement;
                        xEleListName = GetPropertyNode(ref xNode, "name", "ListName") as XmlElement;
                        xEleListView = GetPropertyNode(ref xNode, "name", "XmlDefinition") as XmlElement;
                        xElewebId = GetPropertyNode(ref xNode, "name", "WebId") as XmlElement;
                    }

                    // The view's Url attribute is the key used to find the matching view in the
                    // target list.
                    string strViewUrl = Utility.SearchStringValue(xEleListView.InnerText, "Url=\"", "\"");
                    string viewID = string.Empty;
                    // viewID is left empty unless a target view with the same server-relative URL
                    // is found.
                    string strListId = GetLatestListGuid(xEleListId.InnerText, titleUrl, strViewUrl, ref viewID);
                    xEleListId.InnerText = strListId;
                    // ListName holds the list id in braces and upper case; an id "a1b2-..."
                    // becomes "{A1B2-...}".
                    xEleListName.InnerText = "{" + strListId.ToUpper() + "}";

                    // Every occurrence of the old View Name value in the view XML is replaced by
                    // the new view id, in braces and upper case.
                    if (!string.IsNullOrWhiteSpace(viewID))
                    {
                        var oldViewId = Utility.SearchStringValue(xEleListView.InnerText, "View Name=\"", "\"");
                        viewID = "{" + viewID.ToUpper() + "}";
                        xEleListView.InnerText = xEleListView.InnerText.Replace(oldViewId, viewID);
                    }
                    // WebId is set to the current web's id so the part resolves the list in the
                    // target site.
                    if (xElewebId != null)
                    {
                        string strWebId = string.Empty;
                        try
                        {
                            // The web's Id may not be loaded yet. Reading it then throws
                            // PropertyOrFieldNotInitializedException, and the catch loads it and
                            // reads it again.
                            strWebId = ctx.Web.Id.ToString();
                        }
                        catch (PropertyOrFieldNotInitializedException)
                        {
                            while (!utility.Success)
                            {
                                ctx.Load(ctx.Web, w => w.Id);
                                connect.ExecuteQuery(ctx);

                            }
                            utility.ResetRetryVariables();
                            strWebId = ctx.Web.Id.ToString();
                        }
                        if (!string.IsNullOrWhiteSpace(strWebId)) xElewebId.InnerText = strWebId;
                    }
                    // The whole edited document is serialised back, so ids rewritten above end up
                    // in the XML that gets imported.
                    webpartXml = xmlDocument.OuterXml;
                }
                else
                {
                    // For other parts, the id in ListName is replaced throughout the XML by the id
                    // of the list being restored.
                    webpartXml = ReplaceIDForNonListWebPart(webpartXml, currentListId);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return webpartXml;
        }

        /// <summary>
        /// Replaces old list id with current id for non-list webpart.
        /// </summary>
        /// <param name="webpartXml">Existing web part xml</param>
        /// <param name="currentListId">current list id</param>
        /// <returns>New webpart xml</returns>
        private string ReplaceIDForNonListWebPart(string webpartXml, string currentListId)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(webpartXml);

                // Looks for ListName as a direct child of the root first, then as a named property
                // under "properties".
                XmlElement xEleListName = xmlDocument.DocumentElement["ListName"];
                if (xEleListName != null)
                {
                    xEleListName = xmlDocument.DocumentElement["ListName"];
                }
                else
                {
                    // SelectNode may return null, and GetPropertyNode then returns null, so a part
                    // without ListName is returned unchanged.
                    XmlElement xmlElement = xmlDocument.DocumentElement;
                    XmlNode xNode = SelectNode(ref xmlElement, "properties");
                    xEleListName = GetPropertyNode(ref xNode, "name", "ListName") as XmlElement;
                }

                if (xEleListName != null)
                {
                    string oldListid = xEleListName.InnerText;
                    // The braces are stripped so the bare id matches wherever it appears; every
                    // match in the whole XML is replaced, ignoring case, taking the id as plain
                    // text. An empty ListName leaves the XML as it is.
                    if (oldListid.StartsWith("{"))
                    {
                        oldListid = oldListid.Substring(1);
                        if (oldListid.EndsWith("}"))
                        {
                            oldListid = oldListid.Substring(0, oldListid.Length - 1);
                        }
                    }
                    if (oldListid != string.Empty)
                        webpartXml = Regex.Replace(webpartXml, Regex.Escape(oldListid), currentListId, RegexOptions.IgnoreCase);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return webpartXml;
        }

        /// <summary>
        /// Gets the child node whose attribute has the given value
        /// </summary>
        /// <param name="xNode">Parent node</param>
        /// <param name="attrName">Attribute name</param>
        /// <param name="attrVal">Attribute value</param>
        /// <returns>Matching node, null otherwise</returns>
        private XmlNode GetPropertyNode(ref XmlNode xNode, string attrName, string attrVal)
        {
            XmlNode propertyNode = null;
            try
            {
                // Returns the first child whose given attribute equals the value, or null when the
                // parent is null or nothing matches.
                if (xNode != null)
                {
                    foreach (XmlNode childNode in xNode)
                    {
                        // Compares case-sensitively, reading the attribute from each child in
                        // document order.
                        if (childNode.Attributes[attrName].Value == attrVal)
                        {
                            propertyNode = childNode;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return propertyNode;
        }

        /// <summary>
        /// Searches the element and its descendants for a node with the given tag name
        /// </summary>
        /// <param name="xmlElement">Element to search</param>
        /// <param name="tagName">Tag name</param>
        /// <returns>Matching node</returns>
        private XmlNode SelectNode(ref XmlElement xmlElement, string tagName)
        {
            // Searches depth first in document order and returns the first node whose qualified
            // name equals tagName, or null when there is none.
            XmlNode currentNode = xmlElement;
            XmlNode foundNode = null;
            try
            {
                // A non-element child becomes null after the cast below. For null, this branch
                // returns null, so text and comment nodes end that path of the search.
                if (currentNode == null || currentNode.Name == tagName)
                {
                    foundNode = xmlElement;
                }
                else
                {
                    XmlElement childElement;
                    foreach (XmlNode childNode in currentNode.ChildNodes)
                    {
                        if (childNode != null)
                        {
                            childElement = childNode as XmlElement;
                            foundNode = SelectNode(ref childElement, tagName);
                            // The name check stops the search only on a real match; a null from
                            // one child lets the search go on to the next child.
                            if (foundNode != null && foundNode.Name == tagName)
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return foundNode;
        }

        /// <summary>
        /// Gets latest list id based on listtitle url and viewurl
        /// </summary>
        /// <param name="backupListId">Existing listid</param>
        /// <param name="listTitleUrl">list title url</param>
        /// <param name="viewUrl">view url</param>
        /// <param name="newViewID">Modified</param>
        /// <returns>Latest list id</returns>
        private string GetLatestListGuid(string backupListId, string listTitleUrl, string viewUrl, ref string newViewID)
        {
            // The backup id is returned unchanged when no target list has the given root folder
            // URL.
            string retListId = backupListId;
            try
            {
                // The list collection is loaded once and cached in listCol for later calls,
                // including ConcludeListAndItemRestore.
                if (listCol == null)
                {
                    while (!utility.Success)
                    {
                        listCol = ctx.Web.Lists;
                        LoadListCollection();
                        connect.ExecuteQuery(ctx);

                    }
                    utility.ResetRetryVariables();
                }
                // The server-relative root folder URL is compared exactly, including case.
                var includedList = listCol.FirstOrDefault(p => p.RootFolder.ServerRelativeUrl == listTitleUrl);
                if (includedList != null)
                {
                    retListId = includedList.Id.ToString();
                    // The view is matched by its server-relative URL. newViewID is left as passed
                    // in when no view matches.
                    var listView = includedList.Views;
                    var view = listView.FirstOrDefault(p => p.ServerRelativeUrl == viewUrl);
                    if (view != null)
                    {
                        newViewID = view.Id.ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retListId;
        }

        /// <summary>
        /// Gets latest list and default view id
        /// </summary>
        /// <param name="backupListId">Existing listid</param>
        /// <param name="listTitleUrl">list title url</param>
        /// <param name="viewId">default view</param>
        /// <returns>Latest list id</returns>
        private string GetLatestListGuid(string backupListId, string listTitleUrl, ref string viewId)
        {
            // Works like the four-argument overload but returns the target list's default view id
            // instead of matching a view by URL.
            string retListId = backupListId;
            try
            {
                if (listCol == null)
                {
                    while (!utility.Success)
                    {
                        listCol = ctx.Web.Lists;
                        LoadListCollection();
                        connect.ExecuteQuery(ctx);

                    }
                    utility.ResetRetryVariables();
                }
                var includedList = listCol.FirstOrDefault(p => p.RootFolder.ServerRelativeUrl == listTitleUrl);
                if (includedList != null)
                {
                    retListId = includedList.Id.ToString();
                    // viewId changes only when a list matches; otherwise the caller's value stays.
                    viewId = includedList.DefaultView.Id.ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retListId;
        }

        /// <summary>
        /// Remove whitespaces between two greater than and lesser than sign.
        /// </summary>
        /// <param name="pageContent">page content</param>
        /// <returns>return string</returns>
        private string RemoveSpace(string pageContent)
        {
            int pos = 0;
            bool isDone = false;
            try
            {
                do
                {
                    // For each '>' the text up to the next '<' is removed when it is made only of
                    // spaces and is at least two characters long; a single space is kept. Example:
                    // "<p>   </p>" becomes "<p></p>". Only this run is removed, so the same
                    // spaces inside text elsewhere on the page stay. With no later '<', the index
                    // is -1, the length check fails and the loop moves on; the loop ends when no
                    // '>' remains.
                    pos = pageContent.IndexOf('>', pos);
                    if (pos == -1)
                    {
                        isDone = true;
                    }
                    else
                    {
                        int posEndTag = pageContent.IndexOf('<', pos);
                        // Moving one past the '>' makes the removal start just after the tag. It
                        // also makes the next search begin after this '>', so the loop always
                        // moves forward.
                        pos = pos + 1;
                        if (posEndTag - pos > 1)
                        {
                            string strVal = pageContent.Substring(pos, posEndTag - pos);
                            if (strVal.All(p => p == ' '))
                            {
                                pageContent = pageContent.Remove(pos, strVal.Length);
                            }
                        }
                    }
                } while (isDone != true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return pageContent;
        }

        /// <summary>
        /// Gets the existing markup of a web part embedded in the page
        /// </summary>
        /// <param name="referenceID">Reference id of the web part</param>
        /// <param name="pageContent">page content</param>
        /// <returns>Return webpart text</returns>
        private string GetOldWebPartText(string referenceID, ref string pageContent)
        {
            string webPartText = string.Empty;
            try
            {
                // Only the first occurrence of the reference id counts. The wrapper is then found
                // by searching back from it for the nearest opening wpbox div.
                int pos = pageContent.IndexOf(referenceID);
                // When the id is absent, -1 is passed on and the result is an empty string.
                int startpos = pos > -1 ? pageContent.LastIndexOf("<div class=\"ms-rtestate-read ms-rte-wpbox\"", pos) : -1;

                webPartText = GetOldWebPartText(startpos, ref pageContent);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return webPartText;
        }

        /// <summary>
        /// Gets the existing markup of a web part starting at the given position
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="pageContent">page content</param>
        /// <returns>Return webpart text</returns>
        private string GetOldWebPartText(int index, ref string pageContent)
        {
            string webPartText = string.Empty;
            try
            {
                // An index of -1 means no wrapper start was found, so an empty string is returned.
                if (index > -1)
                {
                    // The text runs from the wrapper start through the first following
                    // "</div></div>". For example, start 10 and the marker at 50 give end 62 and a
                    // substring 52 characters long.
                    int endPos = pageContent.IndexOf("</div></div>", index);
                    if (endPos > -1)
                    {
                        endPos = endPos + "</div></div>".Length;
                        webPartText = pageContent.Substring(index, endPos - index);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return webPartText;
        }

        /// <summary>
        /// Gets replacement string for embedding new webpart
        /// </summary>
        /// <param name="wpGuid">webpartGuid</param>
        /// <returns>Return returns string</returns>
        private string GetEmbeddedWPString(Guid wpGuid)
        {
            // The GUID is formatted in its default hyphenated form and appears in the notify div's
            // class, in its "div_" id and in the hidden "vid_" div's id.
            return string.Format(@"<div class=""ms-rtestate-read ms-rte-wpbox"">
                                            <div class=""ms-rtestate-notify ms-rtegenerate-notify ms-rtestate-read {0}"" id=""div_{0}"">
                                            </div>
                                            <div id=""vid_{0}"" style=""display:none"">
                                            </div>
                                       </div>", wpGuid);
        }

        /// <summary>
        /// Gets folder based on forlder name
        /// </summary>
        /// <param name="parentFolder">parent folder</param>
        /// <param name="folderUrl">folder's url</param>
        /// <returns>Folder</returns>
        private Folder GetItemFolder(Folder parentFolder, string folderUrl)
        {
            // Tries the parent's direct child first. If the server reports it missing, every
            // subfolder is searched recursively, depth first.
            Folder desiredFolder = null;
            try
            {
                bool isFolderPresent = false;

                try
                {
                    Utility.DebugLog("GetItemFolder:: Folder url of the folder to be searched: \"" + folderUrl + "\"", false);
                    Utility.DebugLog("GetItemFolder:: Name of the folder where the search operation is carried out: \"" + parentFolder.Name + "\" relative url \"" + parentFolder.ServerRelativeUrl + "\"", false);

                    // Waits while the restore is paused before making the remote call.
                    run.WaitOne();


                    // IO and web errors are retried until RetryAttemptExceeded reports the limit.
                    // A ServerException, such as a missing folder, ends the loop and goes to the
                    // fallback search.
                    while (!utility.Success)
                    {
                        try
                        {
                            desiredFolder = parentFolder.Folders.GetByUrl(folderUrl);
                            ctx.Load(desiredFolder);
                            connect.ExecuteQuery(ctx);
                        }
                        catch (IOException ex)
                        {
                            if (utility.RetryAttemptExceeded(ex, true))
                                break;
                        }
                        catch (WebException ex)
                        {
                            if (utility.RetryAttemptExceeded(ex, true))
                                break;
                        }
                    }
                    utility.ResetRetryVariables();

                    // Reached after the loop ends, whether by success or by a break after too many
                    // retries.
                    isFolderPresent = true;
                    Utility.DebugLog("GetItemFolder:: Folder located.", true);
                }
                catch (ServerException)
                {
                    // Clearing desiredFolder makes the subfolder search below start empty.
                    Utility.DebugLog("GetItemFolder:: Folder not found.", false);
                    isFolderPresent = false;
                    desiredFolder = null;
                }
                if (!isFolderPresent)
                {
                    // The subfolders must be loaded before they can be enumerated.
                    while (!utility.Success)
                    {
                        ctx.Load(parentFolder.Folders);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    foreach (Folder tmpFolder in parentFolder.Folders)
                    {
                        run.WaitOne();
                        // Once a stop is requested, the remaining subfolders are skipped without
                        // being searched.
                        if (stopRestore) continue;
                        if (desiredFolder != null)
                            break;
                        // Recursion goes as deep as the folder tree, and the first hit in a
                        // subtree ends the search of later siblings.
                        desiredFolder = GetItemFolder(tmpFolder, folderUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return desiredFolder;
        }

    }
}
