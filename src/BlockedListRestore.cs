using System.ComponentModel;

namespace MiraRio.Entities
{
    /// <summary>
    /// Lists that SharePoint creates and keeps itself. Restore.RestoreAllowed skips a list whose
    /// root folder URL ends with one of these descriptions.
    /// </summary>
    public enum BlockedListRestore
    {
        [Description("/_catalogs/users")]
        UserInformationList = 0,
        [Description("/Lists/PublishedFeed")]
        MicroFeed = 1,
        [Description("/Access Requests")]
        AccessRequests = 2,
        [Description("/Lists/TaxonomyHiddenList")]
        TaxonomyHiddenList = 3,
        [Description("/FormServerTemplates")]
        FormServerTemplates = 4,
        [Description("/Lists/ContentTypeSyncLog")]
        ContentTypeSyncLog = 5
    }
}
