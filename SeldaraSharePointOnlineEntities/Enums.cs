namespace SeldaraSharePointOnlineEntities
{
    // State of a backup file buffer: filled by the backup (Produce) or handed to the host (Consume).
    public enum NotificationType
    {
        Consume,
        Produce
    }

    // Kinds of backup file, told apart by the end of FileEntity.FileName (Utility.GetSpecificFile).
    public enum BackupFiles
    {
        Attachment,
        ContentType,
        DocLibrary,
        Features,
        FormsViews,
        List,
        ListItem,
        ListTemplate,
        RoleAssignment,
        SiteColumn,
        SiteGroup,
        UserCustomAction,
        Web
    }
}
