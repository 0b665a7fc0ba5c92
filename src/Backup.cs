/*
 * Backs up SharePoint webs, lists and list items through the client object model in two phases. A
 * pre-backup pass (StartBackup, StartPreBackup) walks the requested webs, optionally with their
 * subwebs, and the requested lists, recording ids, titles, URLs and last-modified times as Unix
 * timestamps of UTC values into preBackupWebEntities and preBackupListEntities. An incremental
 * pass (StartBackupIncremental) takes such entries and turns each web, list and batch of list
 * items into FileEntity records, mostly XML built in memory or downloaded file bytes, appended to
 * fileEntityList. Both passes share ctx, connect, the cached site time zone and culture, and the
 * retry state held in utility, and both check stopBackup and wait on the run event between units
 * of work. Two entity buffers with Produce and Consume states hand work across threads through
 * Monitor.Wait and Pulse on lock_DataTransfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SeldaraSharePointOnlineEntities.Metadata;
using SeldaraSharePointOnlineEntities.PreBackup;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities;
using Microsoft.Online.SharePoint.TenantAdministration;
using SP = Microsoft.SharePoint.Client;
using System.Threading;

namespace MiraRio
{
    partial class Backup : IDisposable
    {
        /// <summary>
        /// Proxy settings given to the constructors and passed unchanged to each Connect that this
        /// class creates or initialises.
        /// </summary>
        private bool useProxy;
        private string proxyUrl = String.Empty;
        private string proxyUserName = String.Empty;
        private string proxyPassword = String.Empty;
        /// <summary>
        /// Shared helper whose Success flag drives every retry loop in this class and which
        /// receives every recorded error.
        /// </summary>
        private Utility utility;
        /// <summary>
        /// Set true when the pre-backup in StartBackup or a StartBackupIncremental run ends without
        /// an exception; StartBackupIncremental clears it at its start.
        /// </summary>
        internal bool isProcessComplete;
        internal bool isBackupComplete;
        /// <summary>
        /// Set by StartBackup when the pre-backup fails, because StartBackup records that failure
        /// instead of rethrowing it; StartBackupIncremental resets it to false.
        /// </summary>
        internal bool isError;
        /// <summary>
        /// Pause gate. It is created signaled, so run.WaitOne() returns at once until another
        /// caller resets the event, and then blocks each waiting loop here until the event is set
        /// again.
        /// </summary>
        internal ManualResetEvent run = new ManualResetEvent(true);
        internal object lock_Buf1 = new object();
        internal object lock_Buf2 = new object();
        /// <summary>
        /// Monitor object for the buffer hand-off. The NotificationType setters wait on it when
        /// both buffers are Consume and pulse it otherwise.
        /// </summary>
        internal object lock_DataTransfer = new object();
        /// <summary>
        /// Buffer that ValidateBufferAdd fills next: 1, 2, or null while both buffers are marked
        /// Consume and neither may take entities.
        /// </summary>
        private int? currentBufNo = 1;
        internal List<FileEntity> fileEntityList_Buf1;
        internal List<FileEntity> fileEntityList_Buf2;
        /// <summary>
        /// Receives the FileEntity records produced by the incremental backup methods, in the order
        /// their content is read. StartBackupIncremental keeps an existing list, so entities
        /// accumulate across calls.
        /// </summary>
        internal List<FileEntity> fileEntityList;
        Connect connect;
        /// <summary>
        /// Time zone of the site last read by GetTimeZone. ConvertDateTimeToUTC(DateTime) uses it
        /// once it is set.
        /// </summary>
        TimeZoneInfo spTimeZone;
        System.Globalization.CultureInfo spCultureInfo;
        /// <summary>
        /// Client context shared by every query in this class. GetClientContext replaces it
        /// whenever a different web URL is requested, so it always points at the web handled last.
        /// </summary>
        internal SP.ClientContext ctx;
        /// <summary>
        /// Cached list collection of one web. StartBackupIncremental drops it when a list entry
        /// comes from another site or parent web.
        /// </summary>
        internal SP.ListCollection listCollection;
        /// <summary>
        /// Items of the list named by currentListID. They are loaded once per list and reused by
        /// every item batch of that list.
        /// </summary>
        internal List<SP.ListItem> listItemCollection;
        SP.List globalList;
        /// <summary>
        /// Fields walked by ConvertDateTimeToUTC(ListItem) to find date-time columns; it must be
        /// loaded before that method runs.
        /// </summary>
        SP.FieldCollection fieldCollection;
        /// <summary>
        /// Folder handed to DownloadAndSaveFile for files whose size reaches
        /// Constants.backupFileThreshold.
        /// </summary>
        string tempFileLocation = String.Empty;
        bool enableVersioning;
        /// <summary>
        /// List id that listItemCollection belongs to; a batch of another list forces a reload.
        /// </summary>
        string currentListID;
        /// <summary>
        /// Volatile so that a stop request made on another thread is seen by the loops here. They
        /// check it before each unit of work and skip the rest without throwing.
        /// </summary>
        internal volatile bool stopBackup;
        /// <summary>
        /// Produce or Consume state of each buffer, behind the two properties below. StartBackup
        /// writes notificationType_Buf2 directly to avoid its setter.
        /// </summary>
        private NotificationType? notificationType_Buf1;
        private NotificationType? notificationType_Buf2;

        /// <summary>
        /// Reset to a single backslash before each entry is processed.
        /// </summary>
        private string backupFilePath = String.Empty;
        /// <summary>
        /// URL of the site whose regional settings GetTimeZone read last. GetPreBackupListInfo
        /// skips loading them again while ctx.Url still equals this value.
        /// </summary>
        private string spTimeZoneSiteUrl = String.Empty;
        private string rootFolderName = String.Empty;
        /// <summary>
        /// Web inventory published by StartPreBackup only after all of its entries succeed; it
        /// stays null until then.
        /// </summary>
        internal IPreBackupWebEntity[] preBackupWebEntities
        {
            get;
            set;
        }

        /// <summary>
        /// List inventory published by StartPreBackup together with preBackupWebEntities.
        /// </summary>
        internal IPreBackupListEntity[] preBackupListEntities
        {
            get;
            set;
        }
            
        /// <summary>
        /// Starts at Int16.MinValue, so BackupWebPageInc addresses pages under "Pages/" until this
        /// field is set to the web page library template type.
        /// </summary>
        private int baseTemplate = Int16.MinValue;
        /// <summary>
        /// Site URL of the previous list entry. A change from it makes StartBackupIncremental drop
        /// the cached listCollection.
        /// </summary>
        private string previousSiteUrl = String.Empty;
        /// <summary>
        /// Authentication cookie fetched on first need and reused for every later SOAP request and
        /// large-file download made by this instance.
        /// </summary>
        private string authCookieValue = String.Empty;

        /// <summary>
        /// Setting Consume hands buffer 1 off. If buffer 2 is already Consume, the setter clears
        /// currentBufNo and blocks the setting thread in Monitor.Wait until another thread pulses
        /// lock_DataTransfer, then resumes on whichever buffer has been set back to Produce,
        /// checking buffer 1 first. Otherwise it pulses once and sleeps 100 ms while still holding
        /// the lock. Setting Produce or null only stores the value.
        /// </summary>
        internal NotificationType? NotificationType_Buf1
        {
            get
            {
                return notificationType_Buf1;
            }
            set
            {
                notificationType_Buf1 = value;

                if (notificationType_Buf1 == NotificationType.Consume)
                {
                    lock (lock_DataTransfer)
                    {
                        if (notificationType_Buf2 == NotificationType.Consume)
                        {
                            // Null tells ValidateBufferAdd that no buffer may take entities while
                            // both are handed off.
                            currentBufNo = null;
                            // Wait releases lock_DataTransfer while blocked and takes it back
                            // before returning, so the other thread can lock it and pulse.
                            Monitor.Wait(lock_DataTransfer);

                            // If neither buffer has been set back to Produce when the wait ends,
                            // currentBufNo stays null.
                            if (notificationType_Buf1 == NotificationType.Produce)
                            {
                                currentBufNo = 1;
                            }
                            else if (notificationType_Buf2 == NotificationType.Produce)
                            {
                                currentBufNo = 2;
                            }
                        }
                        else
                        {
                            // Monitor locks are re-entrant, so this nested lock on the object
                            // already held is taken at once.
                            lock (lock_DataTransfer)
                            {
                                // Wakes one thread waiting on lock_DataTransfer, if there is one,
                                // so it can take the buffer just marked Consume.
                                Monitor.Pulse(lock_DataTransfer);
                            }
                            // The sleep runs while the outer lock is still held, so a woken waiter
                            // cannot reacquire the monitor until about 100 ms have passed.
                            Thread.Sleep(100);
                        }
                    }
                }

            }
        }


        /// <summary>
        /// Mirror of NotificationType_Buf1 for buffer 2: setting Consume blocks when buffer 1 is
        /// already Consume and pulses otherwise. After the wait, buffer 1 is still checked first
        /// when choosing where to resume.
        /// </summary>
        internal NotificationType? NotificationType_Buf2
        {
            get
            {
                return notificationType_Buf2;
            }
            set
            {
                notificationType_Buf2 = value;

                if (notificationType_Buf2 == NotificationType.Consume)
                {
                    lock (lock_DataTransfer)
                    {
                        if (notificationType_Buf1 == NotificationType.Consume)
                        {
                            // Null stops ValidateBufferAdd from placing entities while both
                            // buffers are handed off.
                            currentBufNo = null;
                            Monitor.Wait(lock_DataTransfer);

                            if (notificationType_Buf1 == NotificationType.Produce)
                            {
                                currentBufNo = 1;
                            }
                            else if (notificationType_Buf2 == NotificationType.Produce)
                            {
                                currentBufNo = 2;
                            }
                        }
                        else
                        {
                            // Re-entrant lock on the monitor already held; it only exists so Pulse
                            // is called while owning the lock, as Monitor requires.
                            lock (lock_DataTransfer)
                            {
                                Monitor.Pulse(lock_DataTransfer);
                            }

                            Thread.Sleep(100);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the connection and proxy settings only. ctx stays null, so the first
        /// GetClientContext call opens a context for the requested web.
        /// </summary>
        public Backup(Utility utility, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword, string tempFileLocation)
        {
            try
            {
                this.utility = utility;
                this.useProxy = useProxy;
                this.proxyUrl = proxyUrl;
                this.proxyUserName = proxyUserName;
                this.proxyPassword = proxyPassword;
                this.tempFileLocation = tempFileLocation;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Variant that starts from an existing context. GetClientContext keeps reusing it while
        /// its Url equals the requested web URL exactly.
        /// </summary>
        public Backup(Utility utility, SP.ClientContext ctx, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword, string tempFileLocation)
          : this(utility, useProxy, proxyUrl, proxyUserName, proxyPassword, tempFileLocation)
        {
            try
            {
                this.ctx = ctx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs the pre-backup inventory with fresh, empty entity lists and both buffers set to
        /// Produce. A failure is recorded under Err_Bck_Pre and flagged in isError instead of being
        /// thrown, so callers must check isError and isProcessComplete. Whatever the outcome, the
        /// finally block marks both buffers Consume and pulses lock_DataTransfer so a waiting
        /// thread is released.
        /// </summary>
        internal void StartBackup(MetadataConnectionInfoEntity metadataConnectionInfoEntity, MetadataWebEntity[] metadataWebEntities, MetadataListEntity[] metadataListEntities)
        {
            fileEntityList = new List<FileEntity>();
            fileEntityList_Buf1 = new List<FileEntity>();
            fileEntityList_Buf2 = new List<FileEntity>();

            // Produce only stores the state; neither setter waits or pulses for it.
            NotificationType_Buf1 = NotificationType.Produce;
            NotificationType_Buf2 = NotificationType.Produce;
            try
            {
                StartPreBackup(metadataConnectionInfoEntity, metadataWebEntities, metadataListEntities);
                isProcessComplete = true;
            }
            catch (Exception ex)
            {
                string.Concat(Environment.NewLine, ex.Message, " Stack trace: ", ex.StackTrace, Environment.NewLine);
                // The message text is recorded together with the resource key Err_Bck_Pre; the
                // exception goes no further.
                RecordError("Failed to run Pre-Backup.", ex.Message, ex.StackTrace, "Err_Bck_Pre");
                isError = true;
            }
            finally
            {
                // Dropping connect makes the next Utility.InitializeConnect call receive null as
                // the current connection.
                connect = null;
                // Buffer 1 goes through its setter. While buffer 2 is still Produce this takes the
                // pulse-and-sleep branch rather than waiting.
                NotificationType_Buf1 = NotificationType.Consume;
                // Assigning the field skips the setter, which, with buffer 1 already Consume,
                // would block this thread in Monitor.Wait.
                notificationType_Buf2 = NotificationType.Consume;

                lock (lock_DataTransfer)
                {
                    // Final pulse for a thread waiting on the monitor, now that both buffers are
                    // marked Consume.
                    Monitor.Pulse(lock_DataTransfer);
                }
            }

        }


        /// <summary>
        /// Backs up the given webs, then lists, then list items, appending FileEntity records to
        /// fileEntityList. Every entry with a non-blank SiteUrl points
        /// metadataConnectionInfoEntity.TargetUrl at its site, so the caller's object ends up
        /// holding the URL of the last one processed. An exception is recorded under Err_Bck and
        /// rethrown, leaving isProcessComplete false. The foreach loops cast each interface entry
        /// to the concrete pre-backup type, so an entry of another implementing type throws
        /// InvalidCastException.
        /// </summary>
        internal void StartBackupIncremental(MetadataConnectionInfoEntity metadataConnectionInfoEntity, IPreBackupWebEntity[] preBackupWebEntityFull, IPreBackupListEntity[] preBackupListEntityFull, IPreBackupListItemEntity[] preBackupListItemEntityFull)
        {
            Utility.DebugLog("StartBackupIncremental:: ", true);
            if (fileEntityList == null)
            {
                fileEntityList = new List<FileEntity>();
            }
            isError = false;
            isProcessComplete = false;
            try
            {
                #region web
                // A null or empty array skips this phase.
                if (preBackupWebEntityFull != null && preBackupWebEntityFull.Length > 0)
                {
                    foreach (PreBackupWebEntity preBackupWebEntity in preBackupWebEntityFull)
                    {
                        if (preBackupWebEntity != null)
                        {
                            // Path.Combine with a single argument returns it, so backupFilePath
                            // becomes a single backslash.
                            backupFilePath = Path.Combine("\\");

                            // A stop request skips the remaining entries but lets the loops run to
                            // their end, so the method still returns normally and marks the run
                            // complete.
                            if (!stopBackup)
                            {

                                if (!string.IsNullOrWhiteSpace(preBackupWebEntity.SiteUrl))
                                {
                                    //need to set url for each web
                                    metadataConnectionInfoEntity.TargetUrl = preBackupWebEntity.SiteUrl;
                                    // InitializeConnect is given the current connect and returns
                                    // the connection used for this TargetUrl and kept for the
                                    // entries that follow.
                                    connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);

                                    // Blocks here while the backup is paused, before any request
                                    // is made for this web.
                                    run.WaitOne();
                                    BackupWebInc(metadataConnectionInfoEntity, preBackupWebEntity);
                                }
                            }
                        }
                    }
                }
                #endregion web

                #region list
                if (preBackupListEntityFull != null && preBackupListEntityFull.Length > 0)
                {
                    foreach (PreBackupListEntity preBackupListEntity in preBackupListEntityFull)
                    {
                        if (preBackupListEntity != null)
                        {
                            // Reset per list entry, as for webs.
                            backupFilePath = Path.Combine("\\");
                            if (!stopBackup)
                            {

                                if (!string.IsNullOrWhiteSpace(preBackupListEntity.SiteUrl))
                                {
                                    // TargetUrl must hold the list's site before InitializeConnect
                                    // and BackupListInc use it.
                                    metadataConnectionInfoEntity.TargetUrl = preBackupListEntity.SiteUrl;
                                    connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);

                                    //The cached list collection is dropped when the list belongs to another web or site
                                    if (listCollection != null && listCollection[0].ParentWebUrl != preBackupListEntity.ServerRelativeUrl || preBackupListEntity.SiteUrl != previousSiteUrl)
                                    {
                                        listCollection = null;
                                    }

                                    // Stored after the comparison so the next entry is compared
                                    // against this one.
                                    previousSiteUrl = preBackupListEntity.SiteUrl;

                                    run.WaitOne();
                                    BackupListInc(preBackupListEntity, metadataConnectionInfoEntity);
                                }
                            }
                        }
                    }
                }
                #endregion list

                #region listitem
                // Items arrive flat; the loop below cuts them into batches and keeps items of
                // different lists apart.
                if (preBackupListItemEntityFull != null && preBackupListItemEntityFull.Length > 0)
                {
                    IPreBackupListItemEntity[] preBackupListItemEntities;
                    int count = preBackupListItemEntityFull.Length;

                    // Items are handled in batches of at most five items of one list. For example,
                    // 12 items of one list give batches of 5, 5 and 2, and 2 items of one list
                    // followed by 3 of another give batches of 2 and 3.
                    for (int index = 0; index < count; index += preBackupListItemEntities.Length)
                    {
                        // take is the smaller of the items left and Constants.listItemBatchLimit.
                        int take = count - index;
                        take = take > Constants.listItemBatchLimit ? Constants.listItemBatchLimit : take;

                        // The batch's first item always matches its own ListEntityID, so every
                        // batch holds at least one item and index always advances by a positive
                        // amount.
                        preBackupListItemEntities = preBackupListItemEntityFull.Skip(index).Take(take).TakeWhile(i => i.ListEntityID == preBackupListItemEntityFull[index].ListEntityID).ToArray();

                        backupFilePath = Path.Combine("\\");

                        if (!stopBackup)
                        {

                            // A batch whose first item has no SiteUrl is skipped, and the loop
                            // still advances by the batch's length.
                            if (!string.IsNullOrWhiteSpace(preBackupListItemEntities[0].SiteUrl))
                            {
                                // The item collection is reloaded only when the batch's list
                                // differs from the last batch's. A batch holds one list's items.
                                if (listItemCollection == null || preBackupListItemEntities[0].ListEntityID != currentListID)
                                {
                                    // currentListID changes only here, which ties
                                    // listItemCollection to this list until a batch of another
                                    // list arrives.
                                    currentListID = preBackupListItemEntities[0].ListEntityID;

                                    // TargetUrl is set to the batch's site before connecting and
                                    // loading the items.
                                    metadataConnectionInfoEntity.TargetUrl = preBackupListItemEntities[0].SiteUrl;
                                    connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
                                    // The list is located by its id and its parent web URL under
                                    // the site now held in TargetUrl.
                                    listItemCollection = InitializeListItemCollection(preBackupListItemEntities[0].ListEntityID, preBackupListItemEntities[0].ListParentWebUrl, metadataConnectionInfoEntity);
                                }

                                // Pause point after any reload and before the batch is processed.
                                run.WaitOne();

                                // Fallback that builds a new Connect from the stored credentials
                                // and proxy settings when no connection is available at this
                                // point.
                                if (connect == null)
                                {
                                    metadataConnectionInfoEntity.TargetUrl = preBackupListItemEntities[0].SiteUrl;

                                    connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
                                }

                                if (globalList == null)
                                {
                                    metadataConnectionInfoEntity.TargetUrl = preBackupListItemEntities[0].SiteUrl;

                                    listItemCollection = InitializeListItemCollection(preBackupListItemEntities[0].ListEntityID, preBackupListItemEntities[0].ListParentWebUrl, metadataConnectionInfoEntity);
                                }

                                // The whole batch, at most Constants.listItemBatchLimit items of
                                // one list, is handled in one call.
                                BackupListItemsInc(preBackupListItemEntities);
                            }
                        }
                    }
                }
                #endregion listitem

                // Also reached after a stop request, since stopped entries are skipped rather than
                // failed.
                isProcessComplete = true;

            }
            catch (Exception ex)
            {
                string.Concat(Environment.NewLine, ex.Message, " Stack trace: ", ex.StackTrace, Environment.NewLine);
                RecordError("Backup failed.", ex.Message, ex.StackTrace, "Err_Bck");
                // The original exception propagates with its stack trace after being recorded.
                throw;
            }
        }

        /// <summary>
        /// This builds the inventory that is later used to choose what to back up. Results are
        /// published to preBackupWebEntities and preBackupListEntities only after all entries
        /// succeed.
        /// </summary>
        private void StartPreBackup(MetadataConnectionInfoEntity metadataConnectionInfoEntity, MetadataWebEntity[] metadataWebEntities, MetadataListEntity[] metadataListEntities)
        {
            // Results are gathered in local lists so that a failure part-way leaves the published
            // arrays untouched.
            List<PreBackupWebEntity> preBackupWebEntityList = new List<PreBackupWebEntity>();
            List<PreBackupListEntity> preBackupListEntityList = new List<PreBackupListEntity>();

            try
            {
                #region web

                // Null or empty input adds nothing; the published arrays are then empty.
                if (metadataWebEntities != null && metadataWebEntities.Length > 0)
                {
                    foreach (MetadataWebEntity metadataWebEntity in metadataWebEntities)
                    {
                        if (metadataWebEntity != null)
                        {
                            // Reset per web entry to a single backslash.
                            backupFilePath = Path.Combine("\\");
                            // Entries with a null ServerRelativeURL are skipped, as is everything
                            // once a stop is requested.
                            if (metadataWebEntity.ServerRelativeURL != null && !stopBackup)
                            {


                                string webURL = metadataWebEntity.SiteUrl;


                                // TargetUrl is pointed at the entry's site; GetPreBackupInfo later
                                // joins it with each web's server-relative URL.
                                metadataConnectionInfoEntity.TargetUrl = webURL;
                                connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
                                connect.ConnectToSharePoint(webURL, ctx);


                                // Pause point before the web tree is read.
                                run.WaitOne();
                                // Adds this web and, when IncludeSubWebs is set, every web below
                                // it, parent before children.
                                preBackupWebEntityList.AddRange(GetPreBackupInfo(metadataConnectionInfoEntity, metadataWebEntity.ServerRelativeURL, metadataWebEntity.Title, metadataWebEntity.SiteUrl, metadataWebEntity.IncludeSubWebs));
                            }
                        }
                    }
                }
                #endregion web

                #region list
                // Lists named directly in the metadata are handled after all webs.
                if (metadataListEntities != null && metadataListEntities.Length > 0)
                {
                    foreach (MetadataListEntity metadataListEntity in metadataListEntities)
                    {
                        if (metadataListEntity != null)
                        {
                            if (metadataListEntity.ServerRelativeUrl != null && !stopBackup)
                            {

                                // TargetUrl now holds the list's site, from which
                                // GetPreBackupListInfo builds the parent web URL.
                                metadataConnectionInfoEntity.TargetUrl = metadataListEntity.SiteUrl;
                                connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
                                connect.ConnectToSharePoint(metadataConnectionInfoEntity.TargetUrl, ctx);

                                run.WaitOne();
                                // Reads one list by id, including all of its items, from the web
                                // at the given server-relative URL.
                                PreBackupListEntity preBackupListEntity = GetPreBackupListInfo(metadataConnectionInfoEntity, metadataListEntity.ServerRelativeUrl, metadataListEntity.Id, metadataListEntity.RootFolderName);
                                // SiteUrl is filled here because GetPreBackupListInfo leaves it
                                // unset.
                                preBackupListEntity.SiteUrl = metadataListEntity.SiteUrl;
                                preBackupListEntityList.Add(preBackupListEntity);
                            }
                        }
                    }
                }
                #endregion list

                // Published only after both loops complete; an exception before this line leaves
                // the previous values in place.
                preBackupWebEntities = preBackupWebEntityList.ToArray();
                preBackupListEntities = preBackupListEntityList.ToArray();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Opens or reuses ctx for url. A new context is opened when none exists or when ctx.Url
        /// differs from url as an exact string, so a different letter case or trailing slash also
        /// reconnects. When the URL matches, connect.targetURL is filled from the context if still
        /// empty. connect is created from the given credentials only when none exists. A connection
        /// failure is recorded under Err_Bck_Cn and rethrown.
        /// </summary>
        private void GetClientContext(string url, string userName, string pwd, string domain, bool useProxy)
        {
            if (connect == null)
            {
                connect = new Connect(utility, userName, pwd, domain, this.useProxy, proxyUrl, proxyUserName, proxyPassword);
            }

            try
            {
                if (ctx == null)
                {
                    // ConnectToSharePoint returns the context to use for url; the old ctx is
                    // passed in with it.
                    ctx = connect.ConnectToSharePoint(url, ctx);
                }
                else if (ctx.Url != url)
                {
                    ctx = connect.ConnectToSharePoint(url, ctx);
                }
                else if (connect.targetURL == string.Empty)
                {
                    // Keeps connect.targetURL in step with a reused context, since other methods
                    // build URLs from it.
                    connect.targetURL = ctx.Url;
                }
            }
            catch (Exception ex)
            {
                RecordError("Connection failed.", ex.Message, ex.StackTrace, "Err_Bck_Cn");
                throw;
            }
        }

        /// <summary>
        /// Serializes the web behind ctx into a WebEntity XML document and returns its bytes, or
        /// null when stopBackup is set. Properties and root folder files are loaded in one retried
        /// query; then the time zone, search configuration, navigation, root .aspx web-part markup
        /// and, for a web without a parent, site-collection settings from the tenant admin endpoint
        /// are added. strWebId and strWebRelativeUrl receive the web's id and server-relative URL
        /// for the caller's file names. Errors are recorded under Err_Bck_Pre with the web URL and
        /// rethrown.
        /// </summary>
        private byte[] BackupWebProperties(ref string strWebId, ref string strWebRelativeUrl)
        {
            Utility.DebugLog("BackupWebProperties:: site: " + strWebRelativeUrl, true);
            byte[] buffer = null;
            MemoryStream memoryStream = null;

            try
            {
                if (!stopBackup)
                {
                    SP.Web web = ctx.Web;
                    // The root folder's file collection is queued with the web so both arrive in
                    // the same query.
                    SP.FileCollection fileCollection = web.RootFolder.Files;
                    // Each retry pass queues the same loads again before ExecuteQuery; the body
                    // runs only while utility.Success is false.
                    while (!utility.Success)
                    {
                        ctx.Load(web
                            , w => w.AllowDesignerForCurrentUser
                             , w => w.AllProperties
                             , w => w.AllowMasterPageEditingForCurrentUser
                             , w => w.AllowRevertFromTemplateForCurrentUser
                             , w => w.AllowRssFeeds
                             , w => w.AssociatedMemberGroup
                             , w => w.AssociatedOwnerGroup
                             , w => w.AssociatedVisitorGroup
                             , w => w.AvailableContentTypes
                             , w => w.AvailableFields
                             , w => w.Created
                             , w => w.CustomMasterUrl
                             , w => w.Description
                             , w => w.EffectiveBasePermissions
                             , w => w.Features
                             , w => w.Folders
                             , w => w.HasUniqueRoleAssignments
                             , w => w.Id
                             , w => w.Language
                             , w => w.LastItemModifiedDate
                             , w => w.Lists
                             , w => w.ListTemplates
                             , w => w.MasterUrl
                             , w => w.Navigation
                             , w => w.RegionalSettings.TimeZone
                             , w => w.RegionalSettings.LocaleId
                             , w => w.QuickLaunchEnabled
                             , w => w.RecycleBinEnabled
                             , w => w.RoleAssignments
                             , w => w.RoleDefinitions
                             , w => w.RootFolder
                             , w => w.ServerRelativeUrl
                             , w => w.ShowUrlStructureForCurrentUser
                             , w => w.SiteGroups
                             , w => w.SiteUserInfoList
                             , w => w.SyndicationEnabled
                             , w => w.Title
                             , w => w.TreeViewEnabled
                             , w => w.Url
                             , w => w.UIVersion
                             , w => w.UIVersionConfigurationEnabled
                             , w => w.UserCustomActions
                             , w => w.Webs
                             , w => w.WebTemplate
                             , w => w.SiteUsers
                             );

                        ctx.Load(fileCollection);

                        connect.ExecuteQuery(ctx);
                    }
                    // Every retry loop in this class is followed by ResetRetryVariables before the
                    // next one starts.
                    utility.ResetRetryVariables();
                    // GetTimeZone reads the RegionalSettings loaded above and must run before the
                    // first ConvertDateTimeToUTC call below.
                    GetTimeZone();
                    WebEntity webEntity = new WebEntity();
                    webEntity.AllowDesignerForCurrentUser = web.AllowDesignerForCurrentUser;
                    webEntity.AllowMasterPageEditingForCurrentUser = web.AllowMasterPageEditingForCurrentUser;
                    webEntity.AllowRevertFromTemplateForCurrentUser = web.AllowRevertFromTemplateForCurrentUser;
                    webEntity.AllowRssFeeds = web.AllowRssFeeds;
                    List<FieldEntity> fieldEntityList = new List<FieldEntity>();
                    // Available fields are stored by StaticName here, while BackupSiteColumns
                    // stores them by InternalName.
                    foreach (SP.Field field in web.AvailableFields)
                    {
                        FieldEntity fieldEntity = new FieldEntity();
                        fieldEntity.FieldName = field.StaticName;
                        fieldEntity.SchemaXML = field.SchemaXml;
                        fieldEntityList.Add(fieldEntity);
                    }
                    webEntity.AvailableFields = fieldEntityList.ToArray();
                    // Created and LastItemModifiedDate are converted to UTC with the site time
                    // zone and stored as Unix timestamps.
                    webEntity.Created = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.Created));
                    webEntity.CustomMasterUrl = web.CustomMasterUrl;
                    webEntity.Description = web.Description;
                    webEntity.HasUniqueRoleAssignments = web.HasUniqueRoleAssignments;
                    webEntity.Id = web.Id.ToString();
                    webEntity.Language = web.Language;
                    webEntity.LastItemModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.LastItemModifiedDate));
                    webEntity.MasterUrl = web.MasterUrl;
                    webEntity.QuickLaunchedEnabled = web.QuickLaunchEnabled;
                    webEntity.RecycleBinEnabled = web.RecycleBinEnabled;
                    // The search configuration is exported for the whole site collection, not just
                    // this web.
                    webEntity.SearchConfiguration = ExportSearchConfiguration();
                    webEntity.ServerRelativeURL = web.ServerRelativeUrl;
                    webEntity.ShowUrlStructureForCurrentUser = web.ShowUrlStructureForCurrentUser;
                    webEntity.SyndicationEnabled = web.SyndicationEnabled;
                    webEntity.Title = web.Title;
                    webEntity.TreeViewEnabled = web.TreeViewEnabled;
                    webEntity.UIVersion = web.UIVersion;
                    webEntity.UIVersionConfigurationEnabled = web.UIVersionConfigurationEnabled;
                    webEntity.Template = web.WebTemplate;
                    // The out values come from the loaded web, so the caller gets them only after
                    // the query has succeeded.
                    strWebId = webEntity.Id;
                    strWebRelativeUrl = webEntity.ServerRelativeURL;
                    // Navigation is read with further queries of its own.
                    webEntity.Navigation = BackupNavigations();

                    Utility.DebugLog("BackupWebProperties:: Getting root files from: " + strWebRelativeUrl, true);
                    List<PageEntity> pageEntityList = new List<PageEntity>();
                    // Only file names ending in ".aspx", compared case-sensitively, are parsed; a
                    // failure on one page is recorded under Err_Web_Doc_Parse with the file name
                    // and the next page is tried.
                    foreach (SP.File file in fileCollection)
                    {
                        // Pause point between pages.
                        run.WaitOne();
                        if (!stopBackup)
                        {
                            try
                            {
                                if (file.Name.EndsWith(".aspx"))
                                {
                                    Utility.DebugLog("BackupWebProperties:: Beginning the download of the root web document: " + file.Name, true);

                                    PageEntity pageEntity = new PageEntity();
                                    // The SOAP page fetch returns text starting at the first
                                    // "</html>", or an empty string when the response is not XML;
                                    // an empty result adds no page.
                                    string webParts = GetWebPartsPage(file.ServerRelativeUrl);

                                    if (!string.IsNullOrEmpty(webParts))
                                    {
                                        // The kept markup starts just after the
                                        // <HasByteOrderMark/> marker when it is present, otherwise
                                        // just after the first "</html>".
                                        int index = webParts.IndexOf("<HasByteOrderMark/>");

                                        if (index > -1)
                                            index += "<HasByteOrderMark/>".Length;
                                        else
                                            index = webParts.IndexOf("</html>") + "</html>".Length;

                                        if (index > -1)
                                        {
                                            webParts = webParts.Substring(index);

                                            pageEntity.Content = webParts;
                                            pageEntity.DocumentName = file.Name;
                                            pageEntity.FileServerRelativeUrl = file.ServerRelativeUrl;
                                            pageEntityList.Add(pageEntity);
                                        }
                                        else
                                        {
                                            throw new FormatException("Unable to parse the document for the WebParts");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The page is skipped, not the web: the error is recorded and the
                                // loop continues.
                                RecordError(string.Concat("Unable to parse the root document: ", file.Name), ex.Message, ex.StackTrace, "Err_Web_Doc_Parse", file.Name);
                            }
                        }
                    }
                    // Pages collected from the root folder, in the order the file collection
                    // returned them.
                    webEntity.PageContent = pageEntityList.ToArray();

                    Utility.DebugLog("BackupWebProperties:: Added " + pageEntityList.Count + " pages to webEntity", true);

                    // A web whose URL contains "-my.sharepoint.com" does not have its parent
                    // queried and keeps the neutral defaults set below.
                    try
                    {
                        if (!ctx.Url.Contains("-my.sharepoint.com"))
                        {
                            SP.WebInformation parentWebsite = ctx.Web.ParentWeb;
                            ctx.Load(parentWebsite, w => w.Id);
                            connect.ExecuteQuery(ctx);
                            utility.ResetRetryVariables();

                            string web_parentWebGuidId = parentWebsite.Id.ToString();
                        }

                        // Neutral defaults for a web that has a parent; the catch block fills real
                        // site-collection values for a web without one.
                        webEntity.CompatibilityLevel = 0;
                        webEntity.Owner = String.Empty;
                        webEntity.StorageMaximumLevel = 0;
                        webEntity.SiteUrl = String.Empty;
                        webEntity.UserCodeMaximumLevel = 0;
                    }
                    catch (SP.ServerObjectNullReferenceException)
                    {
                        utility.ResetRetryVariables();
                        string strOwnerDomain = Utility.GetDomainName(ctx.Url);

                        if (strOwnerDomain.Contains("-"))
                        {
                            strOwnerDomain = strOwnerDomain.Split('-')[0];
                        }
                        strOwnerDomain = "https://" + strOwnerDomain + "-admin.sharepoint.com";


                        Microsoft.Online.SharePoint.TenantAdministration.SiteProperties siteProperties = GetSiteProperties(strOwnerDomain);

                        webEntity.CompatibilityLevel = siteProperties.CompatibilityLevel;

                        webEntity.Owner = siteProperties.Owner;
                        // An empty owner falls back to the name of the connecting user.
                        if (String.IsNullOrEmpty(webEntity.Owner))
                        {
                            webEntity.Owner = connect.userName;
                        }

                        webEntity.StorageMaximumLevel = siteProperties.StorageMaximumLevel;

                        // Template is replaced by the site-collection template returned by the
                        // admin endpoint.
                        webEntity.Template = siteProperties.Template;
                        webEntity.SiteUrl = siteProperties.Url;
                        webEntity.UserCodeMaximumLevel = siteProperties.UserCodeMaximumLevel;
                    }
                    // XmlWriter.Create leaves the MemoryStream open when the writer is closed, so
                    // the bytes can still be read back into buffer.
                    memoryStream = new MemoryStream();
                    XmlWriter xmlWriter = XmlWriter.Create(memoryStream);

                    // The WebEntity element wraps whatever WriteXml writes for the entity.
                    xmlWriter.WriteStartElement("WebEntity");
                    webEntity.WriteXml(xmlWriter);
                    xmlWriter.WriteEndElement();

                    xmlWriter.Flush();
                    xmlWriter.Close();

                    // The whole stream is copied from position 0 into an array of exactly its
                    // length.
                    buffer = new byte[memoryStream.Length];
                    memoryStream.Position = 0;
                    memoryStream.Read(buffer, 0, (int)memoryStream.Length);
                }
            }
            catch (Exception ex)
            {
                // The web URL is put in front of the message so the record shows which web failed.
                string strProcess = String.Concat("Processing ", strWebRelativeUrl, Environment.NewLine);

                RecordError("Error in BackupWebProperties ", strProcess + ex.Message, ex.StackTrace, "Err_Bck_Pre");
                throw ex;
            }
            finally
            {
                /*Free the resources that were instantiated for the XML creation process.*/
                if (memoryStream != null) { memoryStream.Dispose(); }
            }
            return buffer;
        }

        /// <summary>
        /// Exports the search configuration of the site collection behind ctx as a string, using
        /// SearchObjectLevel.SPSite as the owner. An empty string is returned when there is no
        /// context or the export comes back blank.
        /// </summary>
        private string ExportSearchConfiguration()
        {
            string result = string.Empty;

            try
            {
                if (ctx != null)
                {
                    while (!utility.Success)
                    {
                        // The request objects are built inside the loop so each retry sends a
                        // fresh export call.
                        SP.Search.Portability.SearchConfigurationPortability searchConfigurationPortability = new SP.Search.Portability.SearchConfigurationPortability(ctx);
                        SP.Search.Administration.SearchObjectOwner searchObjectOwner = new SP.Search.Administration.SearchObjectOwner(ctx, SP.Search.Administration.SearchObjectLevel.SPSite);
                        SP.ClientResult<string> resultSearchConfiguration = searchConfigurationPortability.ExportSearchConfiguration(searchObjectOwner);

                        connect.ExecuteQuery(ctx);

                        if (resultSearchConfiguration != null && !string.IsNullOrWhiteSpace(resultSearchConfiguration.Value))
                        {
                            result = resultSearchConfiguration.Value;
                        }
                    }
                    utility.ResetRetryVariables();
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Loads the navigation root once, then builds the quick launch and top bar trees. Those
        /// two readers return partial results instead of failing, while an error in the load here
        /// propagates.
        /// </summary>
        private NavigationEntity BackupNavigations()
        {
            NavigationEntity navigationEntity = new NavigationEntity();

            try
            {
                while (!utility.Success)
                {
                    // UseShared and both node collections must be loaded here, because
                    // BackupQuickLaunch and BackupTopNavigation enumerate them without loading
                    // them.
                    ctx.Load(ctx.Web.Navigation, t => t.QuickLaunch, t => t.TopNavigationBar, t => t.UseShared);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                navigationEntity.UseShared = ctx.Web.Navigation.UseShared;
                navigationEntity.QuickLaunchEntities = BackupQuickLaunch();
                navigationEntity.TopNavigationEntities = BackupTopNavigation();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return navigationEntity;
        }

        /// <summary>
        /// Copies each top-bar node with its whole subtree. Any exception ends the walk without
        /// being reported and returns the nodes completed before it; the node being processed when
        /// it happened is left out.
        /// </summary>
        private TopNavigationEntity[] BackupTopNavigation()
        {
            List<TopNavigationEntity> topNavigationEntityList = new List<TopNavigationEntity>();
            try
            {
                foreach (SP.NavigationNode navigationNode in ctx.Web.Navigation.TopNavigationBar)
                {
                    TopNavigationEntity topNavigationEntity = new TopNavigationEntity();

                    // One query per top-level node loads its children before BackupNodeChildren
                    // recurses into them.
                    while (!utility.Success)
                    {
                        ctx.Load(navigationNode.Children);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    topNavigationEntity.Id = navigationNode.Id;
                    topNavigationEntity.IsDocLib = navigationNode.IsDocLib;
                    topNavigationEntity.IsExternal = navigationNode.IsExternal;
                    topNavigationEntity.IsVisible = navigationNode.IsVisible;
                    topNavigationEntity.Title = navigationNode.Title;
                    topNavigationEntity.Url = navigationNode.Url;

                    List<NavigationNodeEntity> navigationNodeEntityList = new List<NavigationNodeEntity>();
                    foreach (SP.NavigationNode node in navigationNode.Children)
                    {
                        navigationNodeEntityList.Add(BackupNodeChildren(node));
                    }

                    // Children are stored in the order the server returned them.
                    topNavigationEntity.NavigationNodeEntities = navigationNodeEntityList.ToArray();
                    topNavigationEntityList.Add(topNavigationEntity);
                }
            }
            catch
            {
            }

            return topNavigationEntityList.ToArray();
        }

        /// <summary>
        /// Quick-launch counterpart of BackupTopNavigation, with the same silent stop on any
        /// exception and the same partial result.
        /// </summary>
        private QuickLaunchEntity[] BackupQuickLaunch()
        {
            List<QuickLaunchEntity> quickLaunchEntityList = new List<QuickLaunchEntity>();
            try
            {
                foreach (SP.NavigationNode navigationNode in ctx.Web.Navigation.QuickLaunch)
                {
                    QuickLaunchEntity quickLaunchEntity = new QuickLaunchEntity();

                    // Children of each quick-launch node are loaded before the recursion below
                    // reads them.
                    while (!utility.Success)
                    {
                        ctx.Load(navigationNode.Children);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    quickLaunchEntity.Id = navigationNode.Id;
                    quickLaunchEntity.IsDocLib = navigationNode.IsDocLib;
                    quickLaunchEntity.IsExternal = navigationNode.IsExternal;
                    quickLaunchEntity.IsVisible = navigationNode.IsVisible;
                    quickLaunchEntity.Title = navigationNode.Title;
                    quickLaunchEntity.Url = navigationNode.Url;

                    List<NavigationNodeEntity> navigationNodeEntityList = new List<NavigationNodeEntity>();
                    foreach (SP.NavigationNode node in navigationNode.Children)
                    {
                        navigationNodeEntityList.Add(BackupNodeChildren(node));

                    }

                    quickLaunchEntity.NavigationNodeEntities = navigationNodeEntityList.ToArray();
                    quickLaunchEntityList.Add(quickLaunchEntity);
                }
            }
            catch
            {
            }

            return quickLaunchEntityList.ToArray();
        }

        /// <summary>
        /// Copies one navigation node and recurses into its children, sending at least one query
        /// per node to load them, so a tree of n nodes costs at least n queries. Errors are
        /// rethrown to the caller, where BackupQuickLaunch and BackupTopNavigation swallow them.
        /// </summary>
        private NavigationNodeEntity BackupNodeChildren(SP.NavigationNode navigationNode)
        {
            NavigationNodeEntity navigationNodeEntity = new NavigationNodeEntity();
            try
            {
                // Scalar properties come from the parent's loaded Children collection, so they are
                // available before this node's own children query.
                navigationNodeEntity.Id = navigationNode.Id;
                navigationNodeEntity.IsDocLib = navigationNode.IsDocLib;
                navigationNodeEntity.IsExternal = navigationNode.IsExternal;
                navigationNodeEntity.IsVisible = navigationNode.IsVisible;
                navigationNodeEntity.Title = navigationNode.Title;
                navigationNodeEntity.Url = navigationNode.Url;

                while (!utility.Success)
                {
                    ctx.Load(navigationNode.Children);
                    connect.ExecuteQuery(ctx);
                }
                utility.ResetRetryVariables();

                List<NavigationNodeEntity> navigationNodeEntityList = new List<NavigationNodeEntity>();
                foreach (SP.NavigationNode node in navigationNode.Children)
                {
                    navigationNodeEntityList.Add(BackupNodeChildren(node));
                }

                navigationNodeEntity.NavigationNodeEntities = navigationNodeEntityList.ToArray();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return navigationNodeEntity;
        }

        /// <summary>
        /// Connects to the tenant admin endpoint at url and reads the site-collection properties
        /// for ctx.Url. url is passed by ref, so the caller's variable holds whatever
        /// ConnectToSharePointAdmin leaves in it. Only the six properties loaded below are
        /// populated on the returned object.
        /// </summary>
        private SiteProperties GetSiteProperties(string url)
        {
            SiteProperties siteProperties = null;
            try
            {
                // The admin connection reuses the credentials stored in connect.
                connect.ConnectToSharePointAdmin(ref url, connect.userName, connect.password, connect.domain);

                Tenant tenant = new Tenant(connect.adminCtx);
                // false leaves out the detailed properties; the six needed ones are loaded
                // explicitly below.
                siteProperties = tenant.GetSitePropertiesByUrl(ctx.Url, false);

                while (!utility.Success)
                {
                    connect.adminCtx.Load(siteProperties,
                        p => p.Url,
                        p => p.Owner,
                        p => p.Template,
                        p => p.StorageMaximumLevel,
                        p => p.UserCodeMaximumLevel,
                        p => p.CompatibilityLevel);
                    connect.ExecuteQuery(connect.adminCtx);
                }
                utility.ResetRetryVariables();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return siteProperties;
        }

        private string GetFileName(string hrefLink)
        {
            string fileName = "";
            try
            {
                string[] parts = hrefLink.Split('/');
                if (parts.Length > 0)
                    fileName = parts[parts.Length - 1];
                else
                    fileName = hrefLink;

                // Only the first '?' matters; everything from it on is dropped.
                if (fileName.Contains('?'))
                    fileName = fileName.Substring(0, fileName.IndexOf("?", 0));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fileName;
        }

        /// <summary>
        /// Downloads the image named by the list's ImageUrl and returns it as a FileEntity named
        /// "\GhostImages\{listID}_{file name}", so listID "L1" and an image "x.png" give
        /// "\GhostImages\L1_x.png". Returns null when stopBackup is set. Download errors are
        /// recorded under Err_Web_Root_doc with the image URL and rethrown.
        /// </summary>
        private FileEntity BackupGhostImages(SP.List list, string listID)
        {
            FileEntity fileEnty = null;

            //Check if there is an alt image for the image specified
            string imageUrl = new Uri(connect.targetURL + list.ParentWebUrl + list.ImageUrl).ToString();

            try
            {
                if (!stopBackup)
                {
                    // A leading backslash keeps the name rooted like the other backup file names.
                    string strFolderName = Path.Combine("\\", "GhostImages");
                    string strFileShortName = GetFileName(imageUrl);
                    strFileShortName = string.Concat(listID, '_', strFileShortName);

                    string strFilePath = Path.Combine(strFolderName, strFileShortName);

                    while (!utility.Success)
                    {
                        // Create the HttpWebRequest object.
                        HttpWebRequest wRequest = (HttpWebRequest)WebRequest.Create(imageUrl);
                        fileEnty = new FileEntity();
                        // GetResponseByte is given the failure message and resource keys with
                        // values, used when the download keeps failing.
                        fileEnty.Data = connect.GetResponseByte(wRequest, "Failed to backup the rootFolder document: " + imageUrl + " after the max retry attempt: " + Constants.retryCount, "Err_Web_Root_doc", imageUrl, new string[] { "Err_Web_Root_doc", "Err_Restore_Put_Doc2" }, new string[] { imageUrl, Constants.retryCount.ToString() });

                        fileEnty.FileName = strFilePath;
                    }
                    utility.ResetRetryVariables();
                }
            }
            catch (Exception ex)
            {
                RecordError("Failed to backup the rootFolder document: " + imageUrl, ex.Message, ex.StackTrace, "Err_Web_Root_doc", imageUrl);
                throw ex;
            }

            return fileEnty;
        }

        /// <summary>
        /// Serializes the web's available fields as &lt;SiteColumns&gt; with one &lt;SiteColumn&gt;
        /// per field, each holding the internal name and schema XML. Returns an empty array when
        /// stopped, without a context, or when the web has no available fields.
        /// </summary>
        private byte[] BackupSiteColumns()
        {
            byte[] byteArray = new byte[0];
            MemoryStream stream = null;

            try
            {
                if (!stopBackup)
                {

                    if (ctx != null)
                    {
                        // This local shadows the fieldCollection field, which is left untouched.
                        SP.FieldCollection fieldCollection = ctx.Web.AvailableFields;

                        while (!utility.Success)
                        {
                            ctx.Load(fieldCollection, af => af.SchemaXml);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();

                        // With no fields, the result stays an empty array rather than an empty XML
                        // document.
                        if (fieldCollection.Count > 0)
                        {
                            List<FieldEntity> siteColumns = new List<FieldEntity>();

                            foreach (SP.Field field in fieldCollection)
                            {
                                FieldEntity siteColumn = new FieldEntity();
                                siteColumn.FieldName = field.InternalName;
                                siteColumn.SchemaXML = field.SchemaXml;
                                siteColumns.Add(siteColumn);
                            }
                            FieldEntity[] siteColumnEntities = siteColumns.ToArray();

                            stream = new MemoryStream();
                            /*Free the resources that were instantiated for the XML creation process.*/
                            using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                            {
                                xmlWriter.WriteStartElement("SiteColumns");

                                foreach (FieldEntity entity in siteColumnEntities)
                                {
                                    xmlWriter.WriteStartElement("SiteColumn");
                                    entity.WriteXml(xmlWriter);
                                    xmlWriter.WriteEndElement();
                                }
                                xmlWriter.WriteEndElement();

                                xmlWriter.Flush();
                                xmlWriter.Close();

                                byteArray = new byte[stream.Length];
                                stream.Position = 0;
                                stream.Read(byteArray, 0, (int)stream.Length);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /*Free the resources that were instantiated for the XML creation process.*/
                if (stream != null) { stream.Dispose(); }
            }

            return byteArray;
        }

        /// <summary>
        /// Serializes the web-scoped features, each as DefinitionId, Tag and TypedObject, into
        /// &lt;Features&gt; with one &lt;Feature&gt; per entry. A stop request mid-loop leaves
        /// later features out; an empty array is returned when stopped beforehand, without a
        /// context, or when the web has no features.
        /// </summary>
        private byte[] BackupFeatures()
        {
            byte[] byteArray = new byte[0];
            MemoryStream stream = null;

            try
            {
                if (ctx != null && !stopBackup)
                {


                    // Only features activated on this web are read, not those of the site
                    // collection.
                    SP.FeatureCollection features = ctx.Web.Features;

                    while (!utility.Success)
                    {
                        ctx.Load(features);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    if (features.Count > 0)
                    {
                        List<FeatureEntity> featuresList = new List<FeatureEntity>();

                        foreach (SP.Feature feature in features)
                        {
                            if (!stopBackup)
                            {
                                // Pause point between features.
                                run.WaitOne();
                                FeatureEntity featureEntity = new FeatureEntity();
                                featureEntity.DefinitionId = feature.DefinitionId.ToString();
                                featureEntity.Tag = feature.Tag;
                                featureEntity.TypedObject = feature.TypedObject;
                                featuresList.Add(featureEntity);
                            }
                        }
                        FeatureEntity[] featureEntities = featuresList.ToArray();

                        stream = new MemoryStream();
                        /*Free the resources that were instantiated for the XML creation process.*/
                        using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                        {
                            xmlWriter.WriteStartElement("Features");
                            foreach (FeatureEntity entity in featureEntities)
                            {
                                // The stop check is repeated while writing, so a stop can also
                                // shorten the XML.
                                if (!stopBackup)
                                {
                                    xmlWriter.WriteStartElement("Feature");
                                    entity.WriteXml(xmlWriter);
                                    xmlWriter.WriteEndElement();
                                }
                            }
                            xmlWriter.WriteEndElement();

                            xmlWriter.Flush();
                            xmlWriter.Close();

                            byteArray = new byte[stream.Length];
                            stream.Position = 0;
                            stream.Read(byteArray, 0, (int)stream.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /*Free the resources that were instantiated for the XML creation process.*/
                if (stream != null) { stream.Dispose(); }
            }

            return byteArray;
        }

        /// <summary>
        /// Serializes the web's user custom actions into &lt;UserCustomActions&gt; with one
        /// &lt;UserCustomAction&gt; per entry, following the same pattern as BackupFeatures. An
        /// empty array is returned when stopped beforehand, without a context, or when there are no
        /// actions.
        /// </summary>
        private byte[] BackupUserCustomActions()
        {
            byte[] byteArray = new byte[0];
            MemoryStream stream = null;
            try
            {
                if (ctx != null && !stopBackup)
                {


                    SP.UserCustomActionCollection userCustomActions = ctx.Web.UserCustomActions;

                    while (!utility.Success)
                    {
                        ctx.Load(userCustomActions);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    if (userCustomActions.Count > 0)
                    {
                        List<UserCustomActionEntity> userCustomActionEntityList = new List<UserCustomActionEntity>();
                        foreach (SP.UserCustomAction userCustomAction in userCustomActions)
                        {
                            if (!stopBackup)
                            {
                                // Pause point between custom actions.
                                run.WaitOne();
                                UserCustomActionEntity userCustomActionEntity = new UserCustomActionEntity();

                                userCustomActionEntity.CommandUIExtension = userCustomAction.CommandUIExtension;
                                userCustomActionEntity.Description = userCustomAction.Description;
                                userCustomActionEntity.Group = userCustomAction.Group;
                                userCustomActionEntity.Id = userCustomAction.Id.ToString();
                                userCustomActionEntity.ImageUrl = userCustomAction.ImageUrl;
                                userCustomActionEntity.Location = userCustomAction.Location;
                                userCustomActionEntity.Name = userCustomAction.Name;
                                userCustomActionEntity.RegistrationId = userCustomAction.RegistrationId;
                                // RegistrationType and Scope are stored as their integer enum
                                // values.
                                userCustomActionEntity.RegistrationType = (int)userCustomAction.RegistrationType;
                                userCustomActionEntity.ScriptBlock = userCustomAction.ScriptBlock;
                                userCustomActionEntity.ScriptSrc = userCustomAction.ScriptSrc;
                                userCustomActionEntity.Sequence = userCustomAction.Sequence;
                                userCustomActionEntity.Title = userCustomAction.Title;
                                userCustomActionEntity.Url = userCustomAction.Url;
                                userCustomActionEntity.UserCustomActionScope = (int)userCustomAction.Scope;
                                userCustomActionEntity.VersionOfUserCustomAction = userCustomAction.VersionOfUserCustomAction;
                                userCustomActionEntityList.Add(userCustomActionEntity);
                            }
                        }

                        UserCustomActionEntity[] userCustomActionEntities = userCustomActionEntityList.ToArray();

                        stream = new MemoryStream();
                        /*Free the resources that were instantiated for the XML creation process.*/
                        using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                        {
                            xmlWriter.WriteStartElement("UserCustomActions");
                            foreach (UserCustomActionEntity entity in userCustomActionEntities)
                            {
                                if (!stopBackup)
                                {
                                    xmlWriter.WriteStartElement("UserCustomAction");
                                    entity.WriteXml(xmlWriter);
                                    xmlWriter.WriteEndElement();
                                }
                            }
                            xmlWriter.WriteEndElement();

                            xmlWriter.Flush();
                            xmlWriter.Close();

                            byteArray = new byte[stream.Length];
                            stream.Position = 0;
                            stream.Read(byteArray, 0, (int)stream.Length);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /*Free the resources that were instantiated for the XML creation process.*/
                if (stream != null) { stream.Dispose(); }
            }
            return byteArray;
        }

        /// <summary>
        /// Serializes the web's list templates into &lt;ListTemplates&gt; with one
        /// &lt;ListTemplate&gt; per entry, following the same pattern as BackupFeatures. An empty
        /// array is returned when stopped beforehand, without a context, or when no templates
        /// exist.
        /// </summary>
        private byte[] BackupListTemplates()
        {
            byte[] byteArray = new byte[0];
            MemoryStream stream = null;

            try
            {
                if (ctx != null && !stopBackup)
                {

                    SP.ListTemplateCollection listTemplates = ctx.Web.ListTemplates;

                    while (!utility.Success)
                    {
                        ctx.Load(ctx.Web.ListTemplates);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    if (listTemplates.Count > 0)
                    {
                        List<ListTemplateEntity> listTemplateList = new List<ListTemplateEntity>();
                        ListTemplateEntity listTemplateEntity;

                        foreach (SP.ListTemplate listTemplate in listTemplates)
                        {
                            if (!stopBackup)
                            {
                                // Pause point between templates.
                                run.WaitOne();
                                listTemplateEntity = new ListTemplateEntity();
                                listTemplateEntity.AllowsFolderCreation = listTemplate.AllowsFolderCreation;
                                // BaseType is stored as its integer enum value and FeatureId as a
                                // string.
                                listTemplateEntity.BaseType = (int)listTemplate.BaseType;
                                listTemplateEntity.Description = listTemplate.Description;

                                listTemplateEntity.FeatureId = listTemplate.FeatureId.ToString();
                                listTemplateEntity.Hidden = listTemplate.Hidden;
                                listTemplateEntity.ImageUrl = listTemplate.ImageUrl;
                                listTemplateEntity.InternalName = listTemplate.InternalName;
                                listTemplateEntity.IsCustomTemplate = listTemplate.IsCustomTemplate;
                                listTemplateEntity.ListTemplateTypeKind = listTemplate.ListTemplateTypeKind;
                                listTemplateEntity.Name = listTemplate.Name;
                                listTemplateEntity.OnQuickLaunch = listTemplate.OnQuickLaunch;
                                listTemplateEntity.Unique = listTemplate.Unique;
                                listTemplateList.Add(listTemplateEntity);
                            }
                        }
                        ListTemplateEntity[] listTemplateEntities = listTemplateList.ToArray();

                        stream = new MemoryStream();
                        /*Free the resources that were instantiated for the XML creation process.*/
                        using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                        {
                            xmlWriter.WriteStartElement("ListTemplates");
                            foreach (ListTemplateEntity entity in listTemplateEntities)
                            {
                                if (!stopBackup)
                                {
                                    xmlWriter.WriteStartElement("ListTemplate");
                                    entity.WriteXml(xmlWriter);
                                    xmlWriter.WriteEndElement();
                                }
                            }
                            xmlWriter.WriteEndElement();

                            xmlWriter.Flush();
                            xmlWriter.Close();

                            byteArray = new byte[stream.Length];
                            stream.Position = 0;
                            stream.Read(byteArray, 0, (int)stream.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /*Free the resources that were instantiated for the XML creation process.*/
                if (stream != null) { stream.Dispose(); }
            }

            return byteArray;
        }

        /// <summary>
        /// Flattens role assignments into each member's login name with the names of the role
        /// definitions bound to it. Nothing is loaded here, so the caller must already have loaded
        /// Member.LoginName and RoleDefinitionBindings with their Name for every assignment.
        /// </summary>
        private RoleAssignmentEntity[] ParseRoleAssignments(SP.RoleAssignmentCollection roleAssignmentCol)
        {
            List<RoleAssignmentEntity> roleAssignmentList = new List<RoleAssignmentEntity>();

            foreach (SP.RoleAssignment roleAssignment in roleAssignmentCol)
            {
                RoleAssignmentEntity roleAssignmentEntity = new RoleAssignmentEntity();

                roleAssignmentEntity.MemberLoginName = roleAssignment.Member.LoginName;
                List<RoleDefinitionEntity> roleDefinitionList = new List<RoleDefinitionEntity>();

                foreach (SP.RoleDefinition role in roleAssignment.RoleDefinitionBindings)
                {
                    RoleDefinitionEntity roleDefinitionEntity = new RoleDefinitionEntity();
                    roleDefinitionEntity.RoleDefinitionName = role.Name;
                    roleDefinitionList.Add(roleDefinitionEntity);
                }

                roleAssignmentEntity.RoleDefinitionNames = roleDefinitionList.ToArray();
                roleAssignmentList.Add(roleAssignmentEntity);
            }

            return roleAssignmentList.ToArray();
        }

        /// <summary>
        /// Records one web and, when includeSubWeb is true, every web below it, depth-first with
        /// each parent before its children. Each web is opened through GetClientContext, so ctx
        /// ends up pointing at the last web visited. Every entry, subwebs included, carries the
        /// top-level strSiteUrl. Returns an empty list when stopped.
        /// </summary>
        private IEnumerable<PreBackupWebEntity> GetPreBackupInfo(MetadataConnectionInfoEntity metadataConnectionInfoEntity, string strServerRelativeUrl, string strTitle, string strSiteUrl, bool includeSubWeb)
        {
            List<PreBackupWebEntity> preBackupWebEntityList = new List<PreBackupWebEntity>();
            PreBackupWebEntity preBackupWebEntity = new PreBackupWebEntity();
            preBackupWebEntity.SiteName = strTitle;
            preBackupWebEntity.ServerRelativeUrl = strServerRelativeUrl;
            try
            {
                if (!stopBackup)
                {
                    string strWebFilePath = string.Empty;
                    bool connected = false;
                    run.WaitOne();
                    // GetCompleteUrl joins the current TargetUrl with the web's server-relative
                    // URL to address this web.
                    string webURL = Utility.GetCompleteUrl(metadataConnectionInfoEntity.TargetUrl, strServerRelativeUrl);
                    this.GetClientContext(webURL, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, metadataConnectionInfoEntity.UseProxy);
                    connected = true;

                    if (connected)
                    {
                        string strWebsFileName = Path.Combine(strWebFilePath, "webs.xml");
                        SP.Web web = ctx.Web; 
                        while (!utility.Success)
                        {
                            // Url and RegionalSettings are loaded because
                            // GetPreBackupListItemsInfo reads ctx.Web.Url and GetTimeZone reads
                            // the regional settings.
                            ctx.Load(web, w => w.Id, w => w.LastItemModifiedDate, w => w.RegionalSettings.LocaleId, w => w.RegionalSettings.TimeZone, w => w.ServerRelativeUrl, w => w.Title, w => w.Url);
                            connect.ExecuteQuery(ctx);
                        }
                        utility.ResetRetryVariables();
                        // The time zone and culture are refreshed per web, so the list and item
                        // dates below are converted with this web's settings.
                        GetTimeZone();

                        preBackupWebEntity.Id = web.Id.ToString();
                        // LastModifiedDate is the Unix timestamp of the UTC value.
                        preBackupWebEntity.LastModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(web.LastItemModifiedDate));
                        preBackupWebEntity.ServerRelativeUrl = web.ServerRelativeUrl;
                        preBackupWebEntity.SiteName = web.Title;
                        preBackupWebEntity.SiteUrl = strSiteUrl;
                        // Lists must be read now, before the subweb recursion moves ctx to a child
                        // web.
                        preBackupWebEntity.PreBackupLists = GetPreBackupListsInfo(strWebFilePath, strSiteUrl).ToArray();
                        preBackupWebEntityList.Add(preBackupWebEntity);

                        if (includeSubWeb)
                        {
                            // parentWeb is captured from ctx now; the recursion later replaces
                            // ctx, but this loop keeps enumerating this web's already loaded Webs
                            // collection.
                            SP.Web parentWeb = ctx.Web;

                            while (!utility.Success)
                            {
                                ctx.Load(parentWeb.Webs);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            foreach (SP.Web childWeb in parentWeb.Webs)
                            {
                                run.WaitOne();
                                // includeSubWeb is passed on, so the whole subtree below this web
                                // is visited.
                                preBackupWebEntityList.AddRange(GetPreBackupInfo(metadataConnectionInfoEntity, childWeb.ServerRelativeUrl, childWeb.Title, strSiteUrl, includeSubWeb));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return preBackupWebEntityList;
        }

        /// <summary>
        /// Records every list of the web behind ctx together with all of its items. Each list costs
        /// one query loading its properties and all items in RecursiveAll scope without a row
        /// limit, then one query per item in GetPreBackupListItemsInfo. Returns an empty list when
        /// stopped, without a context, or when the web has no lists.
        /// </summary>
        private List<PreBackupListEntity> GetPreBackupListsInfo(string webFilePath, string siteUrl)
        {
            List<PreBackupListEntity> preBackupListEntityList = new List<PreBackupListEntity>();
            try
            {
                string strListsFolderPath = Path.Combine(webFilePath, "Lists");

                if (ctx != null && !stopBackup)
                {
                    SP.ListCollection lists = ctx.Web.Lists;

                    while (!utility.Success)
                    {
                        ctx.Load(lists);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();

                    if (lists.Count > 0)
                    {
                        foreach (SP.List list in lists)
                        {
                            if (!stopBackup)
                            {
                                SP.ListItemCollection listItems = null;

                                while (!utility.Success)
                                {
                                    ctx.Load(list, l => l.Id, l => l.LastItemModifiedDate, l => l.ParentWebUrl, l => l.Title, l => l.RootFolder);
                                    SP.CamlQuery query = new SP.CamlQuery();
                                    // RecursiveAll returns the items inside folders and the folder
                                    // items themselves.
                                    query.ViewXml = "<View Scope=\"RecursiveAll\" />";
                                    listItems = list.GetItems(query);

                                    ctx.Load(listItems);
                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();

                                // Pause point between lists.
                                run.WaitOne();
                                PreBackupListEntity preBackupListEntity = new PreBackupListEntity();
                                preBackupListEntity.LastModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(list.LastItemModifiedDate));
                                preBackupListEntity.Id = list.Id.ToString();
                                // ServerRelativeUrl holds the list's parent web URL, which
                                // BackupListInc later joins with TargetUrl.
                                preBackupListEntity.ServerRelativeUrl = list.ParentWebUrl;
                                preBackupListEntity.Title = list.Title;
                                preBackupListEntity.SiteUrl = siteUrl;
                                string strListsFilePath = Path.Combine(strListsFolderPath, String.Concat(list.Id, '_', list.RootFolder.Name));
                                // The root folder name and parent web URL are copied into every
                                // item entity of this list.
                                preBackupListEntity.PreBackupListItems = GetPreBackupListItemsInfo(listItems, list.Id.ToString(), list.RootFolder.Name, list.ParentWebUrl).ToArray();
                                preBackupListEntityList.Add(preBackupListEntity);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return preBackupListEntityList;
        }

        /// <summary>
        /// Records one list by id from the web at parentWebUrl, reading its items page by page. The
        /// site time zone is reloaded only when ctx.Url differs from spTimeZoneSiteUrl. When
        /// stopped, without a context, or when the web has no lists, the returned entity keeps its
        /// default values.
        /// </summary>
        private PreBackupListEntity GetPreBackupListInfo(MetadataConnectionInfoEntity metadataConnectionInfoEntity, string parentWebUrl, string listId, string listTitle)
        {
            PreBackupListEntity preBackupListEntity = new PreBackupListEntity();
            try
            {
                bool connected = false;
                run.WaitOne();
                string webURL = Utility.GetCompleteUrl(metadataConnectionInfoEntity.TargetUrl, parentWebUrl);
                this.GetClientContext(webURL, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, metadataConnectionInfoEntity.UseProxy);
                connected = true;

                if (connected)
                {
                    if (!stopBackup)
                    {
                        run.WaitOne();
                        if (ctx != null)
                        {
                            if (connected)
                            {
                                SP.Web web = ctx.Web;
                                SP.ListCollection lists = ctx.Web.Lists;
                                while (!utility.Success)
                                {
                                    ctx.Load(web, w => w.Url);
                                    // The regional settings are queued only when the cached time
                                    // zone belongs to another site.
                                    if (ctx.Url != spTimeZoneSiteUrl)
                                        ctx.Load(web, w => w.RegionalSettings.TimeZone, w => w.RegionalSettings.LocaleId);
                                    ctx.Load(lists);

                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();

                                if (ctx.Url != spTimeZoneSiteUrl)
                                {
                                    GetTimeZone();
                                }
                                if (lists.Count > 0)
                                {
                                    // new Guid throws FormatException for a listId that is not a
                                    // Guid.
                                    SP.List list = lists.GetById(new Guid(listId));
                                    SP.CamlQuery camlQuery = new SP.CamlQuery();
                                    // Pages of at most 1000 items: 2500 items take three requests
                                    // returning 1000, 1000 and 500, after which
                                    // ListItemCollectionPosition is null and the do-while ends.
                                    camlQuery.ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit>1000</RowLimit></View>";
                                    bool isFirstIteration = true;
                                    List<SP.ListItem> lstListItems = new List<SP.ListItem>();

                                    do
                                    {
                                        while (!utility.Success)
                                        {
                                            SP.ListItemCollection listItemCollection = list.GetItems(camlQuery);
                                            // The list's own properties are loaded with the first
                                            // page only.
                                            if (isFirstIteration)
                                                ctx.Load(list, l => l.Id, l => l.LastItemModifiedDate, l => l.ParentWebUrl, l => l.RootFolder, l => l.Title);

                                            ctx.Load(listItemCollection);
                                            connect.ExecuteQuery(ctx);

                                            // Items from every page accumulate before any per-item
                                            // query runs.
                                            lstListItems.AddRange(listItemCollection);
                                            // The position returned with each page becomes the
                                            // starting point of the next request.
                                            camlQuery.ListItemCollectionPosition = listItemCollection.ListItemCollectionPosition;

                                            if (isFirstIteration)
                                                isFirstIteration = false;
                                        }
                                        utility.ResetRetryVariables();

                                    } while (camlQuery.ListItemCollectionPosition != null);

                                    // Pause point after paging and before the per-item queries.
                                    run.WaitOne();
                                    preBackupListEntity.LastModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(list.LastItemModifiedDate));
                                    preBackupListEntity.Id = list.Id.ToString();
                                    preBackupListEntity.RootFolderName = list.RootFolder.Name;
                                    preBackupListEntity.ServerRelativeUrl = list.ParentWebUrl;
                                    preBackupListEntity.Title = list.Title;
                                    // Item entities carry the list id, root folder name and parent
                                    // web URL of this list.
                                    preBackupListEntity.PreBackupListItems = GetPreBackupListItemsInfo(lstListItems, list.Id.ToString(), list.RootFolder.Name, list.ParentWebUrl).ToArray();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return preBackupListEntity;
        }

        /// <summary>
        /// Reads the loaded RegionalSettings of ctx.Web into spTimeZone and sets the calling
        /// thread's CurrentCulture to the site locale, remembering ctx.Url in spTimeZoneSiteUrl.
        /// The culture change applies to all later culture-dependent parsing and formatting on that
        /// thread. TimeZone.Description and LocaleId must have been loaded before the call.
        /// </summary>
        private void GetTimeZone()
        {
            try
            {
                // Recorded first; GetPreBackupListInfo compares it with ctx.Url to decide whether
                // to reload the settings.
                spTimeZoneSiteUrl = ctx.Url;
                spTimeZone = Utility.GetTimeZoneFromSystem(ctx.Web.RegionalSettings.TimeZone.Description);
                System.Threading.Thread.CurrentThread.CurrentCulture = Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId);
                spCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Item reader indexed by position: it sends one query per item and stores FileDirRef and
        /// the Modified text as returned, not as a Unix timestamp, with no site URL, GUID or parent
        /// web URL. title fills the root folder name and ID the list id.
        /// </summary>
        private List<PreBackupListItemEntity> GetPreBackupListItemsInfoTEST(SP.ListItemCollection listItemCollection, string listFolderPath, string ID, string title)
        {
            List<PreBackupListItemEntity> preBackupListItemEntityList = new List<PreBackupListItemEntity>();
            try
            {
                if (listItemCollection.Count > 0)
                {
                    for (int i = 0; i < listItemCollection.Count; i++)
                    {
                        if (!stopBackup)
                        {
                            // The FieldValuesAsText object is taken before the query and filled by
                            // the load below.
                            SP.FieldStringValues lItemfieldStringValues = listItemCollection[i].FieldValuesAsText;

                            while (!utility.Success)
                            {
                                ctx.Load(listItemCollection[i], li => li.DisplayName, li => li.Id, li => li.HasUniqueRoleAssignments, li => li.FileSystemObjectType, li => li.FieldValuesAsText);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            PreBackupListItemEntity preBackupListItemEntity = new PreBackupListItemEntity();
                            preBackupListItemEntity.Id = listItemCollection[i].Id.ToString();
                            preBackupListItemEntity.Title = listItemCollection[i].DisplayName;
                            preBackupListItemEntity.ListEntityRootFolderName = title;
                            preBackupListItemEntity.ListEntityID = ID;

                            Dictionary<string, string> fieldValues = lItemfieldStringValues.FieldValues;

                            if (fieldValues.Count > 0)
                            {
                                // These lookups assume FileDirRef and Modified exist whenever any
                                // field text was returned.
                                preBackupListItemEntity.ServerRelativeUrl = fieldValues["FileDirRef"];
                                preBackupListItemEntity.LastModifiedDate = fieldValues["Modified"];
                            }

                            run.WaitOne();
                            preBackupListItemEntityList.Add(preBackupListItemEntity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string.Concat(Environment.NewLine, ex.Message, " Stack trace: ", ex.StackTrace, Environment.NewLine);

                throw;
            }
            return preBackupListItemEntityList;
        }

        /// <summary>
        /// Builds one PreBackupListItemEntity per item, sending one query per item for its display
        /// name, id, type and field values as text. Modified is read from the item's raw value,
        /// converted with the site culture, shifted to UTC and stored as a Unix timestamp. Every
        /// entity of one call shares the given list id, root folder name and parent web URL.
        /// Returns an empty list for an empty sequence or when stopped.
        /// </summary>
        private List<PreBackupListItemEntity> GetPreBackupListItemsInfo(IEnumerable<SP.ListItem> listItemCollection, string ID, string rootFolderName, string parentWebUrl)
        {
            List<PreBackupListItemEntity> preBackupListItemEntityList = new List<PreBackupListItemEntity>();
            try
            {
                if (listItemCollection.Count() > 0)
                {
                    foreach (SP.ListItem listItem in listItemCollection)
                    {
                        if (!stopBackup)
                        {
                            SP.FieldStringValues lItemfieldStringValues = listItem.FieldValuesAsText;

                            while (!utility.Success)
                            {
                                ctx.Load(listItem, li => li.DisplayName, li => li.Id, li => li.HasUniqueRoleAssignments, li => li.FileSystemObjectType);
                                // FieldValuesAsText must be loaded explicitly; loading the item
                                // alone leaves it empty.
                                ctx.Load(lItemfieldStringValues);
                                connect.ExecuteQuery(ctx);
                            }
                            utility.ResetRetryVariables();

                            PreBackupListItemEntity preBackupListItemEntity = new PreBackupListItemEntity();
                            preBackupListItemEntity.Id = listItem.Id.ToString();
                            preBackupListItemEntity.Title = listItem.DisplayName;
                            preBackupListItemEntity.ListEntityRootFolderName = rootFolderName;
                            preBackupListItemEntity.ListEntityID = ID;
                            preBackupListItemEntity.ListParentWebUrl = parentWebUrl;
                            // ctx.Web.Url must already be loaded; both callers load it before
                            // reaching here.
                            preBackupListItemEntity.SiteUrl = ctx.Web.Url;



                            run.WaitOne();
                            // Items whose text values came back empty keep no GUID, folder or
                            // date.
                            if (lItemfieldStringValues.FieldValues.Count > 0)
                            {
                                preBackupListItemEntity.Guid = lItemfieldStringValues.FieldValues.ContainsKey("GUID") ? lItemfieldStringValues["GUID"] : string.Empty; //<--GUID is used for tracking files during replay backup
                                // MetaInfoId is the source_item_id_Col entry read from the
                                // MetaInfo field, or empty when the item has no MetaInfo field.
                                preBackupListItemEntity.MetaInfoId = lItemfieldStringValues.FieldValues.ContainsKey("MetaInfo") ? Utility.GetSpecificMetaInfoKeyValue(lItemfieldStringValues["MetaInfo"], "source_item_id_Col", true) : string.Empty;
                                // FileDirRef is the folder that contains the item, not the item's
                                // own URL.
                                preBackupListItemEntity.ServerRelativeUrl = lItemfieldStringValues["FileDirRef"];
                                // The raw Modified value is converted with the culture for the
                                // site's LocaleId before the UTC shift.
                                preBackupListItemEntity.LastModifiedDate = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(listItem["Modified"], Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId))));
                            }

                            run.WaitOne();
                            preBackupListItemEntityList.Add(preBackupListItemEntity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return preBackupListItemEntityList;
        }

        /// <summary>
        /// Writes the web's settings as eight XML FileEntity records named "\{web id}_{part}.xml",
        /// such as "\g_webs.xml" and "\g_Features.xml" for a web id g. BackupWebProperties runs
        /// first because it yields the id used in every name and refreshes the time zone. Entries
        /// with an empty or null Id add nothing. Any failure is recorded under Err_Bck_Web with the
        /// site name and rethrown, and files added before it stay in fileEntityList.
        /// </summary>
        private void BackupWebInc(MetadataConnectionInfoEntity metadataConnectionInfoEntity, PreBackupWebEntity preBackupWebEntity)
        {
            try
            {
                if (!stopBackup)
                {
                    string strWebFilePath = string.Empty;
                    if (preBackupWebEntity.ServerRelativeUrl != null)
                    {
                        bool connected = false;
                        run.WaitOne();
                        // The web is addressed by joining TargetUrl with the entry's
                        // server-relative URL.
                        string webURL = Utility.GetCompleteUrl(metadataConnectionInfoEntity.TargetUrl, preBackupWebEntity.ServerRelativeUrl);
                        this.GetClientContext(webURL, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, metadataConnectionInfoEntity.UseProxy);
                        connected = true;

                        if (connected && preBackupWebEntity.Id != string.Empty && preBackupWebEntity.Id != null)
                        {
                            string webGuidId = string.Empty;
                            string webRelativeUrl = string.Empty;
                            byte[] webXML = this.BackupWebProperties(ref webGuidId, ref webRelativeUrl);

                            //add to list of files to be backed up
                            string fileWebs = String.Concat('\\', webGuidId, '_', "webs.xml");
                            FileEntity fileEntity = new FileEntity();
                            fileEntity.Data = webXML;
                            fileEntity.FileName = fileWebs;
                            // Only the webs.xml entity carries the web's URL and id; the other
                            // files carry just a name and data.
                            fileEntity.ServerRelativeUrl = webRelativeUrl;
                            fileEntity.FileGuid = webGuidId;
                            // A pause point precedes each add, so a pause lands between files.
                            run.WaitOne();
                            fileEntityList.Add(fileEntity);

                            string fileSiteCols = String.Concat('\\', webGuidId, '_', "SiteColumns.xml");
                            // An empty array is stored when the web has no site columns or the
                            // backup was stopped.
                            byte[] siteColumns = BackupSiteColumns();
                            FileEntity fileSiteColEnty = new FileEntity();
                            fileSiteColEnty.Data = siteColumns;
                            fileSiteColEnty.FileName = fileSiteCols;
                            run.WaitOne();
                            fileEntityList.Add(fileSiteColEnty);

                            string fileContentTypes = String.Concat('\\', webGuidId, '_', "ContentTypes.xml");
                            byte[] contentTypes = BackupContentTypes();
                            FileEntity fileContentTypeEnty = new FileEntity();
                            fileContentTypeEnty.Data = contentTypes;
                            fileContentTypeEnty.FileName = fileContentTypes;
                            run.WaitOne();
                            fileEntityList.Add(fileContentTypeEnty);

                            string fileFeatures = String.Concat('\\', webGuidId, '_', "Features.xml");
                            byte[] features = BackupFeatures();
                            FileEntity fileFeatureEnty = new FileEntity();
                            fileFeatureEnty.Data = features;
                            fileFeatureEnty.FileName = fileFeatures;
                            run.WaitOne();
                            fileEntityList.Add(fileFeatureEnty);

                            string fileUCA = String.Concat('\\', webGuidId, '_', "UserCustomActions.xml");
                            byte[] ucas = BackupUserCustomActions();
                            FileEntity fileUCAEnty = new FileEntity();
                            fileUCAEnty.Data = ucas;
                            fileUCAEnty.FileName = fileUCA;
                            run.WaitOne();
                            fileEntityList.Add(fileUCAEnty);

                            string fileSiteGroups = String.Concat('\\', webGuidId, '_', "SiteGroups.xml");
                            byte[] siteGroups = BackupSiteGroups();
                            FileEntity fileSiteGroupsEnty = new FileEntity();
                            fileSiteGroupsEnty.Data = siteGroups;
                            fileSiteGroupsEnty.FileName = fileSiteGroups;
                            run.WaitOne();
                            fileEntityList.Add(fileSiteGroupsEnty);

                            string fileRoleAssignments = String.Concat('\\', webGuidId, '_', "RoleAssignments.xml");
                            byte[] roleAssignments = BackupRoleAssignments();
                            FileEntity fileRoleAssignmentsEnty = new FileEntity();
                            fileRoleAssignmentsEnty.Data = roleAssignments;
                            fileRoleAssignmentsEnty.FileName = fileRoleAssignments;
                            run.WaitOne();
                            fileEntityList.Add(fileRoleAssignmentsEnty);

                            string fileListTemplates = String.Concat('\\', webGuidId, '_', "ListTemplates.xml");
                            byte[] listTemplates = BackupListTemplates();
                            FileEntity fileListTempEnty = new FileEntity();
                            fileListTempEnty.Data = listTemplates;
                            fileListTempEnty.FileName = fileListTemplates;
                            run.WaitOne();
                            fileEntityList.Add(fileListTempEnty);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                utility.RecordError("Failed to backup the web or some of its properties: " + preBackupWebEntity.SiteName, ex.Message, ex.StackTrace, "Err_Bck_Web", preBackupWebEntity.SiteName);
                throw;
            }
        }

        /// <summary>
        /// Points ctx at the list's parent web, reconnecting only when ctx is missing or its Url
        /// differs from the joined URL, then hands over to the single-argument BackupListInc
        /// overload. A null entity, an empty Id or an empty TargetUrl makes it return without doing
        /// anything.
        /// </summary>
        private void BackupListInc(PreBackupListEntity preBackupListEntity, MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            try
            {
                if (preBackupListEntity != null &&
                    !String.IsNullOrEmpty(preBackupListEntity.Id) &&
                    !String.IsNullOrEmpty(metadataConnectionInfoEntity.TargetUrl))
                {
                    string webURL = Utility.GetCompleteUrl(metadataConnectionInfoEntity.TargetUrl, preBackupListEntity.ServerRelativeUrl);

                    if(ctx==null || ctx.Url != webURL)
                    {
                        this.GetClientContext(webURL, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, metadataConnectionInfoEntity.UseProxy);
                    }
                    else if(connect.targetURL == string.Empty)
                    {
                        // Keeps connect.targetURL filled when the existing context is reused.
                        connect.targetURL = ctx.Url;
                    }

                    BackupListInc(preBackupListEntity);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Downloads every file in folder and its subfolders into entities named
        /// "{filePath}\{folder}\…\{name}.form", skipping a folder whose URL ends with "{list
        /// root}/Attachments" together with everything below it. For example filePath "\L", folder
        /// "Forms" and file "a.aspx" give "\L\Forms\a.aspx.form".
        /// </summary>
        private void BackupListForms(string filePath, SP.Folder folder, string listRootFolderName)
        {
            try
            {
                string currentFolderPath = Path.Combine(filePath, folder.Name);
                if (!folder.ServerRelativeUrl.EndsWith(listRootFolderName + "/Attachments"))
                {
                    while (!utility.Success)
                    {
                        ctx.Load(folder.Files);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                    if (folder.Files.Count > 0)
                    {
                        foreach (SP.File file in folder.Files)
                        {
                            if (!stopBackup)
                            {
                                run.WaitOne();
                                string strFileName = Path.Combine(currentFolderPath + '\\' + file.Name + ".form");
                                FileEntity fileEntity = new FileEntity();
                                while (!utility.Success)
                                {
                                    // The download repeats while utility.Success is false; true is
                                    // passed as the last argument here, where the library and
                                    // attachment downloads pass false.
                                    fileEntity.Data = connect.OpenBinaryDirect(ctx, file.ServerRelativeUrl, true);
                                }
                                utility.ResetRetryVariables();

                                fileEntity.FileName = strFileName;
                                fileEntity.ServerRelativeUrl = file.ServerRelativeUrl;

                                fileEntityList.Add(fileEntity);
                            }
                        }
                    }

                    while (!utility.Success)
                    {
                        // Subfolders are loaded and walked after the files, so a folder's files
                        // precede its subfolders' files in fileEntityList.
                        ctx.Load(folder.Folders);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                    foreach (SP.Folder subFolder in folder.Folders)
                    {
                        BackupListForms(currentFolderPath, subFolder, listRootFolderName);
                    }

                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Searches depth-first for the first folder whose URL ends with "{list root}/Forms", adds
        /// its files as ".form" entities, and returns true. The search stops there: later sibling
        /// folders and the found folder's own subfolders are not visited. Returns false when no
        /// such folder exists at or below folder.
        /// </summary>
        private bool BackupLibraryForms(string filePath, SP.Folder folder, string listRootFolderName)
        {
            string currentFolderPath = Path.Combine(filePath, folder.Name);
            bool areFilesProcessed = false;

            try
            {
                if (folder.ServerRelativeUrl.EndsWith(listRootFolderName + "/Forms"))
                {

                    while (!utility.Success)
                    {
                        ctx.Load(folder.Files);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                    if (folder.Files.Count > 0)
                    {

                        foreach (SP.File file in folder.Files)
                        {
                            if (!stopBackup)
                            {
                                run.WaitOne();
                                FileEntity fileEntity = new FileEntity();

                                // Same naming as BackupListForms: folder path, file name and a
                                // ".form" suffix.
                                string strFileName = Path.Combine(currentFolderPath + '\\' + file.Name + ".form");
                                while (!utility.Success)
                                {
                                    fileEntity.Data = connect.OpenBinaryDirect(ctx, file.ServerRelativeUrl, false);
                                }
                                utility.ResetRetryVariables();

                                fileEntity.FileName = strFileName;
                                fileEntity.ServerRelativeUrl = file.ServerRelativeUrl;

                                fileEntityList.Add(fileEntity);
                            }
                        }
                    }
                    // Set even when the Forms folder is empty, which still ends the search.
                    areFilesProcessed = true;
                }
                if (!areFilesProcessed)
                {
                    while (!utility.Success)
                    {
                        ctx.Load(folder.Folders);
                        connect.ExecuteQuery(ctx);
                    }
                    utility.ResetRetryVariables();
                    foreach (SP.Folder subFolder in folder.Folders)
                    {
                        areFilesProcessed = BackupLibraryForms(currentFolderPath, subFolder, listRootFolderName);
                        if (areFilesProcessed)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return areFilesProcessed;
        }

        /// <summary>
        /// Drops the cached items and fields. The next item batch in StartBackupIncremental then
        /// reloads the items, since its check tests listItemCollection for null.
        /// </summary>
        internal void ClearListCache()
        {
            if (listItemCollection != null)
            {
                // The list is cleared before being dropped, so any other holder of the same object
                // sees it empty too.
                listItemCollection.Clear();
            }
            listItemCollection = null;
            fieldCollection = null;
        }

        private bool DownloadListItemRoles(bool hasUniqueRoles)
        {
            return hasUniqueRoles;
        }

        /// <summary>
        /// Rewrites, inside the item's FieldValuesAsText dictionary, each non-blank date-time field
        /// listed in fieldCollection as the Unix timestamp of its UTC value, and returns that same
        /// dictionary. Text is parsed with the culture for the site's LocaleId. Fields absent from
        /// the item or blank are left as they were. fieldCollection must be loaded first.
        /// </summary>
        private Dictionary<string, string> ConvertDateTimeToUTC(SP.ListItem lItem)
        {
            try
            {
                DateTime dateValue;
                foreach (SP.Field field in fieldCollection)
                {
                    if (Utility.IsDateTimeField(field.SchemaXml)
                        && lItem.FieldValuesAsText.FieldValues.ContainsKey(field.InternalName)
                        && !string.IsNullOrWhiteSpace(lItem.FieldValuesAsText.FieldValues[field.InternalName]))
                    {
                        dateValue = Convert.ToDateTime(lItem.FieldValuesAsText.FieldValues[field.InternalName], Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId));

                        if (dateValue.Kind == DateTimeKind.Local)
                        {
                            dateValue = Convert.ToDateTime(lItem.FieldValuesAsText.FieldValues[field.InternalName], Utility.GetSiteCulture(ctx.Web.RegionalSettings.LocaleId));
                        }

                        // The field's text is replaced in place, so the item's own dictionary no
                        // longer holds the original date text.
                        lItem.FieldValuesAsText.FieldValues[field.InternalName] = Utility.DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(dateValue));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return lItem.FieldValuesAsText.FieldValues;
        }

        /// <summary>
        /// Uses the cached spTimeZone once GetTimeZone has set it; before that, the Utility
        /// overload is given connect and ctx.
        /// </summary>
        private DateTime ConvertDateTimeToUTC(DateTime date)
        {
            try
            {
                if (spTimeZone == null)
                {
                    return Utility.ConvertDateTimeToUTC(connect, ctx, date);
                }

                return Utility.ConvertDateTimeToUTC(date, spTimeZone);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds the markup of the web part whose id is webPartID and returns its ZoneID value.
        /// referenceID receives its ID value with the first two characters dropped and '_' turned
        /// into '-', so "g_ab_cd" becomes "ab-cd". ID is searched only in the text after the ZoneID
        /// value, because GetTagValue trims the tag as it reads.
        /// </summary>
        private string GetZoneIdFromPage(string webPartID, ref string webPartPage, ref string referenceID)
        {
            string zoneId = string.Empty;
            try
            {
                string webPartTag = GetWebPartTag(webPartPage, webPartID);
                zoneId = GetTagValue("ZoneID", ref webPartTag);
                referenceID = GetTagValue("ID", ref webPartTag);

                if (!string.IsNullOrWhiteSpace(referenceID))
                {
                    referenceID = referenceID.Substring(2).Replace('_', '-');
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return zoneId;
        }

        /// <summary>
        /// Returns the text from the tag name of the element containing webPartID up to the next
        /// occurrence of that tag name. For &lt;WebPart ID="x"&gt;a&lt;/WebPart&gt; and id x it
        /// returns WebPart ID="x"&gt;a&lt;/. Returns an empty string when the id is not found.
        /// </summary>
        private string GetWebPartTag(string webPartPage, string webPartID)
        {
            string webPartTag = string.Empty;
            try
            {
                // The id is matched case-insensitively by lowering both strings.
                int index = webPartPage.ToLower().IndexOf(webPartID.ToLower());
                if (index > -1)
                {
                    // The element start is the last '<' before the id, and its tag name runs to
                    // the first space after it.
                    int tagStart = webPartPage.LastIndexOf('<', index);
                    int tagNameEnd = webPartPage.IndexOf(' ', tagStart);
                    tagStart++;
                    string tagName = webPartPage.Substring(tagStart, tagNameEnd - tagStart);
                    int tagEnd = webPartPage.IndexOf(tagName, tagNameEnd);
                    webPartTag = webPartPage.Substring(tagStart, tagEnd - tagStart);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return webPartTag;
        }

        /// <summary>
        /// This reads the value of attribute or element strKey from the tag and trims webPartTag
        /// past that value.
        /// </summary>
        private string GetTagValue(string strKey, ref string webPartTag)
        {
            string value = string.Empty;
            int attempt = 0;
            bool isDone = false;
            int index = 0;
            try
            {
                while (true)
                {
                    index = webPartTag.IndexOf(strKey, index);
                    if (index > -1)
                    {
                        // A match must follow a space or '<', so searching for "ID" skips the ID
                        // at the end of "ZoneID".
                        if (webPartTag[index - 1] != ' ' && webPartTag[index - 1] != '<')
                        {
                            index++;
                            continue;
                        }

                        index += strKey.Length;
                        if (webPartTag[index] == '=')
                        {
                            // Attribute form: the '=' and opening quote are skipped; for ID="x"
                            // the value is x and the tag is trimmed to start at the closing quote.
                            index += 2;
                            int quoteIndex = webPartTag.IndexOf('"', index);
                            value = webPartTag.Substring(index, quoteIndex - index);
                            webPartTag = webPartTag.Substring(quoteIndex);
                            isDone = true;
                        }
                        else if (webPartTag[index] == '>')
                        {
                            // Element form: the value runs from after the '>' up to the next '<'.
                            index++;
                            int closeIndex = webPartTag.IndexOf('<', index);
                            value = webPartTag.Substring(index, closeIndex - index);
                            closeIndex += strKey.Length + 1;
                            webPartTag = webPartTag.Substring(closeIndex);
                            isDone = true;
                        }
                        else
                        {
                            webPartTag = webPartTag.Substring(index);
                            index = 0;
                        }

                        if (attempt == 1)
                        {
                            isDone = true;
                        }
                    }
                    else
                    {
                        isDone = true;
                    }

                    attempt++;
                    if (isDone)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return value;
        }

        /// <summary>
        /// Fetches one web part's XML through the GetWebPart2 SOAP call with behavior Version3,
        /// posted to the web's WebPartPages.asmx. The page URL, storage key and storage are
        /// HTML-encoded so they stay plain text inside the envelope. Returns the document element's
        /// inner text, or an empty string when it has none.
        /// </summary>
        private string GetWebPartsWS(string pageServerRelativeUrl, string storageKey, string storage)
        {
            string webPartXml = string.Empty;
            string serviceUrl = ctx.Web.Url + "/_vti_bin/WebPartPages.asmx";
            // The page is addressed by a full URL built from the web URL and its server-relative
            // path.
            string pageUrl = Utility.GetCompleteUrl(ctx.Web.Url, pageServerRelativeUrl);

            StringBuilder envelope = new StringBuilder();
            envelope.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
            envelope.Append(string.Format("<soap:Body><GetWebPart2 xmlns=\"http://microsoft.com/sharepoint/webpartpages\"><pageurl>{0}</pageurl><storageKey>{1}</storageKey><storage>{2}</storage><behavior>Version3</behavior></GetWebPart2></soap:Body>",
                WebUtility.HtmlEncode(pageUrl), WebUtility.HtmlEncode(storageKey), WebUtility.HtmlEncode(storage)));
            envelope.Append("</soap:Envelope>");

            string[] resourceKeys = new string[] { "Err_Pg_WebPrt", "Err_Restore_Put_Doc2" };
            string[] resourceValues = new string[] { pageServerRelativeUrl, Constants.retryCount.ToString() };
            string response = WebServiceResponsePost(serviceUrl, "\"http://microsoft.com/sharepoint/webpartpages/GetWebPart2\"", "Failed to backup one of the WebPart of the page: " + pageServerRelativeUrl, "Err_Pg_WebPrt", resourceKeys, resourceValues, envelope);

            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, the response is parsed without fetching any external DTD or
            // entity.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(response);
            if (xmlDocument.DocumentElement != null && xmlDocument.DocumentElement.InnerText.Length > 0)
            {
                webPartXml = xmlDocument.DocumentElement.InnerText;
            }
            return webPartXml;
        }

        /// <summary>
        /// Fetches a page's web part markup through the GetWebPartPage SOAP call and returns its
        /// inner text from the first "&lt;/html&gt;" onward. A response that is not well-formed XML
        /// yields an empty string.
        /// </summary>
        private string GetWebPartsPage(string documentName)
        {
            string webPartPage = string.Empty;
            string serviceUrl = ctx.Web.Url + "/_vti_bin/WebPartPages.asmx";

            StringBuilder envelope = new StringBuilder();
            envelope.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
            envelope.Append(string.Format("<soap:Body><GetWebPartPage xmlns=\"http://microsoft.com/sharepoint/webpartpages\"><documentName>{0}</documentName></GetWebPartPage></soap:Body>", WebUtility.HtmlEncode(documentName)));
            envelope.Append("</soap:Envelope>");

            string[] resourceKeys = new string[] { "Err_Pg_WebPrt_Full", "Err_Restore_Put_Doc2" };
            string[] resourceValues = new string[] { documentName, Constants.retryCount.ToString() };
            string response = WebServiceResponsePost(serviceUrl, "\"http://microsoft.com/sharepoint/webpartpages/GetWebPartPage\"", "Failed to get the WebPart page: " + documentName, "Err_Pg_WebPrt_Full", resourceKeys, resourceValues, envelope);

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(response);
                if (xmlDocument.DocumentElement != null && xmlDocument.DocumentElement.InnerText.Length > 0)
                {
                    webPartPage = xmlDocument.DocumentElement.InnerText;
                    // The kept text starts with "</html>" itself; BackupWebProperties then moves
                    // past it or past <HasByteOrderMark/>.
                    webPartPage = webPartPage.Substring(webPartPage.IndexOf("</html>"));
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    webPartPage = response;
                }
                else
                {
                    throw ex;
                }
            }
            catch (XmlException)
            {
            }
            return webPartPage;
        }

        /// <summary>
        /// Sends a GET to url with the cached cookie and returns the response text as UTF-16 bytes
        /// (Encoding.Unicode) in a new FileEntity. Failures are recorded under Err_Doc_Ver with the
        /// URL and rethrown.
        /// </summary>
        private FileEntity GetPreviousVersionFileWS(string url)
        {
            FileEntity fileEntity = null;
            try
            {
                string[] resourceKeys = new string[] { "Err_Doc_Ver", "Err_Restore_Put_Doc2" };
                string[] resourceValues = new string[] { url, Constants.retryCount.ToString() };
                string response = WebServiceResponseGet(url, "Failed to get the Previous Version of the file: " + url, "Err_Doc_Ver", resourceKeys, resourceValues);

                fileEntity = new FileEntity();
                fileEntity.Data = Encoding.Unicode.GetBytes(response);
            }
            catch (Exception ex)
            {
                RecordError("Failed to get the Previous Version of the file: " + url, ex.Message, ex.StackTrace, "Err_Doc_Ver", url);
                throw;
            }
            return fileEntity;
        }

        /// <summary>
        /// Posts sbEnvelop to url, resolved against the web URL, as a text/xml SOAP request with
        /// the given SOAPAction header, inside the utility.Success retry loop. Authentication uses
        /// a cookie from connect.GetAuthenticationCookie, fetched once and kept in authCookieValue
        /// for every later request. Exceptions are recorded under Err_Doc_Ver with the URL and
        /// rethrown rather than retried here.
        /// </summary>
        private string WebServiceResponsePost(string url, string headerMessage, string errorMsg, string generalExceptionKey, string[] resourcefileWebExceptionKeys, string[] resourceValues, StringBuilder sbEnvelop)
        {
            string response = string.Empty;
            while (!utility.Success)
            {
                try
                {
                    string completeUrl = Utility.GetCompleteUrl(ctx.Web.Url, url);
                    // A new request object is built on each pass, since an HttpWebRequest can be
                    // sent only once.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(completeUrl);
                    request.Method = "POST";
                    request.ContentType = "text/xml; charset=\"utf-8\"";
                    request.Accept = "text/xml";
                    request.Headers.Add("SOAPAction", headerMessage);
                    request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                    request.UseDefaultCredentials = false;

                    Uri requestUri = new Uri(completeUrl);
                    // The cookie is fetched only when none is cached yet.
                    if (string.IsNullOrEmpty(authCookieValue))
                    {
                        authCookieValue = connect.GetAuthenticationCookie(ctx, requestUri);
                    }

                    if (!string.IsNullOrEmpty(authCookieValue))
                    {
                        request.CookieContainer = new CookieContainer();
                        // The cookie is scoped to the request's host and port through
                        // Uri.Authority.
                        request.CookieContainer.Add(new Cookie("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, requestUri.Authority));

                        // A null envelope sends the POST without a body.
                        if (sbEnvelop != null)
                        {
                            using (Stream requestStream = request.GetRequestStream())
                            {
                                using (StreamWriter writer = new StreamWriter(requestStream))
                                {
                                    writer.Write(sbEnvelop.ToString());
                                }
                            }
                        }

                        // The failure message passed on includes Constants.retryCount for reports
                        // after the last attempt.
                        response = connect.GetResponse(request, string.Concat(errorMsg, " after the max retry attempt: ", Constants.retryCount), "Err_Doc_Ver", url, false);
                    }
                }
                catch (Exception ex)
                {
                    RecordError(errorMsg, ex.Message, ex.StackTrace, "Err_Doc_Ver", url);
                    throw;
                }
            }
            utility.ResetRetryVariables();
            return response;
        }

        /// <summary>
        /// GET counterpart of WebServiceResponsePost with the same URL resolution, cookie caching
        /// and error handling; the cached value is sent in a cookie named FedAuth.
        /// </summary>
        private string WebServiceResponseGet(string url, string errorMsg, string generalExceptionKey, string[] resourcefileWebExceptionKeys, string[] resourceValues)
        {
            string response = string.Empty;
            while (!utility.Success)
            {
                try
                {
                    string completeUrl = Utility.GetCompleteUrl(ctx.Web.Url, url);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(completeUrl);
                    request.Method = "GET";
                    request.UseDefaultCredentials = false;

                    Uri requestUri = new Uri(completeUrl);
                    if (string.IsNullOrEmpty(authCookieValue))
                    {
                        authCookieValue = connect.GetAuthenticationCookie(ctx, requestUri);
                    }

                    if (!string.IsNullOrEmpty(authCookieValue))
                    {
                        request.CookieContainer = new CookieContainer();
                        request.CookieContainer.Add(new Cookie("FedAuth", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, requestUri.Authority));

                        response = connect.GetResponse(request, string.Concat(errorMsg, " after the max retry attempt: ", Constants.retryCount), "Err_Doc_Ver", url, false);
                    }
                }
                catch (Exception ex)
                {
                    RecordError(errorMsg, ex.Message, ex.StackTrace, "Err_Doc_Ver", url);
                    throw;
                }
            }
            utility.ResetRetryVariables();
            return response;
        }

        /// <summary>
        /// Downloads a file into memory and stores it under listFolderPath, the list title and the
        /// path after the title's first occurrence in the URL. For "/sites/a/Docs/f/x.txt" with
        /// title "Docs" and listFolderPath "\L", the rest is "f/x.txt" and the name becomes
        /// "\L\Docs\f\x.txt".
        /// </summary>
        private void BackupListEntityInc(string serverRelativeUrl, string listFolderPath, string title)
        {
            string localPath = serverRelativeUrl;
            localPath = localPath.Substring(localPath.IndexOf(title) + title.Length + 1, localPath.Length - (localPath.IndexOf(title) + title.Length + 1));
            localPath = Path.Combine(listFolderPath, title, localPath);
            FileEntity fileEnty = new FileEntity();
            while (!utility.Success)
            {
                // The download repeats while utility.Success is false.
                fileEnty.Data = connect.OpenBinaryDirect(ctx, serverRelativeUrl, false);
            }
            utility.ResetRetryVariables();
            fileEnty.FileName = Path.Combine(localPath.Replace('/', '\\'));
            fileEntityList.Add(fileEnty);
        }

        /// <summary>
        /// Serializes one item as a ListItems element holding one ListItemEntity and adds it as
        /// "{listFolderPath}\{item id}_ListItems.data.xml". With stopBackup set, the file is still
        /// added but holds an empty ListItems element.
        /// </summary>
        private void CreateListItemXmlFile(ListItemEntity listItemEntity, string listFolderPath)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                /*Free the resources that were instantiated for the XML creation process.*/
                using (XmlWriter xmlWriter = XmlWriter.Create(stream))
                {
                    xmlWriter.WriteStartElement("ListItems");

                    if (!stopBackup)
                    {
                        if (listItemEntity != null)
                        {
                            xmlWriter.WriteStartElement("ListItemEntity");
                            listItemEntity.WriteXml(xmlWriter);
                            xmlWriter.WriteEndElement();
                        }
                    }
                    xmlWriter.WriteEndElement();
                    xmlWriter.Flush();
                    xmlWriter.Close();
                }
                // The writer leaves the MemoryStream open, so it is read here after the using
                // block has closed the writer.
                byte[] byteArray = new byte[stream.Length];
                stream.Position = 0;
                stream.Read(byteArray, 0, (int)stream.Length);
                FileEntity fileEntity = new FileEntity();
                fileEntity.Data = byteArray;
                string strFileName = Path.Combine(listFolderPath, String.Concat(listItemEntity.Id, '_', "ListItems.data.xml"));
                fileEntity.FileName = strFileName;
                stream.Dispose();


                fileEntityList.Add(fileEntity);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds one library file as "{folder path}\{FileLeafRef}.library", where the folder path
        /// mirrors the file's folders below folderName. Files smaller than
        /// Constants.backupFileThreshold, by File_x0020_Size, are read into Data; larger ones are
        /// written by DownloadAndSaveFile into tempFileLocation and only their temp path is kept.
        /// Leaf names ending in ".000" add nothing. Nothing happens when stopped or when
        /// fieldStringValues is null.
        /// </summary>
        private void BackupFilesInc(string filePath, string folderName, SP.FieldStringValues fieldStringValues, SP.File file)
        {
            string folderPath = Path.Combine(filePath, folderName);
            if (!stopBackup)
            {
                try
                {
                    run.WaitOne();
                    if (fieldStringValues != null)
                    {
                        Dictionary<string, string> fieldStringValueDictionary = fieldStringValues.FieldValues;
                        string fileRef = fieldStringValueDictionary["FileRef"];
                        Utility.DebugLog("BackupFilesInc::  Requesting: " + fileRef, true);
                        string fileLeafRef = fieldStringValueDictionary["FileLeafRef"];
                        string fileDirRef = fieldStringValueDictionary["FileDirRef"];
                        // The subfolder part is FileDirRef after the last occurrence of
                        // folderName: with folderName "Docs" and FileDirRef
                        // "/sites/a/Docs/sub/inner" it is "/sub/inner".
                        string sectionFolderPath = fileDirRef.Substring(fileDirRef.LastIndexOf(folderName) + folderName.Length, fileDirRef.Length - (fileDirRef.LastIndexOf(folderName) + folderName.Length));
                        if (sectionFolderPath != string.Empty)
                        {
                            // A leading '/' or apostrophe is removed; a rooted "/sub/inner" would
                            // make Path.Combine discard filePath and folderName.
                            if (sectionFolderPath.IndexOf('/') == 0 || sectionFolderPath.IndexOf('\'') == 0)
                            {
                                sectionFolderPath = sectionFolderPath.Substring(1, sectionFolderPath.Length - 1);
                            }
                            folderPath = Path.Combine(filePath, folderName, sectionFolderPath);
                        }

                        if (!fileLeafRef.EndsWith(".000"))
                        {

                            // Any loads still queued on ctx are sent before the file request.
                            if (ctx.HasPendingRequest)
                            {
                                while (!utility.Success)
                                {
                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();
                            }

                            FileEntity fileEntity = new FileEntity();

                            // ctx.Web.Url is loaded if missing, because the large-file branch
                            // builds a Uri from it.
                            if (!ctx.Web.IsPropertyAvailable("Url"))
                            {
                                while (!utility.Success)
                                {
                                    ctx.Load(ctx.Web, w => w.Url);
                                    connect.ExecuteQuery(ctx);
                                }
                                utility.ResetRetryVariables();
                            }

                            while (!utility.Success)
                            {
                                // A size equal to the threshold takes the temp-file branch;
                                // long.Parse throws if File_x0020_Size is missing or not numeric.
                                if (long.Parse(fieldStringValues["File_x0020_Size"]) < Constants.backupFileThreshold)
                                {
                                    fileEntity.Data = connect.OpenBinaryDirect(ctx, fileRef, false);
                                }
                                else
                                {
                                    //This seems to remain the same throughout the session, hence getting authenticationCookie only once
                                    if (string.IsNullOrEmpty(authCookieValue))
                                        authCookieValue = connect.GetAuthenticationCookie(ctx, new Uri(ctx.Web.Url));

                                    // ServerRelativeUrl is needed to turn fileRef into a
                                    // web-relative path for the download.
                                    if (!ctx.Web.IsObjectPropertyInstantiated("ServerRelativeUrl"))
                                    {
                                        ctx.Load(ctx.Web,
                                            p => p.ServerRelativeUrl,
                                            p => p.Url
                                            );
                                        ctx.ExecuteQuery();
                                    }

                                    // Retries only when the message is exactly the forcibly-closed
                                    // transport message, up to Constants.retryCount attempts; any
                                    // other exception is rethrown at once.
                                    int retriesLeft = Constants.retryCount;
                                    while (retriesLeft > 0)
                                    {
                                        try
                                        {
                                            // fileRef with the web's ServerRelativeUrl removed:
                                            // web "/sites/a" and fileRef "/sites/a/Docs/x.bin"
                                            // give "/Docs/x.bin".
                                            fileEntity.TempFileLocation = connect.DownloadAndSaveFile(ctx, authCookieValue, ctx.Web.ServerRelativeUrl, fileRef.Replace(ctx.Web.ServerRelativeUrl, ""), fieldStringValues["FileLeafRef"], tempFileLocation);
                                            break;
                                        }
                                        catch (Exception downloadFileException)
                                        {
                                            if (downloadFileException.Message.CompareTo("Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.") == 0)
                                            {
                                                retriesLeft--;
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }
                            utility.ResetRetryVariables();

                            string strFileName = fileLeafRef.EndsWith(".000") ? Path.Combine(folderPath + '\\' + fileLeafRef) : Path.Combine(folderPath + '\\' + fileLeafRef + ".library");

                            fileEntity.FileName = strFileName;
                            // ServerRelativeUrl keeps the file's full server-relative URL from
                            // FileRef.
                            fileEntity.ServerRelativeUrl = fieldStringValues["FileRef"];

                            fileEntityList.Add(fileEntity);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Stores a page's web part markup, fetched with GetWebPartsPage, as UTF-8 bytes under the
        /// same "{folder path}\{FileLeafRef}.library" naming as BackupFilesInc. Leaf names ending
        /// in ".000" add nothing, and nothing happens when stopped or when fieldStringValues is
        /// null.
        /// </summary>
        private void BackupWebPageInc(string filePath, string folderName, SP.FieldStringValues fieldStringValues, int baseTemplateType)
        {
            string folderPath = Path.Combine(filePath, folderName);
            if (!stopBackup)
            {
                try
                {
                    run.WaitOne();
                    if (fieldStringValues != null)
                    {
                        Dictionary<string, string> fieldStringValueDictionary = fieldStringValues.FieldValues;
                        string fileRef = fieldStringValueDictionary["FileRef"];
                        string fileLeafRef = fieldStringValueDictionary["FileLeafRef"];
                        string fileDirRef = fieldStringValueDictionary["FileDirRef"];
                        // The subfolder part is derived from FileDirRef exactly as in
                        // BackupFilesInc.
                        string sectionFolderPath = fileDirRef.Substring(fileDirRef.LastIndexOf(folderName) + folderName.Length, fileDirRef.Length - (fileDirRef.LastIndexOf(folderName) + folderName.Length));
                        if (sectionFolderPath != string.Empty)
                        {
                            if (sectionFolderPath.IndexOf('/') == 0 || sectionFolderPath.IndexOf('\'') == 0)
                            {
                                sectionFolderPath = sectionFolderPath.Substring(1, sectionFolderPath.Length - 1);
                            }
                            folderPath = Path.Combine(filePath, folderName, sectionFolderPath);
                        }


                        if (!fileLeafRef.EndsWith(".000"))
                        {
                            FileEntity fileEntity = new FileEntity();
                            // The page prefix is chosen from the baseTemplate field: "SitePages/"
                            // for the web page library template, "Pages/" for any other value.
                            string pagesFolder = (baseTemplate == (int)SP.ListTemplateType.WebPageLibrary) ? "SitePages/" : "Pages/";
                            string webParts = GetWebPartsPage(pagesFolder + fieldStringValueDictionary["FileLeafRef"]);
                            // An empty result from GetWebPartsPage still adds a file with zero
                            // bytes.
                            byte[] webPart = Encoding.UTF8.GetBytes(webParts);

                            fileEntity.Data = webPart;
                            string strFileName = fileLeafRef.EndsWith(".000") ? Path.Combine(folderPath + '\\' + fileLeafRef) : Path.Combine(folderPath + '\\' + fileLeafRef + ".library");

                            fileEntity.FileName = strFileName;
                            fileEntity.ServerRelativeUrl = fieldStringValues["FileRef"];

                            fileEntityList.Add(fileEntity);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }


            }
        }

        /// <summary>
        /// A server error naming the column 'attachments' means the list has no attachments. The
        /// collection is then treated as empty; any other server error is thrown.
        /// </summary>
        private void BackupAttachmentsInc(SP.AttachmentCollection attachmentCollection, string folderPath, string listServerRelativeURL)
        {
            try
            {
                // The load is queued inside the loop so every retry sends it again.
                while (!utility.Success)
                {
                    ctx.Load(attachmentCollection);
                    try
                    {
                        connect.ExecuteQuery(ctx);
                    }
                    catch (Microsoft.SharePoint.Client.ServerException se)
                    {
                        if (se.Message.ToLower().Contains("column 'attachments'"))
                        {
                            attachmentCollection = null;
                            break;
                        }
                        throw;
                    }
                }
                utility.ResetRetryVariables();

                // Pause point before the attachments are downloaded.
                run.WaitOne();
                if (attachmentCollection != null)
                {
                    if (attachmentCollection.Count > 0)
                    {
                        foreach (Microsoft.SharePoint.Client.Attachment item in attachmentCollection)
                        {
                            if (!stopBackup)
                            {
                                run.WaitOne();

                                // The list URL is removed from folderPath and the trailing
                                // backslash trimmed: a folderPath of "\L1" stays "\L1".
                                string localPath = folderPath.Replace(listServerRelativeURL, "") + '\\';

                                if (localPath.EndsWith("\\"))
                                {
                                    localPath = localPath.Substring(0, localPath.Length - 1);
                                }

                                // The name keeps the URL from "/Attachments/" onward with '/'
                                // turned into '\': "/sites/a/Lists/T/Attachments/5/a.txt" gives
                                // "\Attachments\5\a.txt", stored with folderPath "\L1" as
                                // "\L1\Attachments\5\a.txt.attachment".
                                string attachmentFileName = item.ServerRelativeUrl.Substring(item.ServerRelativeUrl.LastIndexOf("/Attachments/")).Replace('/', '\\');
                                if (!attachmentFileName.StartsWith("\\"))
                                {
                                    attachmentFileName = "\\" + attachmentFileName;
                                }
                                localPath = localPath + attachmentFileName;

                                FileEntity attachmentEnty = new FileEntity();

                                while (!utility.Success)
                                {
                                    // The download repeats while utility.Success is false.
                                    attachmentEnty.Data = connect.OpenBinaryDirect(ctx, item.ServerRelativeUrl, false);
                                }
                                utility.ResetRetryVariables();
                                string strFileName = Path.Combine(localPath.Replace('/', '\\') + ".attachment");
                                attachmentEnty.FileName = strFileName;
                                attachmentEnty.ServerRelativeUrl = item.ServerRelativeUrl;
                                fileEntityList.Add(attachmentEnty);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Tries to add fileEntity to buffer 1 and reports whether it did, with
        /// Constants.bufferSize as the limit. An entity larger than the limit goes in only if the
        /// buffer is empty, and the buffer is handed off either way. An entity that would push the
        /// total past the limit is refused and the buffer handed off. With a limit of 100, a buffer
        /// holding 70 refuses an entity of 40 (110 &gt; 100) but takes one of 30 (exactly 100).
        /// </summary>
        private bool AddToBuffer1(FileEntity fileEntity)
        {
            bool addedControl;
            long size = GetSizeBuffer1();

            if (fileEntity.FileSize > Constants.bufferSize)
            {
                if (size == 0)
                {
                    fileEntityList_Buf1.Add(fileEntity);
                    addedControl = true;
                }
                else
                {
                    addedControl = false;
                }

                NotificationType_Buf1 = NotificationType.Consume;
                // After handing off an oversized entity, the next buffer is 2 unless buffer 2 is
                // also Consume, in which case none is chosen; this overrides whatever the setter
                // chose after waiting.
                currentBufNo = NotificationType_Buf2 == NotificationType.Consume ? null : (int?)2;
            }
            else if (size + fileEntity.FileSize > Constants.bufferSize)
            {
                // The refused entity is left for the caller to place in the other buffer.
                addedControl = false;
                NotificationType_Buf1 = NotificationType.Consume;
            }
            else
            {
                fileEntityList_Buf1.Add(fileEntity);
                addedControl = true;
            }

            return addedControl;
        }

        /// <summary>
        /// Mirror of AddToBuffer1 for buffer 2, with the same limits; after handing off an
        /// oversized entity it points currentBufNo at buffer 1 unless buffer 1 is Consume.
        /// </summary>
        private bool AddToBuffer2(FileEntity fileEntity)
        {
            bool addedControl;
            long size = GetSizeBuffer2();

            if (fileEntity.FileSize > Constants.bufferSize)
            {
                if (size == 0)
                {
                    fileEntityList_Buf2.Add(fileEntity);
                    addedControl = true;
                }
                else
                {
                    addedControl = false;
                }

                NotificationType_Buf2 = NotificationType.Consume;
                currentBufNo = NotificationType_Buf1 == NotificationType.Consume ? null : (int?)1;
            }
            else if (size + fileEntity.FileSize > Constants.bufferSize)
            {
                addedControl = false;
                NotificationType_Buf2 = NotificationType.Consume;
            }
            else
            {
                fileEntityList_Buf2.Add(fileEntity);
                addedControl = true;
            }

            return addedControl;
        }

        /// <summary>
        /// Recomputed on every call by summing FileSize; an empty buffer gives 0, which is how
        /// AddToBuffer1 recognises an empty buffer.
        /// </summary>
        private long GetSizeBuffer1()
        {
            return fileEntityList_Buf1.Sum(f => f.FileSize);
        }

        /// <summary>
        /// Same sum for buffer 2, used by AddToBuffer2.
        /// </summary>
        private long GetSizeBuffer2()
        {
            return fileEntityList_Buf2.Sum(f => f.FileSize);
        }

        /// <summary>
        /// Places fileEntity in the current buffer, switching to the other one when it is refused,
        /// and starts over when both refuse; by then the hand-off setters may have waited and
        /// picked a buffer that is Produce again. A null entity, or a null currentBufNo, adds
        /// nothing.
        /// </summary>
        private void ValidateBufferAdd(FileEntity fileEntity)
        {
            if (fileEntity != null)
            {
                bool success = false;

                if (currentBufNo == 1)
                {
                    success = AddToBuffer1(fileEntity);

                    if (!success)
                    {
                        // The switch is recorded before the attempt, so later entities also go to
                        // buffer 2 first.
                        currentBufNo = 2;
                        success = AddToBuffer2(fileEntity);

                        if (!success)
                        {
                            ValidateBufferAdd(fileEntity);
                        }
                    }
                }
                else if (currentBufNo == 2)
                {
                    success = AddToBuffer2(fileEntity);

                    if (!success)
                    {
                        // The switch to buffer 1 is likewise kept for the entities that follow.
                        currentBufNo = 1;
                        success = AddToBuffer1(fileEntity);

                        if (!success)
                        {
                            ValidateBufferAdd(fileEntity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for base template type 112 and true for any other value.
        /// </summary>
        private bool BackupAllowed(int baseTemplateType)
        {
            bool allowed = true;

            switch (baseTemplateType)
            {
                case 112:
                    allowed = false;
                    break;
                default:
                    break;
            }

            return allowed;
        }

        #region RecordError WITH RESOURCES FILE
        /// <summary>
        /// Forwards to utility.RecordError. If recording throws, that failure is itself recorded
        /// under Err_Restore_Err and the exception from recording is rethrown.
        /// </summary>
        private void RecordError(string customMessage, string defaultMessage, string stackTrace, string resourceKey, string resourceKeyAdd = "")
        {
            try
            {
                utility.RecordError(customMessage, defaultMessage, stackTrace, resourceKey, resourceKeyAdd);
            }
            catch(Exception ex)
            {
                utility.RecordError("An unexpected error occurred while trying to report an error.", ex.Message, ex.StackTrace, "Err_Restore_Err");
                throw;
            }
        }

        /// <summary>
        /// Overload taking arrays of resource keys and values, with the same fallback when
        /// recording fails.
        /// </summary>
        private void RecordError(string customMessage, string defaultMessage, string stackTrace, string[] resourceKey, string[] resourceKeyAdd)
        {
            try
            {
                utility.RecordError(customMessage, defaultMessage, stackTrace, resourceKey, resourceKeyAdd);
            }
            catch (Exception ex)
            {
                utility.RecordError("Failed to report an unexpected error.", ex.Message, ex.StackTrace, "Err_Restore_Err");
                throw ex;
            }
        }
        #endregion RecordError WITH RESOURCES FILE

        /// <summary>
        /// Releases the pause event, the connection and the context, and empties the entity lists
        /// and caches. run is disposed first, so a later run.WaitOne on this instance throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            run.Dispose();

            // The buffers are cleared rather than just dropped, so other holders of the same list
            // objects see them empty.
            if (fileEntityList_Buf1 != null)
            {
                fileEntityList_Buf1.Clear();
            }

            if (fileEntityList_Buf2 != null)
            {
                fileEntityList_Buf2.Clear();
            }

            if (fileEntityList != null)
            {
                fileEntityList.Clear();
            }

            // connect is null after StartBackup, so only a connection opened later is disposed
            // here.
            if (connect != null)
            {
                connect.Dispose();
            }

            if (ctx != null)
            {
                ctx.Dispose();
            }

            if (listCollection != null)
            {
                listCollection = null;
            }

            // Cleared and dropped as in ClearListCache.
            if (listItemCollection != null)
            {
                listItemCollection.Clear();
                listItemCollection = null;
            }

            if (fieldCollection != null)
            {
                fieldCollection = null;
            }
        }
    }
}
