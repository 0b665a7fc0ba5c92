/*
 * Exposes SharePoint backup and restore to COM callers as one stateful object. It builds entity
 * objects from its arguments and hands the work to Backup, Restore and GetLiveInfo instances, all
 * of which share one Utility. Full, pre-backup and incremental runs start named worker threads
 * tracked in a static list. Web, list and item backups run on the calling thread and leave their
 * output in Files and IndexFile. Restore calls go to a Restore created on first use, and most of
 * them return early once its stopRestore flag is set. Two manual-reset events let a host pace work
 * and wait for pre-backup results.
 */
namespace MiraRio
{
    using SeldaraSharePointOnlineEntities;
    using SeldaraSharePointOnlineEntities.Backup;
    using SeldaraSharePointOnlineEntities.Live;
    using SeldaraSharePointOnlineEntities.Metadata;
    using SeldaraSharePointOnlineEntities.PreBackup;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
    /// this object only through the interfaces it implements, IController and IDisposable. The
    /// ProgId gives late-bound clients a name to create it by. Because COM clients drive it, some
    /// members return a sentinel such as -1 or record an error instead of passing an exception to
    /// the caller.
    /// </summary>
    [ProgId("MiraRio.Controller"), ClassInterface(ClassInterfaceType.None), Guid("B5C6C9F1-5C91-4668-B021-DDF0C1AADE23")]
    public class Controller : IController, IDisposable
    {
        /// <summary>
        /// Thread names are the backup set name followed by one of these suffixes, and the leading
        /// space is part of the suffix. For example, set "Weekly" gives "Weekly Backup Thread" and
        /// "Weekly DataTransfer Thread". IsThreadCreated matches on these exact names, so changing
        /// a suffix changes what it finds.
        /// </summary>
        private const string backupThreadName = " Backup Thread";
        private const string dataTransferThreadName = " DataTransfer Thread";
        /// <summary>
        /// Created on first use by the live-query methods, with the proxy settings current at that
        /// moment. Later SetProxy calls do not reach an instance that already exists.
        /// </summary>
        public GetLiveInfo getLiveInfo;
        private bool useProxy;
        /// <summary>
        /// Starts signaled after InitializeController, so WaitMREController returns at once until
        /// ReSetMREController clears it. CompleteBackupInc sets it again.
        /// </summary>
        public ManualResetEvent mreController;
        /// <summary>
        /// Starts unsignaled. GenerateIncBackupStream sets it once pre-backup data has been copied
        /// into this controller, which releases callers blocked in WaitMREUIController. Nothing
        /// here resets it, so a caller starting a second pre-backup must call ReSetMREUIController
        /// first, or the wait returns before the new data is ready.
        /// </summary>
        public ManualResetEvent mreUIController;
        /// <summary>
        /// Replaced by every full, pre-backup and incremental start. StartBackupWeb,
        /// StartBackupList and StartBackupListItems reuse it when one already exists, so
        /// consecutive synchronous backups keep working with the same Backup object.
        /// </summary>
        private Backup backup;
        private Restore restore;
        /// <summary>
        /// Holds the parsed list definition between StartListItemRestore and FinishListItemRestore.
        /// FinishListItemRestore reads its fields and welcome page and then clears it, so calling
        /// Finish without a prior Start leaves it no list to use.
        /// </summary>
        private SeldaraSharePointOnlineEntities.Backup.ListEntity globalListEntity;
        /// <summary>
        /// Static, so every Controller in the process shares it and thread names from different
        /// instances land in one list. It is created by the first start call. Entries are removed
        /// only by GenerateIncBackupStream after a pre-backup, so threads from the other start
        /// paths stay listed after they finish.
        /// </summary>
        private static List<Thread> threadList;
        private Thread tBackup;
        private Thread tDataTransfer;
        private IPreBackupWebEntity[] preBackupWebEntities;
        private IPreBackupListEntity[] preBackupListEntities;
        private byte[] dataBuffer;
        /// <summary>
        /// The index files from the last web or list backup: at most two entries, one for
        /// site-level URLs and one for list-level URLs. StartBackupListItems sets it to an empty
        /// array.
        /// </summary>
        private IFileEntity[] indexFile;
        /// <summary>
        /// Copied from the Restore after each list, item and web restore step, and exposed through
        /// NewGuidLine.
        /// </summary>
        private string newGuidLine;
        /// <summary>
        /// Files downloaded by the last synchronous backup call. ClearFiles nulls the Data of each
        /// entry before replacing the array. These entries are the same objects a caller received
        /// through Files, so a caller must take what it needs before starting the next backup.
        /// </summary>
        private IFileEntity[] files;
        private bool isProcessComplete;
        private bool isProcessStopped;
        private bool isBackupComplete;
        private bool isError;
        private NotificationType notificationType;
        private string proxyUrl = string.Empty;
        private string proxyUserName = string.Empty;
        private string proxyPassword = string.Empty;
        private string tempFileLocation = string.Empty;
        /// <summary>
        /// One Utility instance goes to every Backup, Restore and GetLiveInfo this controller
        /// creates. Whatever any of them records is therefore read back through ReportProgress,
        /// ErrorReported and ClearMessage on this controller.
        /// </summary>
        private Utility utility = new Utility();
        public object thisLock = new object();

        /// <summary>
        /// Loads only the shared resources and culture. The buffer, retry and temp-folder settings
        /// and both events are set up by InitializeController, which must run before the event
        /// methods or GetPreBackupInfo, because GenerateIncBackupStream sets mreUIController.
        /// </summary>
        public Controller()
        {
            try
            {
                this.SetCulture();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets everything up in one step, with no temporary-file folder and with culture
        /// validation enabled.
        /// </summary>
        public Controller(long bufferSize, int retryCount, int waitTimeForRetry)
        {
            InitializeController(bufferSize, retryCount, waitTimeForRetry, string.Empty, true);
        }

        ~Controller()
        {
        }

        /// <summary>
        /// The buffer size, wait time and retry count go into static Constants fields, so they
        /// apply to the whole process and the last controller initialized sets them for all others.
        /// Each call creates new events and replaces any created earlier, so a thread already
        /// waiting on an earlier event is not released through the new ones.
        /// </summary>
        private void InitializeController(long bufferSize, int retryCount, int waitTimeForRetry, string tempFileLocation, bool validateCulture)
        {
            try
            {
                this.SetCulture();
                if (validateCulture && (Utility.culture == null))
                {
                    Utility.culture = CultureInfo.CreateSpecificCulture(Utility.curtCulture);
                }
                Constants.bufferSize = bufferSize;
                Constants.waitTime = waitTimeForRetry;
                Constants.retryCount = retryCount;
                this.tempFileLocation = tempFileLocation;
                Utility.IsDebug();
                utility.ResetRetryVariables();
                mreController = new ManualResetEvent(true);
                mreUIController = new ManualResetEvent(false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Public form for hosts that supply a temporary-file folder. It skips the extra culture
        /// check, because SetCulture already creates the culture when it is null.
        /// </summary>
        public void InitializeController(long bufferSize, int retryCount, int waitTimeForRetry, string tempFileLocation)
        {
            InitializeController(bufferSize, retryCount, waitTimeForRetry, tempFileLocation, false);
        }

        /// <summary>
        /// Only stores the settings and always returns true. They take effect for Backup and
        /// Restore objects created afterwards, and for the live-query helper only if that helper
        /// does not exist yet.
        /// </summary>
        public bool SetProxy(bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword)
        {
            try
            {
                this.useProxy = useProxy;
                this.proxyUrl = proxyUrl;
                this.proxyUserName = proxyUserName;
                this.proxyPassword = proxyPassword;
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        /// <summary>
        /// These six methods expose the two events directly to the host. Because they are
        /// manual-reset events, Set releases every waiter and the event stays signaled until Reset
        /// is called.
        /// </summary>
        public void SetMREController()
        {
            mreController.Set();
        }

        public void ReSetMREController()
        {
            mreController.Reset();
        }

        public void WaitMREController()
        {
            mreController.WaitOne();
        }

        public void SetMREUIController()
        {
            mreUIController.Set();
        }

        public void ReSetMREUIController()
        {
            mreUIController.Reset();
        }

        /// <summary>
        /// Waits with no timeout until mreUIController is set.
        /// </summary>
        public void WaitMREUIController()
        {
            mreUIController.WaitOne();
        }

        /// <summary>
        /// Forwards to the shared Utility, so the strings reflect whatever the current Backup or
        /// Restore recorded there.
        /// </summary>
        public string[] ReportProgress()
        {
            return utility.ReportProgress();
        }

        private List<FileEntity> GetBufferToConsume(out int bufferNo)
        {
            bufferNo = 0;
            List<FileEntity> bufferFiles = null;
            NotificationType? notificationType_Buf = backup.NotificationType_Buf1;
            // A null notification type counts as not ready.
            if (notificationType_Buf == NotificationType.Consume)
            {
                bufferFiles = backup.fileEntityList_Buf1;
                bufferNo = 1;
                return bufferFiles;
            }
            notificationType_Buf = backup.NotificationType_Buf2;
            if (notificationType_Buf == NotificationType.Consume)
            {
                bufferFiles = backup.fileEntityList_Buf2;
                bufferNo = 2;
            }
            return bufferFiles;
        }

        /// <summary>
        /// Checks the static thread list for either thread of the named set. Entries outlive their
        /// threads on most start paths, and the list spans all controllers. A true result therefore
        /// means such a thread was registered, not that it is still running.
        /// </summary>
        public bool IsThreadCreated(string backupSetName)
        {
            try
            {
                if (threadList == null)
                {
                    return false;
                }
                string backupThreadName = GetBackupThreadName(backupSetName);
                string dataTransferThread = GetDataTransferThreadName(backupSetName);
                return (threadList.FindAll(delegate (Thread p) {
                    return (p.Name == backupThreadName) || (p.Name == dataTransferThread);
                }).Count > 0);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void GenerateBackupStream()
        {
            throw new NotImplementedException("The implementation of this message has been removed after the removal of the 2 buffer logic as on 20140115");
        }

        /// <summary>
        /// Splits index entries into two XML documents, one rooted at WebCollection and one at
        /// ListCollection, with each entry wrapped in an IndexFileEntity element. A URL goes to the
        /// list document when any '/'-separated segment is exactly "Lists". For example,
        /// "/sites/a/Lists/Tasks" does, while "/sites/a/Shared Documents" and "/sites/a/lists/x" do
        /// not. Each document that received an entry becomes one FileEntity in indexFile.
        /// </summary>
        private void CreateIndexFileBytes(List<IndexFileEntity> lstIndexFileEntity)
        {
            try
            {
                bool isAdded = false;
                bool isListAdded = false;
                using (MemoryStream siteMemoryStream = new MemoryStream())
                {
                    XmlWriter siteWriter = XmlWriter.Create(siteMemoryStream);
                    using (MemoryStream listMemoryStream = new MemoryStream())
                    {
                        XmlWriter listWriter = XmlWriter.Create(listMemoryStream);
                        siteWriter.WriteStartElement("WebCollection");
                        listWriter.WriteStartElement("ListCollection");
                        foreach (IndexFileEntity entity in lstIndexFileEntity)
                        {
                            // FirstOrDefault returns the matching segment or null, so null here
                            // means no segment equals "Lists". The string comparison is ordinal
                            // and case-sensitive.
                            if (entity.Url.Split(new char[] { '/' }).FirstOrDefault(t => t == "Lists") == null)
                            {
                                siteWriter.WriteStartElement("IndexFileEntity");
                                entity.WriteXml(siteWriter);
                                siteWriter.WriteEndElement();
                                isAdded = true;
                            }
                            else
                            {
                                listWriter.WriteStartElement("IndexFileEntity");
                                entity.WriteXml(listWriter);
                                listWriter.WriteEndElement();
                                isListAdded = true;
                            }
                        }
                        // The caller's list is emptied here, after every entry has been written.
                        lstIndexFileEntity.Clear();
                        siteWriter.WriteEndElement();
                        listWriter.WriteEndElement();
                        // Both writers must be flushed and closed before the streams are read
                        // below. XmlWriter.Create with default settings leaves the underlying
                        // stream open when the writer closes, so the MemoryStreams can still be
                        // read afterwards.
                        siteWriter.Flush();
                        listWriter.Flush();
                        siteWriter.Close();
                        listWriter.Close();
                        List<IFileEntity> lstFileEntity = new List<IFileEntity>();
                        if (isAdded)
                        {
                            SetFileEntity(siteMemoryStream, false, ref lstFileEntity);
                        }
                        if (isListAdded)
                        {
                            SetFileEntity(listMemoryStream, true, ref lstFileEntity);
                        }
                        // indexFile is replaced only when at least one entry was written; with
                        // none, it keeps the value from an earlier call. Both callers only call
                        // this method for a non-empty list.
                        if (isAdded || isListAdded)
                        {
                            indexFile = lstFileEntity.ToArray();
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
        /// Copies the whole stream into a new byte array and appends it as an index file named
        /// "\Index.xml" or "\Lists\Index.xml". The ref parameter lets it create the list when it is
        /// given null.
        /// </summary>
        private void SetFileEntity(MemoryStream mStream, bool IsList, ref List<IFileEntity> lstFileEntity)
        {
            try
            {
                if (lstFileEntity == null)
                {
                    lstFileEntity = new List<IFileEntity>();
                }
                byte[] data = new byte[mStream.Length];
                // Writing left the position at the end of the stream. Without rewinding, Read
                // would return 0 bytes and leave the array unfilled.
                mStream.Position = 0L;
                mStream.Read(data, 0, data.Length);
                IFileEntity indexFileEntity = new FileEntity();
                indexFileEntity.Data = data;
                indexFileEntity.FileName = IsList ? @"\Lists\Index.xml" : @"\Index.xml";
                lstFileEntity.Add(indexFileEntity);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Adds an index entry for each downloaded file whose name ends with "webs.xml" or ".list",
        /// taking its URL from ServerRelativeUrl and its Id from FileGuid; other files are ignored.
        /// For example, "A1B2_Tasks.list" is indexed and "A1B2_Tasks.xml" is not. The suffix test
        /// is case-sensitive.
        /// </summary>
        private void AddIndexEntries(IFileEntity[] files, ref List<IndexFileEntity> lstIndexFileEntity)
        {
            try
            {
                IndexFileEntity indexFileEntity = null;
                foreach (IFileEntity fileEntity in files)
                {
                    // A direct cast, so every non-null element must be a FileEntity. Null elements
                    // pass the cast and are skipped by the check below.
                    FileEntity entity = (FileEntity)fileEntity;
                    if (entity != null)
                    {
                        if (entity.FileName.EndsWith("webs.xml") || entity.FileName.EndsWith(".list"))
                        {
                            indexFileEntity = new IndexFileEntity();
                            indexFileEntity.Url = entity.ServerRelativeUrl;
                            indexFileEntity.Id = entity.FileGuid;
                            lstIndexFileEntity.Add(indexFileEntity);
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
        /// Acts on the backup of the controller passed in, not on this instance, so the host must
        /// pass the controller that started the run. It records an informational message, calls
        /// Reset on that backup's run member, and returns without waiting for the backup to pause.
        /// </summary>
        public void PauseBackup(string backupsetName, Controller control)
        {
            try
            {
                utility.RecordError("Controller:: Backup Thread was running. It will be paused in a few moment", "Attempting to Pause", string.Empty, "Info_Backup_Pause", "");
                control.backup.run.Reset();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string GetDataTransferThreadName(string backupsetName)
        {
            return (backupsetName + dataTransferThreadName);
        }

        private string GetBackupThreadName(string backupsetName)
        {
            return (backupsetName + backupThreadName);
        }

        /// <summary>
        /// Counterpart of PauseBackup: calls Set on the same run member of the passed controller's
        /// backup.
        /// </summary>
        public void ResumeBackup(string backupsetName, Controller control)
        {
            try
            {
                utility.RecordError("Controller:: Resuming the Backup Thread", "Attempting to Resume", string.Empty, "Info_Backup_Resume", "");
                control.backup.run.Set();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Only sets stopBackup on the passed controller's backup and returns. It does not wait for
        /// the threads, and they stay in the static list.
        /// </summary>
        public void StopBackup(string backupsetName, Controller control)
        {
            try
            {
                GetBackupThreadName(backupsetName);
                GetDataTransferThreadName(backupsetName);
                control.backup.stopBackup = true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Each web is described by the same index in webServerRelativeUrl, webSiteUrl and
        /// webIncludeSubWebs. Each list is described by the same index in the four list arrays.
        /// Those arrays must therefore be at least as long as the first array of their group. A
        /// null first array gives an empty set rather than an error. The backup runs on a new named
        /// thread, and this call returns once that thread has started.
        /// </summary>
        public void StartBackup(string userId, string password, string[] webServerRelativeUrl, string[] webSiteUrl, bool[] webIncludeSubWebs, string[] listServerRelativeUrl, string[] listSiteUrl, string[] listId, string[] listRootFolderName, string threadName)
        {
            try
            {
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = new MetadataConnectionInfoEntity();
                metadataConnectionInfoEntity.User = userId;
                metadataConnectionInfoEntity.Pwd = password;
                MetadataWebEntity[] metadataWebEntities = new MetadataWebEntity[0];
                if (webServerRelativeUrl != null)
                {
                    metadataWebEntities = new MetadataWebEntity[webServerRelativeUrl.Count()];
                    for (int i = 0; i < webServerRelativeUrl.Count(); i++)
                    {
                        metadataWebEntities[i] = new MetadataWebEntity();
                        metadataWebEntities[i].SiteUrl = webSiteUrl[i];
                        metadataWebEntities[i].ServerRelativeURL = webServerRelativeUrl[i];
                        metadataWebEntities[i].IncludeSubWebs = webIncludeSubWebs[i];
                    }
                }
                MetadataListEntity[] metadataListEntities = new MetadataListEntity[0];
                if (listServerRelativeUrl != null)
                {
                    metadataListEntities = new MetadataListEntity[listServerRelativeUrl.Count()];
                    for (int i = 0; i < listServerRelativeUrl.Count(); i++)
                    {
                        metadataListEntities[i] = new MetadataListEntity();
                        metadataListEntities[i].SiteUrl = listSiteUrl[i];
                        metadataListEntities[i].ServerRelativeUrl = listServerRelativeUrl[i];
                        metadataListEntities[i].Id = listId[i];
                        metadataListEntities[i].RootFolderName = listRootFolderName[i];
                    }
                }
                if (threadList == null)
                {
                    threadList = new List<Thread>();
                }
                // A new Backup replaces any earlier one on every call and takes the proxy and
                // temp-folder settings as they are at this moment.
                backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                // Threads are foreground by default, so the host process stays alive until the
                // backup thread finishes.
                tBackup = new Thread(delegate()
                {
                    backup.StartBackup(metadataConnectionInfoEntity, metadataWebEntities, metadataListEntities);
                });
                tBackup.Name = GetBackupThreadName(threadName);
                tBackup.Start();
                tDataTransfer = new Thread(delegate()
                {
                    this.GenerateBackupStream();
                });
                tDataTransfer.Name = GetDataTransferThreadName(threadName);
                threadList.Add(tBackup);
                threadList.Add(tDataTransfer);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same flow as the array-based overload, but it takes ready-made metadata entities and
        /// starts both threads before registering them.
        /// </summary>
        public void StartBackup(MetadataConnectionInfoEntity metadataConnectionInfoEntity, MetadataWebEntity[] metadataWebEntities, MetadataListEntity[] metadataListEntities, string slastBackupDate, string backupSetName)
        {
            try
            {
                if (threadList == null)
                {
                    threadList = new List<Thread>();
                }
                backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                tBackup = new Thread(delegate()
                {
                    backup.StartBackup(metadataConnectionInfoEntity, metadataWebEntities, metadataListEntities);
                });
                tBackup.Name = GetBackupThreadName(backupSetName);
                tBackup.Start();
                tDataTransfer = new Thread(delegate()
                {
                    // The two-buffer transfer was removed and GenerateBackupStream only throws;
                    // an exception left unhandled on this thread would end the host process.
                    try
                    {
                        this.GenerateBackupStream();
                    }
                    catch (NotImplementedException)
                    {
                    }
                });
                tDataTransfer.Name = GetDataTransferThreadName(backupSetName);
                tDataTransfer.Start();
                threadList.Add(tBackup);
                threadList.Add(tDataTransfer);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// GetLiveInfo is created once per controller and reused by every live query. SetProxy must
        /// therefore be called before the first of these calls for its settings to apply to them.
        /// </summary>
        public bool ConnectToSharePointAdmin(string url, string userName, string pwd, string domain)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.ConnectToSharePointAdmin(url, userName, pwd, domain);
        }

        public ILiveSiteEntity GetSiteCollection(string url, string userName, string pwd, string domain)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetSiteCollection(url, userName, pwd, domain);
        }

        public ILiveSiteEntity[] GetSiteCollections()
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetSiteCollections();
        }

        public ILiveWebEntity[] GetLiveWebs(string siteUrl, string serverRelativeUrl)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetLiveWebs(siteUrl, serverRelativeUrl);
        }

        public ILiveListEntity[] GetLiveLists(string siteUrl, string serverRelativeUrl)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetLiveLists(siteUrl, serverRelativeUrl);
        }

        public ILiveListItemEntity[] GetLiveListItems(string siteUrl, string serverRelativeUrl, string title)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetLiveListItems(siteUrl, serverRelativeUrl, title);
        }

        public IListEntity[] GetListsFromWeb(IWebEntity webEntity)
        {
            return new SeldaraSharePointOnlineEntities.Backup.ListEntity[0];
        }

        public IListItemEntity[] GetItemsFromList(IListEntity listEntity)
        {
            return new SeldaraSharePointOnlineEntities.Backup.ListItemEntity[0];
        }

        /// <summary>
        /// The resource manager and culture are process-wide and created once. Resources are read
        /// from "SeldaraRes" files in the application base directory.
        /// </summary>
        private void SetCulture()
        {
            try
            {
                if (Utility.rm == null)
                {
                    string baseName = "SeldaraRes";
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // Passing null uses the default ResourceSet type. The file-based manager reads
                    // compiled .resources files whose names start with the base name, with a
                    // culture suffix added for localized sets.
                    Utility.rm = ResourceManager.CreateFileBasedResourceManager(baseName, baseDirectory, null);
                }
                if (Utility.culture == null)
                {
                    // CreateSpecificCulture maps a neutral name to a specific culture, for example
                    // "fr" to "fr-FR", and throws CultureNotFoundException for a name it does not
                    // know.
                    Utility.culture = CultureInfo.CreateSpecificCulture(Utility.curtCulture);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string DateTimeToUnixTimeStamp(DateTime date)
        {
            return Utility.DateTimeToUnixTimeStamp(date);
        }

        public DateTime UnixTimeStampToDateTime(string totalMiliSeconds)
        {
            return Utility.UnixTimeStampToDateTime(totalMiliSeconds);
        }

        public void ClearMessage()
        {
            this.utility.ClearMessage();
        }

        public string CurrentAssemblyVersionBLL()
        {
            return Utility.CurrentAssemblyVersionBLL();
        }

        public string CurrentAssemblyVersionEntities()
        {
            return Utility.CurrentAssemblyVersionEntities();
        }

        public string GetCompleteUrl(string siteUrl, string serverRelativeUrl)
        {
            return Utility.GetCompleteUrl(siteUrl, serverRelativeUrl);
        }

        public void StatusMessage(string cultureMsgKey, string customMessage)
        {
            throw new WarningException("The use of this method hereby is prohibited");
        }

        public void StatusMessage(string cultureMsgKey)
        {
            throw new WarningException("The use of this method hereby is prohibited");
        }

        /// <summary>
        /// Releases both events, the current Backup and Restore, and the downloaded file data. It
        /// does not stop or wait for the worker threads.
        /// </summary>
        public void Dispose()
        {
            if (mreController != null)
            {
                mreController.Dispose();
            }
            if (mreUIController != null)
            {
                mreUIController.Dispose();
            }
            if (backup != null)
            {
                backup.Dispose();
            }
            if (restore != null)
            {
                restore.Dispose();
            }
            this.ClearFiles();
        }

        /// <summary>
        /// Nulls each entry's Data before dropping the array. This frees the byte buffers even when
        /// a caller still holds the entries, and it leaves those entries without data.
        /// </summary>
        private void ClearFiles()
        {
            if (files != null)
            {
                foreach (IFileEntity fileEntity in files)
                {
                    fileEntity.Data = null;
                }
                files = null;
            }
        }

        #region Increment Backup

        /// <summary>
        /// Starts a pre-backup scan. Metadata is built the same way as in StartBackup, except that
        /// every web is set to include subwebs. The result arrives asynchronously. The data
        /// transfer thread runs GenerateIncBackupStream, which copies PreBackupWebEntities,
        /// PreBackupListEntities and IsError and then sets mreUIController. Callers wait with
        /// WaitMREUIController before reading those properties.
        /// </summary>
        public void GetPreBackupInfo(string userId, string password, string[] webServerRelativeUrl, string[] webSiteUrl, bool[] webIncludeSubWebs, string[] listServerRelativeUrl, string[] listSiteUrl, string[] listId, string[] listRootFolderName, string threadName)
        {
            try
            {
                // Cleared for each run, because GenerateIncBackupStream only ever sets it to true.
                this.isError = false;
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = new MetadataConnectionInfoEntity();
                metadataConnectionInfoEntity.User = userId;
                metadataConnectionInfoEntity.Pwd = password;
                MetadataWebEntity[] metadataWebEntities = new MetadataWebEntity[0];
                
                if (webServerRelativeUrl != null)
                {
                    metadataWebEntities = new MetadataWebEntity[webServerRelativeUrl.Count()];
                    for (int i = 0; i < webServerRelativeUrl.Count(); i++)
                    {
                        metadataWebEntities[i] = new MetadataWebEntity();
                        metadataWebEntities[i].SiteUrl = webSiteUrl[i];
                        metadataWebEntities[i].ServerRelativeURL = webServerRelativeUrl[i];
                        metadataWebEntities[i].IncludeSubWebs = true;
                    }
                }
                MetadataListEntity[] metadataListEntities = new MetadataListEntity[0];
                if (listServerRelativeUrl != null)
                {
                    metadataListEntities = new MetadataListEntity[listServerRelativeUrl.Count()];
                    for (int i = 0; i < listServerRelativeUrl.Count(); i++)
                    {
                        metadataListEntities[i] = new MetadataListEntity();
                        metadataListEntities[i].SiteUrl = listSiteUrl[i];
                        metadataListEntities[i].ServerRelativeUrl = listServerRelativeUrl[i];
                        metadataListEntities[i].Id = listId[i];
                        metadataListEntities[i].RootFolderName = listRootFolderName[i];
                    }
                }
                if (threadList == null)
                {
                    threadList = new List<Thread>();
                }
                utility.ResetRetryVariables();
                backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                tBackup = new Thread(delegate()
                {
                    backup.StartBackup(metadataConnectionInfoEntity, metadataWebEntities, metadataListEntities);
                });
                tBackup.Name = GetBackupThreadName(threadName);
                tBackup.Start();
                tDataTransfer = new Thread(delegate()
                {
                    this.GenerateIncBackupStream();
                });
                tDataTransfer.Name = GetDataTransferThreadName(threadName);
                tDataTransfer.Start();
                threadList.Add(tBackup);
                threadList.Add(tDataTransfer);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on the data transfer thread that GetPreBackupInfo starts. Once the backup thread
        /// has marked buffer 2 as Consume, it copies the error flag and the pre-backup entities out
        /// of the Backup and sets notificationType to Consume. It then wakes the UI waiter and
        /// unregisters both threads of this run.
        /// </summary>
        private void GenerateIncBackupStream()
        {
            try
            {
                // Monitor.Wait must be called while holding the lock. A pulse sent before the wait
                // begins is not remembered, so it waits only while the backup thread has not yet
                // released its buffers (buffer 2 is marked Consume last, before the final pulse).
                lock (backup.lock_DataTransfer)
                {
                    while (backup.NotificationType_Buf2 != NotificationType.Consume)
                        Monitor.Wait(backup.lock_DataTransfer);
                }
                // Copied before the event is set, so a caller woken through mreUIController sees
                // the final value in IsError.
                if (backup.isError)
                {
                    this.isError = true;
                }
                this.preBackupWebEntities = backup.preBackupWebEntities;
                this.preBackupListEntities = backup.preBackupListEntities;
                this.notificationType = NotificationType.Consume;
                // Set only after every field above has been written, so a caller waiting in
                // WaitMREUIController can read them as soon as it wakes.
                this.mreUIController.Set();
                // After removal, IsThreadCreated returns false for this set name, unless another
                // controller registered threads with the same names.
                threadList.Remove(this.tBackup);
                threadList.Remove(this.tDataTransfer);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Backs up one web synchronously on the calling thread; a null webServerRelativeUrl gives
        /// an empty pre-backup array. Afterwards the downloaded files are in Files. IndexFile is
        /// rebuilt only when one of those files is a webs.xml or .list file; otherwise it keeps its
        /// earlier value.
        /// </summary>
        public void StartBackupWeb(string userId, string password, string webServerRelativeUrl, string webSiteUrl, string webId, string threadName)
        {
            try
            {
                // Drops the previous call's file data first, since Files is about to be replaced.
                ClearFiles();
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = new MetadataConnectionInfoEntity();
                metadataConnectionInfoEntity.User = userId;
                metadataConnectionInfoEntity.Pwd = password;
                PreBackupWebEntity[] preBackupWebEntities = new PreBackupWebEntity[0];
                if (webServerRelativeUrl != null)
                {
                    PreBackupWebEntity preBackupWebEntity = new PreBackupWebEntity();
                    preBackupWebEntity.SiteUrl = webSiteUrl;
                    preBackupWebEntity.ServerRelativeUrl = webServerRelativeUrl;
                    preBackupWebEntity.Id = webId;
                    preBackupWebEntities = new PreBackupWebEntity[] { preBackupWebEntity };
                }
                if (backup == null)
                {
                    utility.ResetRetryVariables();
                    backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                }
                else
                {
                    // An existing Backup is reused, so the list and list-item collections left by
                    // the previous call are cleared before this web is processed.
                    backup.listCollection = null;
                    if (backup.listItemCollection != null)
                    {
                        backup.listItemCollection.Clear();
                    }
                    backup.listItemCollection = null;                    
                }
                backup.StartBackupIncremental(metadataConnectionInfoEntity, preBackupWebEntities, null, null);
                GetDownloadedFiles();
                List<IndexFileEntity> lstIndexFileEntity = new List<IndexFileEntity>();
                AddIndexEntries(this.files, ref lstIndexFileEntity);
                if (lstIndexFileEntity.Count > 0)
                {
                    CreateIndexFileBytes(lstIndexFileEntity);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same flow as StartBackupWeb, but for one list. Here only the list-item collection of a
        /// reused Backup is cleared; its list collection is kept.
        /// </summary>
        public void StartBackupList(string userId, string password, string listServerRelativeUrl, string listSiteUrl, string listId, string listTitle, string threadName)
        {
            try
            {
                this.ClearFiles();
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = new MetadataConnectionInfoEntity();
                metadataConnectionInfoEntity.User = userId;
                metadataConnectionInfoEntity.Pwd = password;
                PreBackupListEntity[] preBackupListEntities = new PreBackupListEntity[0];
                if (listServerRelativeUrl != null)
                {
                    PreBackupListEntity preBackupListEntity = new PreBackupListEntity();
                    preBackupListEntity.SiteUrl = listSiteUrl;
                    preBackupListEntity.ServerRelativeUrl = listServerRelativeUrl;
                    preBackupListEntity.Id = listId;
                    preBackupListEntity.Title = listTitle;
                    preBackupListEntities = new PreBackupListEntity[] { preBackupListEntity };
                }
                if (backup == null)
                {
                    utility.ResetRetryVariables();
                    backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                }
                else
                {
                    if (backup.listItemCollection != null)
                    {
                        backup.listItemCollection.Clear();
                    }
                    backup.listItemCollection = null;
                }
                backup.StartBackupIncremental(metadataConnectionInfoEntity, null, preBackupListEntities, null);
                GetDownloadedFiles();
                List<IndexFileEntity> lstIndexFileEntity = new List<IndexFileEntity>();
                AddIndexEntries(files, ref lstIndexFileEntity);
                if (lstIndexFileEntity.Count > 0)
                {
                    CreateIndexFileBytes(lstIndexFileEntity);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps the single item's values into one-element arrays and delegates, so it behaves
        /// exactly like StartBackupListItems with one item.
        /// </summary>
        public void StartBackupListItem(string userId, string password, string listItemsId, string listItemsServerRelativeUrl, string listId, string listRootFolderName, string listParentWebUrl, string siteUrl, string threadName)
        {
            try
            {
                string[] listItemsIds = new string[] { listItemsId };
                string[] listItemsServerRelativeUrls = new string[] { listItemsServerRelativeUrl };
                string[] listIds = new string[] { listId };
                string[] listRootFolderNames = new string[] { listRootFolderName };
                string[] listParentWebUrls = new string[] { listParentWebUrl };
                string[] siteUrls = new string[] { siteUrl };
                StartBackupListItems(userId, password, listItemsIds, listItemsServerRelativeUrls, listIds, listRootFolderNames, listParentWebUrls, siteUrls, threadName);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Backs up specific list items on the calling thread. Item i is described by index i of
        /// every array, so every array must be at least as long as listItemsId. Unlike the web and
        /// list paths, a reused Backup's collections are not cleared. IndexFile is set to an empty
        /// array because item backups produce no index.
        /// </summary>
        public void StartBackupListItems(string userId, string password, string[] listItemsId, string[] listItemsServerRelativeUrl, string[] listId, string[] listRootFolderName, string[] listParentWebUrl, string[] siteUrl, string threadName)
        {
            Utility.DebugLog("StartBackupListItems:: ", true);
            try
            {
                ClearFiles();
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = new MetadataConnectionInfoEntity();
                metadataConnectionInfoEntity.User = userId;
                metadataConnectionInfoEntity.Pwd = password;
                PreBackupListItemEntity[] preBackupListItemEntity = new PreBackupListItemEntity[listItemsId.Length];
                if (listItemsId != null)
                {
                    for (int i = 0; i < listItemsId.Length; i++)
                    {
                        Utility.DebugLog("StartBackupListItems:: ItemId " + listItemsId[i] + " in " + listRootFolderName[i] + " list.  Item path " + listItemsServerRelativeUrl[i], true);
                        preBackupListItemEntity[i] = new PreBackupListItemEntity();
                        preBackupListItemEntity[i].Id = listItemsId[i];
                        preBackupListItemEntity[i].ServerRelativeUrl = listItemsServerRelativeUrl[i];
                        preBackupListItemEntity[i].ListEntityRootFolderName = listRootFolderName[i];
                        preBackupListItemEntity[i].ListEntityID = listId[i];
                        preBackupListItemEntity[i].ListParentWebUrl = listParentWebUrl[i];
                        preBackupListItemEntity[i].SiteUrl = siteUrl[i];
                    }
                }
                if (backup == null)
                {
                    utility.ResetRetryVariables();
                    backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                }
                backup.StartBackupIncremental(metadataConnectionInfoEntity, null, null, preBackupListItemEntity);
                GetDownloadedFiles();
                indexFile = new IFileEntity[0];
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Takes a snapshot of the Backup's downloaded files and then empties its list. The next
        /// synchronous backup therefore starts with no leftovers, and Files holds only this run's
        /// output.
        /// </summary>
        private void GetDownloadedFiles()
        {
            files = backup.fileEntityList.ToArray();
            backup.fileEntityList.Clear();
        }

        /// <summary>
        /// Starts an incremental backup from ready-made pre-backup entities. If a Backup already
        /// exists, the new one is built with that Backup's ctx, so the same ClientContext carries
        /// over into this run; otherwise a fresh Backup is created. Both threads are named after
        /// backupSetName and registered in the static list.
        /// </summary>
        public void StartBackupInc(MetadataConnectionInfoEntity metadataConnectionInfoEntity, IPreBackupWebEntity[] preBackupWebEntityFull, IPreBackupListEntity[] preBackupListEntityFull, IPreBackupListItemEntity[] preBackupListItemEntity, string backupSetName)
        {
            try
            {
                // Cleared on the old Backup before it is replaced, so any code still holding that
                // object sees its run as not complete.
                if (this.backup != null)
                {
                    this.backup.isBackupComplete = false;
                }
                if (threadList == null)
                {
                    threadList = new List<Thread>();
                }
                if (this.backup != null)
                {
                    ClientContext ctx = this.backup.ctx;
                    this.backup = new Backup(this.utility, ctx, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                }
                else
                {
                    this.backup = new Backup(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword, this.tempFileLocation);
                }
                this.tBackup = new Thread(delegate()
                {
                    // StartBackupIncremental records its error before rethrowing it; the host reads
                    // it through ErrorReported, as an unhandled exception here ends the process.
                    try
                    {
                        this.backup.StartBackupIncremental(metadataConnectionInfoEntity, preBackupWebEntityFull, preBackupListEntityFull, preBackupListItemEntity);
                    }
                    catch (Exception)
                    {
                    }
                });
                this.tBackup.Name = GetBackupThreadName(backupSetName);
                this.tBackup.Start();
                tDataTransfer = new Thread(delegate()
                {
                    // The two-buffer transfer was removed and GenerateBackupStream only throws;
                    // an exception left unhandled on this thread would end the host process.
                    try
                    {
                        this.GenerateBackupStream();
                    }
                    catch (NotImplementedException)
                    {
                    }
                });
                tDataTransfer.Name = GetDataTransferThreadName(backupSetName);
                tDataTransfer.Start();
                threadList.Add(tBackup);
                threadList.Add(tDataTransfer);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Marks the incremental run as finished on the controller and sets mreController, which
        /// releases callers waiting in WaitMREController.
        /// </summary>
        public void CompleteBackupInc()
        {
            try
            {
                this.isBackupComplete = true;
                mreController.Set();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Parses a list-items file into entities. The data must be non-empty and its root element
        /// must be named ListItems; each ListItemEntity element after it is read with ReadXml. The
        /// result is null, not an empty array, when the data is null or empty, when the root
        /// element has another name, or when no item is found.
        /// </summary>
        public SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] GetListItemInfo(FileEntity fileEntity)
        {
            SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] listItems = null;
            try
            {
                MemoryStream memoryStream = null;
                // Null data is treated as an empty document instead of failing, and the length
                // check below then skips parsing.
                if (fileEntity.Data == null)
                {
                    memoryStream = new MemoryStream();
                }
                else
                {
                    memoryStream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(memoryStream))
                {
                    // The length test runs first, so an empty stream is never read. MoveToContent
                    // then skips the XML declaration, whitespace and comments to reach the first
                    // element.
                    if ((memoryStream.Length > 0L) && ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "ListItems")))
                    {
                        List<SeldaraSharePointOnlineEntities.Backup.ListItemEntity> itemEntities = new List<SeldaraSharePointOnlineEntities.Backup.ListItemEntity>();
                        while (reader.Read())
                        {
                            // MoveToContent after each Read skips whitespace and other non-content
                            // nodes. Only element starts named ListItemEntity create items.
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "ListItemEntity"))
                            {
                                SeldaraSharePointOnlineEntities.Backup.ListItemEntity item = new SeldaraSharePointOnlineEntities.Backup.ListItemEntity();
                                item.ReadXml(reader);
                                itemEntities.Add(item);
                            }
                        }
                        if (itemEntities.Count > 0)
                        {
                            listItems = itemEntities.ToArray();
                        }
                    }
                }
                // Disposed outside the using block. A reader created with default settings does
                // not close its input stream, so the stream needs its own disposal.
                if (memoryStream != null)
                {
                    memoryStream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return listItems;
        }

        /// <summary>
        /// Unlike the other parsers here, this one checks no element names. Every node the reader
        /// visits creates an IndexFileEntity and calls its ReadXml, and only entries that come back
        /// with a non-null Id are kept. It always returns an array, which is empty when the data is
        /// null or empty.
        /// </summary>
        public IndexFileEntity[] GetIndexItemInfo(FileEntity fileEntity)
        {
            List<IndexFileEntity> itemEntities = new List<IndexFileEntity>();
            IndexFileEntity indexEntry = null;
            try
            {
                MemoryStream memoryStream = null;
                if (fileEntity.Data == null)
                {
                    memoryStream = new MemoryStream();
                }
                else
                {
                    memoryStream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(memoryStream))
                {
                    if (memoryStream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            indexEntry = new IndexFileEntity();
                            indexEntry.ReadXml(reader);
                            if (indexEntry.Id != null)
                            {
                                itemEntities.Add(indexEntry);
                            }
                        }
                    }
                }
                if (memoryStream != null)
                {
                    memoryStream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return itemEntities.ToArray();
        }
        
        /// <summary>
        /// Reads one WebEntity from the start of the document and returns null for null or empty
        /// data.
        /// </summary>
        public SeldaraSharePointOnlineEntities.Backup.WebEntity GetWebItemInfo(FileEntity fileEntity)
        {
            SeldaraSharePointOnlineEntities.Backup.WebEntity entity = null;
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        entity = new SeldaraSharePointOnlineEntities.Backup.WebEntity();
                        entity.ReadXml(reader);
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return entity;
        }

        /// <summary>
        /// Reads one list definition, the reverse of GetListBytes, and returns null for null or
        /// empty data. The restore, sorting and lookup helpers below all start from this result.
        /// </summary>
        public SeldaraSharePointOnlineEntities.Backup.ListEntity GetListInfo(FileEntity fileEntity)
        {
            SeldaraSharePointOnlineEntities.Backup.ListEntity entity = null;
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        entity = new SeldaraSharePointOnlineEntities.Backup.ListEntity();
                        entity.ReadXml(reader);
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return entity;
        }

        /// <summary>
        /// Collects SiteColumn elements as FieldEntity objects and keeps only those with a
        /// non-empty FieldName. It returns an empty array for null or empty data.
        /// </summary>
        public FieldEntity[] GetSiteColumnFieldEntityInfo(FileEntity fileEntity)
        {
            FieldEntity fEntity = null;
            List<FieldEntity> fEntities = new List<FieldEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "SiteColumn"))
                            {
                                fEntity = new FieldEntity();
                                fEntity.ReadXml(reader);
                                if ((fEntity.FieldName != null) && (fEntity.FieldName != string.Empty))
                                {
                                    fEntities.Add(fEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return fEntities.ToArray();
        }

        /// <summary>
        /// Same pattern for ContentTypeEntity elements, keeping those whose Name is non-empty.
        /// </summary>
        public ContentTypeEntity[] GetContentTypeFieldEntityInfo(FileEntity fileEntity)
        {
            ContentTypeEntity ctEntity = null;
            List<ContentTypeEntity> ctEntities = new List<ContentTypeEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "ContentTypeEntity"))
                            {
                                ctEntity = new ContentTypeEntity();
                                ctEntity.ReadXml(reader);
                                if ((ctEntity.Name != null) && (ctEntity.Name != string.Empty))
                                {
                                    ctEntities.Add(ctEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return ctEntities.ToArray();
        }

        /// <summary>
        /// Same pattern for Feature elements; an entry is kept only when DefinitionId is non-empty.
        /// </summary>
        public FeatureEntity[] GetFeaturesFieldEntityInfo(FileEntity fileEntity)
        {
            FeatureEntity fEntity = null;
            List<FeatureEntity> fEntities = new List<FeatureEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "Feature"))
                            {
                                fEntity = new FeatureEntity();
                                fEntity.ReadXml(reader);
                                if ((fEntity.DefinitionId != null) && (fEntity.DefinitionId != string.Empty))
                                {
                                    fEntities.Add(fEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return fEntities.ToArray();
        }

        /// <summary>
        /// Same pattern for ListTemplate elements, kept when InternalName is non-empty.
        /// </summary>
        public ListTemplateEntity[] GetListTemplateInfo(FileEntity fileEntity)
        {
            ListTemplateEntity ltEntity = null;
            List<ListTemplateEntity> ltEntities = new List<ListTemplateEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "ListTemplate"))
                            {
                                ltEntity = new ListTemplateEntity();
                                ltEntity.ReadXml(reader);
                                if ((ltEntity.InternalName != null) && (ltEntity.InternalName != string.Empty))
                                {
                                    ltEntities.Add(ltEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return ltEntities.ToArray();
        }

        /// <summary>
        /// Same pattern for RoleAssignmentEntity elements. Entries whose MemberLoginName is null,
        /// empty or whitespace are dropped.
        /// </summary>
        public RoleAssignmentEntity[] GetRolesInfo(FileEntity fileEntity)
        {
            RoleAssignmentEntity raEntity = null;
            List<RoleAssignmentEntity> raEntities = new List<RoleAssignmentEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "RoleAssignmentEntity"))
                            {
                                raEntity = new RoleAssignmentEntity();
                                raEntity.ReadXml(reader);
                                if (!string.IsNullOrWhiteSpace(raEntity.MemberLoginName))
                                {
                                    raEntities.Add(raEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return raEntities.ToArray();
        }

        /// <summary>
        /// Reads site groups and their users from a flat sequence. Each UserEntity node is attached
        /// to the SiteGroup read most recently, so order in the file decides membership. Users that
        /// appear before any group are read and discarded. A group with a null Id is left out of
        /// the result, but users that follow it are still attached to it, so they are left out too.
        /// </summary>
        public GroupEntity[] GetSiteGroupInfo(FileEntity fileEntity)
        {
            GroupEntity siteGroupEntity = null;
            List<GroupEntity> siteGroupEntities = new List<GroupEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if (reader.LocalName == "SiteGroup")
                            {
                                siteGroupEntity = new GroupEntity();
                                siteGroupEntity.ReadXml(reader);
                                if (siteGroupEntity.Id != null)
                                {
                                    siteGroupEntities.Add(siteGroupEntity);
                                }
                            }
                            else if (reader.LocalName == "UserEntity")
                            {
                                UserEntity userEntity = new UserEntity();
                                userEntity.ReadXml(reader);
                                if (siteGroupEntity != null)
                                {
                                    if (siteGroupEntity.Users == null)
                                    {
                                        siteGroupEntity.Users = new IUserEntity[0];
                                    }
                                    // Users is an array, so each new user is added by copying to a
                                    // list and back; for a group with n users the array is rebuilt
                                    // n times.
                                    List<IUserEntity> userEntities = siteGroupEntity.Users.ToList();
                                    userEntities.Add(userEntity);
                                    siteGroupEntity.Users = userEntities.ToArray();
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return siteGroupEntities.ToArray();
        }

        /// <summary>
        /// Same pattern for UserCustomAction elements, kept when Id is non-null.
        /// </summary>
        public UserCustomActionEntity[] GetCustomActionInfo(FileEntity fileEntity)
        {
            UserCustomActionEntity uCustomActionEntity = null;
            List<UserCustomActionEntity> uCustomActionEntities = new List<UserCustomActionEntity>();
            try
            {
                MemoryStream stream = null;
                if (fileEntity.Data == null)
                {
                    stream = new MemoryStream();
                }
                else
                {
                    stream = new MemoryStream(fileEntity.Data);
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    if (stream.Length > 0L)
                    {
                        while (reader.Read())
                        {
                            if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "UserCustomAction"))
                            {
                                uCustomActionEntity = new UserCustomActionEntity();
                                uCustomActionEntity.ReadXml(reader);
                                if (uCustomActionEntity.Id != null)
                                {
                                    uCustomActionEntities.Add(uCustomActionEntity);
                                }
                            }
                        }
                    }
                }
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return uCustomActionEntities.ToArray();
        }

        /// <summary>
        /// Wraps one list definition as a FileEntity keyed by the list Id. The parent web URL is
        /// its server-relative URL, and the serialized definition is its data.
        /// </summary>
        public FileEntity GetListFileEntity(SeldaraSharePointOnlineEntities.Backup.ListEntity listEntity)
        {
            FileEntity file = new FileEntity();
            try
            {
                file.FileGuid = listEntity.Id;
                // Unlike GetListFileEntities, this uses the list Title as the file name. That name
                // has no ".list" suffix, so AddIndexEntries would not index it.
                file.FileName = listEntity.Title;
                file.ServerRelativeUrl = listEntity.ParentWebUrl;
                file.Data = GetListBytes(listEntity);
            }
            catch (Exception)
            {
                throw;
            }
            return file;
        }

        /// <summary>
        /// Serializes each list into a file entity in input order. SortDependantLists uses it to
        /// rebuild the files after sorting.
        /// </summary>
        private FileEntity[] GetListFileEntities(SeldaraSharePointOnlineEntities.Backup.ListEntity[] listEntities)
        {
            List<FileEntity> listFiles = new List<FileEntity>();
            try
            {
                foreach (SeldaraSharePointOnlineEntities.Backup.ListEntity listEntity in listEntities)
                {
                    FileEntity file = new FileEntity();
                    file.FileGuid = listEntity.Id;
                    // The file name is the list Id, an underscore, the root folder name, and
                    // ".list". For example, Id "A1B2" with root folder "Tasks" gives
                    // "A1B2_Tasks.list". The ".list" suffix is what AddIndexEntries uses to put the
                    // list into the index.
                    file.FileName = listEntity.Id + '_' + listEntity.RootFolderName + ".list";
                    file.ServerRelativeUrl = listEntity.ParentWebUrl;
                    file.Data = GetListBytes(listEntity);
                    listFiles.Add(file);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return listFiles.ToArray();
        }

        /// <summary>
        /// Serializes a list definition into a standalone XML document rooted at a ListEntity
        /// element. It is static and internal, so other code in the assembly can use it without a
        /// Controller.
        /// </summary>
        internal static byte[] GetListBytes(SeldaraSharePointOnlineEntities.Backup.ListEntity listEntity)
        {
            byte[] fileAsByte = new byte[0];
            try
            {
                using (MemoryStream listDefinition = new MemoryStream())
                {
                    XmlWriter defWriter = XmlWriter.Create(listDefinition);
                    defWriter.WriteStartElement("ListEntity");
                    listEntity.WriteXml(defWriter);
                    defWriter.WriteEndElement();
                    defWriter.Flush();
                    // Close finishes the writer. With default settings the MemoryStream stays
                    // open, so its length and bytes can be read next.
                    defWriter.Close();
                    fileAsByte = new byte[listDefinition.Length];
                    listDefinition.Position = 0L;
                    // The cast to int is safe because a MemoryStream cannot grow past int.MaxValue
                    // bytes.
                    listDefinition.Read(fileAsByte, 0, (int)listDefinition.Length);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return fileAsByte;
        }

        #region  Restore
        /// <summary>
        /// Restores a List 
        /// </summary>
        public void RestoreList(FileEntity[] listFiles, string[] guidCollection, string userId, string password, string targetUrl)
        {
            try
            {
                // Takes the first file of kind List in listFiles as the definition. Hidden and
                // catalog lists are skipped with a debug log, and nothing is restored for them.
                // The remaining files and guidCollection pass to the Restore unchanged.
                SeldaraSharePointOnlineEntities.Backup.ListEntity lEntity = GetListInfo(Utility.GetSpecificFile(listFiles, BackupFiles.List)[0]);
                if (lEntity != null)
                {
                    if (lEntity.IsCatalog || lEntity.Hidden)
                    {
                        Utility.DebugLog("RestoreList: Skipping hidden/catalog list" + lEntity.Title, true);
                        return;
                    }
                }
                // The caller supplies the target URL here, so each call can point the shared
                // Restore at a different site.
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
                RestoreList(lEntity, listFiles, guidCollection, metadataConnectionInfoEntity);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void RestoreList(FileEntity listEntityFile, FileEntity[] listFiles, string[] guidCollection, string userId, string password, string targetUrl)
        {
            throw new WarningException("The use of this method is hereby prohibited and should not be used in future reference. Call the\r\n                                  RestoreList(FileEntity[] listFiles, string[] guidCollection, string userId, string password, string targetUrl)\r\n                                  to restore a List.");
        }

        /// <summary>
        /// Creates the Restore on first use with this connection; once stopRestore is set, every
        /// later call returns without restoring. The connection info is overwritten on each call so
        /// the latest user, password and target URL apply. The new GUID line is then copied back
        /// for NewGuidLine.
        /// </summary>
        private void RestoreList(SeldaraSharePointOnlineEntities.Backup.ListEntity lEntity, FileEntity[] listFiles, string[] guidCollection, MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            try
            {
                if (this.restore == null)
                {
                    utility.ResetRetryVariables();
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else if (this.restore.stopRestore)
                {
                    return;
                }
                this.restore.metadataConnectionInfoEntity = metadataConnectionInfoEntity;
                this.restore.RestoreList(lEntity, listFiles, guidCollection);
                this.newGuidLine = this.restore.newGUIDLine;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Restores a list's items. It reads the list definition and skips hidden and catalog
        /// lists. It then gathers the first ListItem file and every DocLibrary and Attachment file
        /// before delegating to RestoreListItems. The root folder passed on comes from the list's
        /// SchemaXml, found through Utility.SearchStringValue with the RootFolder=" marker.
        /// </summary>
        public void RestoreListItem(FileEntity listFile, FileEntity[] listItemFiles, string[] guidCollection, string userId, string password, string targetUrl)
        {
            SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntity = null;
            try
            {
                lstEntity = GetListInfo(listFile);
                if (lstEntity != null)
                {
                    if (lstEntity.IsCatalog || lstEntity.Hidden)
                    {
                        Utility.DebugLog("RestoreList: Skipping list item from hidden/catalog list" + lstEntity.Title, true);
                        return;
                    }
                }
                string welcomePage = lstEntity.WelcomePage;
                string id = lstEntity.Id;
                string title = lstEntity.Title;
                int baseTemplate = lstEntity.BaseTemplate;
                string rootFolder = Utility.SearchStringValue(lstEntity.SchemaXml, "RootFolder=\"", "\"");
                SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] listItems = GetListItemInfo(Utility.GetSpecificFile(listItemFiles, BackupFiles.ListItem)[0]);
                FileEntity[] docLibraries = Utility.GetSpecificFile(listItemFiles, BackupFiles.DocLibrary);
                FileEntity[] attachments = Utility.GetSpecificFile(listItemFiles, BackupFiles.Attachment);
                this.RestoreListItems(id, title, baseTemplate, rootFolder, lstEntity.Fields, listItems, docLibraries, attachments, welcomePage, guidCollection, userId, password, targetUrl);
                docLibraries = null;
                attachments = null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Begins a chunked upload for one list item. It returns the offset reported by
        /// StartUpload, or -1 when the Restore has been stopped. The parsed list is kept in
        /// globalListEntity for FinishListItemRestore. Only the first item of the first ListItem
        /// file and the first DocLibrary file are passed, so one call handles one document.
        /// </summary>
        public long StartListItemRestore(FileEntity listFile, FileEntity[] listItemFiles, string userId, string password, string targetUrl)
        {
            SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntity = GetListInfo(listFile);
            this.globalListEntity = lstEntity;
            MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
            if (this.restore == null)
            {
                utility.ResetRetryVariables();
                this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
            }
            else if (this.restore.stopRestore)
            {
                return -1L;
            }
            utility.ResetRetryVariables();
            this.restore.metadataConnectionInfoEntity = metadataConnectionInfoEntity;
            return this.restore.StartUpload(lstEntity.Id, lstEntity.Title, lstEntity.BaseTemplate, Utility.SearchStringValue(lstEntity.SchemaXml, "RootFolder=\"", "\""), GetListItemInfo(Utility.GetSpecificFile(listItemFiles, BackupFiles.ListItem)[0])[0], Utility.GetSpecificFile(listItemFiles, BackupFiles.DocLibrary)[0]);
        }

        /// <summary>
        /// Continues the upload at fileoffset with the first DocLibrary file and returns the next
        /// offset from ContinueUpload. It returns -1 once stopRestore is set. A Restore must
        /// already exist, normally created by StartListItemRestore.
        /// </summary>
        public long ContinueListItemRestore(FileEntity[] listItemFiles, long fileoffset)
        {
            if (this.restore.stopRestore)
            {
                return -1L;
            }
            return this.restore.ContinueUpload(Utility.GetSpecificFile(listItemFiles, BackupFiles.DocLibrary)[0], fileoffset);
        }

        /// <summary>
        /// Completes the upload using the list fields and welcome page saved by
        /// StartListItemRestore, copies the new GUID line, and clears globalListEntity, so each
        /// Start pairs with one Finish. A stopped Restore returns early and leaves globalListEntity
        /// set.
        /// </summary>
        public void FinishListItemRestore(FileEntity[] listItemFiles, string[] guidCollection, long fileoffset)
        {
            if (this.restore.stopRestore)
            {
                return;
            }
            this.restore.FinishUpload(globalListEntity.Fields, Utility.GetSpecificFile(listItemFiles, BackupFiles.DocLibrary), Utility.GetSpecificFile(listItemFiles, BackupFiles.Attachment), globalListEntity.WelcomePage, guidCollection, fileoffset);
            this.newGuidLine = this.restore.newGUIDLine;
            globalListEntity = null;
        }

        public void RestoreListItem(FileEntity listFile, FileEntity listItemFile, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string[] guidCollection, string userId, string password, string targetUrl)
        {
            throw new WarningException("The use of this method is hereby prohibited and should not be used in future reference. Call the\r\n                                  RestoreListItem(FileEntity listFile, FileEntity[] listItemFiles, string[] guidCollection, string userId, string password, string targetUrl)\r\n                                  to restore a ListItem.");
        }

        /// <summary>
        /// Items are ordered by Id before restoring. OrderBy is a stable sort, so items that share
        /// an Id keep their input order. The Restore is created on first use, and its connection
        /// info is refreshed on every call.
        /// </summary>
        private void RestoreListItems(string strListId, string strListTitle, int listBaseTemplate, string listRootFolder, SeldaraSharePointOnlineEntities.Backup.IFieldEntity[] fieldEntities, SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] listItemEntity, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string welcomePage, string[] guidCollection, string userId, string password, string targetUrl)
        {
            try
            {
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
                if (this.restore == null)
                {
                    utility.ResetRetryVariables();
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else if (this.restore.stopRestore)
                {
                    return;
                }
                SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] reArrangedListItems = listItemEntity.OrderBy(p => p.Id).ToArray();
                utility.ResetRetryVariables();
                this.restore.metadataConnectionInfoEntity = metadataConnectionInfoEntity;
                this.restore.RestoreListItems(strListId, strListTitle, listBaseTemplate, listRootFolder, fieldEntities, reArrangedListItems, listItemFiles, listItemAttachments, welcomePage, guidCollection);
                this.newGuidLine = this.restore.newGUIDLine;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Always builds a new Restore. When a previous one exists, its ctx is passed to the new
        /// one so it carries over. It does not check stopRestore.
        /// </summary>
        public void RestoreSiteColumn(FieldEntity[] lstFieldEntity, string userId, string password, string targetUrl)
        {
            try
            {
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
                utility.ResetRetryVariables();
                if (this.restore != null)
                {
                    this.restore = new Restore(this.utility, this.restore.ctx, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else
                {
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                this.restore.RestoreSiteColumn(lstFieldEntity);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same replacement pattern as RestoreSiteColumn, but it does not call ResetRetryVariables
        /// first.
        /// </summary>
        public void RestoreContentTypes(ContentTypeEntity[] lstCtypeEntity, string userId, string password, string targetUrl)
        {
            try
            {
                MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
                if (this.restore != null)
                {
                    this.restore = new Restore(this.utility, this.restore.ctx, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else
                {
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                this.restore.RestoreContentTypes(lstCtypeEntity);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Restores a web from its backup files. The first file of each of eight kinds (web, site
        /// columns, content types, features, list templates, roles, site groups and custom actions)
        /// is parsed and attached to the WebEntity, which is then passed to the Restore. Each
        /// lookup takes element [0], so a kind that is missing makes the call fail.
        /// </summary>
        public void RestoreWeb(FileEntity[] webFiles, string userId, string password, string targetUrl)
        {
            try
            {
                try
                {
                    SeldaraSharePointOnlineEntities.Backup.WebEntity webEntity = GetWebItemInfo(Utility.GetSpecificFile(webFiles, BackupFiles.Web)[0]);
                    webEntity.AvailableFields = GetSiteColumnFieldEntityInfo(Utility.GetSpecificFile(webFiles, BackupFiles.SiteColumn)[0]);
                    webEntity.AvailableContentTypes = GetContentTypeFieldEntityInfo(Utility.GetSpecificFile(webFiles, BackupFiles.ContentType)[0]);
                    webEntity.Features = GetFeaturesFieldEntityInfo(Utility.GetSpecificFile(webFiles, BackupFiles.Features)[0]);
                    webEntity.ListTemplates = GetListTemplateInfo(Utility.GetSpecificFile(webFiles, BackupFiles.ListTemplate)[0]);
                    webEntity.RoleAssignments = GetRolesInfo(Utility.GetSpecificFile(webFiles, BackupFiles.RoleAssignment)[0]);
                    webEntity.SiteGroups = GetSiteGroupInfo(Utility.GetSpecificFile(webFiles, BackupFiles.SiteGroup)[0]);
                    webEntity.UserCustomActions = GetCustomActionInfo(Utility.GetSpecificFile(webFiles, BackupFiles.UserCustomAction)[0]);
                    MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, password, targetUrl);
                    this.RestoreWeb(webEntity, metadataConnectionInfoEntity);
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                // Runs in finally, so webFiles is passed to Utility.ClearFullArray whether the
                // restore succeeds or throws.
                Utility.ClearFullArray(webFiles);
            }
        }

        public void RestoreWeb(FileEntity webFile, FileEntity siteColumnFile, FileEntity contentTypeFile, FileEntity featuresFile, FileEntity listTemplatesFile, FileEntity rolesFile, FileEntity siteGroupsFile, FileEntity customActionFile, string userId, string password, string targetUrl)
        {
            throw new WarningException("The use of this method is hereby prohibited and should not be used in future reference. Call the\r\n                                  RestoreWeb(FileEntity[] webFiles, string userId, string password, string targetUrl) to restore a \r\n                                  Web.");
        }

        /// <summary>
        /// Same create-on-first-use and stop check as the private RestoreList, followed by
        /// RestoreWeb and a copy of the new GUID line.
        /// </summary>
        private void RestoreWeb(SeldaraSharePointOnlineEntities.Backup.WebEntity webEntity, MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            try
            {
                if (this.restore == null)
                {
                    utility.ResetRetryVariables();
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else if (this.restore.stopRestore)
                {
                    return;
                }
                this.restore.metadataConnectionInfoEntity = metadataConnectionInfoEntity;
                this.restore.RestoreWeb(webEntity);
                this.newGuidLine = this.restore.newGUIDLine;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a Restore without connection info when none exists, then parses the templates
        /// file and hands the templates to that Restore.
        /// </summary>
        public void InitializeListTemplates(FileEntity listTemplateFiles)
        {
            try
            {
                if (this.restore == null)
                {
                    utility.ResetRetryVariables();
                    this.restore = new Restore(this.utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                SeldaraSharePointOnlineEntities.Backup.IListTemplateEntity[] lstTemplates = GetListTemplateInfo(listTemplateFiles);
                restore.InitializeListTemplates(lstTemplates);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Needs a Restore from an earlier restore call. When there is none, an
        /// ApplicationException is thrown, and the catch records it with the same message before
        /// rethrowing. A failure inside RestoreWebProperties is also recorded under that message
        /// and key.
        /// </summary>
        public void RestoreWebProperties()
        {
            try
            {
                if (this.restore != null)
                {
                    this.restore.RestoreWebProperties();
                }
                else
                {
                    throw new ApplicationException("Web properties cannot be restored until Web restore is started.");
                }
            }
            catch (Exception exception)
            {
                utility.RecordError("Web properties cannot be restored until Web restore is started.", exception.Message, exception.StackTrace, "Err_Cntrl_Web_Prop", "");
                throw;
            }
        }

        /// <summary>
        /// Builds the connection info for restore calls. Unlike the backup paths, it also carries
        /// the target URL.
        /// </summary>
        private MetadataConnectionInfoEntity CreateConnectionInfo(string id, string password, string targetUrl)
        {
            return new MetadataConnectionInfoEntity()
            {
                User = id,
                Pwd = password,
                TargetUrl = targetUrl
            };
        }

        private bool InstantiateNewRestore(MetadataConnectionInfoEntity metadataConnectionInfoEntity)
        {
            return ((this.restore == null) || ((this.restore.metadataConnectionInfoEntity.User != metadataConnectionInfoEntity.User) || (this.restore.metadataConnectionInfoEntity.Pwd != metadataConnectionInfoEntity.Pwd)));
        }

        public string GetAbsoluteFilePath(string strDirectoryPath, string strFileName)
        {
            return Utility.GetAbsoluteFilePath(strDirectoryPath, strFileName);
        }

        /// <summary>
        /// Does nothing when no Restore has been created.
        /// </summary>
        public void ConcludeListAndItemRestore()
        {
            if (restore != null)
            {
                restore.ConcludeListAndItemRestore();
            }
        }

        public bool ValidateListTemplate(int baseTemplate)
        {
            return Utility.ValidateListTemplate(baseTemplate);
        }

        /// <summary>
        /// PauseRestore, ResumeRestore, StopRestore and ClearWebReference all call through the
        /// current Restore, so one must exist first.
        /// </summary>
        public void PauseRestore()
        {
            this.restore.run.Reset();
        }

        public void ResumeRestore()
        {
            this.restore.run.Set();
        }

        /// <summary>
        /// Sets the stop flag that the restore entry points above check, and the controller's
        /// IsProcessStopped flag. It does not wait for work already in progress.
        /// </summary>
        public void StopRestore()
        {
            this.restore.stopRestore = true;
            this.isProcessStopped = true;
        }

        public bool IsLookupField(string schemaXml)
        {
            return Utility.IsLookupField(schemaXml, false);
        }

        /// <summary>
        /// Parses each list file, orders the lists so lookup targets come first, and rebuilds the
        /// files with GetListFileEntities. The returned files are new objects. Their names follow
        /// the Id_RootFolder.list pattern and their data is re-serialized, whatever the input files
        /// were called.
        /// </summary>
        public FileEntity[] SortDependantLists(FileEntity[] originalListEntityFiles)
        {
            List<SeldaraSharePointOnlineEntities.Backup.ListEntity> originalListEntities = new List<SeldaraSharePointOnlineEntities.Backup.ListEntity>();
            try
            {
                foreach (FileEntity flEntity in originalListEntityFiles)
                {
                    SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntity = GetListInfo(flEntity);
                    originalListEntities.Add(lstEntity);
                }
                SeldaraSharePointOnlineEntities.Backup.ListEntity[] orderedListEntities = SortDependantLists(originalListEntities.ToArray());
                originalListEntityFiles = GetListFileEntities(orderedListEntities);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return originalListEntityFiles;
        }

        /// <summary>
        /// Builds a restore order in one pass over the input. Each list is appended if it is not
        /// yet placed. Every list its writable lookup fields point to is then placed before it,
        /// unless Required finds that the target needs this list, in which case the target goes
        /// right after it. Example: input [Orders, Customers] with Orders looking up Customers
        /// first gives [Orders]. Customers is then inserted at Orders' index, giving [Customers,
        /// Orders], and is already placed when its own turn comes.
        /// </summary>
        private SeldaraSharePointOnlineEntities.Backup.ListEntity[] SortDependantLists(SeldaraSharePointOnlineEntities.Backup.ListEntity[] originalListEntities)
        {
            List<SeldaraSharePointOnlineEntities.Backup.ListEntity> orderedListEntities = new List<SeldaraSharePointOnlineEntities.Backup.ListEntity>();
            try
            {
                foreach (SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntityParent in originalListEntities)
                {
                    if (!orderedListEntities.Contains(lstEntityParent))
                    {
                        orderedListEntities.Add(lstEntityParent);
                    }
                    List<string> lstEntityDependantIDs = new List<string>();
                    foreach (var fldEntity in lstEntityParent.Fields)
                    {
                        if (IsLookupField(fldEntity.SchemaXML))
                        {
                            // Only lookups that name a List attribute and are not marked
                            // ReadOnly="TRUE" count, and the match is case-sensitive.
                            if (fldEntity.SchemaXML.Contains("List=\"") && !fldEntity.SchemaXML.Contains("ReadOnly=\"TRUE\""))
                            {
                                // Takes the text between List=" and the next quote. For example,
                                // List="{1A2B}" gives "{1A2B}", and the brace check below trims it
                                // to "1A2B" by dropping the first and last characters.
                                string strLookupListId = fldEntity.SchemaXML.Substring(fldEntity.SchemaXML.IndexOf("List=\"") + "List=\"".Length, (fldEntity.SchemaXML.IndexOf("\"", fldEntity.SchemaXML.IndexOf("List=\"") + "List=\"".Length)) - (fldEntity.SchemaXML.IndexOf("List=\"") + "List=\"".Length));
                                if (strLookupListId.StartsWith("{"))
                                {
                                    strLookupListId = strLookupListId.Substring(1, strLookupListId.Length - 2);
                                }
                                if (!lstEntityDependantIDs.Contains(strLookupListId))
                                {
                                    lstEntityDependantIDs.Add(strLookupListId);
                                }
                            }
                        }
                    }                    
                    foreach (string strItem in lstEntityDependantIDs)
                    {
                        // Ids are compared without regard to case. A lookup to a list that is not
                        // in the input matches nothing and is ignored.
                        SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntityDependant = orderedListEntities.FirstOrDefault(p => p.Id.ToLower() == strItem.ToLower());
                        if (lstEntityDependant == null)
                        {
                            lstEntityDependant = originalListEntities.FirstOrDefault(p => p.Id.ToLower() == strItem.ToLower());
                            if (lstEntityDependant != null)
                            {
                                if (!Required(lstEntityDependant, lstEntityParent.Id))
                                {
                                    // A target that is not yet placed goes just before this list,
                                    // or just after it when Required finds that the target needs
                                    // this list.
                                    orderedListEntities.Insert(orderedListEntities.IndexOf(lstEntityParent), lstEntityDependant);
                                }
                                else
                                {
                                    orderedListEntities.Insert(orderedListEntities.IndexOf(lstEntityParent) + 1, lstEntityDependant);
                                }
                            }
                        }
                        else
                        {
                            // A target already placed after this list is moved to just before it,
                            // unless the target needs this list.
                            if (orderedListEntities.IndexOf(lstEntityDependant) > orderedListEntities.IndexOf(lstEntityParent))
                            {
                                if (!Required(lstEntityDependant, lstEntityParent.Id))
                                {
                                    orderedListEntities.Remove(lstEntityDependant);
                                    orderedListEntities.Insert(orderedListEntities.IndexOf(lstEntityParent), lstEntityDependant);
                                }
                            }
                            else if (orderedListEntities.IndexOf(lstEntityDependant) < orderedListEntities.IndexOf(lstEntityParent))
                            {
                                // A target already placed before this list is moved to just after
                                // it when the target needs this list.
                                if (Required(lstEntityDependant, lstEntityParent.Id))
                                {
                                    orderedListEntities.Remove(lstEntityDependant);
                                    orderedListEntities.Insert(orderedListEntities.IndexOf(lstEntityParent) + 1, lstEntityDependant);
                                }
                            }
                        }
                    }
                }
                try
                {
                    // After dependency ordering, lists whose BaseTemplate Utility.IsWebPage
                    // accepts are moved to the end, keeping their relative order.
                    SeldaraSharePointOnlineEntities.Backup.ListEntity[] lstEntities = orderedListEntities.Where(lst => Utility.IsWebPage(lst.BaseTemplate)).ToArray();
                    if (lstEntities != null)
                    {
                        foreach (var lEntity in lstEntities)
                        {
                            orderedListEntities.Remove(lEntity);
                            orderedListEntities.Add(lEntity);
                        }
                    }
                    // Next, the lists with root folder design, masterpage and theme are each moved
                    // to the front, in that sequence. When all three exist, the final order
                    // therefore starts theme, masterpage, design. Folder names must match exactly,
                    // and only the first match of each moves.
                    SeldaraSharePointOnlineEntities.Backup.ListEntity designList = orderedListEntities.FirstOrDefault(l => l.RootFolderName == "design");
                    if (designList != null)
                    {
                        orderedListEntities.Remove(designList);
                        orderedListEntities.Insert(0, designList);
                    }
                    SeldaraSharePointOnlineEntities.Backup.ListEntity masterPageList = orderedListEntities.FirstOrDefault(l => l.RootFolderName == "masterpage");
                    if (masterPageList != null)
                    {
                        orderedListEntities.Remove(masterPageList);
                        orderedListEntities.Insert(0, masterPageList);
                    }
                    SeldaraSharePointOnlineEntities.Backup.ListEntity themeList = orderedListEntities.FirstOrDefault(l => l.RootFolderName == "theme");
                    if (themeList != null)
                    {
                        orderedListEntities.Remove(themeList);
                        orderedListEntities.Insert(0, themeList);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return orderedListEntities.ToArray();
        }

        public void ClearWebReference()
        {
            this.restore.ClearWebReference();
        }

        /// <summary>
        /// Returns true when the given list has a field whose schema mentions lstEntityID and that
        /// field's schema contains Required="TRUE", ignoring case in both tests. Only the first
        /// field that mentions the Id is checked, so a later required field mentioning the same Id
        /// does not count.
        /// </summary>
        private bool Required(SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntityParent, string lstEntityID)
        {
            bool required = false;
            try
            {
                var fld = lstEntityParent.Fields.FirstOrDefault(p => p.SchemaXML.ToLower().Contains(lstEntityID.ToLower()));
                if ((fld == null) || (!fld.SchemaXML.ToLower().Contains("Required=\"TRUE\"".ToLower())))
                {
                    required = false;
                }
                else
                {
                    required = true;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return required;
        }

        public string[] GetMetaInfoKeyValues(string metaInfoString)
        {
            return Utility.GetMetaInfoKeyValues(metaInfoString);
        }

        public string GetSpecificMetaInfoKeyValue(string metaInfoString, string metaInfoKey, bool splitKey)
        {
            return Utility.GetSpecificMetaInfoKeyValue(metaInfoString, metaInfoKey, splitKey);
        }

        public string[] GetMetaInfoIdColFromTime(string strValue)
        {
            return Utility.GetMetaInfoIdColFromTime(strValue);
        }

        public string GetMetaInfoIdStringColFromMeta(string strValue)
        {
            return Utility.GetMetaInfoIdStringColFromMeta(strValue);
        }

        public FileEntity GetListDefnFile(FileEntity[] fileEntities)
        {
            return Utility.GetListDefnFile(fileEntities);
        }

        /// <summary>
        /// Both lookup helpers parse the list definition and pass its fields to Utility;
        /// GetLookupId also passes the GUID list file.
        /// </summary>
        public string[] GetLookupId(FileEntity listFile, FileEntity guidListFile)
        {
            SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntity = GetListInfo(listFile);
            return Utility.GetLookupId(lstEntity.Fields, guidListFile);
        }

        public string[] GetLookupListIds(FileEntity listFile)
        {
            SeldaraSharePointOnlineEntities.Backup.ListEntity lstEntity = GetListInfo(listFile);
            return Utility.GetLookupListIds(lstEntity.Fields);
        }

        /// <summary>
        /// Needs a Backup created by an earlier backup call.
        /// </summary>
        public void ClearListCache()
        {
            this.backup.ClearListCache();
        }

        /// <summary>
        /// Returns the result of ErrorNotRecorded, unchanged, from the Utility shared with every
        /// Backup and Restore this controller created.
        /// </summary>
        public bool ErrorReported()
        {
            return utility.ErrorNotRecorded();
        }

        /// <summary>
        /// Unlike most methods here, failures are not rethrown. They are recorded through
        /// RecordError with the key Err_Restore_List_Constrct, so the host must check the recorded
        /// errors. A missing Restore is created with this connection, and a stopped one makes the
        /// call return without reloading.
        /// </summary>
        public void LoadListCollection(string userId, string pass, string targetUrl)
        {
            try
            {
                if (this.restore == null)
                {
                    MetadataConnectionInfoEntity metadataConnectionInfoEntity = CreateConnectionInfo(userId, pass, targetUrl);
                    utility.ResetRetryVariables();
                    this.restore = new Restore(this.utility, metadataConnectionInfoEntity, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
                }
                else if (this.restore.stopRestore)
                {
                    return;
                }
                this.restore.LoadListCollectionReConnect();
            }
            catch (Exception exception)
            {
                utility.RecordError("Unknown Error", exception.Message, exception.StackTrace, "Err_Restore_List_Constrct", "");
            }
        }

        public bool DeleteFolder(string fullPath, bool deleteParent)
        {
            return Utility.DeleteFolder(fullPath, deleteParent);
        }

        /// <summary>
        /// Uses the shared GetLiveInfo, creating it with the current proxy settings on first use.
        /// </summary>
        public string[] GetAllowedUsers(string adminUrl, string userName, string pwd, string domain, string targetUrl)
        {
            if (this.getLiveInfo == null)
            {
                this.getLiveInfo = new GetLiveInfo(utility, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            return this.getLiveInfo.GetAllowedUsers(adminUrl, userName, pwd, domain, targetUrl);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Filled by GenerateIncBackupStream when a pre-backup finishes; read it after
        /// WaitMREUIController returns.
        /// </summary>
        public IPreBackupWebEntity[] PreBackupWebEntities
        {
            get
            {
                return this.preBackupWebEntities;
            }
            set
            {
                this.preBackupWebEntities = value;
            }
        }

        public IPreBackupListEntity[] PreBackupListEntities
        {
            get
            {
                return this.preBackupListEntities;
            }
            set
            {
                this.preBackupListEntities = value;
            }
        }

        public byte[] DataBuffer
        {
            get
            {
                return this.dataBuffer;
            }
            set
            {
                this.dataBuffer = value;
            }
        }

        /// <summary>
        /// Set by the web and list backups when index entries exist, and set to an empty array by
        /// StartBackupListItems.
        /// </summary>
        public IFileEntity[] IndexFile
        {
            get
            {
                return this.indexFile;
            }
            set
            {
                this.indexFile = value;
            }
        }

        public string NewGuidLine
        {
            get
            {
                return this.newGuidLine;
            }
            set
            {
                this.newGuidLine = value;
            }
        }

        /// <summary>
        /// Replaced by each synchronous backup. Its entries lose their Data when the next backup or
        /// Dispose runs ClearFiles.
        /// </summary>
        public IFileEntity[] Files
        {
            get
            {
                return this.files;
            }
            set
            {
                this.files = value;
            }
        }

        public bool IsProcessComplete
        {
            get
            {
                return this.isProcessComplete;
            }
            set
            {
                this.isProcessComplete = value;
            }
        }

        /// <summary>
        /// Set to true by StopRestore; nothing here clears it.
        /// </summary>
        public bool IsProcessStopped
        {
            get
            {
                return this.isProcessStopped;
            }
            set
            {
                this.isProcessStopped = value;
            }
        }

        /// <summary>
        /// Set to true by CompleteBackupInc.
        /// </summary>
        public bool IsBackupComplete
        {
            get
            {
                return this.isBackupComplete;
            }
            set
            {
                this.isBackupComplete = value;
            }
        }

        /// <summary>
        /// Cleared by GetPreBackupInfo, and set to true by GenerateIncBackupStream when the Backup
        /// reports an error.
        /// </summary>
        public bool IsError
        {
            get
            {
                return this.isError;
            }
            set
            {
                this.isError = value;
            }
        }

        /// <summary>
        /// Set to Consume by GenerateIncBackupStream once the pre-backup results have been copied.
        /// </summary>
        public NotificationType NotificationType
        {
            get
            {
                return this.notificationType;
            }
            set
            {
                this.notificationType = value;
            }
        }

        #endregion
        #endregion
    }
}
