/*
 * Plain data records describing a live site and its webs, lists and list items, each class
 * matching an interface of the same shape. None of them has methods or serialisation, so values
 * stay exactly as callers set them. Dates and ids are carried as strings with no parsing.
 */
namespace SeldaraSharePointOnlineEntities.Live
{
    public interface ILiveSiteEntity
    {
        string SiteURL { get; set; }
        string SiteName { get; set; }
        int CompatibilityLevel { get; set; }
        /// <summary>
        /// Typed by the concrete LiveWebEntity rather than ILiveWebEntity. A site holds a single
        /// web object, and another implementation of the interface cannot be assigned to it.
        /// </summary>
        LiveWebEntity LiveWebEntity { get; set; }
    }

    public interface ILiveWebEntity
    {
        /// <summary>
        /// IsRootWeb is a plain flag; nothing here checks it against ServerRelativeURL or SiteURL.
        /// </summary>
        bool IsRootWeb { get; set; }
        string ServerRelativeURL { get; set; }
        string SiteURL { get; set; }
        string Title { get; set; }
        string Id { get; set; }
        string LastItemModifiedDate { get; set; }
        string Created { get; set; }
    }

    public interface ILiveListEntity
    {
        string Created { get; set; }
        string Description { get; set; }
        string Id { get; set; }
        /// <summary>
        /// ItemCount is the only numeric member of a list; its ids and dates are strings.
        /// </summary>
        int ItemCount { get; set; }
        string LastItemDeletedDate { get; set; }
        string LastItemModifiedDate { get; set; }
        string ParentWebUrl { get; set; }
        string RootFolderName { get; set; }
        string ServerRelativeUrl { get; set; }
        string SiteURL { get; set; }
        string Title { get; set; }
    }

    public interface ILiveListItemEntity
    {
        string Id { get; set; }
        string Title { get; set; }
        string ServerRelativeUrl { get; set; }
        string LastItemModifiedDate { get; set; }
        /// <summary>
        /// An item points to its list by both ParentListId and ParentListTitle, plus its web and
        /// site URLs, all as strings.
        /// </summary>
        string ParentListId { get; set; }
        string ParentListTitle { get; set; }
        string ParentWebUrl { get; set; }
        string SiteUrl { get; set; }
    }

    /// <summary>
    /// Implements ILiveSiteEntity with auto-properties and no further logic.
    /// </summary>
    public class LiveSiteEntity : ILiveSiteEntity
    {
        public string SiteURL { get; set; }
        public string SiteName { get; set; }
        public int CompatibilityLevel { get; set; }
        public LiveWebEntity LiveWebEntity { get; set; }
    }

    public class LiveWebEntity : ILiveWebEntity
    {
        public bool IsRootWeb { get; set; }
        public string ServerRelativeURL { get; set; }
        public string SiteURL { get; set; }
        public string Title { get; set; }
        public string Id { get; set; }
        public string LastItemModifiedDate { get; set; }
        public string Created { get; set; }
    }

    public class LiveListEntity : ILiveListEntity
    {
        public string Created { get; set; }
        public string Description { get; set; }
        public string Id { get; set; }
        public int ItemCount { get; set; }
        public string LastItemDeletedDate { get; set; }
        public string LastItemModifiedDate { get; set; }
        public string ParentWebUrl { get; set; }
        public string RootFolderName { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string SiteURL { get; set; }
        public string Title { get; set; }
    }

    public class LiveListItemEntity : ILiveListItemEntity
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string LastItemModifiedDate { get; set; }
        public string ParentListId { get; set; }
        public string ParentListTitle { get; set; }
        public string ParentWebUrl { get; set; }
        public string SiteUrl { get; set; }
    }
}
