/*
 * Runs SharePoint Online operations against fixed sites. It reads web part markup through the
 * WebPartPages SOAP service, exports and imports search configuration through the client object
 * model, pushes a document through a FrontPage RPC call, and replays saved file versions into a
 * document library. GetClientContext fills the shared ctx field, and the entry points call it
 * first, because the SOAP and RPC helpers read ctx.Credentials to mint a FedAuth cookie. The RPC
 * upload is split across TestFileUpload, gotRequestStream and gotResponse. TestFileUpload stores
 * the request line in rpcCallString and the body in newFileData, and the callbacks read those
 * fields later on thread-pool threads, so a second upload started before the first finishes would
 * overwrite them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SeldaraSharePointOnlineEntities.Backup;
using Microsoft.SharePoint.Client;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Microsoft.SharePoint.Client.Search.Portability;
using Microsoft.SharePoint.Client.Search.Administration;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.SharePoint.Client.WebParts;

namespace MiraRio
{
    public class Test
    {
        #region Private Fields

        /// <summary>
        /// Created by GetClientContext on its first call and reused afterwards, so it keeps the
        /// credentials of that first call even when later calls pass other user names.
        /// </summary>
        private Connect connect;
        /// <summary>
        /// Request line for the RPC upload; TestFileUpload fills it and gotRequestStream writes it
        /// as UTF-8 ahead of the document bytes.
        /// </summary>
        private string rpcCallString = string.Empty;
        private Utility utility = new Utility();
        /// <summary>
        /// Shared context; GetClientContext replaces it only when it is null or its Url differs
        /// from the requested one, so calls with the same URL reuse the cached context.
        /// </summary>
        internal ClientContext ctx;
        /// <summary>
        /// Document body for the RPC upload, written directly after rpcCallString in the same
        /// request body.
        /// </summary>
        private byte[] newFileData;

        #endregion

        /// <summary>
        /// Calls GetWebPart2 on the site's WebPartPages.asmx for one web part on a page and returns
        /// the text content of the SOAP response; storageKey and storage are passed through
        /// unchanged apart from XML escaping.
        /// </summary>
        private string GetWebPartsWS(ClientContext ctx, string pageServerRelativeUrl, string storageKey, string storage)
        {
            string webPartsString = string.Empty;
            string webUrl = ctx.Web.Url;
            string getWebPartsUrl = webUrl + "/_vti_bin/WebPartPages.asmx";

            StringBuilder webPartsSoapXml = new StringBuilder();
            webPartsSoapXml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            webPartsSoapXml.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");

            #region SOAPENV:BODY
            // GetCompleteUrl joins the web URL with the server-relative page path; every value
            // placed in the body is XML-escaped so characters such as & or < cannot break the
            // envelope.
            string url = Utility.GetCompleteUrl(ctx.Web.Url, pageServerRelativeUrl);
            webPartsSoapXml.Append(String.Format("<soap:Body><GetWebPart2 xmlns=\"{0}\"><pageurl>{1}</pageurl><storageKey>{2}</storageKey><storage>{3}</storage><behavior>Version3</behavior></GetWebPart2></soap:Body>", "http://microsoft.com/sharepoint/webpartpages", System.Security.SecurityElement.Escape(url), System.Security.SecurityElement.Escape(storageKey), System.Security.SecurityElement.Escape(storage)));
            #endregion

            webPartsSoapXml.Append("</soap:Envelope>");
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)(WebRequest.Create(getWebPartsUrl));

                #region  WebRequest
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                // The SOAPAction header names the same operation as the body, GetWebPart2, wrapped
                // in quotes as SOAP 1.1 requires.
                webRequest.Headers.Add("SOAPAction", "\"" + "http://microsoft.com/sharepoint/webpartpages" + "/GetWebPart2" + "\"");
                webRequest.UseDefaultCredentials = false;

                Uri baseUri = new Uri(webUrl);
                // The cast requires the context to have been built with
                // SharePointOnlineCredentials; any other credential type fails here. The service
                // is called over raw HTTP, so the authentication cookie is attached by hand as
                // FedAuth for the site's host.
                SharePointOnlineCredentials customCredential = (SharePointOnlineCredentials)ctx.Credentials;
                string cookieString = customCredential.GetAuthenticationCookie(baseUri);
                webRequest.CookieContainer = new System.Net.CookieContainer();
                webRequest.CookieContainer.Add(new Cookie("FedAuth", cookieString.TrimStart("SPOIDCRL=".ToCharArray()), String.Empty, baseUri.Authority));

                // The writer is closed before GetResponse so the whole envelope is flushed to the
                // request stream first.
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(requestStream))
                    {
                        writer.Write(webPartsSoapXml.ToString());
                    }
                }

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(responseStream);
                        // InnerText joins every text node under the envelope, so markup carried as
                        // escaped text in the result element comes back unescaped; a missing or
                        // empty root leaves the result empty.
                        if (doc.DocumentElement != null && doc.DocumentElement.InnerText.Length > 0)
                        {
                            webPartsString = doc.DocumentElement.InnerText;
                        }
                    }
                }
                #endregion

            }
            catch
            {
                throw;
            }
            // A failed request is thrown to the caller, so an empty string means no web parts.
            return webPartsString;
        }

        /// <summary>
        /// Exports the search configuration as an XML string; a null context or a blank result
        /// gives an empty string, and server errors are rethrown.
        /// </summary>
        internal string ExportSearchConfiguration(ClientContext ctx)
        {
            string searchConfig = string.Empty;
            try
            {
                if (ctx != null)
                {
                    SearchConfigurationPortability searchConfiguration = new SearchConfigurationPortability(ctx);
                    // SPSite scopes the export to the site collection, while
                    // ImportSearchConfiguration uses SPWeb, so exported settings are applied to
                    // the context's web rather than back to the site collection.
                    SearchObjectOwner owner = new SearchObjectOwner(ctx, SearchObjectLevel.SPSite);
                    ClientResult<string> exportResult = searchConfiguration.ExportSearchConfiguration(owner);
                    // The ClientResult holds no value until this round trip completes, so Value is
                    // read only after it.
                    ctx.ExecuteQuery();

                    if (exportResult != null && !string.IsNullOrWhiteSpace(exportResult.Value))
                    {
                        searchConfig = exportResult.Value;
                    }
                }
            }
            catch
            {
                throw;
            }
            return searchConfig;
        }

        /// <summary>
        /// Imports the given configuration at web level; there is no null check on ctx, and the
        /// import is queued and only sent by ExecuteQuery, where any server error surfaces.
        /// </summary>
        internal void ImportSearchConfiguration(ClientContext ctx, string searchConfiguration)
        {
            try
            {
                SearchConfigurationPortability searchConfigPortability = new SearchConfigurationPortability(ctx);
                SearchObjectOwner owner = new SearchObjectOwner(ctx, SearchObjectLevel.SPWeb);
                searchConfigPortability.ImportSearchConfiguration(owner, searchConfiguration);
                ctx.ExecuteQuery();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Fetches the whole web part page for the third file in the web's root folder through
        /// GetWebPartPage and returns the text of the SOAP response.
        /// </summary>
        private string GetWebPartPageWS(ClientContext ctx)
        {
            FileCollection files = ctx.Web.RootFolder.Files;
            // The loads go through this.ctx while ExecuteQuery runs on the parameter, so this
            // works only when both are the same context, as when TestFileUpload passes the field.
            this.ctx.Load(ctx.Web.RootFolder);
            this.ctx.Load(files);
            ctx.ExecuteQuery();
            string webPartsString = string.Empty;
            string webUrl = ctx.Web.Url;
            string getWebPartsUrl = webUrl + "/_vti_bin/WebPartPages.asmx";

            // Index 2 requires the root folder to hold at least three files; with fewer the
            // indexer throws, and which page is picked depends on the order the server returns.
            string pageServerRelativeUrl = files[2].ServerRelativeUrl;

            StringBuilder webPartsSoapXml = new StringBuilder();
            webPartsSoapXml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            webPartsSoapXml.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");

            #region SOAPENV:BODY
            // documentName carries the escaped server-relative URL of that file.
            webPartsSoapXml.Append(String.Format("<soap:Body><GetWebPartPage xmlns=\"http://microsoft.com/sharepoint/webpartpages\"><documentName>{0}</documentName><behavior>Version3</behavior></GetWebPartPage></soap:Body>", System.Security.SecurityElement.Escape(pageServerRelativeUrl)));
            #endregion

            webPartsSoapXml.Append("</soap:Envelope>");
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)(WebRequest.Create(getWebPartsUrl));

                #region  WebRequest
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                // Unlike the GetWebPart2 request, this one also sends the FrontPage user agent.
                webRequest.Headers.Add("SOAPAction", "\"" + "http://microsoft.com/sharepoint/webpartpages" + "/GetWebPartPage" + "\"");
                webRequest.UseDefaultCredentials = false;
                webRequest.UserAgent = "FrontPage";
                Uri baseUri = new Uri(webUrl);
                SharePointOnlineCredentials customCredential = (SharePointOnlineCredentials)ctx.Credentials;
                string cookieString = customCredential.GetAuthenticationCookie(baseUri);
                webRequest.CookieContainer = new System.Net.CookieContainer();
                webRequest.CookieContainer.Add(new Cookie("FedAuth", cookieString.TrimStart("SPOIDCRL=".ToCharArray()), String.Empty, baseUri.Authority));

                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(requestStream))
                    {
                        writer.Write(webPartsSoapXml.ToString());
                    }
                }

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(responseStream);
                        // As in GetWebPartsWS, the joined text of the response is returned, or an
                        // empty string when there is none.
                        if (doc.DocumentElement != null && doc.DocumentElement.InnerText.Length > 0)
                        {
                            webPartsString = doc.DocumentElement.InnerText;
                        }
                    }
                }
                #endregion

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return webPartsString;
        }

        /// <summary>
        /// Saves the root-folder page markup to disk, reads it back as the upload body and posts it
        /// to author.dll with a put document RPC so it is stored as default.aspx with the given
        /// author metadata. Sending and the response are handled by the callbacks, so this method
        /// returns before the upload finishes.
        /// </summary>
        public void TestFileUpload()
        {
            string url = "https://tenant.sharepoint.example/teams/teamsite/prjsite-org1";
            GetClientContext(url, "user@tenant.example", "<password>", "", false);
            Connect connect = new Connect(utility, "user@tenant.example", "<password>", "", false, string.Empty, string.Empty, string.Empty);
            Web web = ctx.Web;
            ListCollection oLists = ctx.Web.Lists;
            ctx.Load(web);
            ctx.Load(oLists);
            ctx.ExecuteQuery();

            #region METAINFO FILE DATA RETRIEVAL
            // GetWebPartPageWS needs ctx from GetClientContext above, and it also loads the root
            // folder files that the next line indexes.
            string rawValue = GetWebPartPageWS(ctx);

            // Files[2] is readable here only because GetWebPartPageWS loaded the collection; the
            // saved file takes that page's name, so the path matches the page fetched.
            string path = @"C:\PROJECTS\BACKUPSET\" + ctx.Web.RootFolder.Files[2].Name;

            // WriteAllText writes UTF-8 without a byte order mark, so the bytes read back are
            // exactly the UTF-8 form of the response text.
            System.IO.File.WriteAllText(path, rawValue);
            #endregion

            FileEntity fileEntity = new FileEntity();
            using (FileStream fs = System.IO.File.OpenRead(path))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, (int)fs.Length);
                fileEntity.Data = bytes;
                fs.Flush();
                fs.Dispose();
            }
            newFileData = new byte[fileEntity.Data.Length];
            // newFileData must be set before BeginGetRequestStream, because gotRequestStream
            // appends it after the RPC line.
            newFileData = fileEntity.Data;
            Stream backupStream = new MemoryStream(fileEntity.Data);

            string uploadUrl = url + "/_vti_bin/_vti_aut/author.dll";

            // Each value is encoded with GetEncodedString before joining, so separators inside
            // values cannot be read as parameter breaks.
            string method = GetEncodedString("put document:15.0.0.4420");
            string servicePath = GetEncodedString("/teams/teamsite/prjsite-org1");
            string putOption = "overwrite";
            // meta_info holds name;type|value pairs, and its second closing bracket closes the
            // [document_name= bracket opened in the document string below.
            string metaInfo = "[vti_modifiedby;SW|Jane Doe;vti_author;SW|Jane Doe]]";
            string comment = GetEncodedString("File uploaded using RPC call");
            // Before encoding, the value reads [document_name=default.aspx;meta_info=[...]];
            // encoding then turns the brackets, semicolons, '=', '|' and '.' into percent escapes.
            string document = string.Format("[document_name={0};meta_info={1}", "default.aspx", metaInfo);
            document = GetEncodedString(document);
            // The trailing newline separates the URL-encoded parameters from the raw document
            // bytes that follow in the body.
            rpcCallString = "method={0}&service_name={1}&document={2}&put_option={3}&comment={4}&keep_checked_out=false\n";
            rpcCallString = string.Format(rpcCallString, method, servicePath, document, putOption, comment);
            // This also escapes underscores in the parameter names, so service_name becomes
            // service%5fname; the values were already encoded and hold no bare underscores.
            rpcCallString = rpcCallString.Replace("_", "%5f");
            HttpWebRequest request = (WebRequest.Create(uploadUrl) as HttpWebRequest);
            request.Method = "POST";
            // Both headers declare the vermeer URL-encoded body format used by the RPC endpoint.
            request.Headers["Content"] = "application/x-vermeer-urlencoded";
            request.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-urlencoded";
            request.UserAgent = "FrontPage";
            request.UseDefaultCredentials = false;
            Uri baseUri = new Uri(ctx.Web.Url);
            // The same cookie handling as the SOAP helpers applies, with the same requirement on
            // the credential type.
            SharePointOnlineCredentials customCredential = (SharePointOnlineCredentials)ctx.Credentials;
            string cookieString = customCredential.GetAuthenticationCookie(baseUri);
            request.CookieContainer = new System.Net.CookieContainer();
            request.CookieContainer.Add(new Cookie("FedAuth", cookieString.TrimStart("SPOIDCRL=".ToCharArray()),
                String.Empty, baseUri.Authority));

            // Returns at once; gotRequestStream receives the request through AsyncState and runs
            // later on a thread-pool thread.
            request.BeginGetRequestStream(new AsyncCallback(gotRequestStream), request);
        }

        /// <summary>
        /// Writes the body as the UTF-8 RPC line followed directly by newFileData, then starts
        /// reading the response; both fields must already hold this upload's values.
        /// </summary>
        private void gotRequestStream(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream requestStream = webRequest.EndGetRequestStream(asynchronousResult);
                // With a 40-byte RPC line and a 1,000-byte document the body is 1,040 bytes, and
                // the document starts right after the newline.
                List<byte> arrByte = new List<byte>();
                arrByte.AddRange(Encoding.UTF8.GetBytes(rpcCallString));
                arrByte.AddRange(newFileData);
                byte[] byteArray = arrByte.ToArray();
                requestStream.Write(byteArray, 0, byteArray.Length);
                // Closing the request stream ends the body before the response is requested.
                requestStream.Close();

                webRequest.BeginGetResponse(new AsyncCallback(gotResponse), webRequest);
            }
            catch (Exception ex)
            {
                // This runs on a thread-pool callback, where an exception left unhandled ends the
                // process, so the failure is recorded instead.
                utility.RecordError("Failed to upload the document.", ex.Message, ex.StackTrace, "Err_Restore_Put_Doc", string.Empty);
            }
        }

        /// <summary>
        /// Reads the RPC reply, treats any reply without the success marker as an error, then sets
        /// the publishing content and layout fields of a fixed page through the shared ctx.
        /// </summary>
        private void gotResponse(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);

                Stream responseStream = webResponse.GetResponseStream();

                StreamReader streamReader = new System.IO.StreamReader(webResponse.GetResponseStream());
                string responseData = streamReader.ReadToEnd();
                Encoding.UTF8.GetBytes(responseData);
                responseStream.Close();
                streamReader.Close();
                webResponse.Close();

                // The RPC service answers with an HTML body. Success is detected only by this
                // marker, and any other reply is recorded as an error carrying the full text.
                if ((responseData.IndexOf("\n<p>message=successfully")) < 0)
                {
                    throw new Exception(responseData);
                }

                string path = @"C:\PROJECTS\BACKUPSET\PublishingPageLibrary_20140307023056\Lists\25f4eaa7-f80f-4079-8091-f9661de3895a_Pages\13_ListItems.data.xml";

                FileEntity fileEntity = new FileEntity();
                using (FileStream fs = System.IO.File.OpenRead(path))
                {
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);
                    fileEntity.Data = bytes;
                    fs.Flush();
                    fs.Dispose();
                }
                // Loading the item and file in one ExecuteQuery fetches the list item behind the
                // page so its fields can be set.
                Microsoft.SharePoint.Client.File file = ctx.Web.GetFileByServerRelativeUrl("/sites/publishing/Pages/Page2.aspx");
                ListItem itm = file.ListItemAllFields;
                ctx.Load(itm);
                ctx.Load(file);
                // This runs on the callback thread and uses the shared ctx set before the upload
                // started.
                ctx.ExecuteQuery();
                // The same identifier appears in the class, the div_ id and the vid_ id, so an
                // edit to one must be made to all three.
                itm["PublishingPageContent"] = "<p>Top of page</p><div class=\"ms-rtestate-read ms-rte-wpbox\"><div class=\"ms-rtestate-notify ms-rtestate-read 6c6e4524-c654-4314-97af-1b9f447f9686\" id=\"div_6c6e4524-c654-4314-97af-1b9f447f9686\"></div>" +
                                                        "<div id=\"vid_6c6e4524-c654-4314-97af-1b9f447f9686\" style=\"display&#58;none;\"></div></div><p>\u200B</p>";
                itm["PublishingPageLayout"] = "http://www.microsoft.com/publishing?DisconnectedPublishingPage=true, https://tenant.sharepoint.example/sites/publishing/_catalogs/masterpage/BlankWebPartPage.aspx";
                // Update only queues the change; the following ExecuteQuery commits both fields in
                // one request.
                itm.Update();
                ctx.ExecuteQuery();

            }
            catch (Exception ex)
            {
                // As in gotRequestStream, an exception thrown on this callback would end the
                // process, so the failure is recorded instead.
                utility.RecordError("Failed to upload the document.", ex.Message, ex.StackTrace, "Err_Restore_Put_Doc", string.Empty);
            }
        }

        /// <summary>
        /// Returns encoded string since encoding is required to retreive special characters
        /// </summary>
        /// <param name="SourceString"></param>
        /// <returns></returns>
        private string GetEncodedString(string SourceString)
        {
            // Null and empty strings come back unchanged. UrlEncode leaves '.' and '_' alone and
            // turns spaces into '+', so the Replace calls finish the job: 'a_b.aspx' becomes
            // 'a%5fb%2easpx'.
            if (!String.IsNullOrEmpty(SourceString))
            {
                string encodedString = HttpUtility.UrlEncode(SourceString).Replace(".", "%2e").Replace("_", "%5f");
                return encodedString;
            }
            return SourceString;
        }

        /// <summary>
        /// Replays five saved versions of one workbook into a document library. The first is added
        /// as a new file with versioning off, then versioning is switched on and each later version
        /// is written over it with SaveBinary, so each later save can become a new version.
        /// </summary>
        public void TestTest()
        {
            Microsoft.SharePoint.Client.File newFile = null;
            string url = "https://tenant.sharepoint.example/teams/teamsite/teamsiteorg2";
            GetClientContext(url, "user@tenant.example", "<password>", "", false);
            Connect connect = new Connect(utility, "user@tenant.example", "<password>", "", false, string.Empty, string.Empty, string.Empty);
            Web web = ctx.Web;
            ListCollection oLists = ctx.Web.Lists;
            ctx.Load(web);
            ctx.Load(oLists);
            ctx.ExecuteQuery();
            List docLibList = oLists.GetByTitle("My Document Library");
            // Versioning stays off until the first version has been written and its dates set; it
            // is switched back on in the i == 0 branch.
            docLibList.EnableVersioning = false;
            ListItemCreationInformation listItemCreation = new ListItemCreationInformation();
            listItemCreation.FolderUrl = "/teams/teamsite/teamsiteorg2/My Document Library";

            listItemCreation.LeafName = "MyExcel.xlsx";

            // AddItem creates an item for the file name; after the first upload this reference is
            // replaced by newFile.ListItemAllFields, which the later iterations save through.
            ListItem docLibListAddedItem = docLibList.AddItem(listItemCreation);

            docLibList.Update();

            connect.ExecuteQuery(ctx);
            // The loop order sets the version order: the suffixed files go first in ascending
            // order and the unsuffixed file last, so it ends up as the current content.
            for (int i = 0; i < 5; i++)
            {
                string path = string.Empty;
                switch (i)
                {
                    case 0:
                        path = @"C:\PROJECTS\BACKUPSET\My Document Library_20140228015727\Lists\a2077330-a931-4116-aa41-4b26d78a8912_My Document Library\My Document Library\MyExcel.xlsx_512.library";
                        break;
                    case 1:
                        path = @"C:\PROJECTS\BACKUPSET\My Document Library_20140228015727\Lists\a2077330-a931-4116-aa41-4b26d78a8912_My Document Library\My Document Library\MyExcel.xlsx_1024.library";
                        break;
                    case 2:
                        path = @"C:\PROJECTS\BACKUPSET\My Document Library_20140228015727\Lists\a2077330-a931-4116-aa41-4b26d78a8912_My Document Library\My Document Library\MyExcel.xlsx_1536.library";
                        break;
                    case 3:
                        path = @"C:\PROJECTS\BACKUPSET\My Document Library_20140228015727\Lists\a2077330-a931-4116-aa41-4b26d78a8912_My Document Library\My Document Library\MyExcel.xlsx_2048.library";
                        break;
                    case 4:
                        path = @"C:\PROJECTS\BACKUPSET\My Document Library_20140228015727\Lists\a2077330-a931-4116-aa41-4b26d78a8912_My Document Library\My Document Library\MyExcel.xlsx.library";
                        break;
                }

                FileEntity fileEntity = new FileEntity();
                using (FileStream fs = System.IO.File.OpenRead(path))
                {
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);
                    fileEntity.Data = bytes;
                    fs.Flush();
                    fs.Dispose();
                }
                MemoryStream backupStream = new MemoryStream(fileEntity.Data);

                if (i == 0)
                {
                    FileCreationInformation fileCreation = new FileCreationInformation();
                    fileCreation.ContentStream = backupStream;
                    fileCreation.Overwrite = true;
                    // Overwrite lets the add replace any file already at this URL.
                    fileCreation.Url = "https://tenant.sharepoint.example/teams/teamsite/teamsiteorg2/My Document Library/MyExcel.xlsx";

                    newFile = docLibList.RootFolder.Files.Add(fileCreation);

                    connect.ExecuteQuery(ctx);

                    docLibListAddedItem = newFile.ListItemAllFields;
                    ctx.Load(docLibListAddedItem);
                    // Every version gets the same Created and Modified values, set here through
                    // the item and in later iterations through FieldValues.
                    docLibListAddedItem["Created"] = Utility.UnixTimeStampToDateTime("1392978540000");
                    docLibListAddedItem["Modified"] = Utility.UnixTimeStampToDateTime("1393390680000");
                    docLibListAddedItem.Update();

                    docLibList.EnableVersioning = true;
                    docLibList.Update();
                    connect.ExecuteQuery(ctx);


                }
                else
                {
                    try
                    {
                        // SaveBinary writes the new content to the existing file and applies
                        // FieldValues in the same call, with the same dates as the first version.
                        FileSaveBinaryInformation saveInformation = new FileSaveBinaryInformation();
                        saveInformation.Content = backupStream.ToArray();
                        saveInformation.FieldValues = new Dictionary<string, object>();
                        saveInformation.FieldValues["Created"] = Utility.UnixTimeStampToDateTime("1392978540000");
                        saveInformation.FieldValues["Modified"] = Utility.UnixTimeStampToDateTime("1393390680000");

                        // docLibListAddedItem.File is the file added in the first iteration, so
                        // this branch depends on i == 0 having run first.
                        docLibListAddedItem.File.SaveBinary(saveInformation);
                        connect.ExecuteQuery(ctx);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

            }


        }

        /// <summary>
        /// Points ctx at url, connecting only when there is no context yet or its Url differs. The
        /// comparison is an exact string match, so a trailing slash or different casing forces a
        /// new connection. Failures are recorded through utility and rethrown with the original
        /// stack.
        /// </summary>
        private void GetClientContext(string url, string userName, string pwd, string domain, bool useProxy)
        {
            if (connect == null)
            {
                connect = new Connect(utility, userName, pwd, domain, useProxy, string.Empty, string.Empty, string.Empty);
            }
            try
            {

                if (ctx == null)
                {
                    ctx = connect.ConnectToSharePoint(url, ctx);
                }
                else if (ctx.Url != url)
                {
                    ctx = connect.ConnectToSharePoint(url, ctx);
                }
            }
            catch (Exception ex)
            {
                string exceptionString = Environment.NewLine + ex.Message + " Stack trace: " + ex.StackTrace + Environment.NewLine;
                utility.RecordError("Unknown Error.", ex.Message, ex.StackTrace, "Err_Restore_List_Constrct", string.Empty);
                throw;
            }
        }

        /// <summary>
        /// Opens the fixed site and loads the web, its lists and the field collection of the list
        /// titled City into local variables; nothing is returned.
        /// </summary>
        private void TestLookup()
        {
            string url = "https://tenant.sharepoint.example/teams/teamsite/teamsiteorg2";
            GetClientContext(url, "user@tenant.example", "<password>", "", false);
            Connect connect = new Connect(utility, "user@tenant.example", "<password>", "", false, string.Empty, string.Empty, string.Empty);
            Web web = ctx.Web;
            ListCollection oLists = ctx.Web.Lists;
            ctx.Load(web);
            ctx.Load(oLists);
            ctx.ExecuteQuery();
            // GetByTitle does not check the title itself; a missing list shows up as an exception
            // from the following ExecuteQuery.
            List cityList = oLists.GetByTitle("City");
            FieldCollection cityFields = cityList.Fields;
            ctx.Load(cityFields);
            ctx.ExecuteQuery();
        }
    }
}
