using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SeldaraSharePointOnlineEntities.Backup;
using System.Collections;
using Microsoft.SharePoint.Client;
using SeldaraSharePointOnlineEntities.Metadata;
using System.Threading;
using Microsoft.SharePoint.Client.WebParts;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using ContentType = SeldaraSharePointOnlineEntities.Backup.ContentTypeEntity;
using File = Microsoft.SharePoint.Client.File;
using Folder = Microsoft.SharePoint.Client.Folder;
using System.Security;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

namespace MiraRio
{
    /// <summary>
    /// Implements all the operations needs to perform restore operation
    /// </summary>
    internal partial class Restore : IDisposable
    {
        //This method checks for Key whether to restore or not restore
        private bool ValidateKey(string key)
        {
            try
            {
                switch (key)
                {
                    case "ID":
                    case "_HasCopyDestinations":
                    case "_CopySource":
                    case "Attachments":
                    case "_ModerationStatus":
                    case "InstanceID":
                    case "GUID":
                    case "WorkflowInstanceID":
                    case "UniqueId":
                    case "ScopeId":
                    case "ItemChildCount":
                    case "FolderChildCount":
                    case "FileLeafRef":
                    case "_Level":
                    case "ProgId":
                    case "AppAuthor":
                    case "Last_x0020_Modified":
                    case "Created_x0020_Date":
                    case "ContentTypeId":
                    case "Duration":
                    case "owshiddenversion":
                    case "Order":
                    case "_UIVersionString":
                    case "_UIVersion":
                    case "SyncClientId":
                    case "WorkflowVersion":
                    case "_IsCurrentVersion":
                    case "SortBehavior":
                    case "DiscussionTitleLookup":
                    case "ThreadIndex":
                    case "MessageId":
                    case "MyEditor":
                    case "LastReplyBy":
                    case "ParentItemEditor":
                    case "ParentFolderId":
                    case "AppEditor":
                    case "FileRef":
                    case "FileDirRef":
                    case "CategoryID":
                    case "NumComments":
                    case "LikesCount":
                    case "PostID":
                        return false;
                    default:
                        return true;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Upload the file on SharePoint online using RPC call
        /// </summary>
        /// <param name="CurrentWebUrl">Current web url where to upload</param>
        /// <param name="serviceName">The service name, similar to 'http://portal.example:9090/sites/TeamSite'</param>
        /// <param name="filePath">The document name, similar to '/Team Site/documents/RedirectPage.txt'</param>
        /// <param name="userDomainName">User domain name, can be empty</param>
        /// <param name="user">This will be self should be used for 'meta_info'</param>
        /// <param name="fileEntityBytes">File content</param>
        public void UploadFile(string CurrentWebUrl, string serviceName, string filePath, string userDomainName,
                                    string user, byte[] fileEntityBytes)
        {
            // Retries until utility.Success is set by connect.GetResponse. The retry state is
            // shared with the other retry loops in this class, so ResetRetryVariables must run
            // after each loop or the next loop would exit at once.
            while (!utility.Success)
            {
                //meta_info must be set to proper user name, else CreatedBy and Author value is set to user installing this web part
                string metaInfo = string.Format("[vti_modifiedby;SW|{0};vti_author;SW|{0}]]", user);

                // The legacy FrontPage RPC endpoint is used so the author and editor can be sent
                // in meta_info in the same request as the content.
                string RPCUrl = CurrentWebUrl + "/_vti_bin/_vti_aut/author.dll";

                string method = Utility.GetEncodedString("put document:15.0.0.4420");

                // The RPC service name must start with a slash. A leading slash is added when it
                // is missing, then the value is encoded; serviceName itself stays as given, so a
                // retry encodes the same name.
                string encodedServiceName = (!serviceName.StartsWith("/")) ? Utility.GetEncodedString("/" + serviceName)
                                                                           : Utility.GetEncodedString(serviceName);
                string putOption = "overwrite";

                string comment = Utility.GetEncodedString("File uploaded using RPC call");

                // The document name is relative to the service, so a leading slash is removed. For
                // example, "/Shared Documents/a.txt" becomes "Shared Documents/a.txt".
                filePath = filePath.StartsWith("/") ? filePath.Substring(1): filePath;

                string documentName = string.Format("[document_name={0};meta_info={1}", filePath, metaInfo);

                documentName = Utility.GetEncodedString(documentName);

                //Before performing upload and setting properties for the source document, 
                //RPC expecting the properties it has to set, so the string should be formatted as below
                rpcCallString = "method={0}&service_name={1}&document={2}&put_option={3}&comment={4}&keep_checked_out=true\n";
                // After formatting, every underscore is replaced with %5f. The whole header,
                // including names such as service_name and put_option, therefore reaches the
                // endpoint percent-encoded.
                rpcCallString = string.Format(rpcCallString, method, encodedServiceName, documentName, putOption, comment).Replace("_", "%5f");

                HttpWebRequest webRequest = WebRequest.Create(RPCUrl) as HttpWebRequest;
                webRequest.Method = "POST";
                // author.dll expects the vermeer content type in both the Content-Type header and
                // the X-Vermeer-Content-Type header. The FrontPage user agent is set as well.
                webRequest.ContentType = "application/x-vermeer-urlencoded";
                webRequest.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-urlencoded";
                webRequest.UserAgent = "FrontPage";
                webRequest.KeepAlive = false;

                // Both timeouts are infinite (-1), because large uploads are written synchronously
                // and may take longer than the default limits.
                webRequest.Timeout = -1;
                webRequest.ReadWriteTimeout = -1;

                Uri uriSiteUrl = new Uri(ctx.Web.Url);
                // The authentication cookie is fetched once and then reused by every later upload
                // on this instance.
                if (string.IsNullOrEmpty(authCookieValue))
                {
                    authCookieValue = connect.GetAuthenticationCookie(ctx, uriSiteUrl);
                }
                // When no cookie can be obtained, nothing is sent and Success stays unchanged, so
                // the loop runs again and asks for a cookie again.
                if (!string.IsNullOrEmpty(authCookieValue))
                {
                    webRequest.CookieContainer = new CookieContainer();
                    // TrimStart takes a set of characters, not a prefix. It removes any leading
                    // run of the characters in "SPOIDCRL=", not only that exact text.
                    webRequest.CookieContainer.Add(new Cookie                    (
                        "FedAuth",
                        authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()),
                        string.Empty,
                        uriSiteUrl.Authority
                        )
                    );

                    // The body is the RPC header line ending in "\n", followed directly by the raw
                    // file bytes. The header must be written first.
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        //At first write the rpcCallString to Stream 
                        byte[] postData = Encoding.UTF8.GetBytes(rpcCallString);
                        requestStream.Write(postData, 0, postData.Length);

                        //File is written to the stream

                        int chunkSize = 2 * 1024 * 1024;
                        int contentSize = fileEntityBytes.Length;
                        //If the content is more then chunk then divide the content
                        int remainderSize;
                        // The content is written in 2 MB chunks, followed by any remainder. For
                        // example, 5 MB gives two full chunks (fullChunkCount = 2) and then a 1 MB
                        // tail at offset 4 MB. An empty file writes only the header.
                        int fullChunkCount = Math.DivRem(fileEntityBytes.Length, chunkSize , out remainderSize);
                        for (int i = 0; i < fullChunkCount; ++i)
                        {
                            requestStream.Write(fileEntityBytes, chunkSize * i, chunkSize);
                        }
                        if (remainderSize > 0)
                        {
                            requestStream.Write(fileEntityBytes, chunkSize * fullChunkCount, remainderSize);
                        }
                        
                        postData = null;
                        //This is synchronous call
                        connect.GetResponse(webRequest, "Failed to put/Upload the document: " + filePath, "Err_Restore_Put_Doc", filePath, new string[] { "Err_Restore_Put_Doc", "Err_Restore_Put_Doc2" }, new string[] { filePath, Constants.retryCount.ToString() }, true);
                    }
                }
            }
            // Clears the retry state so that the next retry loop starts fresh.
            utility.ResetRetryVariables();
        }

        /// <summary>
        /// Gets response after uploading file
        /// </summary>
        /// <param name="webRequest"></param>
        private void GotResponse(HttpWebRequest webRequest)
        {
            WebResponse webResponse = webRequest.GetResponse();
            using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
            {
                string responseString = string.Empty;
                responseString = sr.ReadToEnd();
                byte[] response = Encoding.UTF8.GetBytes(responseString);
                sr.Close();
                webResponse.Close();
                // Any response that lacks the success marker line is treated as a failure, and the
                // entire response body becomes the exception message.
                if (responseString.IndexOf("\n<p>message=successfully") < 0)
                {
                    throw new Exception(responseString);
                }
            }
        }

        private void gotAsyncResponse(IAsyncResult asynchronousResult)
        {
            try
            {
                string responseString = string.Empty;
                HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;

                // End the operation
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);

                // Display the content.
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    // This reader takes a second GetResponseStream call on the same response. Both
                    // are closed together before the response is closed.
                    using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                    {
                        responseString = sr.ReadToEnd();
                        byte[] response = Encoding.UTF8.GetBytes(responseString);
                        responseStream.Close();
                        sr.Close();
                    }
                    webResponse.Close();

                    // Uses the same success check as GotResponse: the body must contain
                    // "\n<p>message=successfully".
                    if (responseString.IndexOf("\n<p>message=successfully") < 0)
                    {
                        throw new Exception(responseString);
                    }                    
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the list item object from list object
        /// </summary>
        /// <param name="listItemEntityId">id of list item</param>
        /// <param name="listItemCreateDate">list item create date</param>
        /// <returns>list item object</returns>
        private ListItem GetExistingItem(string listItemEntityId, string listItemCreateDate)
        {
            // When the site time zone has not been resolved yet, the overload that takes the
            // connection and context is used. Otherwise the cached time zone is passed in.
            if (spTimeZone == null)
            {
                return Utility.GetCurrentListItem(listListItemCollection, listItemEntityId, listItemCreateDate, connect, ctx);
            }
            else
            {
                return Utility.GetCurrentListItem(listListItemCollection, listItemEntityId, listItemCreateDate, spTimeZone );
            }
        }

        /// <summary>
        /// Returns true if provided targerUrl is site root, else returns false
        /// </summary>
        /// <param name="targetUrl"></param>
        /// <returns></returns>
        private bool CheckTargetUrlForRootUrl(string targetUrl)
        {
            var targetUrlSplit = targetUrl.Split('/');

            //Condition check 1: if there are only 3 elements in array obtained after splitting, and the target url provided is 
            //not empty or Null, then it means that it is a root url, return true
            //Example: http://portal.example/
            //Example: http://portal.example
            if (targetUrlSplit.Length == 3 || targetUrlSplit.Length == 4 && targetUrlSplit[3] == string.Empty)
            {
                return true;
            }
            return false;
        }

        private void ClearFolderCollectionMemory()
        {
            if(lstFolders != null)
                lstFolders.Clear();
        }

        /// <summary>
        /// Clear the web reference from memory
        /// </summary>
        internal void ClearWebReference()
        {
            listCol = null;
            fieldCollection = null;
        }


        /// <summary>
        /// Get the root url from given url
        /// </summary>
        /// <param name="strTargetUrl"></param>
        /// <returns></returns>
        private string GetRootUrl(string strTargetUrl)
        {
            int index = -1;
            try
            {
                // The first '/' is the one in "://". Adding 2 skips both slashes, so the next '/'
                // found is the one that ends the host.
                int startSlashIndexPostAuthority = strTargetUrl.IndexOf('/');

                /* For future reference: Because there are two slashes in '//', the couunt of slash is incremented by 2*/
                startSlashIndexPostAuthority += 2;

                index = strTargetUrl.IndexOf('/', startSlashIndexPostAuthority);
            }
            catch (Exception)
            {
                throw;
            }
            strTargetUrl = (index != -1) ? strTargetUrl.Substring(0, index + 1) : strTargetUrl;
            return strTargetUrl;
        }

        /// <summary>
        /// Create new folder on default documents lirary
        /// </summary>
        /// <param name="parentFolder">parent folder object</param>
        /// <param name="relativePath">relative path of the folder</param>
        /// <returns>Folder object</returns>
        private Folder CreateFolder(Folder parentFolder, string relativePath)
        {
            // Note: it's assumed that the parent folder already exists.
            string[] relativePathNodes = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // relativePath must contain at least one non-empty segment. Otherwise
            // relativePathNodes[0] throws.
            string nextParentFolder = relativePathNodes[0];

            Folder newFolder = parentFolder.Folders.Add(nextParentFolder);

            Utility.DebugLog("CreateFolder:: adding " + nextParentFolder + " to " + parentFolder.ServerRelativeUrl, true);

            while (!utility.Success)
            {
                ctx.Load(newFolder);
                connect.ExecuteQuery(ctx);
            }
            utility.ResetRetryVariables();

            // Creates one level per call and then recurses on the remaining path. For example,
            // "a/b/c" creates "a", and then "b/c" is created under it.
            if (relativePathNodes.Length > 1)
            {
                var tail = string.Join("/", relativePathNodes, 1, relativePathNodes.Length - 1);
                return CreateFolder(newFolder, tail);
            }
            return newFolder;
        }

        /// <summary>
        /// Get client context for SharePoint
        /// </summary>
        /// <param name="url">site url for which to get client context object</param>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <param name="domain"></param>
        private void GetClientContext(string url, string userName, string pwd, string domain)
        {

            if (connect == null)
                connect = new Connect(utility, userName, pwd, domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            try
            {
                if (ctx == null)
                {
                    //create new url object
                    ctx = connect.ConnectToSharePoint(url, ctx);
                }
                else
                {
                    string existingUrl = ctx.Url;
                    // A trailing slash on either URL is ignored when comparing, so the context is
                    // only reconnected when the site really differs. An empty URL would throw on
                    // the index here.
                    if (existingUrl[existingUrl.Length - 1] == '/')
                    {
                        existingUrl = existingUrl.Substring(0, existingUrl.Length - 1);
                    }
                    string targetUrl = url;
                    if (targetUrl[targetUrl.Length - 1] == '/')
                    {
                        targetUrl = targetUrl.Substring(0, targetUrl.Length - 1);
                    }
                    if (existingUrl != targetUrl)
                    {
                        ctx = connect.ConnectToSharePoint(url, ctx);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get client context for SharePoint
        /// </summary>
        /// <param name="url">site url for which to get client context object</param>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <param name="domain"></param>
        ///  <param name="_ctx"></param>
        private void GetClientContext(string url, string userName, string pwd, string domain, ref ClientContext _ctx)
        {

            if (connect == null)
                connect = new Connect(utility, userName, pwd, domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            try
            {
                if (_ctx == null)
                {
                    //create new url object
                    _ctx = connect.ConnectToSharePoint(url, _ctx);
                }
                else
                {
                    // Unlike the overload above, this is an exact string comparison, so a
                    // difference only in the trailing slash causes a reconnect.
                    if (_ctx.Url != url)
                    {
                        _ctx = connect.ConnectToSharePoint(url, _ctx);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get the nth index of provided character from given string
        /// </summary>
        /// <param name="str">string</param>
        /// <param name="index">which nth occurance of character needs to be identified</param>
        /// <param name="delimeter">character</param>
        /// <returns>index of character</returns>
        private int GetNthIndex(string str, int index, char delimeter)
        {
            int count = 0, i = 0;
            try
            {
                int found;
                // Returns the index of the index-th delimiter. When there are fewer occurrences,
                // it returns one past the last delimiter found, or 0 if there are none. For
                // example, GetNthIndex("a/b/c", 2, '/') returns 3.
                while ((found = str.IndexOf(delimeter, i)) > -1)
                {
                    count++;
                    i = found;
                    if (count == index)
                        break;
                    i++;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return i;
        }

        /// <summary>
        /// Convert SP date time to UTC date time
        /// </summary>
        /// <param name="date">date time</param>
        /// <returns>UTC date time</returns>
        private DateTime ConvertDateTimeToUTC(DateTime date)
        {
            if (spTimeZone == null)
            {
                return Utility.ConvertDateTimeToUTC(connect, ctx, date);
            }
            else
            {
                return Utility.ConvertDateTimeToUTC(date, spTimeZone);
            }
        }

        /// <summary>
        /// Get the time zone information from given site
        /// </summary>
        private void GetTimeZone()
        {
            try
            {
                // The site URL is recorded together with the time zone, so the cached spTimeZone
                // can be tied to the site it came from.
                spTimeZoneSiteUrl = ctx.Url;

                //Load the time zone
                spTimeZone = Utility.GetTimeZoneFromSystem(ctx.Web.RegionalSettings.TimeZone.Description);

                // Sets the thread culture to the site locale, so that later date and number
                // parsing on this thread follows the target site.
                System.Threading.Thread.CurrentThread.CurrentCulture = Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Record the unexpected errror
        /// </summary>
        /// <param name="customMessage">Input message as string</param>
        /// <param name="defaultMessage">Default error message</param>
        /// <param name="stackTrace">Stack trace of the error object</param>
        /// <param name="resourceKey">Resource key as string</param>
        private void RecordError(string customMessage, string defaultMessage, string stackTrace, string resourceKey, string resourceKeyAdd = "")
        {
            try
            {
                utility.RecordError(customMessage, defaultMessage, stackTrace, resourceKey, resourceKeyAdd);
            }
            catch (Exception ex)
            {
                // If recording the error fails, the utility records a fixed message once.
                utility.RecordError("Failed to report an unexpected error.", ex.Message, ex.StackTrace, "Err_Restore_Err", "");
                throw;
            }
        }

        /// <summary>
        /// Record the unexpected errror
        /// </summary>
        /// <param name="customMessage">Input message as string</param>
        /// <param name="defaultMessage">Default error message</param>
        /// <param name="stackTrace">Stack trace of the error object</param>
        /// <param name="resourceKey">Resource key as string</param>
        private void RecordError(string customMessage, string defaultMessage, string stackTrace, string[] resourceKey, string[] resourceKeyAdd)
        {
            try
            {
                utility.RecordError(customMessage, defaultMessage, stackTrace, resourceKey, resourceKeyAdd);
            }
            catch (Exception ex)
            {
                utility.RecordError("Failed to report an unexpected error.", ex.Message, ex.StackTrace, "Err_Restore_Err", "");
                throw ex;
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            if(connect != null)
                connect.Dispose();
            if (ctx != null)
                ctx.Dispose();
            // run is disposed unconditionally, so it must not be null when Dispose is called.
            run.Dispose();
        }
        #endregion

        /// <summary>
        /// Restore site column
        /// </summary>
        /// <param name="lstFieldEntity">list of field entities that are part of metadata object</param>
        internal void RestoreSiteColumn(IFieldEntity[] lstFieldEntity)
        {
            try
            {
                if (connect == null)
                {
                    connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
                }
                // run acts as a pause gate. Each WaitOne blocks while the restore is paused, so
                // that pausing takes effect between steps.
                run.WaitOne();
                GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain);

                int i = 0;

                // Each tuple holds the web id, its context, and a flag. The flag is true only for
                // the root web context added below. This list caches every web already loaded, so
                // each parent is connected at most once.
                List<Tuple<string, ClientContext, bool>> addedClientContexts = new List<Tuple<string, ClientContext, bool>>();

                if (ctx != null)
                {
                    if (lstFieldEntity.Length > 0)
                    {
                        var web = ctx.Web;
                        fieldCollection = web.AvailableFields;

                        while (!utility.Success)
                        {
                            //Load the web object
                            ctx.Load(web);
                            ctx.Load(ctx.Web.AvailableFields, af => af.SchemaXml);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();

                        var webTuple = new Tuple<string, ClientContext, bool>(web.Id.ToString(), ctx, false);
                        addedClientContexts.Add(webTuple);

                        foreach (FieldEntity fEntity in lstFieldEntity) // Loop through field entity
                        {
                            run.WaitOne();
                            if (!stopRestore)
                            {
                                //Check sitecolumn present on the web
                                if ((from field in fieldCollection where field.InternalName == fEntity.FieldName select field).FirstOrDefault() == null)
                                {
                                    string webId = string.Empty;
                                    // The value is read from the SourceID attribute of the field
                                    // schema. The 10 added to the index is the length of the text
                                    // SourceID=" itself. If the attribute is missing, IndexOf
                                    // returns -1 and the column is taken as one of the current web.
                                    int startIndex = fEntity.SchemaXML.IndexOf("SourceID=\"") + 10;//10 is the number of chars
                                    webId = startIndex < 10 ? web.Id.ToString() : fEntity.SchemaXML.Substring(startIndex, fEntity.SchemaXML.IndexOf('"', startIndex) - startIndex);

                                    // A SourceID that is a URL rather than a GUID is routed to the
                                    // root web, which is loaded once and then reused through the
                                    // true flag.
                                    if (webId.IndexOf("http") > -1)
                                    {
                                        Tuple<string, ClientContext, bool> rootWebTuple = addedClientContexts.Find(t => t.Item3);

                                        if (rootWebTuple != null)
                                        {
                                            run.WaitOne(); 
                                            UploadSiteColumn(rootWebTuple, fEntity.SchemaXML);
                                            i++;
                                        }
                                        else
                                        {
                                            run.WaitOne(); 

                                            //Extracted the root url since we are only interested in root url
                                            string rootUrl = GetRootUrl(metadataConnectionInfoEntity.TargetUrl);

                                            //Get the parent objects
                                            ClientContext _ctx = null;
                                            GetClientContext(rootUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, ref _ctx);

                                            if (_ctx != null)
                                            {
                                                Web forWeb = _ctx.Web;

                                                //Load the web object
                                                while (!utility.Success)
                                                {
                                                    _ctx.Load(_ctx.Web);
                                                    _ctx.Load(_ctx.Web.AvailableFields, af => af.SchemaXml);
                                                    connect.ExecuteQuery(_ctx);
                                                }
                                                utility.ResetRetryVariables();

                                                var newWeb = new Tuple<string, ClientContext, bool>(forWeb.Id.ToString(), _ctx, true);
                                                addedClientContexts.Add(newWeb);

                                                UploadSiteColumn(newWeb, fEntity.SchemaXML);
                                                i++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        run.WaitOne(); 

                                        // A SourceID that is not a URL must parse as a GUID.
                                        // Otherwise this constructor throws and the restore of the
                                        // remaining columns stops.
                                        Guid guid = new Guid(webId);
                                        if (web.Id == guid)
                                        {
                                            UploadSiteColumn(addedClientContexts.Find(t => t.Item1 == web.Id.ToString()), fEntity.SchemaXML);
                                            i++;
                                        }
                                        else
                                        {
                                            bool fieldFound = false;
                                            MetadataConnectionInfoEntity _metadataConnectionInfoEntity = metadataConnectionInfoEntity;
                                            var potentialFieldOrigin = addedClientContexts.Find(t => t.Item1 == guid.ToString());

                                            if (potentialFieldOrigin == null)
                                            {
                                                // Walks up the parent webs one at a time, caching
                                                // each one, until the web whose id matches SourceID
                                                // is found. The walk also stops when the web flagged
                                                // true is reached or no parent is returned. In those
                                                // cases the column is not restored.
                                                while (true)
                                                {
                                                    run.WaitOne(); 
                                                    potentialFieldOrigin = GetClientContextWebParent(ref _metadataConnectionInfoEntity);
                                                    if (potentialFieldOrigin != null)
                                                    {
                                                        //Add the new tuple item in addedClientContexts
                                                        addedClientContexts.Add(potentialFieldOrigin);

                                                        if (potentialFieldOrigin.Item1 == guid.ToString())
                                                        {
                                                            fieldFound = true;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            if (potentialFieldOrigin.Item3)
                                                                break;
                                                            else
                                                                continue;
                                                        }
                                                    }
                                                    else
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                // The SourceID web is already in addedClientContexts.
                                                fieldFound = true;
                                            }

                                            if (fieldFound)
                                            {
                                                run.WaitOne(); 
                                                UploadSiteColumn(potentialFieldOrigin, fEntity.SchemaXML);
                                                i++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Upload files on server path
        /// </summary>
        /// <param name="strFilePath">File path</param>
        /// <param name="strServerRelativeUrl">server relative url</param>
        private void UploadFile(string strFilePath, string strServerRelativeUrl)
        {
            // The whole file is read into memory before it is sent. SaveBinaryDirect overwrites
            // any file already at that URL.
            byte[] bytesContentTypeFile = System.IO.File.ReadAllBytes(strFilePath);
            using (MemoryStream stream = new MemoryStream(bytesContentTypeFile))
            {
                File.SaveBinaryDirect(ctx, strServerRelativeUrl, stream, true);
            }
        }

        private Tuple<string, ClientContext> GetClientContextContentTypesRoot(MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            Tuple<string, ClientContext> t = null;
            try
            {
                run.WaitOne(); 
                ClientContext ctx = null;
                GetClientContext(metadataConnectionInfoEntity.TargetUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, ref ctx);

                if (ctx != null)
                {
                    Microsoft.SharePoint.Client.Web web = ctx.Web;
                    ContentTypeCollection cTypeCol = web.ContentTypes;

                    while (!utility.Success)
                    {
                        // Only ServerRelativeUrl is loaded on the web, together with the full
                        // content type collection, for the caller to use.
                        ctx.Load(web, p => p.ServerRelativeUrl);
                        ctx.Load(cTypeCol);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    t = new Tuple<string, ClientContext>(web.ServerRelativeUrl, ctx);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return t;
        }

        private bool IsListItemLoadingRequired(string itemServerRelativeUrl)
        {
            // Returns true when nothing has been loaded yet, or when the cached items already come
            // from the same folder as the requested item.
            if (
                (listListItemCollection == null) || 
                (listListItemCollection.Count > 0 && listListItemCollection[0]["FileDirRef"].ToString() == itemServerRelativeUrl)
                )
                return true;
            else
                return false;
        }

        private void ExecuteWithRetryTEST(Action action)
        {
            int retryCount = 0;


            // Calls the action exactly twice and catches nothing.
            while (retryCount < 2)
            {
                retryCount++;
                action.Invoke();
            }
        }

        // NOTE: Doesn't port complex properties.  Just complete copy
        public static T DeepCopy<T>(T other)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The value must be marked serializable. The copy is produced by serializing it to
                // memory and deserializing it back.
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, other);
                ms.Position = 0;
                return (T)formatter.Deserialize(ms);
            }
        }

        private void AddDummyWebPartTest(FileCollection fileCol)
        {
            string webPartXml = System.IO.File.ReadAllText(@"C:\Users\demo\Desktop\Blog Tools.webpart");

            var file = fileCol[2];
            LimitedWebPartManager wpm = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
            var webparts = wpm.WebParts;

            WebPartDefinition webPartDef = wpm.ImportWebPart(webPartXml);

            WebPartDefinition newWebPart = wpm.AddWebPart(webPartDef.WebPart, "Top Zone", 0);
            ctx.Load(newWebPart, w => w.Id);
            connect.ExecuteQuery(ctx);
        }

        private static bool IsParentTuple(Tuple<string, ClientContext, bool> t)
        {
            return t.Item3;
        }

        private static bool IsRootTuple(Tuple<string, ClientContext, bool> t)
        {
            return t.Item3;
        }
    }
}
