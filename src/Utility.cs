/*
 * Provides the shared helpers for a SharePoint client plugin: parsing field schema XML, building
 * and trimming URLs, picking backup files by name suffix, recording old-to-new ID pairs in a GUID
 * map file, and finding list items by ID, creation time and MetaInfo. Each instance also holds
 * per-run state. StatusMessage, StatusMessages and RecordError fill a message list from resource
 * strings, and ReportProgress drains it under a lock that every instance shares.
 * ResetRetryVariables and RetryAttemptExceeded keep the retry counter and wait time around failed
 * queries, and RetryExecuteQuery sleeps between attempts. Debug output goes to native entry points
 * in dsclient.exe and is enabled by the flag that IsDebug caches. The static rm and culture must
 * be assigned before any message or resource method runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.IO;
using Microsoft.SharePoint.Client;
using System.Security;
using System.Security.Cryptography;
using System.Resources;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
using SeldaraSharePointOnlineEntities;
using SeldaraSharePointOnlineEntities.Backup;
using SeldaraSharePointOnlineEntities.Metadata;
using System.Diagnostics;

namespace MiraRio
{
    public class Utility
    {        
        /// <summary>
        /// Cleared by ResetRetryVariables and RetryAttemptExceeded; ConvertDateTimeToUTC keeps
        /// re-running its query while this stays false.
        /// </summary>
        private bool success;
        /// <summary>
        /// Count of failures since the last reset; RetryExecuteQuery compares it with
        /// Constants.retryCount to decide whether to give up.
        /// </summary>
        private int currentRetryNo;
        /// <summary>
        /// Messages for the current run. StatusMessage and StatusMessages fill it and
        /// ReportProgress empties it. While it holds anything, ErrorNotRecorded is false, so
        /// RecordError adds nothing more.
        /// </summary>
        private System.Collections.Generic.List<string> messageList = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Milliseconds the next retry sleeps. It grows by Constants.waitTime after each failure
        /// and also by any Retry-After seconds the server sends, until ResetRetryVariables restores
        /// it.
        /// </summary>
        private int currentWaitTime = Constants.waitTime;        
        /// <summary>
        /// Set after every failed attempt so that the next ResetRetryVariables restores the counter
        /// and wait time; ResetRetryVariables clears it again, so a reset with no failure in
        /// between leaves both values alone.
        /// </summary>
        private bool IsResetRequired = true;

        /// <summary>
        /// Cached debug switch, written by IsDebug and read by DebugLog on every call; volatile so
        /// that a change made on one thread is seen by the others.
        /// </summary>
        internal static volatile bool bDebugLog = false;

        /// <summary>
        /// Record all the debug info into log, should be call from DSClient.
        /// </summary>
        /// <param name="sMessage"></param>
        [DllImport("dsclient.exe", EntryPoint = "dbg_print", CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsclientDebugLog(string sMessage);

        /// <summary>
        /// To check if debug is on
        /// Record all the debug info into log file, should be call from DSClient.
        /// </summary>
        /// <param name="sMessage"></param>
        [DllImport("dsclient.exe", EntryPoint = "is_dbg", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool dsclientIsDebug();

        /// <summary>
        /// Prefixes the message with the caller's file name and a right-aligned line number and
        /// passes it to the native logger, only while bDebugLog is set. Any exception, including a
        /// missing dsclient.exe entry point, is swallowed so that logging can never fail the
        /// caller.
        /// </summary>
        public static void DebugLog(string sMessage, bool saveToLog = true)
        {
            try
            {
                // Lets first check if the trace from DSClient is on
                if (bDebugLog)
                {
                    // Frame 1 is the method that called DebugLog. File name and line number come
                    // only from available debug symbols; without them the file part is empty and
                    // the line number is 0, but the message is still sent.
                    StackFrame aStackFrame = new StackFrame(1, true);
                    string sFileName = Path.GetFileName(aStackFrame.GetFileName());
                    string fMessage = " SPPlugin - [" + sFileName + "\t\t" + aStackFrame.GetFileLineNumber().ToString().PadLeft(5) + "]\t" + sMessage;
                    // With saveToLog false the text is built but nothing is sent.
                    if (saveToLog)
                    {
                        dsclientDebugLog(fMessage);
                    }
                }
            }
            catch
            {
                // Try not to throw an exception so we don't mess the SPPlugin
            }
        }
        
        /// <summary>
        /// Asks the native host whether tracing is on and caches the answer in bDebugLog. When the
        /// call fails, the previous value is kept and returned; it starts as false.
        /// </summary>
        public static bool IsDebug()
        {
            try
            {
                // Try to find out if debugging option has been check, once on, all the very first log until configuration is read can be recorded.
                // Also, the module itself can change this setting from the config file, at any other times.
                bDebugLog = dsclientIsDebug();
            }
            catch
            {
                // Probably a condition where DSClient is not found, the DLL being used as Shell program for SPViewer
            }

            return bDebugLog;
        }

        internal bool Success
        {
            get
            {
                return success;
            }
            set 
            {
                success = value;
            }
        }

        internal int CurrentRetryNo
        {
            get
            {
                return currentRetryNo;
            }
            set
            {
                currentRetryNo = value;
            }
        }

        //set the static member of resource file. it should execute only once.
        internal static ResourceManager rm = null;
        internal static string curtCulture = "en-US";
        /// <summary>
        /// Passed to every ResourceManager lookup. While it is null, the lookup uses the current UI
        /// culture.
        /// </summary>
        internal static CultureInfo culture= null;
        /// <summary>
        /// A single static lock for all instances. Message updates are therefore serialized across
        /// every Utility object, even though each object has its own list.
        /// </summary>
        internal static object lock_StatusMessage = new object();

        /// <summary>
        /// Looks up cultureMsgKey and, only when the lookup gives text, records that text followed
        /// by the non-empty default message and stack trace. If the key has no text, nothing is
        /// recorded at all, not even the default message.
        /// </summary>
        internal void StatusMessage(string defaultMessage, string stackTrace, string cultureMsgKey, string customMessage = null)
        {
            string strMessage;
            try
            {
                // rm must already be assigned; a null rm raises a NullReferenceException, which is
                // rethrown to the caller.
                strMessage = rm.GetString(cultureMsgKey, culture);
                if (strMessage != string.Empty && strMessage != null)
                {
                    lock (lock_StatusMessage)
                    {
                        // The custom text is appended with no separator, so resource "Failed after
                        // " with custom "3" gives "Failed after 3".
                        messageList.Add(customMessage == null ? strMessage : strMessage + customMessage);
                        AddExceptionMessages(defaultMessage);
                        AddExceptionMessages(stackTrace);
                    }
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Joins the resolved resource texts of all keys into one entry, each followed by its
        /// custom text, then adds the default message and stack trace. customMessage is read at the
        /// same index as cultureMsgKey, so it must be at least as long.
        /// </summary>
        internal void StatusMessages(string defaultMessage, string stackTrace, string[] cultureMsgKey, string[] customMessage)
        {
            StringBuilder message = new StringBuilder();
            try
            {
                for (int i = 0; i < cultureMsgKey.Length; i++)
                {
                    string strMessage = rm.GetString(cultureMsgKey[i], culture);
                    if (!string.IsNullOrEmpty(strMessage))
                    {
                        // Example: keys resolving to "A" and "B" with custom texts "" and " x"
                        // give the single entry "AB x".
                        message.Append(string.IsNullOrEmpty(customMessage[i]) ? strMessage : strMessage + customMessage[i]);
                    }
                }
                // Unlike StatusMessage, the default message and stack trace are recorded even when
                // no key resolves; an empty combined text is skipped by AddExceptionMessages.
                lock (lock_StatusMessage)
                {
                    AddExceptionMessages(message.ToString());
                    AddExceptionMessages(defaultMessage);
                    AddExceptionMessages(stackTrace);
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Skips null and empty strings, so missing stack traces leave no blank entries.
        /// </summary>
        private void AddExceptionMessages(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                messageList.Add(message);
            }
        }

        /// <summary>
        /// Returns null when the key is not in the resources.
        /// </summary>
        internal static string GetResourceValue(string cultureMsgKey)
        {
            return rm.GetString(cultureMsgKey, culture);
        }

        /// <summary>
        /// Takes no lock itself; ReportProgress calls it while holding lock_StatusMessage.
        /// </summary>
        internal void ClearMessage()
        {
            messageList.Clear();
        }

        /// <summary>
        /// Returns every message recorded so far and empties the list. Afterwards ErrorNotRecorded
        /// is true again, so the next RecordError can record a new error.
        /// </summary>
        internal string[] ReportProgress()
        {
            string[] messages;
            try
            {
                lock (lock_StatusMessage)
                {
                    // Copying and clearing under one lock means a message added at the same moment
                    // goes either into this batch or into the next one, never lost between them.
                    messages = messageList.ToArray();
                    ClearMessage();
                }
            }
            catch (Exception) { throw; }
            return messages;
        }

        /// <summary>
        /// True while the list is empty; RecordError uses it to keep only the first error of a run.
        /// </summary>
        internal bool ErrorNotRecorded()
        {
            return messageList.Count == 0;
        }
        
        /// <summary>
        /// Milliseconds from 1970-01-01, as text. The epoch is first shifted to the machine's local
        /// clock, and DateTime subtraction ignores Kind, so the result counts from local-clock
        /// midnight 1970 to date's clock value. On a UTC machine, 1970-01-01 00:00:01 gives "1000".
        /// Fractional milliseconds stay in the string.
        /// </summary>
        internal static string DateTimeToUnixTimeStamp(DateTime date)
        {
            return ((date) - new DateTime(1970, 1, 1, 0, 0, 0).ToLocalTime()).TotalMilliseconds.ToString();
        }

        /// <summary>
        /// DateTime.Parse uses the current culture and throws FormatException on text it cannot
        /// read.
        /// </summary>
        internal static string DateTimeToUnixTimeStamp(string date)
        {
            return DateTimeToUnixTimeStamp(DateTime.Parse(date));
        }

        internal static DateTime UnixTimeStampToDateTime(string totalMiliSeconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(Convert.ToDouble(totalMiliSeconds)).ToLocalTime();
        }

        /// <summary>
        /// Loads the named file from the application base directory and returns its assembly
        /// version; a missing file throws.
        /// </summary>
        internal static string CurrentAssemblyVersionBLL()
        {
            return Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + "MiraRio.dll").GetName().Version.ToString();
        }

        internal static string CurrentAssemblyVersionEntities()
        {
            return Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + "SeldaraSharePointOnlineEntities.dll").GetName().Version.ToString();
        }

        internal static string GetCompleteUrl(string siteUrl, string serverRelativeUrl)
        {
            try
            {
                // A null, empty or "/" relative URL skips the joining, and only a trailing slash
                // is trimmed.
                if (!string.IsNullOrEmpty(serverRelativeUrl) && serverRelativeUrl != "/")
                {
                    bool findRootPos = false;
                    string[] urlLevels = siteUrl.Split('/');
                    string[] recLevels = serverRelativeUrl.Split('/');
                    int pos = 0;
                    // Each relative segment is looked up in the site URL's segments from pos
                    // onward. Once one is missing, it and every later segment are appended.
                    foreach (string recitem in recLevels)
                    {
                        if (findRootPos)
                        {
                            siteUrl = siteUrl + "/" + recitem;
                        }
                        else
                        {
                            // The search only moves forward, so matches must occur in the same
                            // order as in the site URL.
                            while (pos < urlLevels.Length)
                            {
                                if (recitem == urlLevels[pos])
                                {
                                    break;
                                }
                                pos++;
                            }

                            // pos reaching the end means this segment is not in the site URL; from
                            // here on every segment is appended.
                            if (pos == urlLevels.Length)
                            {
                                findRootPos = true;

                                // HARDENING, MANAGED PATH
                                if (!siteUrl.EndsWith("/"))
                                {
                                    siteUrl = siteUrl + "/" + recitem;
                                }
                                else
                                {
                                    siteUrl = siteUrl + recitem;
                                }
                            }
                            else
                            {
                                // Steps past the match so that the next segment is searched for
                                // after it, not at the same place.
                                pos++;
                            }
                        }
                    }
                    if (!siteUrl.EndsWith(serverRelativeUrl))
                    {
                        // Get the current web site url without the tail
                        siteUrl = siteUrl.Substring(0, siteUrl.IndexOf(serverRelativeUrl) + serverRelativeUrl.Length);
                    }
                }
                // Only one trailing slash is removed.
                if (siteUrl.EndsWith("/"))
                {
                    siteUrl = siteUrl.Substring(0, siteUrl.Length - 1);
                }
            }
            catch (Exception) { throw; }
            return siteUrl;
        }

        /// <summary>
        /// Plain substring tests on the field schema XML. The attribute must appear with exactly
        /// this quoting and case, for example Type="Number" together with Percentage="TRUE".
        /// </summary>
        internal static bool IsNumericPercentColumn(string stringValue)
        {
            return IsNumericColumn(stringValue) && IsPercentColumn(stringValue);
        }

        internal static bool IsNumericColumn(string stringValue)
        {
            return stringValue.Contains("Type=\"Number\"");
        }

        internal static bool IsPercentColumn(string stringValue)
        {
            return stringValue.Contains("Percentage=\"TRUE\"");
        }

        /// <summary>
        /// Returns the directory that holds strFileName: either strDirectoryPath itself, or the
        /// first match found depth-first in its subdirectories. It returns the empty string when
        /// the file is not found. Access errors from the directory calls are rethrown.
        /// </summary>
        internal static string GetAbsoluteFilePath(string strDirectoryPath, string strFileName)
        {
            string path = string.Empty;
            try
            {
                string[] files = Directory.GetFiles(strDirectoryPath);
                // GetFiles returns full paths, so only the last '\' or '/' segment is compared,
                // exactly and case-sensitively.
                if (files.LastOrDefault(t => t.Split('\\', '/').LastOrDefault() == strFileName) != null)
                {
                    path = strDirectoryPath;
                }
                else
                {
                    string[] subDirs = Directory.GetDirectories(strDirectoryPath);
                    foreach (string subDirPath in subDirs)
                    {
                        // Once a match is found, the remaining subdirectories are not searched.
                        if (path == string.Empty)
                        {
                            path = GetAbsoluteFilePath(subDirPath, strFileName);
                        }
                    }
                }
            }
            catch (Exception) { throw; }
            return path;
        }

        /// <summary>
        /// False for the listed library and gallery templates and true for every other number. For
        /// example, 101 (DocumentLibrary) gives false and any template number not in the list gives
        /// true.
        /// </summary>
        internal static bool ValidateListTemplate(int baseTemplate)
        {
            try
            {
                switch (baseTemplate)
                {
                    case (int)ListTemplate.DocumentLibrary:
                    case (int)ListTemplate.SiteTemplateGallery:
                    case (int)ListTemplate.PictureLibrary:
                    case (int)ListTemplate.WebPartGallery:
                    case (int)ListTemplate.ListTemplateGallery:
                    case (int)ListTemplate.XmlForm:
                    case (int)ListTemplate.MasterPageGallery:
                    case (int)ListTemplate.WebPageLibrary:
                    case (int)ListTemplate.SolutionGallery:
                    case (int)ListTemplate.ThemeGallery:
                    case (int)ListTemplate.DataConnectionLibrary:
                    case (int)ListTemplate.MaintenanceLogs:
                    case (int)ListTemplate.WebPartCatalog:
                    case (int)ListTemplate.ReportLibrary:
                    case (int)ListTemplate.MySiteDocumentLibrary:
                    case (int)ListTemplate.PublishPages:
                    case (int)ListTemplate.ListTemplateCatalog:
                        return false;
                    default:
                        return true;
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// True only for the four page and catalog templates listed, which are the templates
        /// checked for web parts.
        /// </summary>
        internal static bool CheckForWebParts(int baseTemplate)
        {
            try
            {
                switch (baseTemplate)
                {
                    case (int)ListTemplate.WebPageLibrary:
                    case (int)ListTemplate.PublishPages:
                    case (int)ListTemplate.WebPartCatalog:
                    case (int)ListTemplate.ListTemplateCatalog:
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Records a new ID next to an old one in the '|'-separated map file held in
        /// guidListFileBytes and returns the resulting line. The first line containing oldId gets
        /// "|newID" appended; when no line contains it, a new "oldId|newID" line is added.
        /// </summary>
        internal static string UpdateGuidList(string newID, string oldId, ref byte[] guidListFileBytes)
        {
            // Both CR and LF split lines, and empty entries are dropped, so blank lines disappear
            // when the file is written back.
            List<string> guidMapLines = Encoding.UTF8.GetString(guidListFileBytes).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // A substring match, so oldId may sit anywhere in the line, and only the first
            // matching line is changed.
            int lineIndex = guidMapLines.FindIndex(p => p.Contains(oldId));
            try
            {
                if (lineIndex > -1)
                {
                    // Example: line "a1|b2" with oldId "a1" and newID "c3" becomes "a1|b2|c3".
                    guidMapLines[lineIndex] = guidMapLines[lineIndex] + "|" + newID;
                }
                else
                {
                    guidMapLines.Add(oldId + "|" + newID);
                    lineIndex = guidMapLines.Count - 1;
                }
                // The ref buffer is replaced with the rebuilt text, joined with CRLF and with no
                // trailing newline.
                guidListFileBytes = Encoding.UTF8.GetBytes(string.Join("\r\n", guidMapLines));
            }
            catch (Exception) { throw; }
            return guidMapLines[lineIndex];
        }

        /// <summary>
        /// Detects lookup fields by the text Type="Lookup, which also matches any type name
        /// starting with Lookup. With includeListWithGuid, the field counts only when its List
        /// attribute holds a parsable GUID, braced or not.
        /// </summary>
        internal static bool IsLookupField(string schemaXml, bool includeListWithGuid = false)
        {
            bool isLookupField = false;
            try
            {
                if (schemaXml.Contains("Type=\"Lookup"))
                {
                    if (includeListWithGuid)
                    {
                        try
                        {
                            string strID = SearchStringValue(schemaXml, "List=\"", "\"");
                            // A value ending in "}" is assumed to be wrapped in braces, and its
                            // first and last characters are dropped. A missing List attribute
                            // gives an empty string, which does not parse.
                            strID = strID.EndsWith("}") ? strID.Substring(1, strID.Length - 2) : strID;
                            Guid outGuid;
                            isLookupField = Guid.TryParse(strID, out outGuid);
                        }
                        catch (FormatException)
                        {
                            isLookupField = false;
                        }
                    }
                    else
                    {
                        isLookupField = true;
                    }
                }
            }
            catch (Exception) { throw; }
            return isLookupField;
        }

        /// <summary>
        /// Matches schema XML whose List attribute value starts with "Self".
        /// </summary>
        internal static bool IsSelfLookupField(string schemaXml)
        {
            return schemaXml.Contains("List=\"Self");
        }

        internal static bool IsDateTimeField(string schemaXml)
        {
            return schemaXml.Contains("Type=\"DateTime\"");
        }

        internal static bool IsUserField(string schemaXml)
        {
            return schemaXml.Contains("Type=\"User");
        }

        internal static bool IsUrlField(string schemaXml)
        {
            return schemaXml.Contains("Type=\"URL");
        }

        internal static bool IsCurrencyField(string schemaXml)
        {
            return schemaXml.Contains("Type=\"Currency\"");
        }

        internal static bool IsComposedLook(int baseTemplate)
        {
            return baseTemplate == (int)ListTemplate.ComposedLook;
        }

        /// <summary>
        /// Returns the last delimited part, cut at its first comma: "a/b/c,d" with '/' gives "c".
        /// When the last part is blank, as in "a/b/", the part before it is returned whole ("b"). A
        /// blank value with no delimiter has no part before the last, so callers must not pass one.
        /// </summary>
        internal static string GetLastValueAfterSplit(string strValue, char delimeter)
        {
            string[] strSplits = strValue.Split(delimeter);
            if (string.IsNullOrWhiteSpace(strSplits[(strSplits.Length - 1)]))
            {
                return strSplits[(strSplits.Length - 2)];
            }
            return strSplits[(strSplits.Length - 1)].Split(',')[0];
        }

        /// <summary>
        /// Returns the List attribute value from schema XML. When it starts with "{", the first and
        /// last characters are dropped, so "{X}" becomes "X". A missing attribute gives an empty
        /// string.
        /// </summary>
        internal static string GetFieldId(string schemaXml)
        {
            string currentID = SearchStringValue(schemaXml, "List=\"", "\"");
            if (currentID.StartsWith("{"))
            {
                currentID = currentID.Substring(1, currentID.Length - 2);
            }
            return currentID;
        }

        /// <summary>
        /// Returns the text between the first startItem and the next endItem after it, or the empty
        /// string when startItem is absent. Example: contents List="{X}" with start List=" and end
        /// " gives {X}. An endItem missing after startItem makes Substring throw.
        /// </summary>
        internal static string SearchStringValue(string contents, string startItem, string endItem)
        {
            if (contents.Contains(startItem))
                return contents.Substring((contents.IndexOf(startItem) + startItem.Length), (contents.IndexOf(endItem, (contents.IndexOf(startItem) + startItem.Length))) - (contents.IndexOf(startItem) + startItem.Length));
            return string.Empty;
        }

        /// <summary>
        /// Returns the text between the first '&gt;' and the next '&lt;'. When that text is blank,
        /// the rest after the first '&gt;' is taken and parsed again while it still holds tags.
        /// Example: "&lt;a&gt;&lt;b&gt;v&lt;/b&gt;&lt;/a&gt;" first gives "", then
        /// "&lt;b&gt;v&lt;/b&gt;&lt;/a&gt;", then "v".
        /// </summary>
        internal static string GetInnerText(string xmlVal)
        {
            string strVal = string.Empty;
            try
            {
                int index = xmlVal.IndexOf('>') + 1;
                int endindex = xmlVal.IndexOf('<', index);
                strVal = xmlVal.Substring(index, endindex - index);
                if (string.IsNullOrWhiteSpace(strVal))
                {
                    strVal = xmlVal.Substring(index, xmlVal.Length - index);
                }
                if (strVal.Contains('>') && strVal.Contains('<'))
                {
                    strVal = GetInnerText(strVal);
                }
            }
            catch (Exception) { throw; }
            return strVal;
        }

        /// <summary>
        /// Returns the value's DescriptionAttribute text, or its ToString() when the attribute is
        /// absent or the value is not a named member.
        /// </summary>
        internal static string GetEnumDescription(Enum value)
        {
            try
            {
                // GetField gives null for values without a single named member, such as combined
                // flags or undefined numbers; these fall through to ToString().
                FieldInfo fi = value.GetType().GetField(value.ToString());

                if (fi != null)
                {
                    DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

                    if (attributes != null && attributes.Length > 0)
                        return attributes[0].Description;
                    else
                        return value.ToString();
                }
            }
            catch (Exception) { throw; }
            return value.ToString();
        }

        /// <summary>
        /// Splits MetaInfo text into its non-empty lines; null or whitespace input gives an empty
        /// array.
        /// </summary>
        internal static string[] GetMetaInfoKeyValues(string metaInfoString)
        {
            return !string.IsNullOrWhiteSpace(metaInfoString) ? metaInfoString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        /// <summary>
        /// Builds a map from the MetaInfo lines written as key|value and returns the value stored
        /// under the key source_item_id_Col, or the empty string when there is none. The
        /// metaInfoKey argument does not change which key is searched for.
        /// </summary>
        internal static string GetSpecificMetaInfoKeyValue(string metaInfoString, string metaInfoKey, bool splitKey = false)
        {
            string specificMetaInfoValue = string.Empty;
            string[] keyValueColl = GetMetaInfoKeyValues(metaInfoString);
            if (keyValueColl.Length > 0)
            {
                Dictionary<string, string> metaInfoMap = new Dictionary<string, string>();
                foreach (string metaInfo in keyValueColl)
                {
                    try
                    {
                        // Lines without a '|' are skipped, and anything after a second '|' is
                        // ignored.
                        string[] keyValuePair = metaInfo.Split('|');
                        if (keyValuePair.Length > 1)
                        {
                            // Two lines with the same key make Dictionary.Add throw an
                            // ArgumentException, which is rethrown.
                            metaInfoMap.Add(keyValuePair[0], keyValuePair[1]);
                        }
                    }
                    catch (Exception) { throw; }
                }
                // With splitKey, only the part of each key before ':' has to equal the name, so a
                // key such as "source_item_id_Col:Text" also matches.
                string strKey = splitKey ?
                    metaInfoMap.Keys.FirstOrDefault(p => p.Split(':')[0] == "source_item_id_Col") :
                    metaInfoMap.Keys.FirstOrDefault(p => p == "source_item_id_Col");
                if (!string.IsNullOrWhiteSpace(strKey))
                {
                    specificMetaInfoValue = metaInfoMap[strKey];
                }
            }
            return specificMetaInfoValue;
        }

        /// <summary>
        /// This splits on every single underscore. Element 0 is the part before the first "_".
        /// </summary>
        internal static string[] GetMetaInfoIdTime(string strValue)
        {
            return strValue.Split('_');
        }

        internal static string GetMetaInfoId(string strValue)
        {
            return GetMetaInfoIdTime(strValue)[0];
        }

        /// <summary>
        /// Takes the part before the first underscore and splits it on commas: "12,15_x" gives
        /// ["12","15"]. Empty entries are dropped.
        /// </summary>
        internal static string[] GetMetaInfoIdColFromTime(string strValue)
        {
            return GetMetaInfoId(strValue).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Goes from raw MetaInfo text to the list of IDs stored under source_item_id_Col; no such
        /// value gives an empty array.
        /// </summary>
        internal static string[] GetMetaInfoIdColFromMeta(string metaInfoString)
        {
            return GetMetaInfoIdColFromTime(GetSpecificMetaInfoKeyValue(metaInfoString, "source_item_id_Col", true));
        }

        /// <summary>
        /// Returns the comma-joined ID part of the source_item_id_Col value, before the first
        /// underscore.
        /// </summary>
        internal static string GetMetaInfoKeyWithoutTime(string metaInfoString)
        {
            return GetMetaInfoId(GetSpecificMetaInfoKeyValue(metaInfoString, "source_item_id_Col", true));
        }

        /// <summary>
        /// Gives the same result as GetMetaInfoKeyWithoutTime.
        /// </summary>
        internal static string GetMetaInfoIdStringColFromMeta(string metaInfoString)
        {
            return GetMetaInfoId(GetSpecificMetaInfoKeyValue(metaInfoString, "source_item_id_Col", true));
        }

        /// <summary>
        /// Selects the entries whose FileName ends with the suffix tied to backupFiles, for example
        /// ".list" for List or "webs.xml" for Web. The comparison is case-sensitive. An unknown
        /// value gives an empty array.
        /// </summary>
        internal static FileEntity[] GetSpecificFile(FileEntity[] fileEntities, BackupFiles backupFiles)
        {
            FileEntity[] specificFile = new FileEntity[0];
            IEnumerable<FileEntity> specificFiles;
            try
            {
                switch (backupFiles)
                {
                    case BackupFiles.Attachment:
                        // Where is lazy; the filter runs at ToArray inside the try, so a null
                        // array or a null FileName is caught there and rethrown with the message
                        // below.
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith(".attachment"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.ContentType:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("ContentTypes.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.DocLibrary:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith(".library"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.Features:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("Features.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.FormsViews:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith(".form"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.List:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith(".list"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.ListItem:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("ListItems.data.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.ListTemplate:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("ListTemplates.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.RoleAssignment:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("RoleAssignments.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.SiteColumn:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("SiteColumns.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.SiteGroup:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("SiteGroups.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.UserCustomAction:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("UserCustomActions.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    case BackupFiles.Web:
                        specificFiles = fileEntities.Where(p => p.FileName.EndsWith("webs.xml"));
                        if (specificFiles != null)
                        {
                            specificFile = specificFiles.ToArray();
                        }
                        break;
                    default:
                        specificFile = new FileEntity[0];
                        break;
                }
            }
            catch (Exception ex)
            {
                // The wrapped exception keeps the original as InnerException and names the
                // requested file type.
                string errorMessage = "One of the required parameter is null! Cannot determine the type of file. The given type was " + backupFiles.ToString();
                throw new Exception(errorMessage, ex);
            }
            return specificFile;
        }

        /// <summary>
        /// Returns the first ".list" entry; at least one must be present, otherwise indexing the
        /// empty result throws.
        /// </summary>
        internal static FileEntity GetListDefnFile(FileEntity[] fileEntities)
        {
            return GetSpecificFile(fileEntities, BackupFiles.List)[0];
        }

        /// <summary>
        /// Returns, without duplicates and in field order, the lookup target of each lookup field,
        /// resolved through the lines of the GUID map file. Each value is either the whole map line
        /// that mentions the field's list GUID or, when no line does, the bare GUID. A file with
        /// null Data gives an empty array.
        /// </summary>
        internal static string[] GetLookupId(IFieldEntity[] fields, FileEntity guidListFile)
        {
            List<string> lookupID = new List<string>();
            try
            {
                if (guidListFile.Data != null)
                {
                    string[] guidMapLines = Encoding.UTF8.GetString(guidListFile.Data).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (IFieldEntity fld in fields)
                    {
                        if (IsLookupField(fld.SchemaXML))
                        {
                            // The overload taking guid lines expects the List="{...}" braced form.
                            string strId = GetFieldId(fld.SchemaXML, guidMapLines);
                            // An ordinal, exact duplicate check, so a repeated target is added
                            // once.
                            if (lookupID.Find(p => p == strId) == null)
                            {
                                lookupID.Add(strId);
                            }
                        }
                    }
                }
            }
            catch (Exception) { throw; }
            return lookupID.ToArray();
        }

        /// <summary>
        /// Collects the List attribute value of every lookup field, with braces removed and
        /// duplicates dropped, keeping first-seen order. It works like GetFieldId(string) but with
        /// no map file.
        /// </summary>
        internal static string[] GetLookupListIds(IFieldEntity[] fields)
        {
            List<string> lookupID = new List<string>();
            try
            {
                foreach (IFieldEntity fld in fields)
                {
                    if (IsLookupField(fld.SchemaXML))
                    {
                        string currentID = fld.SchemaXML.Substring(fld.SchemaXML.IndexOf("List=\"") + 6, (fld.SchemaXML.IndexOf("\"", fld.SchemaXML.IndexOf("List=\"") + 6) - (fld.SchemaXML.IndexOf("List=\"") + 6)));
                        if (currentID.StartsWith("{"))
                        {
                            currentID = currentID.Substring(1, currentID.Length - 2);
                        }

                        if (lookupID.Find(p => p == currentID) == null)
                        {
                            lookupID.Add(currentID);
                        }
                    }
                }
            }
            catch (Exception) { throw; }
            return lookupID.ToArray();
        }

        /// <summary>
        /// Reads the GUID between List="{ and the next "}", then returns the first map line
        /// containing it (compared without case), or the GUID itself when no line does.
        /// </summary>
        internal static string GetFieldId(string schemaXml, string[] guidCollection)
        {
            string currentID = schemaXml.Substring(schemaXml.IndexOf("List=\"{") + 7, (schemaXml.IndexOf("}", schemaXml.IndexOf("List=\"{") + 7) - (schemaXml.IndexOf("List=\"{") + 7)));
            string id = guidCollection.FirstOrDefault(p => p.ToLower().Contains(currentID.ToLower()));
            id = id == null ? currentID : id;
            // Keeps only the text before any line break; for entries already split into lines this
            // is the whole entry.
            return id.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        /// <summary>
        /// Converts a non-UTC time to UTC with the web's regional time zone on the server; a UTC
        /// value is returned unchanged. The query is repeated until connect.utility.Success becomes
        /// true, so it relies on connect.ExecuteQuery to set that flag once a call succeeds.
        /// </summary>
        internal static DateTime ConvertDateTimeToUTC(Connect connect, ClientContext _ctx, DateTime date)
        {
            DateTime dateUTC = DateTime.MinValue;
            try
            {
                if (date.Kind != DateTimeKind.Utc)
                {
                    // Each pass queues a fresh LocalTimeToUTC request, because a request is only
                    // sent by an ExecuteQuery call made after it is queued.
                    while (!connect.utility.Success)
                    {
                        RegionalSettings region = _ctx.Web.RegionalSettings;
                        ClientResult<DateTime> UTCDateTime = region.TimeZone.LocalTimeToUTC(date);
                        connect.ExecuteQuery(_ctx);
                        dateUTC = UTCDateTime == null ? date : UTCDateTime.Value;
                    }
                    // Clears Success and, after failures, the retry counters, so the next query
                    // that uses this loop starts from a fresh state.
                    connect.utility.ResetRetryVariables();
                }
                else
                {
                    dateUTC = date;
                }
            }
            catch (Exception) { throw; }
            return dateUTC;
        }

        /// <summary>
        /// Converts with the given time zone when the value is not already UTC. A Local-kind value
        /// whose zone is not the local zone, or a time that does not exist in that zone, makes
        /// ConvertTimeToUtc throw; the exception is rethrown.
        /// </summary>
        internal static DateTime ConvertDateTimeToUTC(DateTime date, TimeZoneInfo sourceTimeZone)
        {
            try
            {
                if (date.Kind != DateTimeKind.Utc)
                {
                    date = TimeZoneInfo.ConvertTimeToUtc(date, sourceTimeZone);
                }
            }
            catch (Exception) { throw; }
            return date;
        }

        /// <summary>
        /// Finds a system time zone by exact display name after turning " and " into " &amp; ", so
        /// "X and Y" matches a zone shown as "X &amp; Y". Returns null when nothing matches.
        /// </summary>
        internal static TimeZoneInfo GetTimeZoneFromSystem(string displayName)
        {
            displayName = displayName.Replace(" and ", " & ");
            return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(p => p.DisplayName == displayName);
        }

        /// <summary>
        /// True when the item's MetaInfo has no source ID value, or when that value lists
        /// listItemEntityId. Example: value "7,9_t" and ID "9" give true, and ID "8" gives false. A
        /// null MetaInfo throws, and the exception is rethrown.
        /// </summary>
        internal static bool ValidateListItemMetaInfo(ListItem listItem, string listItemEntityId)
        {
            bool returnValue = true;
            try
            {
                string strMetaInfoValue = GetSpecificMetaInfoKeyValue(listItem["MetaInfo"].ToString(), "source_item_id_Col", true);
                if (!string.IsNullOrWhiteSpace(strMetaInfoValue))
                {
                    string currentID = strMetaInfoValue.Split('_')[0];
                    string[] metaInfoIdColl = currentID.Split(',');
                    if (metaInfoIdColl.FirstOrDefault(p => p == listItemEntityId) == null)
                    {
                        returnValue = false;
                    }
                }
            }
            catch (Exception) { throw; }
            return returnValue;
        }
        
        /// <summary>
        /// Finds an item whose ID equals listItemEntityId and whose Created text, converted to UTC
        /// in spTimeZone and then to a millisecond string, equals listItemCreateDate. When there is
        /// no such item, it falls back to a search by MetaInfo. An item found by ID whose MetaInfo
        /// names other IDs is rejected.
        /// </summary>
        internal static ListItem GetCurrentListItem(List<ListItem> lstListItemCollection, string listItemEntityId, string listItemCreateDate, TimeZoneInfo spTimeZone)
        {
            ListItem listItem = null;
            try
            {
                // The timestamps are compared as strings, so listItemCreateDate must have been
                // produced by DateTimeToUnixTimeStamp in the same way, fractional part included.
                listItem = lstListItemCollection.FirstOrDefault(t => t["ID"].ToString() == listItemEntityId
                   &&
                   DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(t.FieldValuesAsText["Created"]), spTimeZone)) == listItemCreateDate);
                if (listItem == null)
                {
                    listItem = GetListItemFromMetaInfo(lstListItemCollection, listItemEntityId, listItemCreateDate, spTimeZone);
                }
                else
                {
                    // An ID match alone is not enough: this rejects the item when its MetaInfo
                    // lists other source IDs.
                    if (!ValidateListItemMetaInfo(listItem, listItemEntityId))
                    {
                        listItem = null;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while matching, such as an unreadable date or a missing field, is
                // treated as "not found".
                listItem = null;
            }
            return listItem;
        }

        /// <summary>
        /// Works like the overload above, but reads Created with the site's locale and converts it
        /// to UTC through the server's regional settings.
        /// </summary>
        internal static ListItem GetCurrentListItem(List<ListItem> lstListItemCollection, string listItemEntityId, string listItemCreateDate, Connect _connect, ClientContext _ctx)
        {
            ListItem listItem = null;
            try
            {
                // Because && short-circuits, the server round trip in ConvertDateTimeToUTC runs
                // only for items whose ID already matches.
                listItem = lstListItemCollection.FirstOrDefault(t => t["ID"].ToString() == listItemEntityId
                   && DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(_connect, _ctx, Convert.ToDateTime(t["Created"], GetSiteCulture(_ctx.Web.RegionalSettings.LocaleId)))) == listItemCreateDate);
                if (listItem == null)
                {
                    listItem = GetListItemFromMetaInfo(lstListItemCollection, listItemEntityId, listItemCreateDate, _connect, _ctx);
                }
                else
                {
                    if (!ValidateListItemMetaInfo(listItem, listItemEntityId))
                    {
                        listItem = null;
                    }
                }
            }
            catch (Exception)
            {
                listItem = null;
            }
            return listItem;
        }

        /// <summary>
        /// Returns the first item whose MetaInfo source ID list contains listItemEntityId, with no
        /// date check. An item with null MetaInfo throws.
        /// </summary>
        internal static ListItem GetListItemFromMetaInfo(List<ListItem> lstListItemCollection, string listItemEntityId)
        {
            return lstListItemCollection.FirstOrDefault(t => GetMetaInfoIdColFromMeta(t["MetaInfo"].ToString()).FirstOrDefault(p => p == listItemEntityId) != null);
        }

        internal static ListItem GetListItemFromMetaInfo(List<ListItem> lstListItemCollection, string listItemEntityId, string listItemCreateDate, TimeZoneInfo spTimeZone)
        {
            // The date check runs first, so the MetaInfo of an item is parsed only when its
            // creation time matches.
            return lstListItemCollection.FirstOrDefault(t => DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(Convert.ToDateTime(t["Created"]), spTimeZone)) == listItemCreateDate && GetMetaInfoIdColFromMeta(t["MetaInfo"].ToString()).FirstOrDefault(p => p == listItemEntityId) != null);
        }

        internal static ListItem GetListItemFromMetaInfo(List<ListItem> lstListItemCollection, string listItemEntityId, string listItemCreateDate, Connect _connect, ClientContext _ctx)
        {
            // The date comes first here, so every item checked before a match costs one server
            // round trip through ConvertDateTimeToUTC.
            return lstListItemCollection.FirstOrDefault(t => DateTimeToUnixTimeStamp(ConvertDateTimeToUTC(_connect, _ctx, Convert.ToDateTime(t["Created"], GetSiteCulture(_ctx.Web.RegionalSettings.LocaleId)))) == listItemCreateDate && GetMetaInfoIdColFromMeta(t["MetaInfo"].ToString()).FirstOrDefault(p => p == listItemEntityId) != null);
        }

        internal static bool IsWebPage(int baseTemplateType)
        {
            return (baseTemplateType == (int)ListTemplate.PublishPages || baseTemplateType == (int)ListTemplate.WebPageLibrary);
        }

        /// <summary>
        /// Returns the position of the index-th delimiter counted from the end. Example: "a/b/c/d"
        /// with index 2 and '/' gives 3. When there are fewer delimiters than asked for, it returns
        /// the first delimiter's position, and with none it returns -1; an empty string also gives
        /// -1.
        /// </summary>
        internal static int GetLastNthIndex(string str, int index, char delimeter)
        {
            int foundTimes = 0;
            int idx = str.Length - 1;
            try
            {
                // The search stops when it has stepped back past the start of the string.
                while (idx >= 0)
                {
                    int tmpIdx = str.LastIndexOf(delimeter, idx);
                    if (tmpIdx <= -1)
                        break;
                    foundTimes++;
                    idx = tmpIdx;
                    if (foundTimes == index)
                        return idx;
                    idx--;
                }
                // Reached only when the loop ran out: index 5 on "a/b/c/d" finds three delimiters
                // and returns 1, and index 0 never matches, so it also returns the first
                // delimiter.
                if (foundTimes == 0)
                    idx = -1;
                else
                    idx = str.IndexOf(delimeter);
            }
            catch (Exception ex)
            {
                string errorMessage = Environment.NewLine + ex.Message + " Stack trace: " + ex.StackTrace + Environment.NewLine;
                throw new Exception(errorMessage, ex);
            }
            return idx;
        }


        /// <summary>
        /// Returns the tail that starts at that delimiter, delimiter included: "a/b/c/d" with index
        /// 2 gives "/c/d". With no delimiter the string is returned whole.
        /// </summary>
        internal static string GetStringFromLast(string str, int index, char delimeter)
        {
            int strIndex = GetLastNthIndex(str, index, delimeter);
            if (strIndex != -1)
            {
                str = str.Substring(strIndex);
            }
            return str;
        }

        /// <summary>
        /// True exactly for the templates that ValidateListTemplate rejects, apart from
        /// SiteTemplateGallery. For example, 101 gives true and an unlisted number gives false.
        /// </summary>
        internal static bool CheckFileVersion(int baseTemplate)
        {
            bool checkVersion;
            try
            {
                if (!(ValidateListTemplate(baseTemplate) || baseTemplate == (int)ListTemplate.SiteTemplateGallery))
                {
                    checkVersion = true;
                }
                else
                {
                    checkVersion = false;
                }
            }
            catch (Exception) { throw; }
            return checkVersion;
        }

        /// <summary>
        /// Maps a locale ID to its culture; an ID with no known culture makes GetCultureInfo throw.
        /// </summary>
        internal static CultureInfo GetSiteCulture(uint localeId)
        {
            return CultureInfo.GetCultureInfo(Convert.ToInt32(localeId));
        }

        /// <summary>
        /// Finds GUID-shaped text in 8-4-4-4-12 groups of lowercase letters and digits, without
        /// braces; uppercase GUIDs do not match. Null or blank input gives an empty collection
        /// rather than throwing.
        /// </summary>
        internal static MatchCollection GetGuidFromString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Regex.Matches(string.Empty, "([a-z0-9]{8}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{12})");
            }
            return Regex.Matches(input, "([a-z0-9]{8}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{4}[-][a-z0-9]{12})");
        }

        /// <summary>
        /// Splits on every run of characters other than digits, '.' and ','. Example: "abc 1,5 and
        /// 2.75x" gives ["", "1,5", "2.75", ""], with empty strings at the ends. Null input throws.
        /// </summary>
        internal static string[] ExtractDecimalsFromString(string input)
        {
            return Regex.Split(input, @"[^0-9\.,]+");
        }

        /// <summary>
        /// Creates a Connect when none is given. Otherwise it reuses the instance and overwrites
        /// its target URL, user and password when any of these three differ; the domain and proxy
        /// settings of an existing instance are left as they are.
        /// </summary>
        internal static Connect InitializeConnect(MetadataConnectionInfoEntity metadataConnectionInfoEntity, Connect connect, Utility utility, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword)
        {
            if (connect == null)
            {
                connect = new Connect(utility, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, useProxy, proxyUrl, proxyUserName, proxyPassword);
            }
            else
            {
                if (!string.Equals(metadataConnectionInfoEntity.TargetUrl, connect.targetURL)
                    || !string.Equals(metadataConnectionInfoEntity.User, connect.userName)
                    || !string.Equals(metadataConnectionInfoEntity.Pwd, connect.password))
                {
                    connect.targetURL = metadataConnectionInfoEntity.TargetUrl;
                    connect.userName = metadataConnectionInfoEntity.User;
                    connect.password = metadataConnectionInfoEntity.Pwd;
                }
            }
            return connect;
        }

        /// <summary>
        /// Records the error only when the run has none yet. resourceKeyAdd is appended to the
        /// resource text, for example the retry count. Failures inside are written to the debug log
        /// and never reach the caller.
        /// </summary>
        internal void RecordError(string customMessage, string defaultMessage, string stackTrace, string resourceKey, string resourceKeyAdd = "")
        {
            try
            {
                if (ErrorNotRecorded()) //Record only one error per run as when it fails, its useless to process the next sites or items.
                {
                    if (string.IsNullOrEmpty(resourceKeyAdd))
                    {
                        StatusMessage(defaultMessage, stackTrace, resourceKey);
                    }
                    else
                    {
                        StatusMessage(defaultMessage, stackTrace, resourceKey, resourceKeyAdd);
                    }
                }
            }
            catch (Exception ex) { DebugLog("Get exception when call RecordError(). " + ex.Message + ex.StackTrace); }
        }

        /// <summary>
        /// Array form: several resource keys are joined into one entry through StatusMessages. The
        /// same one-error-per-run rule applies, and failures are only logged.
        /// </summary>
        internal void RecordError(string customMessage, string defaultMessage, string stackTrace, string[] resourceKey, string[] resourceKeyAdd)
        {
            try
            {
                if (ErrorNotRecorded())
                {
                    StatusMessages(defaultMessage, stackTrace, resourceKey.ToArray(), resourceKeyAdd.ToArray());
                }
            }
            catch (Exception ex) { DebugLog("Get exception when call RecordError(). " + ex.Message + ex.StackTrace); }
        }

        /// <summary>
        /// Call before a query or loop of queries. It always clears Success, but restores the retry
        /// counter and wait time only when a failure happened since the last reset.
        /// </summary>
        internal void ResetRetryVariables()
        {
            Success = false;
            if (IsResetRequired)
            {
                this.CurrentRetryNo = 0;
                this.currentWaitTime = Constants.waitTime;
                IsResetRequired = false;
            }
        }

        /// <summary>
        /// Counts one more failure, logs it, sleeps unless the limit is reached, then raises the
        /// wait by Constants.waitTime. It returns true when the caller should stop retrying.
        /// Example with wait W and retryCount 3: the first failure sleeps W, the second sleeps 2W,
        /// the third gives up with no sleep.
        /// </summary>
        internal bool RetryAttemptExceeded(Exception webEx, bool recordError = true)
        {
            this.CurrentRetryNo++;
            bool status = RetryExecuteQuery(webEx, recordError);
            // Raised after the sleep, so the wait grows by one step per failure.
            this.currentWaitTime += Constants.waitTime;
            Success = false;
            if (!IsResetRequired)
            {
                IsResetRequired = true;
            }
            return status;
        }

        /// <summary>
        /// Logs the failure, adds any server Retry-After delay, and at the retry limit records the
        /// error and logs the start of the response body. It returns true when the limit is reached
        /// and otherwise sleeps currentWaitTime before returning false.
        /// </summary>
        private bool RetryExecuteQuery(Exception ex, bool recordError = true)
        {
            bool result = false;

            DebugLog(" RetryExecuteQuery:: Error: " + ex.Message + Environment.NewLine +
                                             "                     Retry time " + this.CurrentRetryNo + ". Will retry again in " + this.currentWaitTime + " ms", true);

            // An exact type check, so the Retry-After handling applies only to a WebException
            // itself.
            if (ex.GetType() == typeof(System.Net.WebException))
            {
                System.Net.WebException wex = (System.Net.WebException)ex;

                // Below the limit the response is read for Retry-After and released here. At the
                // limit no wait follows, so it is left open for the block below to log its body.
                using (System.Net.WebResponse wr = (this.CurrentRetryNo < Constants.retryCount) ? wex.Response : null)
                {
                    if (wr != null)
                    {
                        int retryAfter = 0;
                        // A missing header, or one in date form, does not parse as an integer and
                        // adds nothing.
                        int.TryParse(wr.Headers["Retry-After"], out retryAfter);
                        // The server delay stays in currentWaitTime for later retries until
                        // ResetRetryVariables restores it.
                        this.currentWaitTime += retryAfter * 1000;
                        DebugLog(" RetryExecuteQuery:: retryAfter from server: " + retryAfter + " Will retry again in " + this.currentWaitTime + " ms", true);
                    }
                }
            }

            // The limit check comes after the counter was incremented by RetryAttemptExceeded.
            // With retryCount 3, the third failure gives up without sleeping.
            if (this.CurrentRetryNo >= Constants.retryCount)
            {
                if (recordError)
                {
                    RecordError("Failed to connect to the SharePoint. Exceeded the maximum number of retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, "Err_Connect", Constants.retryCount.ToString());
                }

                DebugLog("RetryExecuteQuery:::Retry count exceeded. Could not connect to SharePoint Online.", true);

                if (ex.GetType() == typeof(System.Net.WebException))
                {
                    System.Net.WebException wex = (System.Net.WebException)ex;

                    using (System.Net.WebResponse wr = wex.Response)
                    {
                        if (wr != null)
                        {
                            using (System.IO.Stream stream = wr.GetResponseStream())
                            {
                                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                                {
                                    String html = reader.ReadToEnd();
                                    if (html.Length > 0)
                                    {
                                        // At most the first 2048 characters of the body are
                                        // logged, with " ...." marking a cut.
                                        DebugLog("The response message from website: " + html.Substring(0, Math.Min(html.Length, 2048)) + ((html.Length > 2048) ? " ...." : " "), true);
                                    }
                                }
                            }
                        }
                    }
                }

                // True tells RetryAttemptExceeded's caller to stop; the error has already been
                // recorded when recordError is set.
                result = true;
            }
            if (!result)
            {
                System.Threading.Thread.Sleep(this.currentWaitTime);
            }
            return result;
        }

        /// <summary>
        /// Copies the characters one by one into a new SecureString; null input throws.
        /// </summary>
        internal static SecureString ConvertToSecureString(string inputString)
        {
            SecureString convertedString = new SecureString();
            inputString.ToList().ForEach(convertedString.AppendChar);
            return convertedString;
        }

        internal static bool IsMySiteUrl(string url)
        {
            // Any URL without that text counts as true; null input throws.
            return !url.Contains("Person.aspx?accountname=");// if Person.aspx?accountname= then url is not my site 
        }

        /// <summary>
        /// Replaces every "http:" in the string, including any inside the path or query, not only
        /// the scheme.
        /// </summary>
        internal static string ConvertToHttps(string url)
        {
            if (url.Contains("http:"))
            {
                return url.Replace("http:", "https:");
            }
            return url;
        }

        internal static string GetDomainName(string url)
        {
            string[] urlParts = url.Split('/');
            string[] tokens = (urlParts.FirstOrDefault(t => t.Contains('.'))).Split('.');
            return tokens[0];
        }

        /// <summary>
        /// Returns the part after the last delimiter, or the whole string when the delimiter is
        /// absent; a trailing delimiter gives "".
        /// </summary>
        internal static string GetLastItemAfterSplit(string strItem, char chrDelimeter)
        {
            string[] strItems = strItem.Split(chrDelimeter);
            return strItems[(strItems.Length - 1)];
        }

        internal static string GetFirstItemAfterSplit(string strItem, char chrDelimeter)
        {
            string[] strItems = strItem.Split(chrDelimeter);
            return strItems[0];
        }

        internal static string GetServerRelativeUrl(string fullUrl)
        {
            // A root site URL with no "/" after the host gives the same as one that ends in "/".
            int pathIndex = fullUrl.IndexOf("/", 9);
            return (pathIndex < 0) ? string.Empty : RemoveTrailingString(fullUrl.Substring(pathIndex), "/");
        }

        /// <summary>
        /// Removes only one trailing occurrence: "a//" with "/" gives "a/".
        /// </summary>
        internal static string RemoveTrailingString(string strVal, string stringToBeReplaced)
        {
            if (strVal.EndsWith(stringToBeReplaced))
            {
                strVal = strVal.Substring(0, strVal.LastIndexOf(stringToBeReplaced));
            }
            return strVal;
        }

        /// <summary>
        /// True when "-my" appears anywhere in the URL, not only in the host name; null or empty
        /// gives false.
        /// </summary>
        internal static bool IsMySite(string siteUrl)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                return false;
            }
            return siteUrl.Contains("-my");
        }

        /// <summary>
        /// Sets every element to its default value (zero, null or false); the array keeps its
        /// length, and null is ignored.
        /// </summary>
        internal static void ClearFullArray(Array objArry)
        {
            if (objArry != null)
            {
                System.Array.Clear(objArry, 0, objArry.Length);
            }
        }

        /// <summary>
        /// URL-encodes the text, then also encodes '.' as %2e and '_' as %5f, which UrlEncode
        /// leaves as they are. UrlEncode writes spaces as '+', so "a b.c_d" gives "a+b%2ec%5fd".
        /// Null and empty strings are returned unchanged.
        /// </summary>
        internal static string GetEncodedString(string sourceString)
        {
            if (!string.IsNullOrEmpty(sourceString))
            {
                return (System.Web.HttpUtility.UrlEncode(sourceString)).Replace(".", "%2e").Replace("_", "%5f");
            }
            return sourceString;
        }

        /// <summary>
        /// With deleteParent, removes the folder and everything in it; otherwise it empties the
        /// folder and keeps the folder itself. Returns false only when the folder does not exist.
        /// IO errors propagate to the caller.
        /// </summary>
        internal static bool DeleteFolder(string fullPath, bool deleteParent)
        {
            bool status = false;
            if (Directory.Exists(fullPath))
            {
                if (deleteParent)
                {
                    Directory.Delete(fullPath, true);
                    status = true;
                }
                else
                {
                    System.Array.ForEach(Directory.GetFiles(fullPath), System.IO.File.Delete);
                    Directory.GetDirectories(fullPath).ToList().ForEach(p => Directory.Delete(p, true));
                    status = true;
                }
            }
            return status;
        }

        /// <summary>
        /// Builds a CAML filter that matches any of the IDs, nesting &lt;Or&gt; so that each one
        /// has exactly two children. Example: IDs 1, 2 and 3 give &lt;Or&gt;&lt;Or&gt;Eq1
        /// Eq2&lt;/Or&gt;Eq3&lt;/Or&gt;. One ID gives a bare &lt;Eq&gt;, and an empty list gives
        /// "".
        /// </summary>
        internal static string BuildOrCamlQueryOnId(List<string> lstIds)
        {
            string strCaml = string.Empty;
            string strEq = "<Eq><FieldRef Name=\"ID\"/><Value Type=\"Number\">{0}</Value></Eq>";
            string strOr = "<Or>{0}</Or>";
            int index = 0;
            foreach (string item in lstIds)
            {
                strCaml += string.Format(strEq, item);

                // The wrap starts with the second ID, so that the first <Or> holds the first two
                // <Eq> elements.
                if (++index > 1)
                {
                    strCaml = string.Format(strOr, strCaml);
                }
            }
            return strCaml;
        }

        /// <summary>
        /// SharePoint list template numbers (List.BaseTemplate). Nested so that it does not hide the
        /// client ListTemplate class. 113/114 are the galleries, so the two catalogs take the ids of
        /// the other page libraries (Workspace Pages, Help Library).
        /// </summary>
        internal enum ListTemplate
        {
            DocumentLibrary = 101,
            PictureLibrary = 109,
            SiteTemplateGallery = 111,
            WebPartGallery = 113,
            ListTemplateGallery = 114,
            XmlForm = 115,
            MasterPageGallery = 116,
            WebPageLibrary = 119,
            SolutionGallery = 121,
            ThemeGallery = 123,
            ComposedLook = 124,
            DataConnectionLibrary = 130,
            ListTemplateCatalog = 151,
            MaintenanceLogs = 175,
            WebPartCatalog = 212,
            ReportLibrary = 433,
            MySiteDocumentLibrary = 700,
            PublishPages = 850
        }
    }
}
