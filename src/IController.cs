/*
 * Declares the dual COM interface through which an outside client drives the controller. By
 * signature, it covers setup of buffer, retries, temp location and proxy, signalling and waiting
 * on the controller's events, starting and controlling backups, reading backed-up FileEntity data
 * back as entities, and restoring them to a target URL. Being dual, each member is reachable
 * through the vtable and by name through IDispatch. The Guid fixes the identity that registered
 * clients bind to. A changed member signature under the same Guid breaks those clients.
 */
namespace MiraRio
{
    using SeldaraSharePointOnlineEntities;
    using SeldaraSharePointOnlineEntities.Backup;
    using SeldaraSharePointOnlineEntities.Live;
    using SeldaraSharePointOnlineEntities.Metadata;
    using SeldaraSharePointOnlineEntities.PreBackup;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The COM face of Controller (ClassInterfaceType.None): every public method and property of
    /// the class.
    /// </summary>
    [ComVisible(true), Guid("F90B87E6-1669-4C10-80BB-12AD98F1A1DF"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IController
    {
        /// <summary>
        /// Declaration order sets each member's vtable slot for early-bound clients, so new members
        /// belong at the end and existing ones stay in place. The 64-bit long bufferSize needs a
        /// 64-bit integer from the COM side, not a 32-bit LONG.
        /// </summary>
        void InitializeController(long bufferSize, int retryCount, int waitTimeForRetry, string tempFileLocation);
        /// <summary>
        /// bool parameters and results cross COM as VARIANT_BOOL, where true is -1 rather than 1,
        /// so a client comparing the result with 1 reads true as false.
        /// </summary>
        bool SetProxy(bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword);
        void SetMREController();
        void ReSetMREController();
        void WaitMREController();
        void SetMREUIController();
        void ReSetMREUIController();
        void WaitMREUIController();
        /// <summary>
        /// A returned string[] reaches a COM client as a SAFEARRAY of BSTR, and the client indexes
        /// it with the bounds that array carries.
        /// </summary>
        string[] ReportProgress();
        bool IsThreadCreated(string backupSetName);
        void GenerateBackupStream();
        void PauseBackup(string backupsetName, Controller control);
        void ResumeBackup(string backupsetName, Controller control);
        void StopBackup(string backupsetName, Controller control);
        /// <summary>
        /// The bool[] crosses as a SAFEARRAY of VARIANT_BOOL, and the string[] parameters as
        /// SAFEARRAYs of BSTR.
        /// </summary>
        void StartBackup(string userId, string password, string[] webServerRelativeUrl, string[] webSiteUrl, bool[] webIncludeSubWebs, string[] listServerRelativeUrl, string[] listSiteUrl, string[] listId, string[] listRootFolderName, string threadName);
        /// <summary>
        /// COM has no overloading, so the type library exporter gives this second StartBackup a
        /// numeric suffix, StartBackup_2. The second StatusMessage, RestoreList, RestoreListItem
        /// and RestoreWeb are renamed the same way, and late-bound callers must use those names.
        /// </summary>
        void StartBackup(MetadataConnectionInfoEntity metadataConnectionInfoEntity, MetadataWebEntity[] metadataWebEntities, MetadataListEntity[] metadataListEntities, string slastBackupDate, string backupSetName);
        bool ConnectToSharePointAdmin(string url, string userName, string pwd, string domain);
        ILiveSiteEntity GetSiteCollection(string url, string userName, string pwd, string domain);
        ILiveSiteEntity[] GetSiteCollections();
        ILiveWebEntity[] GetLiveWebs(string siteUrl, string serverRelativeUrl);
        ILiveListEntity[] GetLiveLists(string siteUrl, string serverRelativeUrl);
        ILiveListItemEntity[] GetLiveListItems(string siteUrl, string serverRelativeUrl, string title);
        IListEntity[] GetListsFromWeb(IWebEntity webEntity);
        IListItemEntity[] GetItemsFromList(IListEntity listEntity);
        string DateTimeToUnixTimeStamp(DateTime date);
        /// <summary>
        /// DateTime crosses COM as an OLE Automation DATE, which carries no time zone kind. The
        /// timestamp on the other side of this pair travels as a plain string.
        /// </summary>
        DateTime UnixTimeStampToDateTime(string totalMiliSeconds);
        void ClearMessage();
        string CurrentAssemblyVersionBLL();
        string CurrentAssemblyVersionEntities();
        string GetCompleteUrl(string siteUrl, string serverRelativeUrl);
        void StatusMessage(string cultureMsgKey, string customMessage);
        void StatusMessage(string cultureMsgKey);
        /// <summary>
        /// IController does not derive from IDisposable, so a COM client holding this interface
        /// calls Dispose through this member.
        /// </summary>
        void Dispose();
        void GetPreBackupInfo(string userId, string password, string[] webServerRelativeUrl, string[] webSiteUrl, bool[] webIncludeSubWebs, string[] listServerRelativeUrl, string[] listSiteUrl, string[] listId, string[] listRootFolderName, string threadName);
        void StartBackupWeb(string userId, string password, string webServerRelativeUrl, string webSiteUrl, string webId, string threadName);
        void StartBackupList(string userId, string password, string listServerRelativeUrl, string listSiteUrl, string listId, string listTitle, string threadName);
        void StartBackupListItem(string userId, string password, string listItemsId, string listItemsServerRelativeUrl, string listId, string listRootFolderName, string listParentWebUrl, string siteUrl, string threadName);
        void StartBackupListItems(string userId, string password, string[] listItemsId, string[] listItemsServerRelativeUrl, string[] listId, string[] listRootFolderName, string[] listParentWebUrl, string[] siteUrl, string threadName);
        void StartBackupInc(MetadataConnectionInfoEntity metadataConnectionInfoEntity, IPreBackupWebEntity[] preBackupWebEntityFull, IPreBackupListEntity[] preBackupListEntityFull, IPreBackupListItemEntity[] preBackupListItemEntity, string backupSetName);
        void CompleteBackupInc();
        SeldaraSharePointOnlineEntities.Backup.ListItemEntity[] GetListItemInfo(FileEntity fileEntity);
        IndexFileEntity[] GetIndexItemInfo(FileEntity fileEntity);
        SeldaraSharePointOnlineEntities.Backup.WebEntity GetWebItemInfo(FileEntity fileEntity);
        SeldaraSharePointOnlineEntities.Backup.ListEntity GetListInfo(FileEntity fileEntity);
        FieldEntity[] GetSiteColumnFieldEntityInfo(FileEntity fileEntity);
        ContentTypeEntity[] GetContentTypeFieldEntityInfo(FileEntity fileEntity);
        FeatureEntity[] GetFeaturesFieldEntityInfo(FileEntity fileEntity);
        ListTemplateEntity[] GetListTemplateInfo(FileEntity fileEntity);
        RoleAssignmentEntity[] GetRolesInfo(FileEntity fileEntity);
        GroupEntity[] GetSiteGroupInfo(FileEntity fileEntity);
        UserCustomActionEntity[] GetCustomActionInfo(FileEntity fileEntity);
        FileEntity GetListFileEntity(SeldaraSharePointOnlineEntities.Backup.ListEntity listEntity);
        void RestoreList(FileEntity[] listFiles, string[] guidCollection, string userId, string password, string targetUrl);
        /// <summary>
        /// Exported as RestoreList_2, since it overloads the RestoreList above it.
        /// </summary>
        void RestoreList(FileEntity listEntityFile, FileEntity[] listFiles, string[] guidCollection, string userId, string password, string targetUrl);
        void RestoreListItem(FileEntity listFile, FileEntity[] listItemFiles, string[] guidCollection, string userId, string password, string targetUrl);
        /// <summary>
        /// The long returned here has the type of the fileoffset that ContinueListItemRestore takes
        /// and returns and that FinishListItemRestore takes, so a client can hand each result on to
        /// the next call.
        /// </summary>
        long StartListItemRestore(FileEntity listFile, FileEntity[] listItemFiles, string userId, string password, string targetUrl);
        long ContinueListItemRestore(FileEntity[] listItemFiles, long fileoffset);
        void FinishListItemRestore(FileEntity[] listItemFiles, string[] guidCollection, long fileoffset);
        /// <summary>
        /// Exported as RestoreListItem_2, being the second RestoreListItem in declaration order.
        /// </summary>
        void RestoreListItem(FileEntity listFile, FileEntity listItemFile, FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string[] guidCollection, string userId, string password, string targetUrl);
        void RestoreSiteColumn(FieldEntity[] lstFieldEntity, string userId, string password, string targetUrl);
        void RestoreContentTypes(ContentTypeEntity[] lstCtypeEntity, string userId, string password, string targetUrl);
        void RestoreWeb(FileEntity[] webFiles, string userId, string password, string targetUrl);
        /// <summary>
        /// Exported as RestoreWeb_2; it takes each backed-up file separately, where the first
        /// overload takes them as one array.
        /// </summary>
        void RestoreWeb(FileEntity webFile, FileEntity siteColumnFile, FileEntity contentTypeFile, FileEntity featuresFile, FileEntity listTemplatesFile, FileEntity rolesFile, FileEntity siteGroupsFile, FileEntity customActionFile, string userId, string password, string targetUrl);
        void InitializeListTemplates(FileEntity listTemplateFiles);
        void RestoreWebProperties();
        string GetAbsoluteFilePath(string strDirectoryPath, string strFileName);
        void ConcludeListAndItemRestore();
        bool ValidateListTemplate(int baseTemplate);
        void PauseRestore();
        void ResumeRestore();
        void StopRestore();
        bool IsLookupField(string schemaXml);
        FileEntity[] SortDependantLists(FileEntity[] originalListEntityFiles);
        void ClearWebReference();
        string[] GetMetaInfoKeyValues(string metaInfoString);
        string GetSpecificMetaInfoKeyValue(string metaInfoString, string metaInfoKey, bool splitKey);
        string[] GetMetaInfoIdColFromTime(string strValue);
        string GetMetaInfoIdStringColFromMeta(string strValue);
        FileEntity GetListDefnFile(FileEntity[] fileEntities);
        string[] GetLookupId(FileEntity listFile, FileEntity guidListFile);
        string[] GetLookupListIds(FileEntity listFile);
        void ClearListCache();
        bool ErrorReported();
        void LoadListCollection(string userId, string pass, string targetUrl);
        bool DeleteFolder(string fullPath, bool deleteParent);
        string[] GetAllowedUsers(string adminUrl, string userName, string pwd, string domain, string targetUrl);
        /// <summary>
        /// Each property is exposed to COM as a get and a put accessor pair on the same dispatch
        /// id, so removing the setter changes the vtable layout.
        /// </summary>
        IPreBackupWebEntity[] PreBackupWebEntities { get; set; }
        IPreBackupListEntity[] PreBackupListEntities { get; set; }
        /// <summary>
        /// The byte[] crosses as a SAFEARRAY of unsigned bytes in both directions.
        /// </summary>
        byte[] DataBuffer { get; set; }
        IFileEntity[] IndexFile { get; set; }
        string NewGuidLine { get; set; }
        IFileEntity[] Files { get; set; }
        bool IsProcessComplete { get; set; }
        bool IsProcessStopped { get; set; }
        bool IsBackupComplete { get; set; }
        bool IsError { get; set; }
        /// <summary>
        /// The enum crosses COM as an integer of its underlying type, so a client passes the
        /// numeric value, not the member name.
        /// </summary>
        NotificationType NotificationType { get; set; }
    }
}
