/*
 * Holds the program's shared literal values in one class. These cover retry and wait settings,
 * size thresholds, backup file and folder names, and SharePoint field and schema-attribute
 * fragments. They also cover SOAP request pieces for the web part pages service, page markup
 * templates and CAML query templates. Every member except bufferSize, retryCount and waitTime is a
 * const, so its value is compiled into each place that reads it, and code built against it must be
 * rebuilt after a change. Those three are ordinary static fields, shared and writable by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiraRio
{
    public class Constants
    {
        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms, a five-minute pause between attempts.
        /// </summary>
        public const int retryTime = 5 * 60 * 1000; //in ms
        public const int retryLimit = 10;
        public const string retryMsg = "AttemptRetry";
        public const int idcrlRetryCode = -2147186539;
        /// <summary>
        /// Computed the same way as retryTime: 30 * 60 * 1000 = 1,800,000, which is 30 minutes if
        /// read in milliseconds.
        /// </summary>
        public const int largeFileWaitTime = 30 * 60 * 1000;
        /// <summary>
        /// Not const and starts at zero, so any real size is assigned at run time and seen by every
        /// reader in the process.
        /// </summary>
        public static long bufferSize = 0;

        public static int retryCount = 5; // Retry count for SynchronizeListLookUpDataWithSourceName()
        /// <summary>
        /// Starts at zero, so retries follow one another with no pause until something assigns a
        /// value.
        /// </summary>
        public static int waitTime = 0; // wait time between each retry

        /// <summary>
        /// 500,000,000 counts decimal megabytes; in binary units it is about 476.8 MiB.
        /// </summary>
        public const int backupFileThreshold = 500000000; //500 mb
        public const int listItemBatchLimit = 5;

        /// <summary>
        /// Bare file names with no directory part, so they must be combined with a folder path
        /// before use.
        /// </summary>
        public const string SeldaraConfigFileName = "SeldaraConfig.xml";
        public const string GuidListFileName = "GuidList.txt";
        public const string GhostImagesFolder = "GhostImages";
        public const string ListFolder = "Lists";
        public const string ListDataFileName = "ListItems.data.xml";
        public const string SiteColumnsFileName = "SiteColumns.xml";
        public const string ContentTypesFileName = "ContentTypes.xml";
        public const string FeaturesFileName = "Features.xml";
        public const string UserCustomActionsFileName = "UserCustomActions.xml";
        public const string SiteGroupsFileName = "SiteGroups.xml";
        public const string RoleAssignmentsFileName = "RoleAssignments.xml";
        public const string ListTemplatesFileName = "ListTemplates.xml";
        public const string WebsFileName = "webs.xml";

        /// <summary>
        /// Each extension begins with a dot, so it can be appended straight to a base name.
        /// </summary>
        public const string listExt = ".list";
        public const string formsExt = ".form";
        public const string attachExt = ".attachment";
        public const string libraryExt = ".library";
        public const string BllAssemblyName = "MiraRio.dll";
        public const string EntitiesAssemblyName = "SeldaraSharePointOnlineEntities.dll";



        public const string serverRelativeUrlKey = "FileDirRef";
        public const string leafRef = "FileLeafRef";
        public const string fileRef = "FileRef";
        public const string createdDateKey = "Created";
        public const string modifiedDateKey = "Modified";
        /// <summary>
        /// In SharePoint internal field names _x0020_ encodes a space, so these are the internal
        /// forms of "Last Modified" and "Created Date".
        /// </summary>
        public const string last_x_Modified = "Last_x0020_Modified";
        public const string created_x_Date= "Created_x0020_Date";
        public const string authorKey = "Author";
        public const string editorKey = "Editor";
        public const string GUID = "GUID";
        public const string metaInfo = "MetaInfo";
        public const string wikiField = "WikiField";
        public const string title = "Title";
        public const string publishingPage = "PublishingPageContent";
        public const string uniqueId = "UniqueId";
        public const string attachments = "Attachments";
        public const string publishingFeature = "__PublishingFeatureActivated";

        /// <summary>
        /// Equals metaInfoKey followed by ":SR" and the '|' delimiter; keep the two in step if
        /// either changes.
        /// </summary>
        public const string metaInfoKeyFull = "source_item_id_Col:SR|";
        public const string metaInfoKey = "source_item_id_Col";
        public const string idKey = "ID";
        public const string parentFolderId = "ParentFolderId";

        /// <summary>
        /// Declared as char rather than string, so they fit String.Split(char) and IndexOf(char)
        /// directly.
        /// </summary>
        public const char delimiter = '|';
        public const char idDelimiter = ',';
        public const char timeDelimiter = '_';
        public const char lookupDelimiter = ';';
        public const char urlDelimiter = '/';
        public const char domainDelimiter = '.';

        /// <summary>
        /// Each fragment reproduces an attribute of a field's schema XML up to and including the
        /// opening quote, so a substring search lands at the start of the value. lookUpField closes
        /// its quote and matches only LookupMulti. lookup and user leave the value open, so they
        /// also match LookupMulti and UserMulti.
        /// </summary>
        public const string lookUpField = "Type=\"LookupMulti\"";
        public const string lookup = "Type=\"Lookup";
        public const string user = "Type=\"User";
        public const string typeUrl = "Type=\"URL";
        public const string typeDateTime = "Type=\"DateTime\"";
        public const string typeCurrency = "Type=\"Currency\"";
        public const string types = "Type=\"";
        public const string typeSelf = "List=\"Self";
        public const string listId = "List=\"";
        public const string showField = "ShowField=\"";
        public const string rootFolder = "RootFolder=\"";
        public const string isRequired = "Required=\"TRUE\"";
        public const string readonlyTrue = "ReadOnly=\"TRUE\"";
        public const string displayName = "DisplayName=\"";
        public const string FSObjType = "FSObjType";
        public const string dQuote = "\"";

        public const string currentDisplayName = "Current";

        public const string fontKey = "FontSchemeUrl";
        public const string colorKey = "ThemeUrl";
        public const string backImageKey = "ImageUrl";
        public const string themeRootFolder = "theme";

        public const string strRestoreList = "List";
        public const string strRestoreListItem = "ListItem";
        public const string IndexFileName = "Index.xml";
        public const string listRootFolder = "RootFolder";

        public const string fileCheckIn = "draft";
        public const string fileCheckOut = "checkout";
        public const string filePublished = "published";
        public const string numberFieldType = "Type=\"Number\"";
        public const string percentage = "Percentage=\"TRUE\"";

        public const string https = @"https://";
        public const string tenantConsnt = "-admin.sharepoint.com";
        public const string SHAREPOINT_PID = "00000003-0000-0ff1-ce00-000000000000"; //sharepoint pid for Principal Name parsing

        public const string WebMetaData = ".webmetadata";
        public const string ListMetaData = ".listmetadata";
        public const string ListDef = ".listdef";

        public const string NavigationNodeEntities = "<NavigationNodeEntities>";

        /// <summary>
        /// A path relative to a site URL, to be appended to one.
        /// </summary>
        public const string vti_bin = @"/_vti_bin/WebPartPages.asmx";
        /// <summary>
        /// The four envelope parts concatenate in order, envelop1 to envelop4, into one SOAP 1.1
        /// request. envelop3 carries string.Format slots for the page URL {0}, storage key {1} and
        /// storage {2}, and always sends Version3 as the behavior.
        /// </summary>
        public const string envelop1 = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        public const string envelop2 = "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">";
        public const string envelop3 = "<soap:Body><GetWebPart2 xmlns=\"http://microsoft.com/sharepoint/webpartpages\"><pageurl>{0}</pageurl><storageKey>{1}</storageKey><storage>{2}</storage><behavior>Version3</behavior></GetWebPart2></soap:Body>";
        public const string envelop4 = "</soap:Envelope>";
        public const string postRequest = "POST";
        public const string getrequest = "GET";
        public const string contentType = "text/xml; charset=\"utf-8\"";
        public const string accept = "text/xml";
        /// <summary>
        /// The SOAPAction header values include their own surrounding double quotes, as SOAP 1.1
        /// expects for that header.
        /// </summary>
        public const string headerKey = "SOAPAction";
        public const string headerValueGetWebPart2 = "\"http://microsoft.com/sharepoint/webpartpages/GetWebPart2\"";
        public const string headerValueGetWebPartPage = "\"http://microsoft.com/sharepoint/webpartpages/GetWebPartPage\"";
        public const string fedAuth = "FedAuth";
        public const string spoidcrl = "SPOIDCRL=";
        public const string zoneKey = "<ZoneID>";
        public const string zoneID = "ZoneID";
        public const string wpz = "wpz";

        /// <summary>
        /// {0} appears three times, so a single format argument fills the class name and both the
        /// div_ and vid_ element ids.
        /// </summary>
        public const string wpForm = "<div class=\"ms-rtestate-read ms-rte-wpbox\">\r\n" +
                                    "                                            <div class=\"ms-rtestate-notify ms-rtegenerate-notify ms-rtestate-read {0}\" id=\"div_{0}\">\r\n" +
                                    "                                            </div>\r\n" +
                                    "                                            <div id=\"vid_{0}\" style=\"display:none\">\r\n" +
                                    "                                            </div>\r\n" +
                                    "                                       </div>";
        /// <summary>
        /// The opening tag of wpForm without its closing '&gt;', so it matches the start of such a
        /// block however its attributes continue.
        /// </summary>
        public const string wpFormFirst = "<div class=\"ms-rtestate-read ms-rte-wpbox\"";
        public const string wpFormLast = "</div></div>";

        public const string listViewWebPartXslt = "<type name=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";
        public const string listViewWebPart = "<TypeName>Microsoft.SharePoint.WebPartPages.ListViewWebPart";
        public const string listIdWp = "ListId";
        public const string listNameWp = "ListName";
        public const string propertiesWp = "properties";
        public const string nameWp = "name";
        public const string pageCutValue1 = "<HasByteOrderMark/>";
        public const string pageCutValue2 = "</html>";
        public const string __WebPartId = "__WebPartId=\"";

        public const string listViewWebPartTag = "ListViewWebPart";
        public const string listIdFrmt1 = "ListId=\"";
        /// <summary>
        /// Each Frmt1/Frmt2 pair gives the attribute form and the element form of the same web part
        /// property, so both markup styles can be searched for.
        /// </summary>
        public const string listIdFrmt2 = "<ListId";
        public const string listNameFrmt1 = "ListName=\"";
        public const string listNameFrmt2 = "<ListName";
        public const string detailLinkFrmt1 = "DetailLink=\"";
        public const string detailLinkFrmt2 = "<DetailLink";
        /// <summary>
        /// 8,000,000 divided by 1,048,576 gives about 7.63, matching the 7.6 MB note.
        /// </summary>
        public const int restorePageThreshold = 8000000; //7.6 MB
        public const string allowMultiResponses = "AllowMultiResponses=\"";
        public const string showUser = "ShowUser=\"";
        public const string version = " Version=\"";

        /// <summary>
        /// Capitalised the same way as bool.ToString() output, so comparisons against those strings
        /// line up.
        /// </summary>
        public const string _true = "True";
        public const string _false = "False";

        /// <summary>
        /// Matches a GUID in 8-4-4-4-12 form as one capture group. The character classes are
        /// lowercase, so uppercase GUIDs match only if the regex runs case-insensitively.
        /// </summary>
        public const string guidPattern = @"([a-z0-9]{8}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{12})";

        public const string blockedSiteTemp1 = "EHS#";

        public const string profileSiteText = "Person.aspx?accountname=";

        public const string mySiteConst = "-my.sharepoint.com";
        public const string mySiteIdentity = "-my";

        public const string limitedAccess = "Limited Access";

        /// <summary>
        /// Format with {0} as the inner CAML of the Where element and {1} as the row limit.
        /// Scope="RecursiveAll" returns items and folders from every subfolder, not just the top
        /// level.
        /// </summary>
        public const string camlQueryWhere = "<View Scope=\"RecursiveAll\"><Query><Where>{0}</Where></Query><RowLimit>{1}</RowLimit></View>";
        /// <summary>
        /// The same recursive scope with no filter and a fixed row limit of 1000.
        /// </summary>
        public const string camlQueryRowLimit = "<View Scope=\"RecursiveAll\"><RowLimit>1000</RowLimit></View>";
        public const int camlQueryRowCounterInterval = 100;
    }
}
