/*
 * Restores a site's web-level settings from the backup entity webEntityGlobal. It reapplies the
 * theme from the design catalog, copies the title, description, master pages, navigation, search
 * configuration and UI flags onto ctx.Web, and then rewrites the root-folder pages. Client object
 * model calls are wrapped in loops that repeat until utility.Success is true, and
 * ResetRetryVariables is called after each loop before the next one starts. Root pages are written
 * through FrontPage RPC POSTs to author.dll, authenticated with an SPOIDCRL cookie cached in
 * authCookieValue. The run handle and the stopRestore flag are checked before any work starts and
 * again before each page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using System.Collections;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Net;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Metadata;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        #region Restore Web Properties

        /// <summary>
        /// Entry point for the web-level restore. Theme failures are recorded and swallowed so the
        /// remaining properties are still restored; any other failure is logged, recorded, resets
        /// the retry state and is rethrown to the caller.
        /// </summary>
        internal void RestoreWebProperties()
        {
            // Blocks until the shared run wait handle is signalled, so the restore cannot begin
            // while that handle is reset.
            run.WaitOne();

            try
            {
                // A stop requested before this point skips the whole web restore without raising
                // an error.
                if (!stopRestore)
                {
                    #region Theme
                    // The theme block has its own catch, which records Err_Web_Them and carries
                    // on, so an exception while reading or applying the theme never stops the
                    // property restore below.
                    try
                    {
                        LoadListCollection();

                        // Finds the design catalog by its root folder name "design"; if no list
                        // matches, null is passed on to GetListItemCollection.
                        List lstDesign = listCol.FirstOrDefault(p => p.RootFolder.Name == "design");

                        #region Log
                        Utility.DebugLog("RestoreWebProperties:: lstDesign" + (lstDesign != null ? " " : " NOT ") + "found", true);
                        #endregion

                        //Misc:: Users reported home sites looked different after they were restored and we found that the restore was not setting the theme of the site. 
                        GetListItemCollection(lstDesign, false, false, false);

                        // colorUrl, fontUrl and backImageUrl are fields read here as they stand;
                        // ApplyTheme parses its own parameter copies, so the fields themselves are
                        // left unchanged.
                        ApplyTheme(colorUrl, fontUrl, backImageUrl);
                    }
                    catch (Exception ex)
                    {
                        #region Log
                        Utility.DebugLog("RestoreWebProperties:: " + ex.Message + Environment.NewLine + "Stack Trace:: " + ex.StackTrace, true);
                        #endregion
                        RecordError("Unable to restore the sites theme.", ex.Message, ex.StackTrace, "Err_Web_Them", "");
                    }
                    #endregion

                    // web is the same ctx.Web object that later code reads, so the properties
                    // loaded below are what the WebTemplate check and the RPC service_name values
                    // use.
                    var web = ctx.Web;
                    #region Log
                    Utility.DebugLog("RestoreWebProperties:: Beginning the restoration of the Web properties.", true);
                    #endregion

                    #region Assign Web Permission Status

                    // Loads the web's properties and repeats the query until utility.Success is
                    // true; WebTemplate and ServerRelativeUrl loaded here are needed further down.
                    while (!utility.Success)
                    {
                        ctx.Load(web, w => w.AllowDesignerForCurrentUser,
                                      w => w.AllProperties,
                                      w => w.AllowMasterPageEditingForCurrentUser,
                                      w => w.AllowRevertFromTemplateForCurrentUser,
                                      w => w.AllowRssFeeds,
                                      w => w.AssociatedMemberGroup,
                                      w => w.AssociatedOwnerGroup,
                                      w => w.AssociatedVisitorGroup,
                                      w => w.AvailableContentTypes,
                                      w => w.AvailableFields,
                                      w => w.Created,
                                      w => w.Description,
                                      w => w.EffectiveBasePermissions,
                                      w => w.Features,
                                      w => w.Folders,
                                      w => w.HasUniqueRoleAssignments,
                                      w => w.Id,
                                      w => w.Language,
                                      w => w.LastItemModifiedDate,
                                      w => w.Lists,
                                      w => w.ListTemplates,
                                      w => w.Navigation,
                                      w => w.QuickLaunchEnabled,
                                      w => w.RecycleBinEnabled,
                                      w => w.RegionalSettings.TimeZone,
                                      w => w.RegionalSettings.LocaleId,
                                      w => w.RoleAssignments,
                                      w => w.RoleDefinitions,
                                      w => w.RootFolder,
                                      w => w.ServerRelativeUrl,
                                      w => w.ShowUrlStructureForCurrentUser,
                                      w => w.SiteGroups,
                                      w => w.SiteUserInfoList,
                                      w => w.SyndicationEnabled,
                                      w => w.WebTemplate,
                                      w => w.Title,
                                      w => w.TreeViewEnabled,
                                      w => w.UIVersion,
                                      w => w.UIVersionConfigurationEnabled,
                                      w => w.UserCustomActions,
                                      w => w.Webs,
                                      w => w.AllProperties
                                      );
                        connect.ExecuteQuery(ctx);
                    }
                    // Called after every retry loop so that the next loop starts from fresh retry
                    // state.
                    utility.ResetRetryVariables();

                    //Method to get Timezone
                    GetTimeZone();

                    // Copies the backed-up settings onto web, restores navigation and search
                    // configuration, and sends everything in one ExecuteQuery. If the loop
                    // repeats, all the assignments and both helper calls run again on each
                    // attempt.
                    while (!utility.Success)
                    {
                        web.CustomMasterUrl = webEntityGlobal.CustomMasterUrl;
                        web.Description = webEntityGlobal.Description;
                        web.MasterUrl = webEntityGlobal.MasterUrl;
                        web.QuickLaunchEnabled = webEntityGlobal.QuickLaunchedEnabled;
                        web.SyndicationEnabled = webEntityGlobal.SyndicationEnabled;
                        web.Title = webEntityGlobal.Title;
                        web.TreeViewEnabled = webEntityGlobal.TreeViewEnabled;
                        web.UIVersion = webEntityGlobal.UIVersion;
                        web.UIVersionConfigurationEnabled = webEntityGlobal.UIVersionConfigurationEnabled;
                        web.Update();

                        RestoreNavigation(ref web, webEntityGlobal.Navigation);

                        ImportSearchConfiguration(webEntityGlobal.SearchConfiguration);

                        web.Update();
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    #endregion

                    #region RestorePageContents
                    // Root pages are rewritten only when the lower-cased template name contains
                    // neither "blog" nor "projectsite"; for example, a template "BLOG" becomes
                    // "blog" and is skipped.
                    if (!ctx.Web.WebTemplate.ToLower().Contains("blog") && !ctx.Web.WebTemplate.ToLower().Contains("projectsite"))
                    {
                        // A null or empty PageContent array leaves nothing to write, so
                        // RestoreWebRootPages is not called.
                        if (webEntityGlobal.PageContent != null && webEntityGlobal.PageContent.Length > 0)
                            RestoreWebRootPages();
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                #region Log
                Utility.DebugLog("RestoreWebProperties:: " + ex.Message + Environment.NewLine + "Stack Trace:: " + ex.StackTrace, true);
                #endregion
                RecordError("Unable to add some of the WebProperties to the site.", ex.Message, ex.StackTrace, "Err_Web_Prop", "");
                // Retry state is reset before rethrowing because the exception may have left a
                // retry loop partway through.
                utility.ResetRetryVariables();
                throw;
            }
        }
        #endregion

        #region Apply Theme
        /// <summary>
        /// Applies the backed-up theme to ctx.Web. Each stored URL holds comma-separated parts, and
        /// only the second part, trimmed, is kept; for example, "a, /path/color" gives
        /// "/path/color". A non-blank value with no comma makes the [1] index throw, and that
        /// exception is logged and rethrown.
        /// </summary>
        private void ApplyTheme(string colorUrl, string fontUrl, string backImageUrl)
        {
            try
            {
                // A blank color becomes string.Empty, which triggers the fallback below; a blank
                // font or background becomes null instead.
                colorUrl = string.IsNullOrWhiteSpace(colorUrl) ? string.Empty : colorUrl.Split(new char[] { ',' })[1].Trim();
                fontUrl = string.IsNullOrWhiteSpace(fontUrl) ? null : fontUrl.Split(new char[] { ',' })[1].Trim();
                backImageUrl = string.IsNullOrWhiteSpace(backImageUrl) ? null : backImageUrl.Split(new char[] { ',' })[1].Trim();

                if (string.IsNullOrEmpty(colorUrl))
                {

                    // With no color in the backup, the catalog item displayed as "Office" supplies
                    // all three URLs. If no such item is in listListItemCollection, the empty
                    // color is passed on unchanged.
                    ListItem item = listListItemCollection.FirstOrDefault(p => p.DisplayName == "Office");

                    if (item != null)
                    {
                        // FieldValuesAsText has to be loaded and the query executed before the
                        // indexer can read ThemeUrl, FontSchemeUrl and ImageUrl.
                        while (!utility.Success)
                        {
                            ctx.Load(item, p => p.FieldValuesAsText);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();

                        colorUrl = item.FieldValuesAsText["ThemeUrl"];
                        fontUrl = item.FieldValuesAsText["FontSchemeUrl"];
                        backImageUrl = item.FieldValuesAsText["ImageUrl"];

                        colorUrl = string.IsNullOrWhiteSpace(colorUrl) ? string.Empty : colorUrl.Split(new char[] { ',' })[1].Trim();
                        fontUrl = string.IsNullOrWhiteSpace(fontUrl) ? null : fontUrl.Split(new char[] { ',' })[1].Trim();
                        backImageUrl = string.IsNullOrWhiteSpace(backImageUrl) ? null : backImageUrl.Split(new char[] { ',' })[1].Trim();
                    }
                }
                while (!utility.Success)
                {
                    // The final argument, false, is the shareGenerated flag of the client object
                    // model's Web.ApplyTheme.
                    ctx.Web.ApplyTheme(colorUrl, fontUrl, backImageUrl, false);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();
            } //try
            catch (Exception ex)
            {
                #region Log
                Utility.DebugLog("ApplyTheme:: Exception" + ex.Message + ex.StackTrace, true);
                #endregion
                // Rethrown so that the theme catch in RestoreWebProperties records the failure as
                // Err_Web_Them.
                throw;
            }
        }

        #endregion

        #region Restore Web Root Pages

        /// <summary>
        /// Writes each backed-up root page into the web's root folder and notes, for each one,
        /// whether a file with the same name already exists, so RestoreWebRootPage can move that
        /// file aside first.
        /// </summary>
        private void RestoreWebRootPages()
        {
            try
            {
                #region Check File Exists
                var webEntity = webEntityGlobal;

                var fileCollection = ctx.Web.RootFolder.Files;
                User userFromConnection = null;

                // The body sets utility.Success itself, so it runs once. Load only queues the file
                // collection and the ensured user on ctx, and this loop calls no ExecuteQuery.
                while (!utility.Success)
                {
                    ctx.Load(fileCollection);
                    // EnsureUser resolves the connection's login so its e-mail can be stamped as
                    // author and modifier when each page is put.
                    userFromConnection = ctx.Web.EnsureUser(metadataConnectionInfoEntity.User);
                    ctx.Load(userFromConnection);
                    LoadListCollection();
                    utility.Success = true;
                }

                utility.ResetRetryVariables();
                #endregion

                foreach (var pageEntity in webEntity.PageContent)
                {
                    // Waits on the run handle before each page. A stopRestore set partway through
                    // skips the remaining pages, although the loop still iterates over them.
                    run.WaitOne();

                    if (stopRestore == false)
                    {
                        #region RPD

                        // Names are compared with an exact, case-sensitive ==, so "Default.aspx"
                        // and "default.aspx" count as different files.
                        var fileExistsOnServer = fileCollection.FirstOrDefault
                            (p => p.Name == pageEntity.DocumentName) != null;

                        RestoreWebRootPage(pageEntity, userFromConnection, fileExistsOnServer);

                        #endregion
                    }
                }//foreach (PageEntity pageEntity in webEntity.PageContent)
            }
            catch (Exception ex)
            {
                #region Log
                Utility.DebugLog("RestoreWebRootPages::" + ex.Message + Environment.NewLine + "Stack Trace::" + ex.StackTrace, true);
                #endregion
                RecordError("Failed to upload some of the root Web files.", ex.Message, ex.StackTrace, "Err_Web_dft_Pgs", "");
                throw;
            }
        }

        #region New Methods to Restore root content
        /// <summary>
        /// Replaces one root page. An existing file is first renamed to a random-prefixed name,
        /// then the backed-up content is put under the original name, and the renamed copy is
        /// removed only after the put returns. A put that throws therefore leaves the old page
        /// under its new name.
        /// </summary>
        private void RestoreWebRootPage(PageEntity pageEntity, User currentUser, bool fileExistsOnServer)
        {
            try
            {
                Random random = new Random();
                // Example: if Next() returns 48213 and DocumentName is "home.aspx", the temporary
                // name is "48213home.aspx".
                string newName = random.Next().ToString().Replace("-", "") + pageEntity.DocumentName;

                // RenamePage receives names that are already encoded, while RemovePage below gets
                // the raw name and encodes it inside its own url_list.
                if (fileExistsOnServer)
                    RenamePage(Utility.GetEncodedString(pageEntity.DocumentName), Utility.GetEncodedString(newName));

                RestoreWebPage(pageEntity, currentUser);

                // When the root folder's welcome page equals this document, it is assigned again
                // and the folder updated, retrying until success.
                if (ctx.Web.RootFolder.WelcomePage == pageEntity.DocumentName)
                {
                    while (!utility.Success)
                    {
                        ctx.Web.RootFolder.WelcomePage = pageEntity.DocumentName;
                        ctx.Web.RootFolder.Update();
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                }

                if (fileExistsOnServer)
                    RemovePage(newName);
            }
            catch (Exception exc)
            {
                // Recorded here as Err_Web_RPD and rethrown, so RestoreWebRootPages also records
                // Err_Web_dft_Pgs for the same failure.
                RecordError("Failed to process the RPD flow.", exc.Message, exc.StackTrace, "Err_Web_RPD", "");
                throw;
            }
        }

        /// <summary>
        /// Moves a document within the web through a FrontPage RPC "move document" POST to
        /// author.dll. oldUrl and newUrl must arrive encoded because they are inserted into the
        /// form body as they are.
        /// </summary>
        private void RenamePage(string oldUrl, string newUrl)
        {
            string authEndpointURL = ctx.Url + "/_vti_bin/_vti_aut/author.dll";
            string method = Utility.GetEncodedString("move document:15.0.0.4420");
            string serviceName = Utility.GetEncodedString(ctx.Web.ServerRelativeUrl);
            string url_list = Utility.GetEncodedString("[]");

            // rpcCallString is a shared field that every RPC method here overwrites, so each
            // method rebuilds it before sending.
            rpcCallString = "method={0}&service_name={1}&oldUrl={2}&newUrl={3}&url_list={4}" +
                "&rename_option=findbacklinks&put_option=edit\n";

            // Replace turns every underscore in the finished body into %5f, including those in
            // parameter names; for example, "service_name=" is sent as "service%5fname=".
            rpcCallString = string.Format(rpcCallString, method, serviceName, oldUrl, newUrl, url_list).Replace("_", "%5f");

            while (!utility.Success)
            {
                HttpWebRequest httpWReq = WebRequest.Create(authEndpointURL) as HttpWebRequest;

                httpWReq.Method = "POST";
                httpWReq.Headers["Content"] = "application/x-vermeer-rpc";
                httpWReq.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-rpc";
                httpWReq.UserAgent = "FrontPage";
                httpWReq.UseDefaultCredentials = false;

                Uri authEndpoint = new Uri(ctx.Web.Url);

                // The cookie is fetched only when authCookieValue is empty, so a value obtained
                // once is reused by later RPC calls in this class.
                if (string.IsNullOrEmpty(authCookieValue))
                    authCookieValue = connect.GetAuthenticationCookie(ctx, authEndpoint);

                // No request is sent without a cookie value, and in that case this body does not
                // set utility.Success, so the loop goes round again.
                if (!string.IsNullOrEmpty(authCookieValue))
                {
                    httpWReq.CookieContainer = new CookieContainer();
                    httpWReq.CookieContainer.Add(new Cookie("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, authEndpoint.Authority));

                    using (Stream stream = httpWReq.GetRequestStream())
                    {
                        byte[] bSourceStream = System.Text.Encoding.UTF8.GetBytes(rpcCallString);
                        stream.Write(bSourceStream, 0, bSourceStream.Length);
                        stream.Close();

                        // GetResponse receives the message, error codes and arguments to report if
                        // the request fails; utility.Success is set only after it returns.
                        connect.GetResponse(httpWReq, "Failed to rename the doc: " + oldUrl,
                            "Err_Web_doc_Rnm", oldUrl, new string[] { "Err_Web_doc_Rnm", "Err_Restore_Put_Doc2" }, new string[] { oldUrl, Constants.retryCount.ToString() }, true);
                        utility.Success = true;
                    }
                }
            }
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// Deletes one document through a FrontPage RPC "remove documents" POST, wrapping the name
        /// as a one-item url_list; for example, "48213home.aspx" is sent as the encoded form of
        /// "[48213home.aspx]".
        /// </summary>
        private void RemovePage(string documentName)
        {
            // Unlike RenamePage, this body never sets utility.Success itself.
            while (!utility.Success)
            {
                string authEndpointURL = ctx.Url + "/_vti_bin/_vti_aut/author.dll";
                string method = Utility.GetEncodedString("remove documents:15.0.0.4420");
                string serviceName = Utility.GetEncodedString(ctx.Web.ServerRelativeUrl);
                string url_list = Utility.GetEncodedString("[" + documentName + "]");

                rpcCallString = "method={0}&service_name={1}&url_list={2}\n";

                rpcCallString = string.Format(rpcCallString, method, serviceName, url_list).Replace("_", "%5f");

                HttpWebRequest httpWReq = WebRequest.Create(authEndpointURL) as HttpWebRequest;

                httpWReq.Method = "POST";
                httpWReq.Headers["Content"] = "application/x-vermeer-urlencoded";
                httpWReq.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-urlencoded";
                httpWReq.UserAgent = "FrontPage";
                httpWReq.UseDefaultCredentials = false;

                Uri authEndpoint = new Uri(ctx.Web.Url);

                if (string.IsNullOrEmpty(authCookieValue))
                    authCookieValue = connect.GetAuthenticationCookie(ctx, authEndpoint);

                if (!string.IsNullOrEmpty(authCookieValue))
                {
                    httpWReq.CookieContainer = new CookieContainer();
                    httpWReq.CookieContainer.Add(new Cookie
                        ("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, authEndpoint.Authority));


                    using (Stream stream = httpWReq.GetRequestStream())
                    {
                        Byte[] bSourceStream = new System.Text.UTF8Encoding().GetBytes(rpcCallString);
                        stream.Write(bSourceStream, 0, bSourceStream.Length);
                        stream.Close();

                        connect.GetResponse(httpWReq, "Failed to remove the doc: " + documentName,
                            "Err_Web_doc_Rmv", documentName, new string[] { "Err_Web_doc_Rmv", "Err_Restore_Put_Doc2" }, new string[] { documentName, Constants.retryCount.ToString() }, true);
                    }
                }
            }
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// Uploads a page's backed-up content through a FrontPage RPC "put document" POST with
        /// put_option=overwrite. The request body is the encoded RPC line ending in a newline,
        /// followed directly by the raw UTF-8 page bytes.
        /// </summary>
        private void RestoreWebPage(PageEntity pageEntity, User currentUser)
        {
            while (!utility.Success)
            {
                // The content is passed through ReplaceListWebPartId and stored back on
                // pageEntity, so a retry runs it again on text that has already been processed.
                pageEntity.Content = ReplaceListWebPartId(pageEntity.Content);

                //Ready to write the document
                string authEndpointURL = ctx.Url + "/_vti_bin/_vti_aut/author.dll";
                string method = Utility.GetEncodedString("put document:15.0.0.4420");
                string serviceName = Utility.GetEncodedString(ctx.Web.ServerRelativeUrl);
                string putOption = "overwrite";
                // When a user is given, meta_info stamps its e-mail as both vti_modifiedby and
                // vti_author. The double "]]" closes the meta_info list and the document bracket
                // opened below; for "home.aspx" the value before encoding is
                // "[document_name=home.aspx;meta_info=[vti_modifiedby;SW|<e-mail>;vti_author;SW|<e-mail>]]".
                string modifiedBy = currentUser != null ? string.Format("[vti_modifiedby;SW|{0};vti_author;SW|{0}]]", currentUser.Email) : string.Empty;
                // The version comment records the current date in long date format.
                string comment = Utility.GetEncodedString("File restored on " + DateTime.Now.ToLongDateString());
                string document = !string.IsNullOrEmpty(modifiedBy) ? string.Format("[document_name={0};meta_info={1}", pageEntity.DocumentName, modifiedBy) :
                    string.Format("[document_name={0}", pageEntity.DocumentName);

                document = Utility.GetEncodedString(document);

                rpcCallString = "method={0}&service_name={1}&document={2}&put_option={3}&comment={4}" +
                    "&keep_checked_out=false\n";

                rpcCallString = string.Format(rpcCallString, method, serviceName, document, putOption, comment).Replace("_", "%5f");

                HttpWebRequest httpWReq = WebRequest.Create(authEndpointURL) as HttpWebRequest;

                httpWReq.Method = "POST";
                httpWReq.Headers["Content"] = "application/x-vermeer-urlencoded";
                httpWReq.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-urlencoded";
                // This request sends a browser user agent, while RenamePage and RemovePage send
                // "FrontPage".
                httpWReq.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                httpWReq.UseDefaultCredentials = false;

                Uri authEndpoint = new Uri(ctx.Web.Url);

                if (string.IsNullOrEmpty(authCookieValue))
                    authCookieValue = connect.GetAuthenticationCookie(ctx, authEndpoint);

                if (!string.IsNullOrEmpty(authCookieValue))
                {
                    httpWReq.CookieContainer = new CookieContainer();
                    httpWReq.CookieContainer.Add(new Cookie("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, authEndpoint.Authority));

                    // The RPC line is written first and the page bytes immediately after it, so
                    // that line's trailing "\n" is the only separator between the parameters and
                    // the document content.
                    using (Stream stream = httpWReq.GetRequestStream())
                    {
                        Byte[] bSourceStream = new System.Text.UTF8Encoding().GetBytes(rpcCallString);
                        Byte[] bPageContentStream = new System.Text.UTF8Encoding().GetBytes(pageEntity.Content);

                        stream.Write(bSourceStream, 0, bSourceStream.Length);

                        stream.Write(bPageContentStream, 0, bPageContentStream.Length);
                        stream.Close();

                        connect.GetResponse(httpWReq, "Failed to put the doc: " + pageEntity.DocumentName,
                            "Err_Web_doc_Put", pageEntity.DocumentName, new string[] { "Err_Web_doc_Put", "Err_Restore_Put_Doc2" }, new string[] { pageEntity.DocumentName, Constants.retryCount.ToString() }, true);
                    }
                }
            }
            utility.ResetRetryVariables();
        }
        #endregion

        #endregion
    }
}
