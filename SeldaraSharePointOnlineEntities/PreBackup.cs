/*
 * Holds the pre-backup inventory as a three-level tree: a web carries its lists, and each list
 * carries its items. Each level is an array that callers treat as empty when it is null. Every
 * field, ids and dates included, is a plain string with no parsing or checks. The classes are bare
 * property bags behind matching interfaces. The backup host casts the interface arrays back to
 * these concrete classes, so any other implementation would fail at that cast.
 */
namespace SeldaraSharePointOnlineEntities.PreBackup
{
    public interface IPreBackupWebEntity
    {
        string SiteUrl { get; set; }
        string ServerRelativeUrl { get; set; }
        string Id { get; set; }
        string SiteName { get; set; }
        string LastModifiedDate { get; set; }
        IPreBackupListEntity[] PreBackupLists { get; set; }
    }

    public interface IPreBackupListEntity
    {
        string SiteUrl { get; set; }
        string ServerRelativeUrl { get; set; }
        string Id { get; set; }
        string Title { get; set; }
        string LastModifiedDate { get; set; }
        string RootFolderName { get; set; }
        IPreBackupListItemEntity[] PreBackupListItems { get; set; }
    }

    public interface IPreBackupListItemEntity
    {
        /// <summary>
        /// Matched against a SharePoint item's numeric Id turned into text, so it must be that
        /// decimal string, such as "12".
        /// </summary>
        string Id { get; set; }
        string ServerRelativeUrl { get; set; }
        string ListEntityRootFolderName { get; set; }
        /// <summary>
        /// An item repeats its list's id, root folder name and parent web URL, so a batch of items
        /// can be passed on without its list; the backup host sends these fields as parallel arrays
        /// in item order.
        /// </summary>
        string ListEntityID { get; set; }
        string ListParentWebUrl { get; set; }
        string SiteUrl { get; set; }
        string Title { get; set; }
        string LastModifiedDate { get; set; }
        string Guid { get; set; }
        string MetaInfoId { get; set; }
    }

    public class PreBackupWebEntity : IPreBackupWebEntity
    {
        public string SiteUrl { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string Id { get; set; }
        public string SiteName { get; set; }
        public string LastModifiedDate { get; set; }
        public IPreBackupListEntity[] PreBackupLists { get; set; }
    }

    public class PreBackupListEntity : IPreBackupListEntity
    {
        public string SiteUrl { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string LastModifiedDate { get; set; }
        public string RootFolderName { get; set; }
        public IPreBackupListItemEntity[] PreBackupListItems { get; set; }
    }

    public class PreBackupListItemEntity : IPreBackupListItemEntity
    {
        public string Id { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string ListEntityRootFolderName { get; set; }
        public string ListEntityID { get; set; }
        public string ListParentWebUrl { get; set; }
        public string SiteUrl { get; set; }
        public string Title { get; set; }
        public string LastModifiedDate { get; set; }
        public string Guid { get; set; }
        public string MetaInfoId { get; set; }
    }
}
