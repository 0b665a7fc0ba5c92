using System;
using System.Collections.Generic;
using SeldaraSharePointOnlineEntities.Backup;
using Microsoft.SharePoint.Client;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
        /// <summary>
        /// Picks the restore path by the list's base template and records a failure before passing
        /// any exception on to the caller.
        /// </summary>
        private void BeginListItemRestore(List list, IFieldEntity[] fieldEntities, IEnumerable<ListItemEntity> listItemEntity,
            FileEntity[] listItemFiles, FileEntity[] listItemAttachments, string welcomePage, string[] guidCollection)
        {
            try
            {
                // Restores sequentially one group of items at a time, waiting if the restoration of the items has to be paused
                run.WaitOne();

                Utility.DebugLog("BeginListItemRestore:: Getting the List " + list.Title, true);

                // This check runs first, so the discussion board branch is reached only when
                // ValidateListTemplate rejects the template; any other rejected template falls to
                // the web page path.
                if (Utility.ValidateListTemplate(list.BaseTemplate))
                {
                    Utility.DebugLog("BeginListItemRestore:: Beginning the restoration of the ListItems for the List  " + list.Title, true);
                    // Restore the list item under the current list and then the attachments for the list item
                    RestoreListItems(list, fieldEntities, listItemEntity, listItemFiles, listItemAttachments, guidCollection);
                }
                else if (list.BaseTemplate == (int)ListTemplateType.DiscussionBoard)
                {
                    RestoreDiscussion(list, fieldEntities, listItemEntity, listItemAttachments, guidCollection);
                }
                else
                {
                    Utility.DebugLog("BeginListItemRestore:: Beginning the restoration of the WebpageItems for the List  " + list.Title, true);
                    // Restore the web page item under the current list and then the attachments for the list item
                    RestoreWebPageItem(list, fieldEntities, listItemEntity, listItemFiles, listItemAttachments, welcomePage, guidCollection, false, false, null);
                }
            }
            catch (Exception ex)
            {
                // The match is on the exact ParamName string "LisstNotFound", so the thrower must
                // use the same spelling. When it matches, this code is recorded and the general
                // code below is recorded as well.
                if (ex is ArgumentException && ((ArgumentException)ex).ParamName == "LisstNotFound")
                {
                    RecordError("Failed to restore the ListItem as the List is not found: " + list.Title, ex.Message, ex.StackTrace, "Err_Restore_ListItem_List_Abst", list.Title);
                }

                RecordError("Failed to restore the ListItem of the List: " + list.Title, ex.Message, ex.StackTrace, "Err_Restore_ListItem_Gen", list.Title);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
