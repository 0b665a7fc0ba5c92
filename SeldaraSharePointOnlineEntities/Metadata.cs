/*
 * Plain records naming a connection target and the webs and lists to work on. None has methods, so
 * values pass through as callers set them.
 */
namespace SeldaraSharePointOnlineEntities.Metadata
{
    // A value type: callers keep local copies whose TargetUrl they change without touching the original.
    public struct MetadataConnectionInfoEntity
    {
        public string User { get; set; }
        public string Pwd { get; set; }
        public string TargetUrl { get; set; }
        public string Domain { get; set; }
        public bool UseProxy { get; set; }
    }

    public class MetadataWebEntity
    {
        public string SiteUrl { get; set; }
        public string ServerRelativeURL { get; set; }
        /// <summary>
        /// A flag only; nothing in this class acts on it.
        /// </summary>
        public bool IncludeSubWebs { get; set; }
        public string Title { get; set; }
    }

    public class MetadataListEntity
    {
        public string SiteUrl { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string Id { get; set; }
        public string RootFolderName { get; set; }
    }
}
