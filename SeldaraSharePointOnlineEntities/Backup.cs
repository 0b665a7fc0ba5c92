/*
 * Holds the records a SharePoint backup is built from, together with their XML form. Most classes
 * implement IXmlEntity as a pair of methods. WriteXml hands each scalar property to X.S or X.V
 * under a name, then each collection to X.Arr or X.Obj. ReadXml first checks X.Begin, reads the
 * scalars back under the same names, then gives X.Body a callback that switches on child names and
 * builds collections from factories. Both halves key on literal names, so a name changed on one
 * side only no longer matches the other. FileEntity has no XML methods and keeps its bytes either
 * in memory or in a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SeldaraSharePointOnlineEntities.Backup
{
    /// <summary>
    /// FileSize has no setter. In FileEntity it is computed from Data or from the temporary file on
    /// each read, so it can change when that file changes on disk.
    /// </summary>
    public interface IFileEntity
    {
        byte[] Data { get; set; }
        string FileName { get; set; }
        string ServerRelativeUrl { get; set; }
        string FileGuid { get; set; }
        string TempFileLocation { get; set; }
        long FileSize { get; }
    }

    // One backup file. Large files are kept on disk at TempFileLocation instead of in Data.
    public class FileEntity : IFileEntity
    {
        /// <summary>
        /// When Data is null, FileSize falls back to the file at TempFileLocation.
        /// </summary>
        public byte[] Data { get; set; }
        public string FileName { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string FileGuid { get; set; }
        /// <summary>
        /// A local file path. FileSize reads its length from disk when Data is null; nothing in
        /// this class creates or deletes the file.
        /// </summary>
        public string TempFileLocation { get; set; }

        /// <summary>
        /// Example: with Data null and TempFileLocation naming a 2048-byte file the result is 2048,
        /// and the same path with no file behind it gives 0. Data of 10 bytes gives 10, whatever
        /// the file holds.
        /// </summary>
        public long FileSize
        {
            get
            {
                // Any non-null Data wins, even an empty array. A record with Data = new byte[0]
                // reports 0 and the temporary file is never looked at.
                if (Data != null) return Data.LongLength;
                // The existence check keeps FileInfo.Length from throwing FileNotFoundException
                // for a missing file, and a null or empty path also yields 0. Each call touches
                // the file system, so reading FileSize in a loop pays that cost every time.
                return !string.IsNullOrEmpty(TempFileLocation) && File.Exists(TempFileLocation) ? new FileInfo(TempFileLocation).Length : 0L;
            }
        }
    }

    // An entry of Index.xml. ReadXml is called on every node of the file and acts only on an
    // <IndexFileEntity> start tag.
    public class IndexFileEntity : IXmlEntity
    {
        public string Url { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// Only the two values are written and no children, which matches the null callback that
        /// ReadXml gives X.Body.
        /// </summary>
        public void WriteXml(XmlWriter w) { X.S(w, "Url", Url); X.S(w, "Id", Id); }

        public void ReadXml(XmlReader r)
        {
            // Unlike the other classes this check does not use X.Begin. Text, end tags and
            // elements of any other name leave Url and Id untouched. One instance fed several
            // entries ends up holding the last one read.
            if (r.NodeType != XmlNodeType.Element || r.LocalName != "IndexFileEntity") return;
            Url = X.S(r, "Url"); Id = X.S(r, "Id");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// A marker with no members: code holding an IWebEntity must cast to WebEntity to reach any
    /// data.
    /// </summary>
    public interface IWebEntity { }

    /// <summary>
    /// One web, with its settings and the collections that describe it. ReadXml fills a collection
    /// only for the child names its switch knows.
    /// </summary>
    public class WebEntity : IWebEntity, IXmlEntity
    {
        public bool AllowDesignerForCurrentUser { get; set; }
        public bool AllowMasterPageEditingForCurrentUser { get; set; }
        public bool AllowRevertFromTemplateForCurrentUser { get; set; }
        public bool AllowRssFeeds { get; set; }
        /// <summary>
        /// Typed by the interface; ReadXml fills it with FieldEntity instances.
        /// </summary>
        public IFieldEntity[] AvailableFields { get; set; }
        public ContentTypeEntity[] AvailableContentTypes { get; set; }
        public int CompatibilityLevel { get; set; }
        public string Created { get; set; }
        public string CustomMasterUrl { get; set; }
        public string Description { get; set; }
        public FeatureEntity[] Features { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Stored unsigned and read back with X.U, so the reader call must change with the property
        /// type. The same pairing holds for X.L on StorageMaximumLevel and X.D on
        /// UserCodeMaximumLevel.
        /// </summary>
        public uint Language { get; set; }
        public string LastItemModifiedDate { get; set; }
        public IListTemplateEntity[] ListTemplates { get; set; }
        public string MasterUrl { get; set; }
        public NavigationEntity Navigation { get; set; }
        public string Owner { get; set; }
        public PageEntity[] PageContent { get; set; }
        public bool QuickLaunchedEnabled { get; set; }
        public bool RecycleBinEnabled { get; set; }
        public IRoleAssignmentEntity[] RoleAssignments { get; set; }
        public string SearchConfiguration { get; set; }
        public string ServerRelativeURL { get; set; }
        public bool ShowUrlStructureForCurrentUser { get; set; }
        public GroupEntity[] SiteGroups { get; set; }
        // "" for a sub-web, the site collection URL for a root web.
        public string SiteUrl { get; set; }
        public long StorageMaximumLevel { get; set; }
        public bool SyndicationEnabled { get; set; }
        public string Template { get; set; }
        public string Title { get; set; }
        public bool TreeViewEnabled { get; set; }
        public int UIVersion { get; set; }
        public bool UIVersionConfigurationEnabled { get; set; }
        public double UserCodeMaximumLevel { get; set; }
        public UserCustomActionEntity[] UserCustomActions { get; set; }

        /// <summary>
        /// Scalar values go first, strings through X.S and other types through X.V, then the
        /// collections. ReadXml reads the scalars back under the same names with the typed readers
        /// X.B, X.I, X.U, X.L and X.D.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            X.V(w, "AllowDesignerForCurrentUser", AllowDesignerForCurrentUser);
            X.V(w, "AllowMasterPageEditingForCurrentUser", AllowMasterPageEditingForCurrentUser);
            X.V(w, "AllowRevertFromTemplateForCurrentUser", AllowRevertFromTemplateForCurrentUser);
            X.V(w, "AllowRssFeeds", AllowRssFeeds);
            X.V(w, "CompatibilityLevel", CompatibilityLevel);
            X.S(w, "Created", Created);
            X.S(w, "CustomMasterUrl", CustomMasterUrl);
            X.S(w, "Description", Description);
            X.V(w, "HasUniqueRoleAssignments", HasUniqueRoleAssignments);
            X.S(w, "Id", Id);
            X.V(w, "Language", Language);
            X.S(w, "LastItemModifiedDate", LastItemModifiedDate);
            X.S(w, "MasterUrl", MasterUrl);
            X.S(w, "Owner", Owner);
            X.V(w, "QuickLaunchedEnabled", QuickLaunchedEnabled);
            X.V(w, "RecycleBinEnabled", RecycleBinEnabled);
            X.S(w, "SearchConfiguration", SearchConfiguration);
            X.S(w, "ServerRelativeURL", ServerRelativeURL);
            X.V(w, "ShowUrlStructureForCurrentUser", ShowUrlStructureForCurrentUser);
            X.S(w, "SiteUrl", SiteUrl);
            X.V(w, "StorageMaximumLevel", StorageMaximumLevel);
            X.V(w, "SyndicationEnabled", SyndicationEnabled);
            X.S(w, "Template", Template);
            X.S(w, "Title", Title);
            X.V(w, "TreeViewEnabled", TreeViewEnabled);
            X.V(w, "UIVersion", UIVersion);
            X.V(w, "UIVersionConfigurationEnabled", UIVersionConfigurationEnabled);
            X.V(w, "UserCodeMaximumLevel", UserCodeMaximumLevel);
            // Each collection gets an outer name and an item name. The item name must be the one
            // ReadXml passes to X.Arr for the same collection, and the outer name the one its
            // switch tests.
            X.Arr(w, "AvailableFields", "FieldEntity", AvailableFields);
            X.Arr(w, "AvailableContentTypes", "ContentTypeEntity", AvailableContentTypes);
            X.Arr(w, "Features", "FeatureEntity", Features);
            X.Arr(w, "ListTemplates", "ListTemplateEntity", ListTemplates);
            // Navigation is a single object, so it goes through X.Obj with one name instead of an
            // outer name and an item name.
            X.Obj(w, "Navigation", Navigation);
            X.Arr(w, "PageContent", "PageEntity", PageContent);
            X.Arr(w, "RoleAssignments", "RoleAssignmentEntity", RoleAssignments);
            X.Arr(w, "SiteGroups", "GroupEntity", SiteGroups);
            X.Arr(w, "UserCustomActions", "UserCustomActionEntity", UserCustomActions);
        }

        public void ReadXml(XmlReader r)
        {
            // When X.Begin returns false the method leaves every property at its current value.
            if (!X.Begin(r)) return;
            AllowDesignerForCurrentUser = X.B(r, "AllowDesignerForCurrentUser");
            AllowMasterPageEditingForCurrentUser = X.B(r, "AllowMasterPageEditingForCurrentUser");
            AllowRevertFromTemplateForCurrentUser = X.B(r, "AllowRevertFromTemplateForCurrentUser");
            AllowRssFeeds = X.B(r, "AllowRssFeeds");
            CompatibilityLevel = X.I(r, "CompatibilityLevel");
            Created = X.S(r, "Created");
            CustomMasterUrl = X.S(r, "CustomMasterUrl");
            Description = X.S(r, "Description");
            HasUniqueRoleAssignments = X.B(r, "HasUniqueRoleAssignments");
            Id = X.S(r, "Id");
            Language = X.U(r, "Language");
            LastItemModifiedDate = X.S(r, "LastItemModifiedDate");
            MasterUrl = X.S(r, "MasterUrl");
            Owner = X.S(r, "Owner");
            QuickLaunchedEnabled = X.B(r, "QuickLaunchedEnabled");
            RecycleBinEnabled = X.B(r, "RecycleBinEnabled");
            SearchConfiguration = X.S(r, "SearchConfiguration");
            ServerRelativeURL = X.S(r, "ServerRelativeURL");
            ShowUrlStructureForCurrentUser = X.B(r, "ShowUrlStructureForCurrentUser");
            SiteUrl = X.S(r, "SiteUrl");
            StorageMaximumLevel = X.L(r, "StorageMaximumLevel");
            SyndicationEnabled = X.B(r, "SyndicationEnabled");
            Template = X.S(r, "Template");
            Title = X.S(r, "Title");
            TreeViewEnabled = X.B(r, "TreeViewEnabled");
            UIVersion = X.I(r, "UIVersion");
            UIVersionConfigurationEnabled = X.B(r, "UIVersionConfigurationEnabled");
            UserCodeMaximumLevel = X.D(r, "UserCodeMaximumLevel");
            // Child names the switch does not list are passed over with no assignment. A
            // collection absent from the input keeps its current value, which is null on a new
            // object. The order of the cases does not matter, only the names.
            X.Body(r, n =>
            {
                switch (n)
                {
                    // The explicit type argument appears where the property is typed by interface;
                    // the factory still creates the concrete FieldEntity.
                    case "AvailableFields": AvailableFields = X.Arr<IFieldEntity>(r, "FieldEntity", () => new FieldEntity()); break;
                    case "AvailableContentTypes": AvailableContentTypes = X.Arr(r, "ContentTypeEntity", () => new ContentTypeEntity()); break;
                    case "Features": Features = X.Arr(r, "FeatureEntity", () => new FeatureEntity()); break;
                    case "ListTemplates": ListTemplates = X.Arr<IListTemplateEntity>(r, "ListTemplateEntity", () => new ListTemplateEntity()); break;
                    // A new NavigationEntity is made for each Navigation child, so a second such
                    // child replaces the first.
                    case "Navigation": Navigation = X.Obj(r, new NavigationEntity()); break;
                    case "PageContent": PageContent = X.Arr(r, "PageEntity", () => new PageEntity()); break;
                    case "RoleAssignments": RoleAssignments = X.Arr<IRoleAssignmentEntity>(r, "RoleAssignmentEntity", () => new RoleAssignmentEntity()); break;
                    case "SiteGroups": SiteGroups = X.Arr(r, "GroupEntity", () => new GroupEntity()); break;
                    case "UserCustomActions": UserCustomActions = X.Arr(r, "UserCustomActionEntity", () => new UserCustomActionEntity()); break;
                }
            });
        }
    }

    public interface IListEntity { }

    /// <summary>
    /// One list, with its identity, location, display flags, raw schema text and fields.
    /// </summary>
    public class ListEntity : IListEntity, IXmlEntity
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ParentWebUrl { get; set; }
        public string RootFolderName { get; set; }
        public bool IsCatalog { get; set; }
        public bool Hidden { get; set; }
        public string WelcomePage { get; set; }
        public int BaseTemplate { get; set; }
        /// <summary>
        /// The list schema is kept as one string and passed to X.S as it is; no parsing happens in
        /// this class.
        /// </summary>
        public string SchemaXml { get; set; }
        public IFieldEntity[] Fields { get; set; }

        public void WriteXml(XmlWriter w)
        {
            X.S(w, "Id", Id); X.S(w, "Title", Title); X.S(w, "ParentWebUrl", ParentWebUrl); X.S(w, "RootFolderName", RootFolderName);
            X.V(w, "IsCatalog", IsCatalog); X.V(w, "Hidden", Hidden); X.S(w, "WelcomePage", WelcomePage);
            X.V(w, "BaseTemplate", BaseTemplate); X.S(w, "SchemaXml", SchemaXml);
            X.Arr(w, "Fields", "FieldEntity", Fields);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Id = X.S(r, "Id"); Title = X.S(r, "Title"); ParentWebUrl = X.S(r, "ParentWebUrl"); RootFolderName = X.S(r, "RootFolderName");
            IsCatalog = X.B(r, "IsCatalog"); Hidden = X.B(r, "Hidden"); WelcomePage = X.S(r, "WelcomePage");
            BaseTemplate = X.I(r, "BaseTemplate"); SchemaXml = X.S(r, "SchemaXml");
            // Fields is the only child name acted on. Any other child leaves the object unchanged,
            // and Fields stays null on a new object when no Fields child appears.
            X.Body(r, n => { if (n == "Fields") Fields = X.Arr<IFieldEntity>(r, "FieldEntity", () => new FieldEntity()); });
        }
    }

    public interface IListItemEntity { }

    /// <summary>
    /// One list item, with its field values in two renderings, its permissions, web parts and
    /// attachment names. FileLevel uses int.MinValue as a no-value mark.
    /// </summary>
    public class ListItemEntity : IListItemEntity, IXmlEntity
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        // The item's folder (FileDirRef).
        public string ServerRelativeUrl { get; set; }
        /// <summary>
        /// A string-to-string map passed whole to X.Dict on write and rebuilt by X.Dict(r) on read.
        /// FieldValuesAsHtml below is handled the same way, and a null map is handed on as null.
        /// </summary>
        public Dictionary<string, string> FieldValuesAsTexts { get; set; }
        public Dictionary<string, string> FieldValuesAsHtml { get; set; }
        public int FileSystemObjectType { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool IsDefaultMasterItem { get; set; }
        // A Microsoft.SharePoint.Client.FileLevel value; int.MinValue when the item has no file level.
        public int FileLevel { get; set; } = int.MinValue;
        /// <summary>
        /// Written as RoleAssignmentEntity items, each carrying its own nested role definitions.
        /// </summary>
        public RoleAssignmentEntity[] RoleAssignments { get; set; }
        public IWebPartEntity[] WebParts { get; set; }
        public AttachmentEntity[] Attachments { get; set; }
        /// <summary>
        /// FileEntity does not implement IXmlEntity, and neither WriteXml nor ReadXml touches
        /// Versions. It holds only what code sets in memory and stays null after reading into a new
        /// object.
        /// </summary>
        public FileEntity[] Versions { get; set; }

        public void WriteXml(XmlWriter w)
        {
            X.V(w, "Id", Id); X.S(w, "DisplayName", DisplayName); X.S(w, "ServerRelativeUrl", ServerRelativeUrl);
            X.V(w, "FileSystemObjectType", FileSystemObjectType); X.V(w, "HasUniqueRoleAssignments", HasUniqueRoleAssignments);
            // FileLevel is written with X.V even when it still holds int.MinValue. The two maps
            // and the three collections follow the scalars.
            X.V(w, "IsDefaultMasterItem", IsDefaultMasterItem); X.V(w, "FileLevel", FileLevel);
            X.Dict(w, "FieldValuesAsTexts", FieldValuesAsTexts);
            X.Dict(w, "FieldValuesAsHtml", FieldValuesAsHtml);
            X.Arr(w, "RoleAssignments", "RoleAssignmentEntity", RoleAssignments);
            X.Arr(w, "WebParts", "WebPartEntity", WebParts);
            X.Arr(w, "Attachments", "AttachmentEntity", Attachments);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Id = X.I(r, "Id"); DisplayName = X.S(r, "DisplayName"); ServerRelativeUrl = X.S(r, "ServerRelativeUrl");
            FileSystemObjectType = X.I(r, "FileSystemObjectType"); HasUniqueRoleAssignments = X.B(r, "HasUniqueRoleAssignments");
            IsDefaultMasterItem = X.B(r, "IsDefaultMasterItem");
            // FileLevel is looked up as an attribute. When it is absent the property gets
            // int.MinValue, the same mark as the initializer, without going through X.I. Example:
            // an element with no FileLevel reads back as -2147483648.
            FileLevel = r.GetAttribute("FileLevel") == null ? int.MinValue : X.I(r, "FileLevel");
            // Same dispatch rule as in WebEntity: unknown child names are skipped, and absent ones
            // leave their property as it was.
            X.Body(r, n =>
            {
                switch (n)
                {
                    case "FieldValuesAsTexts": FieldValuesAsTexts = X.Dict(r); break;
                    case "FieldValuesAsHtml": FieldValuesAsHtml = X.Dict(r); break;
                    case "RoleAssignments": RoleAssignments = X.Arr(r, "RoleAssignmentEntity", () => new RoleAssignmentEntity()); break;
                    case "WebParts": WebParts = X.Arr<IWebPartEntity>(r, "WebPartEntity", () => new WebPartEntity()); break;
                    case "Attachments": Attachments = X.Arr(r, "AttachmentEntity", () => new AttachmentEntity()); break;
                }
            });
        }
    }

    /// <summary>
    /// A read-only view: code holding an IFieldEntity can read the three values but not set them.
    /// FieldEntity adds the setters.
    /// </summary>
    public interface IFieldEntity
    {
        string FieldName { get; }
        string FieldInternalName { get; }
        string SchemaXML { get; }
    }

    /// <summary>
    /// One field as display name, internal name and schema XML text, with no children.
    /// </summary>
    public class FieldEntity : IFieldEntity, IXmlEntity
    {
        public string FieldName { get; set; }
        public string FieldInternalName { get; set; }
        public string SchemaXML { get; set; }

        public void WriteXml(XmlWriter w) { X.S(w, "FieldName", FieldName); X.S(w, "FieldInternalName", FieldInternalName); X.S(w, "SchemaXML", SchemaXML); }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            FieldName = X.S(r, "FieldName"); FieldInternalName = X.S(r, "FieldInternalName"); SchemaXML = X.S(r, "SchemaXML");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// One content type as a name plus schema text; like FieldEntity, it reads no children.
    /// </summary>
    public class ContentTypeEntity : IXmlEntity
    {
        public string Name { get; set; }
        public string SchemaXml { get; set; }

        public void WriteXml(XmlWriter w) { X.S(w, "Name", Name); X.S(w, "SchemaXml", SchemaXml); }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Name = X.S(r, "Name"); SchemaXml = X.S(r, "SchemaXml");
            X.Body(r, null);
        }
    }

    // Tag and TypedObject hold client objects of the backup run and are not serialised.
    public class FeatureEntity : IXmlEntity
    {
        public string DefinitionId { get; set; }
        public object Tag { get; set; }
        public object TypedObject { get; set; }

        /// <summary>
        /// DefinitionId is the only value written or read, so Tag and TypedObject are null after
        /// ReadXml on a new object.
        /// </summary>
        public void WriteXml(XmlWriter w) { X.S(w, "DefinitionId", DefinitionId); }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            DefinitionId = X.S(r, "DefinitionId");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// The settings of one list template, readable and settable through the interface.
    /// ListTemplateEntity writes and reads all twelve as scalars and has no children.
    /// </summary>
    public interface IListTemplateEntity
    {
        bool AllowsFolderCreation { get; set; }
        int BaseType { get; set; }
        string Description { get; set; }
        string FeatureId { get; set; }
        bool Hidden { get; set; }
        string ImageUrl { get; set; }
        string InternalName { get; set; }
        bool IsCustomTemplate { get; set; }
        /// <summary>
        /// Kept as an int; no enum type is applied here.
        /// </summary>
        int ListTemplateTypeKind { get; set; }
        string Name { get; set; }
        bool OnQuickLaunch { get; set; }
        bool Unique { get; set; }
    }

    public class ListTemplateEntity : IListTemplateEntity, IXmlEntity
    {
        public bool AllowsFolderCreation { get; set; }
        public int BaseType { get; set; }
        public string Description { get; set; }
        public string FeatureId { get; set; }
        public bool Hidden { get; set; }
        public string ImageUrl { get; set; }
        public string InternalName { get; set; }
        public bool IsCustomTemplate { get; set; }
        public int ListTemplateTypeKind { get; set; }
        public string Name { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool Unique { get; set; }

        public void WriteXml(XmlWriter w)
        {
            X.V(w, "AllowsFolderCreation", AllowsFolderCreation); X.V(w, "BaseType", BaseType); X.S(w, "Description", Description);
            X.S(w, "FeatureId", FeatureId); X.V(w, "Hidden", Hidden); X.S(w, "ImageUrl", ImageUrl); X.S(w, "InternalName", InternalName);
            X.V(w, "IsCustomTemplate", IsCustomTemplate); X.V(w, "ListTemplateTypeKind", ListTemplateTypeKind); X.S(w, "Name", Name);
            X.V(w, "OnQuickLaunch", OnQuickLaunch); X.V(w, "Unique", Unique);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            AllowsFolderCreation = X.B(r, "AllowsFolderCreation"); BaseType = X.I(r, "BaseType"); Description = X.S(r, "Description");
            FeatureId = X.S(r, "FeatureId"); Hidden = X.B(r, "Hidden"); ImageUrl = X.S(r, "ImageUrl"); InternalName = X.S(r, "InternalName");
            IsCustomTemplate = X.B(r, "IsCustomTemplate"); ListTemplateTypeKind = X.I(r, "ListTemplateTypeKind"); Name = X.S(r, "Name");
            OnQuickLaunch = X.B(r, "OnQuickLaunch"); Unique = X.B(r, "Unique");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// A marker with no members; RoleAssignmentEntity carries the data.
    /// </summary>
    public interface IRoleAssignmentEntity { }

    /// <summary>
    /// One permission grant: a member login name and the role definitions it holds, nested one
    /// level as RoleDefinitionEntity items.
    /// </summary>
    public class RoleAssignmentEntity : IRoleAssignmentEntity, IXmlEntity
    {
        public string MemberLoginName { get; set; }
        /// <summary>
        /// Each element is a RoleDefinitionEntity carrying one name. It stays null on a new object
        /// when the input has no RoleDefinitionNames child.
        /// </summary>
        public RoleDefinitionEntity[] RoleDefinitionNames { get; set; }

        public void WriteXml(XmlWriter w)
        {
            X.S(w, "MemberLoginName", MemberLoginName);
            X.Arr(w, "RoleDefinitionNames", "RoleDefinitionEntity", RoleDefinitionNames);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            MemberLoginName = X.S(r, "MemberLoginName");
            X.Body(r, n => { if (n == "RoleDefinitionNames") RoleDefinitionNames = X.Arr(r, "RoleDefinitionEntity", () => new RoleDefinitionEntity()); });
        }
    }

    public class RoleDefinitionEntity : IXmlEntity
    {
        public string RoleDefinitionName { get; set; }

        /// <summary>
        /// An explicit interface implementation: WriteXml and ReadXml can be reached only through
        /// an IXmlEntity reference, not through a RoleDefinitionEntity variable. PageEntity,
        /// NavigationEntity, NavigationNodeEntity, AttachmentEntity and WebPartEntity do the same.
        /// </summary>
        void IXmlEntity.WriteXml(XmlWriter w) { X.S(w, "RoleDefinitionName", RoleDefinitionName); }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            RoleDefinitionName = X.S(r, "RoleDefinitionName");
            X.Body(r, null);
        }
    }

    // A site group. Its users are written as <UserEntity> children after the group's own data;
    // ReadXml reads them into Users and stops on the group's end tag. On an end tag it does nothing.
    public class GroupEntity : IXmlEntity
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Typed by the interface; ReadXml fills it only with UserEntity instances.
        /// </summary>
        public IUserEntity[] Users { get; set; }

        /// <summary>
        /// The group's Id and Title come first, then one X.Obj call per user under the name
        /// UserEntity. There is no outer collection name, unlike the X.Arr calls elsewhere.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            X.S(w, "Id", Id); X.S(w, "Title", Title);
            // A null Users writes no user children, and neither does an empty array, so both read
            // back as null into a new object.
            if (Users != null) foreach (IUserEntity u in Users) X.Obj(w, "UserEntity", u);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Id = X.S(r, "Id"); Title = X.S(r, "Title");
            // Users are gathered in a local list because their number is known only once X.Body
            // has handed over every child.
            List<IUserEntity> users = new List<IUserEntity>();
            X.Body(r, n => { if (n == "UserEntity") users.Add(X.Obj(r, new UserEntity())); });
            // Example: a group with three UserEntity children ends with a three-element array. A
            // group with none never gets an empty array; Users keeps its current value.
            if (users.Count > 0) Users = users.ToArray();
        }
    }

    /// <summary>
    /// A marker with no members; UserEntity carries the login name.
    /// </summary>
    public interface IUserEntity { }

    public class UserEntity : IUserEntity, IXmlEntity
    {
        public string LoginName { get; set; }

        public void WriteXml(XmlWriter w) { X.S(w, "LoginName", LoginName); }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            LoginName = X.S(r, "LoginName");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// One user custom action, all of it scalars and no children. The ints RegistrationType,
    /// Sequence and UserCustomActionScope go out through X.V and come back through X.I; the strings
    /// use X.S both ways.
    /// </summary>
    public class UserCustomActionEntity : IXmlEntity
    {
        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Id { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public int RegistrationType { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public int UserCustomActionScope { get; set; }
        public string VersionOfUserCustomAction { get; set; }

        public void WriteXml(XmlWriter w)
        {
            X.S(w, "CommandUIExtension", CommandUIExtension); X.S(w, "Description", Description); X.S(w, "Group", Group); X.S(w, "Id", Id);
            X.S(w, "ImageUrl", ImageUrl); X.S(w, "Location", Location); X.S(w, "Name", Name); X.S(w, "RegistrationId", RegistrationId);
            X.V(w, "RegistrationType", RegistrationType); X.S(w, "ScriptBlock", ScriptBlock); X.S(w, "ScriptSrc", ScriptSrc);
            X.V(w, "Sequence", Sequence); X.S(w, "Title", Title); X.S(w, "Url", Url); X.V(w, "UserCustomActionScope", UserCustomActionScope);
            X.S(w, "VersionOfUserCustomAction", VersionOfUserCustomAction);
        }

        public void ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            CommandUIExtension = X.S(r, "CommandUIExtension"); Description = X.S(r, "Description"); Group = X.S(r, "Group"); Id = X.S(r, "Id");
            ImageUrl = X.S(r, "ImageUrl"); Location = X.S(r, "Location"); Name = X.S(r, "Name"); RegistrationId = X.S(r, "RegistrationId");
            RegistrationType = X.I(r, "RegistrationType"); ScriptBlock = X.S(r, "ScriptBlock"); ScriptSrc = X.S(r, "ScriptSrc");
            Sequence = X.I(r, "Sequence"); Title = X.S(r, "Title"); Url = X.S(r, "Url"); UserCustomActionScope = X.I(r, "UserCustomActionScope");
            VersionOfUserCustomAction = X.S(r, "VersionOfUserCustomAction");
            X.Body(r, null);
        }
    }

    // Web part markup of an .aspx page in a web's root folder.
    public class PageEntity : IXmlEntity
    {
        public string Content { get; set; }
        public string DocumentName { get; set; }
        public string FileServerRelativeUrl { get; set; }

        void IXmlEntity.WriteXml(XmlWriter w) { X.S(w, "Content", Content); X.S(w, "DocumentName", DocumentName); X.S(w, "FileServerRelativeUrl", FileServerRelativeUrl); }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Content = X.S(r, "Content"); DocumentName = X.S(r, "DocumentName"); FileServerRelativeUrl = X.S(r, "FileServerRelativeUrl");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// The navigation settings of a web: a UseShared flag and two lists of headings. Each heading
    /// is a node that may nest further nodes.
    /// </summary>
    public class NavigationEntity : IXmlEntity
    {
        public bool UseShared { get; set; }
        public QuickLaunchEntity[] QuickLaunchEntities { get; set; }
        public TopNavigationEntity[] TopNavigationEntities { get; set; }

        void IXmlEntity.WriteXml(XmlWriter w)
        {
            // UseShared is written before the two heading lists, in the same
            // scalar-then-collection order as the other classes.
            X.V(w, "UseShared", UseShared);
            X.Arr(w, "QuickLaunchEntities", "QuickLaunchEntity", QuickLaunchEntities);
            X.Arr(w, "TopNavigationEntities", "TopNavigationEntity", TopNavigationEntities);
        }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            UseShared = X.B(r, "UseShared");
            X.Body(r, n =>
            {
                // The two names cannot both match, so else-if is enough. Each collection is
                // replaced whole when its child appears.
                if (n == "QuickLaunchEntities") QuickLaunchEntities = X.Arr(r, "QuickLaunchEntity", () => new QuickLaunchEntity());
                else if (n == "TopNavigationEntities") TopNavigationEntities = X.Arr(r, "TopNavigationEntity", () => new TopNavigationEntity());
            });
        }
    }

    // A top bar or quick launch heading: a navigation node of its own kind.
    public class TopNavigationEntity : NavigationNodeEntity
    {
    }

    // A top bar or quick launch heading: a navigation node of its own kind.
    public class QuickLaunchEntity : NavigationNodeEntity
    {
    }

    // A navigation node below a top bar or quick launch heading, with its own children.
    public class NavigationNodeEntity : IXmlEntity
    {
        public int Id { get; set; }
        public bool IsDocLib { get; set; }
        public bool IsExternal { get; set; }
        public bool IsVisible { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Children of this node. ReadXml always creates them as plain NavigationNodeEntity, so a
        /// nested node is never a TopNavigationEntity or QuickLaunchEntity, even under such a
        /// heading.
        /// </summary>
        public NavigationNodeEntity[] NavigationNodeEntities { get; set; }

        /// <summary>
        /// QuickLaunchEntity and TopNavigationEntity inherit this explicit implementation
        /// unchanged. Only the item names NavigationEntity gives them tell the two apart in the
        /// XML.
        /// </summary>
        void IXmlEntity.WriteXml(XmlWriter w)
        {
            X.V(w, "Id", Id); X.V(w, "IsDocLib", IsDocLib); X.V(w, "IsExternal", IsExternal); X.V(w, "IsVisible", IsVisible);
            X.S(w, "Title", Title); X.S(w, "Url", Url);
            // Children are written under the item name NavigationNodeEntity at every depth, which
            // matches the factory in ReadXml.
            X.Arr(w, "NavigationNodeEntities", "NavigationNodeEntity", NavigationNodeEntities);
        }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            Id = X.I(r, "Id"); IsDocLib = X.B(r, "IsDocLib"); IsExternal = X.B(r, "IsExternal"); IsVisible = X.B(r, "IsVisible");
            Title = X.S(r, "Title"); Url = X.S(r, "Url");
            X.Body(r, n => { if (n == "NavigationNodeEntities") NavigationNodeEntities = X.Arr(r, "NavigationNodeEntity", () => new NavigationNodeEntity()); });
        }
    }

    /// <summary>
    /// Holds only the attachment's file name; its bytes are not part of this record.
    /// </summary>
    public class AttachmentEntity : IXmlEntity
    {
        public string FileName { get; set; }

        void IXmlEntity.WriteXml(XmlWriter w) { X.S(w, "FileName", FileName); }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            FileName = X.S(r, "FileName");
            X.Body(r, null);
        }
    }

    /// <summary>
    /// A web part on a page: its XML and its placement. Through the interface only WebpartXml can
    /// be set; the other values can be set only on WebPartEntity.
    /// </summary>
    public interface IWebPartEntity
    {
        string WebpartXml { get; set; }
        string TitleUrl { get; }
        // A Microsoft.SharePoint.Client.WebParts.PersonalizationScope value.
        int PersonalizationScope { get; }
        string ZoneId { get; }
        int ZoneIndex { get; }
        string ReferenceId { get; }
        string Title { get; }
    }

    /// <summary>
    /// Every member of IWebPartEntity gets a setter here. The two ints go through X.V and X.I, the
    /// rest through X.S, and no children are read.
    /// </summary>
    public class WebPartEntity : IWebPartEntity, IXmlEntity
    {
        public string WebpartXml { get; set; }
        public string TitleUrl { get; set; }
        public int PersonalizationScope { get; set; }
        public string ZoneId { get; set; }
        public int ZoneIndex { get; set; }
        public string ReferenceId { get; set; }
        public string Title { get; set; }

        void IXmlEntity.WriteXml(XmlWriter w)
        {
            X.S(w, "WebpartXml", WebpartXml); X.S(w, "TitleUrl", TitleUrl); X.V(w, "PersonalizationScope", PersonalizationScope);
            X.S(w, "ZoneId", ZoneId); X.V(w, "ZoneIndex", ZoneIndex); X.S(w, "ReferenceId", ReferenceId); X.S(w, "Title", Title);
        }

        void IXmlEntity.ReadXml(XmlReader r)
        {
            if (!X.Begin(r)) return;
            WebpartXml = X.S(r, "WebpartXml"); TitleUrl = X.S(r, "TitleUrl"); PersonalizationScope = X.I(r, "PersonalizationScope");
            ZoneId = X.S(r, "ZoneId"); ZoneIndex = X.I(r, "ZoneIndex"); ReferenceId = X.S(r, "ReferenceId"); Title = X.S(r, "Title");
            X.Body(r, null);
        }
    }
}
