/*
 * Wraps SharePoint Online client calls that read a tenant's site collections, webs, lists and list
 * items and turns the results into the Live entity types the program works with. One Connect
 * instance is held in a field and carries the admin and browse contexts. ConnectToSharePointAdmin,
 * GetAllowedUsers and GetSiteCollection each replace that instance. GetLiveWebs, GetLiveLists and
 * GetLiveListItems reuse it and reconnect only when asked for a different site URL. Tenant-wide
 * listing needs ConnectToSharePointAdmin first, because it builds the Tenant object from the admin
 * context. Dates are converted to UTC with a time zone cached per site URL and then to Unix
 * timestamps, and each connect or listing method records failures through Utility.RecordError
 * before rethrowing.
 */
namespace MiraRio
{
    using SeldaraSharePointOnlineEntities.Live;
    using Microsoft.Online.SharePoint.TenantAdministration;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management.Automation;
    using System.Net;
    using System.Threading;
    
    /// <summary>
    /// Provides access to SharePoint live entities.
    /// </summary>
    public class GetLiveInfo : IDisposable
    {        
        /// <summary>
        /// The proxy settings are only stored here, and they are handed unchanged to every Connect
        /// this class creates.
        /// </summary>
        private string proxyUrl = string.Empty;
        private string proxyUserName = string.Empty;
        private string proxyPassword = string.Empty;
        private bool useProxy = false;
        private Utility utility;
        /// <summary>
        /// This is the current connection. ConnectToSharePointAdmin, GetAllowedUsers and
        /// GetSiteCollection replace it, and every other method reads it, so one of those three
        /// must run before any listing call.
        /// </summary>
        private Connect connect = null;
        /// <summary>
        /// The admin URL as it stands after the ref call into Connect.ConnectToSharePointAdmin.
        /// GetSiteCollections passes it to the My Site lookup.
        /// </summary>
        private string adminUrl = string.Empty;
        /// <summary>
        /// Built from the admin context and used both for tenant site paging and for SetSiteAdmin
        /// on My Sites. It stays null until ConnectToSharePointAdmin gets past its creation.
        /// </summary>
        Tenant tenant = null;
        /// <summary>
        /// This field and the next cache one site's time zone. spTimeZoneSiteUrl holds the context
        /// URL the zone was read from, and the listing methods call GetTimeZone again whenever the
        /// live context URL differs. While spTimeZone is null, ConvertDateTimeToUTC falls back to
        /// Utility's context-based conversion.
        /// </summary>
        private string spTimeZoneSiteUrl = string.Empty;
        private TimeZoneInfo spTimeZone = null;
        
        /// <summary>
        /// Stores the caller's Utility and the proxy settings; no connection is made until one of
        /// the connect methods runs.
        /// </summary>
        public GetLiveInfo(Utility utility, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword)
        {
            try
            {               
                this.utility = utility;
                this.useProxy = useProxy;
                this.proxyUrl = proxyUrl;
                this.proxyUserName = proxyUserName;
                this.proxyPassword = proxyPassword;
            }
            catch (Exception ex) 
            {
                throw ex;
            }
        }
        #region connection management
        /// <summary>
        /// Connects to the SharePoint tenant.
        /// </summary>
        /// <param name="url">URL of the SP tenant.</param>
        /// <param name="userName">UserName for connectivity.</param>
        /// <param name="password">Password to be used for connectivity.</param>
        /// <param name="domain">Domain of the username provided.</param>
        /// <returns>True, if successfully connected.</returns>       
        internal bool ConnectToSharePointAdmin(string url, string userName, string password, string domain)
        {
            bool bResult = false;
            try
            {                
                // A fresh Connect replaces any earlier one, so later listing calls go through this
                // admin connection.
                connect = new Connect(utility, userName, password, domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
                // The url is passed by ref, and whatever value it holds afterwards is the one kept
                // as adminUrl.
                bResult = connect.ConnectToSharePointAdmin(ref url, userName, password, domain);
                adminUrl = url;
                // The Tenant is bound to the admin context and a query runs at once, so connection
                // problems are raised inside this method's catch.
                tenant = new Tenant(connect.adminCtx);
                connect.ExecuteQuery(connect.adminCtx);
                // Utility's retry state is reset after each successful query, a pattern followed
                // throughout this class.
                utility.ResetRetryVariables();
                // The result is true whenever every step above completes; failures leave only
                // through the rethrown exception.
                bResult = true;
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to connect to the SharePoint-Admin.", ex.Message, ex.StackTrace, "Err_Connect_Admn", "");
                utility.ResetRetryVariables();
                throw;
            }
            return bResult;
        }
        
        /// <summary>
        /// Connects the SharePoint and Gets the imformation about the users
        /// </summary>
        /// <param name="targetSiteUrl"></param>
        /// <returns></returns>
        internal string[] GetAllowedUsers(string adminSiteUrl, string userName, string password, string domain, string targetSiteUrl)
        {
            string[] users = null;
            try
            {
                // Connect to the SharePoint using the credentials passed by the user
                connect = new Connect(utility, userName, password, domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
                // Connect performs the lookup itself and its result is passed through unchanged.
                // This new connection stays in the field for later calls.
                users = connect.GetAllowedUsers(ref adminSiteUrl, userName, password, domain, targetSiteUrl);
                utility.ResetRetryVariables();
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to get list of allowed users.", ex.Message, ex.StackTrace, "Err_Get_Users", "");
                utility.ResetRetryVariables();
                throw;
            }
            return users;
        }
        
        /// <summary>
        /// Gets the SiteCollection entity.
        /// </summary>
        /// <param name="url">URL of the SiteCollection.</param>
        /// <param name="userName">UserName for connectivity.</param>
        /// <param name="password">Password to be used for connectivity.</param>
        /// <param name="domain">Domain of the username provided.</param>
        /// <returns>SiteCollectionEntity.</returns>
        internal LiveSiteEntity GetSiteCollection(string url, string userName, string password, string domain)
        {
            LiveSiteEntity site = null;

            try
            {
                Utility.DebugLog("GetSiteCollection:: url " + url, true);
                // InitializeConnect returns a browse connection for the https form of url and
                // replaces the field, so later GetLive* calls compare against this site's URL.
                connect = InitializeConnect(url, utility, userName, password, domain);
                // If no live context was created, site stays null and null is returned.
                if (connect.liveCtx != null)
                {
                    Site scSite = connect.liveCtx.Site;
                    Web scRootWeb = connect.liveCtx.Site.RootWeb;
                    // The site and the selected root-web properties are queued together and
                    // fetched in one round trip.
                    connect.liveCtx.Load(scSite);
                    connect.liveCtx.Load(scRootWeb, rw => rw.Description, rw => rw.Title, rw => rw.ServerRelativeUrl);
                    connect.ExecuteQuery(connect.liveCtx);
                    utility.ResetRetryVariables();
                    String httpsUrl = scSite.Url.Contains("http:") ? scSite.Url.Replace("http:", "https:") : scSite.Url;
                    site = new LiveSiteEntity();
                    site.SiteURL = httpsUrl;
                    site.SiteName = scRootWeb.Title;
                    site.CompatibilityLevel = scSite.CompatibilityLevel;
                    // The root web entity takes the root web's own title and server-relative URL
                    // and is flagged IsRootWeb.
                    LiveWebEntity webEntity = new LiveWebEntity();
                    webEntity.IsRootWeb = true;
                    webEntity.ServerRelativeURL = scRootWeb.ServerRelativeUrl;
                    webEntity.SiteURL = httpsUrl;
                    webEntity.Title = scRootWeb.Title;

                    // Subsites
                    // WON'T TRAVERSE SUBSITES OF SITE COLLECTION, TRAVERSE CALLS DO IT.
                    site.LiveWebEntity = webEntity;
                }
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to load the SiteCollection.", ex.Message, ex.StackTrace, "Err_Connect_Sc", "");
                utility.ResetRetryVariables();
                throw;
            }
            return site;
        }

        /// <summary>
        /// Gets the SiteCollection entity array.
        /// </summary>
        /// <returns>SiteCollectionEntity array.</returns>
        internal LiveSiteEntity[] GetSiteCollections()
        {
            Utility.DebugLog("GetSiteCollections:: from SharePoint Admin Center ", true);
            // Tenant sites are collected first, and My Sites are appended after the paging loop.
            List<LiveSiteEntity> outSites = new List<LiveSiteEntity>();
            try
            {
                // Without a Tenant the paging is skipped, though the My Site lookup below still
                // runs and reads the connect field.
                if (tenant != null)
                {
                    // GetSiteProperties(startIndex, true) includes detail and returns one batch
                    // of sites; each batch gives the index the next one starts at, -1 after the
                    // last.
                    int startIndex = 0;
                    do
                    {
                        // Each batch is loaded through connect.adminCtx, so connect must still be
                        // the connection that created tenant; GetAllowedUsers and
                        // GetSiteCollection would replace it.
                        SPOSitePropertiesEnumerable iterator = tenant.GetSiteProperties(startIndex, true);
                        utility.ResetRetryVariables();
                        connect.adminCtx.Load(iterator);
                        connect.ExecuteQuery(connect.adminCtx);
                        utility.ResetRetryVariables();
                        // An empty batch adds nothing but still supplies the next start index.
                        if (iterator != null && iterator.Count > 0)
                        {
                            Utility.DebugLog("GetSiteCollections:: sites found " + iterator.Count, true);
                            foreach (SiteProperties site in iterator)
                            {
                                // This is the same http-to-https rewrite as in GetSiteCollection.
                                String httpsUrl = site.Url.Contains("http:") ? site.Url.Replace("http:", "https:") : site.Url;
                                LiveSiteEntity liveSite = new LiveSiteEntity();
                                liveSite.SiteURL = httpsUrl;
                                liveSite.SiteName = site.Title;
                                liveSite.CompatibilityLevel = site.CompatibilityLevel;
                                LiveWebEntity webEntity = new LiveWebEntity();
                                webEntity.IsRootWeb = true;
                                // Unlike GetSiteCollection, the server-relative URL is derived
                                // from the site URL by Utility instead of being read from the root
                                // web, and the site title doubles as the web title.
                                webEntity.ServerRelativeURL = Utility.GetServerRelativeUrl(httpsUrl);
                                webEntity.SiteURL = httpsUrl;
                                webEntity.Title = site.Title;
                                liveSite.LiveWebEntity = webEntity;
                                outSites.Add(liveSite);                            
                            }
                        }
                        // Only a positive index requests another batch, so a NextStartIndex of
                        // zero also stops the loop.
                        startIndex = iterator.NextStartIndex;
                    } while (startIndex > 0);
                }
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to load the SiteCollection.", ex.Message, ex.StackTrace, "Err_Connect_Sc", "");
                utility.ResetRetryVariables();
                throw;
            }
            // My Sites are fetched outside the try block, using the admin URL and the credentials
            // stored on connect; GetMySiteCollections records its own errors.
            List<LiveSiteEntity> mySites = GetMySiteCollections(adminUrl, connect.userName, connect.password, connect.domain);
            if (mySites != null)
                outSites.AddRange(mySites);

            return outSites.ToArray();
        }

                /// <summary>
        /// Gets the Webs as lie web entity array
        /// </summary>
        /// <param name="siteUrl">Site Url</param>        
        /// <param name="serverRelativeUrl">Server Relative Url</param>
        /// <returns>List of Webs as Live Web entity array</returns>
        internal LiveWebEntity[] GetLiveWebs(string siteUrl, string serverRelativeUrl)
        {
            Utility.DebugLog(string.Format("GetLiveWebs:: siteUrl {0} with relative url {1}", siteUrl, serverRelativeUrl), true);
            LiveWebEntity[] outWebs = null;
            try
            {
                // The connection is reused while the requested site URL matches the stored one
                // exactly. Any difference, including letter case or a trailing slash, opens a new
                // browse connection for that site.
                if (connect.siteUrl != siteUrl)
                {
                    connect.siteUrl = siteUrl;
                    connect.ConnectToSharePointForBrowse(siteUrl);
                }

                if (connect.liveCtx != null)
                {
                    // OpenWeb takes the server-relative URL of a web inside the connected site,
                    // and only the listed properties plus the child web collection are fetched.
                    Web web = connect.liveCtx.Site.OpenWeb(serverRelativeUrl);                                     
                    connect.liveCtx.Load(web,
                        w=> w.Id,
                        w => w.Webs,
                        w => w.Title,
                        w => w.ServerRelativeUrl,
                        w=>w.LastItemModifiedDate                        
                        );
                    connect.ExecuteQuery(connect.liveCtx);
                    utility.ResetRetryVariables();
                    if (web != null)
                    {
                        // Regional settings are loaded here for the web, and the cached time zone
                        // used by ConvertDateTimeToUTC is refreshed when it belongs to another site.
                        connect.liveCtx.Load(web.RegionalSettings, w => w.LocaleId, w => w.TimeZone);
                        // Here the regional settings need a second round trip, whereas
                        // GetLiveLists batches them with its list load.
                        connect.ExecuteQuery(connect.liveCtx);
                        utility.ResetRetryVariables();
                        if (connect.liveCtx.Url != spTimeZoneSiteUrl)
                        {
                            GetTimeZone(web);
                        }
                        // The result holds one entry for this web plus one per child web. With
                        // three child webs the array has four slots: slot 0 for this web and slots
                        // 1 to 3 for the children.
                        int webCount = 1;
                        if (web.Webs != null)
                        {
                            webCount += web.Webs.Count;
                        }
                        outWebs = new LiveWebEntity[webCount];
                        int i = 0;
                        LiveWebEntity outWeb = new LiveWebEntity();
                        outWeb.IsRootWeb = false;
                        outWeb.SiteURL = siteUrl;
                        outWeb.ServerRelativeURL = web.ServerRelativeUrl;
                        Utility.DebugLog("GetLiveWebs:: found siteUrl " + outWeb.SiteURL + " with relative url " + outWeb.ServerRelativeURL, true);
                        // Slot 0 is a marker entry titled ".webmetadata" that describes the opened
                        // web itself, with its id and its last-modified time as a UTC Unix
                        // timestamp; it carries no Created value.
                        outWeb.Title = ".webmetadata";
                        outWeb.Id = web.Id.ToString();
                        outWeb.LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.LastItemModifiedDate));                        
                        outWebs[i] = outWeb;
                        LiveWebEntity webEntity;                        
                        if (web.Webs != null)
                        {
                            Utility.DebugLog("GetLiveWebs:: " + web.Webs.Count + " webs found under " + outWeb.SiteURL + " with relative url " + outWeb.ServerRelativeURL, true);
                            // Only direct child webs are listed. The counter i is reused, and each
                            // child goes to i + 1 because slot 0 is already taken.
                            for (i = 0; i < web.Webs.Count; i++)
                            {
                                webEntity = new LiveWebEntity();
                                webEntity.IsRootWeb = false;
                                webEntity.SiteURL = siteUrl;
                                webEntity.ServerRelativeURL = web.Webs[i].ServerRelativeUrl;
                                webEntity.Title = web.Webs[i].Title;
                                webEntity.Id = web.Webs[i].Id.ToString();
                                webEntity.LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.Webs[i].LastItemModifiedDate));
                                // Created is formatted with ToString, which uses the thread
                                // culture that GetTimeZone may have switched to the site's locale.
                                webEntity.Created = web.Webs[i].Created.ToString();
                                Utility.DebugLog("GetLiveWebs:: adding web - " + webEntity.Title, true);
                                outWebs[i + 1] = webEntity;                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to get the list of Websites.", ex.Message, ex.StackTrace, "Err_Connect_Wb", "");
                utility.ResetRetryVariables();
                throw;
            }
            return (outWebs);
        }
        /// <summary>
        /// Gets the list collection (lists within a site) from a live site.
        /// </summary>
        /// <param name="siteUrl">URL of the site.</param>        
        /// <param name="serverRelativeUrl">ServerRelativeUrl of the web.</param>
        /// <returns>LiveListEntity array.</returns>
        internal LiveListEntity[] GetLiveLists(string siteUrl, string serverRelativeUrl)
        {
            Utility.DebugLog("GetLiveLists:: siteUrl " + siteUrl + " with relative url " + serverRelativeUrl, true);
            List<LiveListEntity> outLiveListEntities = null;
            try
            {
                // The reconnect rule is the same as in GetLiveWebs: only an exact mismatch in the
                // site URL reconnects.
                if (connect.siteUrl != siteUrl)
                {
                    connect.siteUrl = siteUrl;
                    connect.ConnectToSharePointForBrowse(siteUrl);
                }

                if (connect.liveCtx != null)
                {
                    Web web = connect.liveCtx.Site.OpenWeb(serverRelativeUrl);                    
                    connect.liveCtx.Load(web,
                        w => w.ServerRelativeUrl,
                        w => w.Lists);
                    // Regional settings join this batch only when the cached time zone belongs to
                    // another site, which saves a round trip on repeat calls for the same site.
                    if (connect.liveCtx.Url != spTimeZoneSiteUrl)
                    {
                        connect.liveCtx.Load(web,
                        w => w.RegionalSettings.TimeZone,
                        w => w.RegionalSettings.LocaleId
                        );
                    }
                    connect.ExecuteQuery(connect.liveCtx);
                    utility.ResetRetryVariables();

                    if (connect.liveCtx.Url != spTimeZoneSiteUrl)
                    {
                        GetTimeZone(web);
                    }
                    if (web != null && web.Lists != null)
                    {
                        outLiveListEntities = new List<LiveListEntity>(web.Lists.Count);
                        Utility.DebugLog("GetLiveLists:: " + web.Lists.Count + " lists found under " + siteUrl + " with relative url " + serverRelativeUrl, true);
                        // Each list's properties are loaded and executed one list at a time, so a
                        // web with N lists costs N extra round trips.
                        for (int i = 0; i < web.Lists.Count; i++)
                        {
                            connect.liveCtx.Load(web.Lists[i], 
                                l => l.Created,
                                l => l.Description, 
                                l => l.Id,
                                l => l.ItemCount,
                                l => l.LastItemDeletedDate,
                                l => l.LastItemModifiedDate,
                                l => l.ParentWebUrl,
                                l => l.RootFolder,
                                l => l.Title);
                            connect.ExecuteQuery(connect.liveCtx);
                            utility.ResetRetryVariables();
                            LiveListEntity liveList = new LiveListEntity();
                            liveList.Created = web.Lists[i].Created.ToString();
                            liveList.Description = web.Lists[i].Description;
                            liveList.Id = web.Lists[i].Id.ToString();
                            liveList.ItemCount = web.Lists[i].ItemCount;
                            liveList.LastItemDeletedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.Lists[i].LastItemDeletedDate));
                            liveList.LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.Lists[i].LastItemModifiedDate));                            
                            liveList.ParentWebUrl = web.Lists[i].ParentWebUrl;
                            liveList.RootFolderName = web.Lists[i].RootFolder.Name;
                            // ServerRelativeUrl here is the web's URL, not the list's; the list's
                            // own location is carried by RootFolderName and ParentWebUrl.
                            liveList.ServerRelativeUrl = web.ServerRelativeUrl;
                            liveList.SiteURL = siteUrl;
                            liveList.Title = web.Lists[i].Title;
                            Utility.DebugLog("GetLiveLists:: adding list - " + liveList.Title, true);
                            outLiveListEntities.Add(liveList);
                        }
                    }
                    if (outLiveListEntities != null && outLiveListEntities.Count > 0)
                    {                        
                        string[] systemListToBeSorted = new string[] { "design", "masterpage", "theme" };
                        List<LiveListEntity> filteredList = outLiveListEntities.Where(p => (p.RootFolderName == systemListToBeSorted[0] || p.RootFolderName == systemListToBeSorted[1] || p.RootFolderName == systemListToBeSorted[2])).ToList();
                        // Lists whose root folder is named design, masterpage or theme are moved
                        // to the front, using exact, case-sensitive matching. Each is inserted at
                        // index 0 in that order, so the final order is theme, masterpage, design,
                        // then the rest as they were. For [A, design, B, theme] the result is
                        // [theme, design, A, B].
                        for (int index = 0; index < 3; index++)
                        {
                            LiveListEntity systemList = filteredList.Find(p => p.RootFolderName == systemListToBeSorted[index]);
                            if (systemList != null)
                            {
                                outLiveListEntities.Remove(systemList);
                                outLiveListEntities.Insert(0, systemList);
                            }
                        }
                        filteredList.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to get the Lists collection of the site: " + siteUrl, ex.Message, ex.StackTrace, "Err_Connect_Lst", siteUrl);
                utility.ResetRetryVariables();
                throw;
            }
            return (outLiveListEntities.ToArray());
        }

        /// <summary>
        /// Gets the ListItemEntities from a live site.
        /// </summary>
        /// <param name="siteUrl">URL of the site.</param>        
        /// <param name="serverRelativeUrl">ServerRelativeUrl of the web.</param>
        /// <param name="title">Title of the list.</param>
        /// <returns>ListItemEntity array.</returns>
        internal LiveListItemEntity[] GetLiveListItems(string siteUrl, string serverRelativeUrl, string title)
        {
            Utility.DebugLog("GetLiveListItems:: siteUrl " + siteUrl + " with serverRelativeUrl " + serverRelativeUrl + " title " + title, true);
            LiveListItemEntity[] outLiveListItemEntities = null;
            List list = null;
            // The reconnect happens before the try block, so a failure to connect here is not
            // recorded by this method's handler.
            if (connect.siteUrl != siteUrl)
            {
                connect.siteUrl = siteUrl;
                connect.ConnectToSharePointForBrowse(siteUrl);
            }
            try
            {
                /// Gets the ListItems from SharePoint's list of lists.
                if (connect.liveCtx != null)
                {
                    Web web = connect.liveCtx.Site.OpenWeb(serverRelativeUrl);

                    // The locale parses each item's Modified text below, so it is loaded with
                    // every new web.
                    connect.liveCtx.Load(web,
                        w => w.ServerRelativeUrl,
                        w => w.Lists,
                        w => w.RegionalSettings.LocaleId
                        );
                    // The time zone is fetched only when this context's site differs from the
                    // site whose time zone is cached. It arrives in the same round trip as the
                    // lists.
                    if (connect.liveCtx.Url != spTimeZoneSiteUrl)
                    {
                        connect.liveCtx.Load(web,
                        w => w.RegionalSettings.TimeZone,
                        w => w.RegionalSettings.LocaleId
                        );
                    }
                    connect.ExecuteQuery(connect.liveCtx);
                    utility.ResetRetryVariables();

                    // GetTimeZone runs only after the query, because it reads the time zone and
                    // locale that the query loaded.
                    if (connect.liveCtx.Url != spTimeZoneSiteUrl)
                    {
                        GetTimeZone(web);
                    }

                    if (web != null && web.Lists != null)
                    {
                        /// Loops through all the lists from SharePoint.
                        for (int listIndex = 0; listIndex < web.Lists.Count; listIndex++)
                        {
                            // The list is matched by title through string.CompareTo, which
                            // compares with the current culture. The first match wins, and with no
                            // match the method returns null.
                            if (title.CompareTo(web.Lists[listIndex].Title) == 0)
                            {
                                list = web.Lists[listIndex];
                                break;
                            }
                        }
                        if (list != null)
                        {
                            /// Gets the List attributes from the list that matches the supplied title.
                            CamlQuery q = new CamlQuery();
                            // RecursiveAll returns items inside folders as well as the folders
                            // themselves, and RowLimit caps each page at 1000 rows.
                            q.ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit>1000</RowLimit></View>";
                            // k counts the slots filled so far in the output array.
                            // processMetaData is true only for the first page, which also writes
                            // two header entries.
                            int k = 0;
                            bool processMetaData = true;
                            do
                            {
                                ListItemCollection listItemColl = list.GetItems(q);
                                // The load runs only while utility.Success is false and repeats
                                // until it becomes true. If it is already true on entry, nothing
                                // is fetched for this page.
                                while (!utility.Success)
                                {
                                    connect.liveCtx.Load(listItemColl, lic => lic.ListItemCollectionPosition);
                                    connect.ExecuteQuery(connect.liveCtx);
                                }
                                // The paging position is copied into the query so the next
                                // GetItems call continues after this page; a null position ends
                                // the outer loop.
                                q.ListItemCollectionPosition = listItemColl.ListItemCollectionPosition;
                                utility.ResetRetryVariables();
                                // pageStart is the array slot that maps to this page's first item,
                                // so s - pageStart indexes into listItemColl.
                                int pageStart = k;
                                k += listItemColl.Count;
                                int s = pageStart;
                                if (processMetaData)
                                {
                                    // On the first page the array is sized for its items plus two
                                    // header slots. With 1000 items, slots 0 and 1 hold the
                                    // headers, k becomes 1002, pageStart becomes 2, and the items
                                    // fill slots 2 to 1001.
                                    outLiveListItemEntities = new LiveListItemEntity[listItemColl.Count + 2];
                                    outLiveListItemEntities[s] = new LiveListItemEntity();
                                    outLiveListItemEntities[s].Id = list.Id.ToString();
                                    outLiveListItemEntities[s].Title = ".listmetadata";
                                    outLiveListItemEntities[s].ServerRelativeUrl = serverRelativeUrl;
                                    outLiveListItemEntities[s].LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(list.LastItemModifiedDate));
                                    outLiveListItemEntities[s].ParentListId = list.Id.ToString();
                                    outLiveListItemEntities[s].ParentListTitle = list.Title;
                                    outLiveListItemEntities[s].ParentWebUrl = list.ParentWebUrl;
                                    outLiveListItemEntities[s].SiteUrl = siteUrl;
                                    Utility.DebugLog("GetLiveListItems:: adding LiveListItemEntity (metadata) [" + s + "] " + outLiveListItemEntities[s].Title + " id: " + outLiveListItemEntities[s].Id, true);
                                    s++;
                                    outLiveListItemEntities[s] = new LiveListItemEntity();
                                    outLiveListItemEntities[s].Id = list.Id.ToString();
                                    // The second header, titled ".listdef", copies the same list
                                    // fields as the first.
                                    outLiveListItemEntities[s].Title = ".listdef";
                                    outLiveListItemEntities[s].ServerRelativeUrl = serverRelativeUrl;
                                    outLiveListItemEntities[s].LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(list.LastItemModifiedDate));
                                    outLiveListItemEntities[s].ParentListId = list.Id.ToString();
                                    outLiveListItemEntities[s].ParentListTitle = list.Title;
                                    outLiveListItemEntities[s].ParentWebUrl = list.ParentWebUrl;
                                    outLiveListItemEntities[s].SiteUrl = siteUrl;
                                    Utility.DebugLog("GetLiveListItems:: adding LiveListItemEntity (def file) [" + s + "] " + outLiveListItemEntities[s].Title + " id: " + outLiveListItemEntities[s].Id, true);
                                    s++;
                                    k += 2;
                                    pageStart += 2;
                                    processMetaData = false;
                                }
                                else
                                {
                                    // Later pages grow the array to the new total. A second page
                                    // of 400 items after the example above gives pageStart 1002
                                    // and k 1402, and its items fill slots 1002 to 1401.
                                    Array.Resize(ref outLiveListItemEntities, k);
                                }
                                /// Each ListItem under the List is processed in this because for us to get the uniqueRolesAssignments,
                                /// the system checks if the ListItem is a folder or not. And if we include folders to the first query for some reason
                                /// it will choke and die with a 400 server error. Based on that reason we process this ListItem by ListItem, for now.               
                                FieldStringValues stringValues;
                                // s runs from this page's first slot up to k, visiting every item
                                // of the page once.
                                for (; s < k; )
                                {                                    
                                    ListItem item = listItemColl[s - pageStart];
                                    stringValues = item.FieldValuesAsText;
                                    // This is the same retry loop as the page load, but per item,
                                    // so each item's fields and text values are fetched in their
                                    // own round trip.
                                    while (!utility.Success)
                                    {
                                        connect.liveCtx.Load(item,
                                            li => li.DisplayName,
                                            li => li.Id,
                                            li => li.HasUniqueRoleAssignments,
                                            li => li.FileSystemObjectType
                                            );
                                        connect.liveCtx.Load(stringValues);
                                        connect.ExecuteQuery(connect.liveCtx);
                                    }
                                    utility.ResetRetryVariables();
                                    // Each item entry pairs its own id and display name with the
                                    // owning list's id, title and parent web URL.
                                    outLiveListItemEntities[s] = new LiveListItemEntity();
                                    outLiveListItemEntities[s].Id = item.Id.ToString();
                                    outLiveListItemEntities[s].Title = item.DisplayName;
                                    Dictionary<string, string> result = stringValues.FieldValues;
                                    outLiveListItemEntities[s].ServerRelativeUrl = result["FileDirRef"];
                                    // FileDirRef, the folder holding the item, becomes its
                                    // ServerRelativeUrl. The Modified text is parsed with the
                                    // culture from the site's LocaleId before UTC conversion,
                                    // which is why the locale is loaded with the web above. A
                                    // missing key makes the dictionary indexer throw.
                                    outLiveListItemEntities[s].LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(result["Modified"], Utility.GetSiteCulture(web.RegionalSettings.LocaleId))));
                                    outLiveListItemEntities[s].ParentListId = list.Id.ToString();
                                    outLiveListItemEntities[s].ParentListTitle = list.Title;
                                    outLiveListItemEntities[s].ParentWebUrl = list.ParentWebUrl;
                                    outLiveListItemEntities[s].SiteUrl = siteUrl;
                                    s++;
                                }
                                Utility.DebugLog("GetLiveListItems:: camlQ processed " + listItemColl.Count() + " in " + title + ((q.ListItemCollectionPosition != null) ? " items. More pages" : " items. No more pages"), true);
                                // s - 2 leaves out the two header slots, so after the 1400-item
                                // example the message reports 1400.
                                string customMessage = "GetLiveListItems: " + title + " " + listItemColl.Count() + " items @ " + (s - 2);
                                utility.StatusMessage("", "", "Info_Listing_Counter", customMessage);
                            } while (q.ListItemCollectionPosition != null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Two message codes are recorded together with their two arguments, the site URL
                // and the list title.
                this.utility.RecordError("Failed to get the ListItem collection from the site: " + siteUrl + " for the List: " + title, ex.Message, ex.StackTrace, new string[] { "Err_Connect_LstItm", "Err_Restore_List_View2" }, new String[] { siteUrl, title });
                utility.ResetRetryVariables();
                throw;
            }
            return outLiveListItemEntities;
        }
        /// <summary>
        /// Uses the cached site time zone when one is set; otherwise Utility converts the date
        /// through the current connection and live context.
        /// </summary>
        private DateTime ConvertDateTimeToUTC(DateTime date)
        {
            if (spTimeZone == null)
            {
                return Utility.ConvertDateTimeToUTC(connect, connect.liveCtx, date);
            }
            
            return Utility.ConvertDateTimeToUTC(date, spTimeZone);
        }

        /// <summary>
        /// Needs the web's RegionalSettings.TimeZone and LocaleId to be loaded already. The context
        /// URL is recorded first, then the SharePoint time zone description is mapped to a system
        /// time zone. Finally the thread culture is switched to the site's locale, which later
        /// ToString calls and culture-sensitive comparisons on this thread will use.
        /// </summary>
        private void GetTimeZone(Web web)
        {
            try
            {
                spTimeZoneSiteUrl = connect.liveCtx.Url;
                spTimeZone = Utility.GetTimeZoneFromSystem(web.RegionalSettings.TimeZone.Description);
                Thread.CurrentThread.CurrentCulture = Utility.GetSiteCulture(web.RegionalSettings.LocaleId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Needs connect.adminCtx and the tenant field, both set by ConnectToSharePointAdmin.
        /// Returns an empty list when there is no admin context or no authentication cookie.
        /// </summary>
        internal List<LiveSiteEntity> GetMySiteCollections(string url, string userName, string password, string domain)
        {
            Utility.DebugLog("GetMySiteCollections:: Getting My-Site collections from SharePoint ..." + url, true);
            List<LiveSiteEntity> outSites = new List<LiveSiteEntity>();
            try
            {
                if (connect.adminCtx != null)
                {
                    UserProfileService svc = new UserProfileService();
                    // The user profile web service is called under the admin URL and authenticated
                    // with a cookie taken from the admin context instead of default credentials.
                    svc.Url = url + "/_vti_bin/UserProfileService.asmx";
                    svc.UseDefaultCredentials = false;
                    Uri baseUrl = new Uri(url);
                    string authCookie = connect.GetAuthenticationCookie(connect.adminCtx, baseUrl);
                    string myRootUrl = url.Replace("-admin.", "-my.");
                    if (!string.IsNullOrEmpty(authCookie))
                    {
                        svc.CookieContainer = new CookieContainer();
                        svc.CookieContainer.SetCookies(baseUrl, authCookie);                        
                        // Index -1 requests the first profile. Each result's NextValue is the
                        // index to request next, and the loop stops when it reads "-1".
                        GetUserProfileByIndexResult result = svc.GetUserProfileByIndex(-1);
                        // The profile count is used only for the log line.
                        Int64 count = svc.GetUserProfileCount();
                        Utility.DebugLog("GetMySiteCollections:: sites found " + count, true);
                        while (result.NextValue != "-1")
                        {
                            string mySitePath = null;
                            // The first value of the PersonalSpace property, when present and
                            // non-null, is taken as the profile's My Site path.
                            foreach (PropertyData data in result.UserProfile)
                            {
                                if (data.Values.Length > 0 &&
                                    data.Values[0].Value != null &&
                                    data.Name == "PersonalSpace")
                                {
                                    mySitePath = data.Values[0].Value as string;
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(mySitePath))
                            {
                                if (mySitePath[0] == '/')
                                {
                                    LiveSiteEntity mySite = new LiveSiteEntity();
                                    mySite.SiteURL = myRootUrl + mySitePath;
                                    mySite.SiteName = mySitePath;
                                    LiveWebEntity webEntity = new LiveWebEntity();
                                    webEntity.IsRootWeb = true;
                                    webEntity.ServerRelativeURL = mySitePath;
                                    webEntity.SiteURL = mySite.SiteURL;
                                    webEntity.Title = mySitePath;
                                    mySite.LiveWebEntity = webEntity;
                                    // The connected user is made a site collection administrator
                                    // of each My Site, with one query per site run through
                                    // adminCtx.ExecuteQuery directly rather than through connect's
                                    // wrapper.
                                    tenant.SetSiteAdmin(mySite.SiteURL, connect.userName, true);
                                    connect.adminCtx.ExecuteQuery();
                                    outSites.Add(mySite);                                    
                                }
                            }
                            // int.Parse throws on a NextValue that is not numeric, which ends the
                            // walk through the catch below.
                            int index = int.Parse(result.NextValue);
                            result = svc.GetUserProfileByIndex(index);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.utility.RecordError("Failed to load the my Sites.", ex.Message, ex.StackTrace, "Err_Connect_Sc", "");
                utility.ResetRetryVariables();
                throw;
            }
            return outSites;
        }

        /// <summary>
        /// Builds a new browse connection for the https form of url and records that URL as
        /// siteUrl, which the GetLive* methods compare against. The local connect shadows the
        /// field, so the caller decides whether to keep the result.
        /// </summary>
        private Connect InitializeConnect(string url, Utility utility, string userName, string password, string domain)
        {
            string httpsUrl = Utility.ConvertToHttps(url);

            Connect connect = new Connect(utility, userName, password, domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            connect.siteUrl = httpsUrl;
            connect.ConnectToSharePointForBrowse(httpsUrl);

            return connect;
        }


        #region IDisposable Members
        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            // connect is disposed but not set to null, while tenant and the cached time zone are
            // only cleared.
            if (connect != null)
            {
                connect.Dispose();
            }
            if (tenant != null)
            {
                tenant = null;
            }
            if (spTimeZone != null)
            {
                spTimeZone = null;
            }
        }
        #endregion //IDisposable Members        
    }
        #endregion       
}
