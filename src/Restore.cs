/*
 * Restores a backed-up SharePoint web into a target tenant through the client object model.
 * RestoreWeb points a ClientContext at the web's target url and, if the web is missing, walks up
 * to the nearest existing ancestor. It then creates the web either as a subsite (CreateSubSite) or
 * as a site collection through the tenant admin context (CreateSite, ConnectToSharePointAdmin).
 * After that it restores cached web properties, list templates, site columns, content types,
 * groups, features and role assignments, in that order. State is shared through instance fields,
 * chiefly ctx, connect and the utility.Success flag, which drives most retry loops and is reset
 * between them. Many steps first wait on the run event so another thread can pause the restore,
 * and stopRestore lets the create and connect loops give up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint.Client;

using SeldaraSharePointOnlineEntities.Backup;
using MetadataContracts = SeldaraSharePointOnlineEntities.Metadata;
using System.Runtime.CompilerServices;
using SeldaraSharePointOnlineEntities.Metadata;
using SeldaraSharePointOnlineEntities;
using System.Diagnostics;
using System.Threading;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.Security;
using SP = Microsoft.SharePoint.Client;
using System.Collections.Concurrent;
using Microsoft.SharePoint.Client.WebParts;
using System.Web.Hosting;

namespace MiraRio
{
  /// <summary>
  /// This is the heart of the restore functionality.
  /// </summary>
  internal partial class Restore : IDisposable
  {
    #region CONSTRUCTORS
    /// <summary>
    /// Keeps the shared Utility and the proxy settings. connect is not built here; RestoreWeb
    /// builds it with Utility.InitializeConnect when it starts.
    /// </summary>
    public Restore( Utility utility, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword )
    {
      this.utility = utility;
      this.useProxy = useProxy;
      this.proxyUrl = proxyUrl;
      this.proxyUserName = proxyUserName;
      this.proxyPassword = proxyPassword;
    }


    /// <summary>
    /// Adds the connection info whose TargetUrl, User, Pwd and Domain RestoreWeb reads for every
    /// context it opens. This constructor or the next one must therefore be used before RestoreWeb
    /// is called.
    /// </summary>
    public Restore( Utility utility, MetadataContracts.MetadataConnectionInfoEntity _metadataConnectionInfoEntity, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword )
      : this( utility, useProxy, proxyUrl, proxyUserName, proxyPassword )
    {
      metadataConnectionInfoEntity = _metadataConnectionInfoEntity;
    }

    /// <summary>
    /// Supplies an already open context. RestoreWeb keeps it only when its Url equals the web's
    /// complete url; otherwise it is replaced.
    /// </summary>
    public Restore( Utility utility, ClientContext ctx, MetadataContracts.MetadataConnectionInfoEntity _metadataConnectionInfoEntity, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword )
      : this( utility, _metadataConnectionInfoEntity, useProxy, proxyUrl, proxyUserName, proxyPassword )
    {
      this.ctx = ctx;
    }

    #endregion

    #region ATTRIBUTES

    // Internal Use

    private bool useProxy;
    private string proxyUrl = string.Empty;
    private string proxyUserName = string.Empty;
    private string proxyPassword = string.Empty;

    // Class Level Objects

    Utility utility;
    Connect connect;
    public bool IsRestored = false;

    // Class Level Variables
    internal ClientContext ctx;
    internal MetadataConnectionInfoEntity metadataConnectionInfoEntity;
    internal Dictionary<string, Folder> lstFolders;

    ListCollection listCol;
    List spList;

    FieldCollection fieldCollection;

    WebEntity webEntityGlobal;
    IListTemplateEntity[] listTemplateCollection;
    List<ListItem> listListItemCollection = new List<ListItem>();
    User currentUser;
    Dictionary<string, Tuple<List<ListItemEntity>, IFieldEntity[], FileEntity[], FileEntity[], string, string[]>> dictCachedItems;

    Dictionary<string, string> dictNavigationIds;
    Dictionary<string, User> dictSpUser;    
    /// <summary>
    /// Set from the backup's Navigation.UseShared by RestoreWeb and again by CacheWebProperties.
    /// </summary>
    bool IsNavShared = false;

    TimeZoneInfo spTimeZone = null;
    string spTimeZoneSiteUrl = string.Empty;
    string rpcCallString = string.Empty;

    /// <summary>
    /// Volatile because another thread sets it to request a stop. The create and connect loops in
    /// CreateSite and the start of RestoreWeb read it between server requests.
    /// </summary>
    internal volatile bool stopRestore = false;
    internal string newGUIDLine = string.Empty;

    string colorUrl = string.Empty;
    string fontUrl = string.Empty;
    string backImageUrl = string.Empty;

    Guid uploadId = Guid.Empty;

    ListItemEntity globalListItem = null;
    bool isPublishCheckDone = false;
    string authCookieValue = string.Empty;

    /// <summary>
    /// Created signaled, so WaitOne returns at once. Resetting the event makes the restore thread
    /// block at its next WaitOne until the event is set again, which is how a pause takes effect.
    /// </summary>
    internal ManualResetEvent run = new ManualResetEvent( true );
    #endregion


    #region Restore


    #region Sites


    /// <summary>
    /// Restores one web: it finds or creates the web, maps its new Id to the backup Id, and then
    /// restores columns, content types, groups, features and permissions. Any failure is recorded
    /// under Err_Restore_Web with the web title, the retry state is reset, and the exception is
    /// rethrown to the caller.
    /// </summary>
    internal void RestoreWeb( WebEntity webEntity )
    {
      try
      {
        Utility.DebugLog( "RestoreWeb:: restoring \"" + webEntity.Description + "\"/\"" + webEntity.Title + "\" to " + webEntity.ServerRelativeURL, true );
        Web webNew = null;
        utility.ClearMessage();
        bool newSubsite = false;

        run.WaitOne();
        // InitializeConnect receives the current connect, and its result replaces it, so later
        // calls in this class share that connection helper.
        connect = Utility.InitializeConnect(metadataConnectionInfoEntity, connect, utility, this.useProxy, this.proxyUrl, this.proxyUserName, this.proxyPassword);
        Utility.DebugLog( "RestoreWeb:: Beginning the restore of the Web: " + webEntity.Title, true );

        // The complete target url of the web. It is compared with the open context and is also the
        // starting point of the parent walk below.
        string url = Utility.GetCompleteUrl( metadataConnectionInfoEntity.TargetUrl, webEntity.ServerRelativeURL );

        if ( ctx == null || ctx.Url != url )
        {
          run.WaitOne();
          Utility.DebugLog( "RestoreWeb:: ClientContext is either null or different. Re-Initializing it", true );
          GetClientContext( url, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain );
        }
        else
        {
          Utility.DebugLog( "RestoreWeb:: Using the same Client Context", true );
        }

        if ( ctx != null )
        {
          if ( !stopRestore )
          {
            bool IsCreate = false;

            run.WaitOne();
            // Need to get the Web and its available field collection.
            ctx.Load( ctx.Web );
            webNew = ctx.Web;
            ctx.Load( webNew.AvailableFields );

            // Probe loop: a successful ExecuteQuery means the web already exists. On failure the
            // url loses its last segment and the context is reconnected, so ctx ends on the
            // nearest existing ancestor, which is where CreateSubSite later adds the web. For a
            // site collection (SiteUrl set) or a root url, the walk stops at once with IsCreate
            // set.
            while ( !utility.Success )
            {
              try
              {
                run.WaitOne();
                connect.ExecuteQuery( ctx );

                Utility.DebugLog( "RestoreWeb:: The given Web is present on the SharePoint server", true );
              }
              catch ( Exception )
              {
                Utility.DebugLog( "RestoreWeb:: The given Web is not found on the SharePoint server", true );
                IsCreate = true;

                // If the current Web is a sitecollection, this attempt cannot be retried.
                if ( !IsRootSite( url ) && webEntity.SiteUrl == String.Empty )
                {
                  // Trying to connect to parent web.
                  run.WaitOne();

                  url = url.Substring( 0, url.LastIndexOf( '/' ) );
                  Utility.DebugLog( "RestoreWeb:: The missing Web is a SubSite. Getting its parent at the url " + url, true );

                  GetClientContext( url, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain );
                }
                else
                {
                  Utility.DebugLog( "RestoreWeb:: The missing Web is a root Site", true );

                  break;
                }
              }
            }

            // Clears the retry state left by the probe loop, so the creation loop, which tests the
            // same utility.Success flag, starts from the reset state.
            utility.ResetRetryVariables();

            // Creation loop: IsCreate chooses between creating a subsite and creating a site
            // collection; otherwise the web loaded above is used. The ExecuteQuery below also
            // sends the Webs.Add that CreateSubSite only queued.
            while ( !utility.Success )
            {
              if ( IsCreate )
              {
                if ( webEntity.SiteUrl == String.Empty )
                {
                  run.WaitOne();

                  Utility.DebugLog( "RestoreWeb:: Creating the new Sub-Site " + webEntity.Title, true );
                  // Relies on ctx still pointing at the parent found by the probe loop. newSubsite
                  // later forces ctx to move onto the new web.
                  webNew = CreateSubSite( webEntity.Description, webEntity.Title, webEntity.ServerRelativeURL, webEntity.Template );
                  newSubsite = true;
                }
                else
                {
                  run.WaitOne();

                  Utility.DebugLog( "RestoreWeb:: Creating the new Site " + webEntity.Title, true );
                  webNew = CreateSite( webEntity.CompatibilityLevel, webEntity.Owner, webEntity.SiteUrl, webEntity.StorageMaximumLevel, webEntity.Template, webEntity.UserCodeMaximumLevel );

                  // A stop during the creation leaves no web to restore into.
                  if ( webNew == null )
                  {
                    return;
                  }
                }
              }
              else
              {
                webNew = ctx.Web;
              }

              // This ClientContext is being setup after the Web has been created as it could be a rootsite or a subsite.
              // The ClientContext is needed as SharePoint Admin for root site creation but as SharePoint Client for subsites.
              ctx.Load( webNew, w => w.Id, w => w.LastItemModifiedDate, w => w.Navigation );

              try
              {
                // A ServerException with the code tested below moves ctx to the web's own url and
                // loads the existing web instead. Any other server error is rethrown to the outer
                // catch.
                connect.ExecuteQuery( ctx );
              }
              catch ( ServerException ex )
              {
                // Since the WebCreationInformation includes WebTemplateId passed in the backup, 
                // its possible the site will exists but mistaken as absent because sub-site
                // were deleted at the end of the site backup.
                // Retry is needed to join the site back.
                if ( ex.ServerErrorCode == -2147024713 )
                {
                  Utility.DebugLog( "RestoreWeb:: The site exists and was mistaken to be absent.", true );

                  url = Utility.GetCompleteUrl( metadataConnectionInfoEntity.TargetUrl, webEntity.ServerRelativeURL );
                  GetClientContext( url, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain );

                  webNew = ctx.Web;

                  // This ClientContext is being setup after the Web has been created as it could be a rootsite or a subsite.

                  // The ClientContext is needed as SharePoint Admin for root site creation but as SharePoint Client for subsites.
                  ctx.Load( webNew, w => w.Id, w => w.LastItemModifiedDate );

                  connect.ExecuteQuery( ctx );
                }
                else
                {
                  throw;
                }
              }
            }

            utility.ResetRetryVariables();

            // Pairs the new web's Id and LastItemModifiedDate with the backup Id. This uses the Id
            // and LastItemModifiedDate loaded in the creation loop.
            UpdateNewIdInfo( webNew.Id.ToString(), webEntity.Id, webNew.LastItemModifiedDate );

            // With shared navigation, the new web's Navigation, loaded above, is passed along with
            // the entity; otherwise only the entity is cached.
            if ( webEntity.Navigation.UseShared )
            {
              CacheWebProperties( webEntity, webNew.Navigation );
              IsNavShared = true;
            }
            else
            {
              CacheWebProperties( webEntity );
              IsNavShared = false;
            }

            // restore the list  templates
            InitializeListTemplates( webEntity.ListTemplates );

            bool ctxChanged = false;
            // The third argument is true only for a site collection (SiteUrl set). ctxChanged
            // reports whether RestoreSiteColumn replaced ctx.
            RestoreSiteColumn( webNew, webEntity.AvailableFields, ( webEntity.SiteUrl != String.Empty ), ref ctxChanged );

            // A new subsite, or a ctx that RestoreSiteColumn replaced, leaves ctx on the parent or with
            // stale data, so ctx is rebuilt on the web's own url before content types and groups
            // are restored.
            if ( newSubsite || ctxChanged )
            {
              url = Utility.GetCompleteUrl( metadataConnectionInfoEntity.TargetUrl, webEntity.ServerRelativeURL );
              GetClientContext( url, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain );

              if ( ctx != null )
              {
                ctx.Load( ctx.Web );

                try
                {
                  connect.ExecuteQuery( ctx );
                }
                catch ( Exception ex )
                {
                  Utility.DebugLog( "RestoreWeb:: Failed to load web for subsite context" + ex.Message + ex.StackTrace, true );
                }

                utility.ResetRetryVariables();
              }
              else
              {
                Utility.DebugLog( "RestoreWeb:: Failed to reload subsite context", true );
              }
            }

            // Read after any rebuild, so content types, groups and roles act on the web of the
            // current ctx.
            webNew = ctx.Web;

            RestoreContentTypes( webNew, webEntity.AvailableContentTypes );
            RestoreSiteGroups( webNew, webEntity.SiteGroups );


            // Keep the Roles related Code at the end.
            run.WaitOne();

            // Roles pass: it queues the role-related properties, connects to the parent web when
            // there is one, restores features, and then applies either the backup's unique roles
            // or inherited ones.
            while ( !utility.Success )
            {
              ctx.Load( webNew,
             w => w.HasUniqueRoleAssignments,
             w => w.Features ,  w => w.ParentWeb, w => w.RoleAssignments );

              // Getting the Parent Site related to the current Site. If the web is under a subsite,
              // we need to assign new roles to the web based on the Permissions of the Parent
              WebInformation parentWebInfo = null;
              ClientContext parentCtx = null;
              Web parentWeb = null;

              // There is no parent web for a site collection or for a My Site, so parentWeb and
              // parentCtx stay null in those cases and are passed to RestoreFeatures as null.
              if ( webEntity.SiteUrl == String.Empty && !Utility.IsMySite( ctx.Url ) )
              {
                Utility.DebugLog( "RestoreWeb:: Trying to establish the connection with the Parent Site of the current Site.", true );

                // ParentWeb is a WebInformation whose ServerRelativeUrl is filled only after the
                // ExecuteQuery below. That call also runs the loads queued above.
                parentWebInfo = webNew.ParentWeb;
                connect.ExecuteQuery( ctx );

                Utility.DebugLog( "RestoreWeb:: Connection Successful.", true );
                string parentUrl = Utility.GetCompleteUrl( ctx.Url, parentWebInfo.ServerRelativeUrl );

                // The ref overload builds a separate context for the parent, so ctx stays on the
                // restored web. The parent context is disposed at the end of the pass.
                GetClientContext( parentUrl, metadataConnectionInfoEntity.User, metadataConnectionInfoEntity.Pwd, metadataConnectionInfoEntity.Domain, ref parentCtx );

                run.WaitOne();
                Utility.DebugLog( "RestoreWeb:: Loading the parent web properties from the url " + parentUrl, true );

                parentWeb = parentCtx.Web;
                parentCtx.Load( parentWeb, w => w.HasUniqueRoleAssignments );

                connect.ExecuteQuery( parentCtx );
              }
              else
              {
                Utility.DebugLog( "RestoreWeb:: Parent Web for the cuurent site is not being fetched as the current site is the root site", true );
              }

              RestoreFeatures( parentWeb, parentCtx, webNew, webEntity.Features );

              // When the backup web had unique roles, UpdateUniqueRoles applies the saved
              // assignments and Update is retried until it succeeds. Otherwise inheritance from
              // the parent is reset, except on a My Site.
              if ( webEntity.HasUniqueRoleAssignments )
              {
                UpdateUniqueRoles( webNew.RoleAssignments, webEntity.RoleAssignments, webEntity.HasUniqueRoleAssignments, webNew.HasUniqueRoleAssignments );

                while ( !utility.Success )
                {
                  webNew.Update();
                  connect.ExecuteQuery( ctx );
                }

                utility.ResetRetryVariables();
              }
              else
              {
                if ( !Utility.IsMySite( ctx.Url ) )
                {
                  while ( !utility.Success )
                  {
                    webNew.ResetRoleInheritance();
                    connect.ExecuteQuery( ctx );
                  }

                  utility.ResetRetryVariables();
                }
              }

              // Sends whatever is still queued on ctx before the parent context is released.
              connect.ExecuteQuery( ctx );

              if ( parentCtx != null )
              {
                parentCtx.Dispose();
              }
            }

            utility.ResetRetryVariables();

            Utility.DebugLog( "RestoreWeb:: Current web restored successfully: " + webEntity.Title, true );
          }
        }
      }
      catch ( Exception ex )
      {
        RecordError( "RestoreWeb: Unable to restore the Web or some of its properties: " + webEntity.Title, ex.Message, ex.StackTrace, "Err_Restore_Web", webEntity.Title );
        utility.ResetRetryVariables();
        throw;
      }
    }


    private bool IsRootSite( string url )
    {
      try
      {
        string[] urlParts = url.Split( '/' );

        // Considering both the cases with and without traling slash
        if ( urlParts.Length == 3 || ( urlParts.Length == 4 && urlParts[3] == String.Empty ) )
        {
          return true;
        }
      }
      catch ( Exception ex )
      {
        RecordError( "IsRootSite: Unable to determine if the given site is a sitecollection or a subsite.", ex.Message, ex.StackTrace, "Err_Web_Root", "" );
        throw;
      }

      return false;
    }


    /// <summary>
    /// Queues a new subsite under ctx.Web without executing it; the caller's next ExecuteQuery
    /// creates it. Errors are recorded with two error codes, the title and the url as parameters,
    /// and then rethrown.
    /// </summary>
    private Web CreateSubSite( string description, string title, string serverRelativeURL, string webTemplate )
    {
      Web webNew = null;
      try
      {
        run.WaitOne();

        WebCreationInformation newWebInfo = new WebCreationInformation();
        newWebInfo.Description = description;
        newWebInfo.Title = title;
        // Only the last segment of the server relative url becomes the leaf url; for example
        // /sites/a/b gives b. That is why ctx must already be on the parent web.
        newWebInfo.Url = serverRelativeURL.Split( '/' )[ serverRelativeURL.Split( '/' ).Length - 1 ];
        newWebInfo.WebTemplate = webTemplate;

        webNew = ctx.Web.Webs.Add( newWebInfo );
      }
      catch ( Exception ex )
      {
        string[] errorCodes = { "Err_New_Web_Sub_Crt", "Err_New_Web_Sub_Crt2" };
        string[] errorParams = { title, serverRelativeURL };

        RecordError( "CreateSubSite: Unable to add the Subsite: " + title + " at the url: " + serverRelativeURL, ex.Message, ex.StackTrace, errorCodes, errorParams );

        throw;
      }

      return webNew;
    }


    /// <summary>
    /// Creates a site collection through the tenant admin context and returns the Web of a fresh
    /// ctx on it. It first checks the tenant's free resource quota and then sends the creation
    /// request. If the request fails, it clears a deleted copy from the recycle bin and tries
    /// again. Finally it polls until the new site answers.
    /// </summary>
    private Web CreateSite( int compatibilityLevel, string owner, string siteUrl, long storageMaximumLevel, string template, double userCodeMaximumLevel )
    {
      Utility.DebugLog( "CreateSite:: Required storage: " + storageMaximumLevel + " and resource: " + userCodeMaximumLevel + ".  Using template: " + template, true );

      Web webNew = null;

      try
      {
        run.WaitOne();

        Microsoft.Online.SharePoint.TenantAdministration.Tenant tenant = ConnectToSharePointAdmin();

        while ( !utility.Success )
        {
          connect.adminCtx.Load( tenant, t => t.ResourceQuota, t => t.ResourceQuotaAllocated, t => t.StorageQuota, t => t.StorageQuotaAllocated );

          connect.ExecuteQuery( connect.adminCtx );
        }

        utility.ResetRetryVariables();

        Utility.DebugLog( "CreateSite:: Storage quota " + tenant.StorageQuota + " allocated " + tenant.StorageQuotaAllocated, true );
        Utility.DebugLog( "CreateSite:: Resource quota " + tenant.ResourceQuota + " allocated " + tenant.ResourceQuotaAllocated, true );

        // Example: a ResourceQuota of 1000 with 700 allocated leaves 300. A userCodeMaximumLevel
        // of 300 proceeds, while 301 goes to the else branch. The storage quota is loaded and
        // logged but never compared.
        double resourceAvail = tenant.ResourceQuota - tenant.ResourceQuotaAllocated;

        // restore to site if we have enough free resource
        if ( resourceAvail >= userCodeMaximumLevel )
        {
          bool tryAgain = false;
          bool exitWhile = false;

          #region while repeat
          // The outer loop stops when an ExecuteQuery on the admin context returns true or when a
          // stop is requested; a false return with no exception leaves exitWhile unset, so the
          // creation request is sent again.
          while ( !exitWhile )
          {
            while ( !utility.Success )
            {
              // previously force creation of the site we found had issue attaching
              // the backup to the actual root site. Problems were shown when restore
              // test was performed. Backup and restore was fine and was able to 
              // go into the site on brower. When trying to restoe, it get error
              // file not found. When I attached the backup for testing, my guess 'confirm' was flipped.
              // so this site creation should be done only once.
              if ( !stopRestore )
              {
                if ( template.StartsWith( "EHS#" ) )
                {
                  template = string.Empty;
                }

                SiteCreationProperties siteCreateProps = new SiteCreationProperties()
                {
                  CompatibilityLevel = compatibilityLevel,
                  Url = siteUrl,
                  Owner = owner,
                  Template = template,
                  StorageMaximumLevel = storageMaximumLevel,
                  UserCodeMaximumLevel = userCodeMaximumLevel
                };

                // The creation is only queued on the admin context; the ExecuteQuery in the try
                // block below sends it.
                tenant.CreateSite( siteCreateProps );

                connect.adminCtx.Load( tenant );

                bool isConnected;

                try
                {
                  run.WaitOne();

                  Utility.DebugLog( "CreateSite:: Attempting to create the Root Site", true );

                  isConnected = connect.ExecuteQuery( connect.adminCtx );

                  Utility.DebugLog( "CreateSite:: Root Site created successfully", true );

                  if ( isConnected )
                  {
                    exitWhile = true;
                    break;
                  }
                }
                catch ( ServerException ex )
                {
                  // The first ServerException removes the deleted site at siteUrl from the tenant
                  // recycle bin. If that removal returns true, tryAgain is set, so the next
                  // ServerException is final. If the removal returns false, tryAgain stays unset
                  // and the next failure tries the removal again.
                  if ( tryAgain )
                  {
                    Utility.DebugLog( "CreateSite:: Unknown Error. Exceeded the maximum number of retry for the creation of root site.", true );

                    RecordError( "CreateSite: Exceeded the maximum number of retry attempt. Unable to connect to the given SiteCollection at the url: " + siteUrl, ex.Message, ex.StackTrace, "Err_Web_Root_Cnct", siteUrl );

                    throw;
                  }

                  Utility.DebugLog( "CreateSite:: The deleted root site is present on the SPO. Trying to remove the deleted Site from the RecycleBin", true );

                  run.WaitOne();

                  tenant.RemoveDeletedSite( siteUrl );
                  bool siteRemoved = connect.ExecuteQuery( connect.adminCtx );

                  if ( siteRemoved )
                  {
                    tryAgain = true;
                  }

                  run.WaitOne();

                  Utility.DebugLog( "CreateSite:: The deleted root site is successfully removed from the RecycleBin", true );

                }
              }
              else
              {
                exitWhile = true;
                break;
              }
            }

            utility.ResetRetryVariables();
          }
          #endregion

          // The new site collection may not answer right away, so the connection is tried up to 11
          // times, five minutes apart, which is close to an hour in the worst case. A stop ends the
          // attempts, and no web is returned.
          int retryCount = 0;

          while ( !utility.Success )
          {
            try
            {
              if ( !stopRestore )
              {
                run.WaitOne();

                Utility.DebugLog( "CreateSite:: Attempting to connect to the newly created root Site at " + ctx.Url, true );

                // ctx still holds the new site's url from RestoreWeb and is rebuilt with connect's
                // credentials. ctx.ExecuteQuery is called directly, so any failure reaches the
                // catch and counts as one attempt; Success is then set by hand to end the loop.
                GetClientContext( ctx.Url, connect.userName, connect.password, connect.domain );
                webNew = ctx.Web;
                ctx.Load( webNew );
                ctx.ExecuteQuery();

                Utility.DebugLog( "CreateSite:: Successfully connected to the newly created root Site.", true );

                utility.Success = true;
              }
              else
              {
                break;
              }
            }
            catch ( Exception ex )
            {
              retryCount++;

              Utility.DebugLog( "CreateSite:: Unable to connect to the root Site. Current retry count " + retryCount, true );

              if ( retryCount > Constants.retryLimit )
              {
                Utility.DebugLog( "CreateSite:: Exceeded the maximum retry count. Unable to connect to the site at " + ctx.Url, true );

                RecordError( "CreateSite: Exceeded the maximum number of retry attempt. Unable to connect to the newly created SiteCollection at the url: " + siteUrl, ex.Message, ex.StackTrace, "Err_New_Web_Root_Cnct", siteUrl );

                throw;
              }
              else
              {
                Utility.DebugLog( "CreateSite:: Will reconnect to the site after the given milliseconds: " + Constants.retryTime, true );

                // Constants.retryTime is five minutes between connection attempts.
                Thread.Sleep( Constants.retryTime );
              }
            }
          }

          utility.ResetRetryVariables();
        }
        else
        {
          Utility.DebugLog( "CreateSite:: Unable to create the root Site. Avaialable Resource is insufficient. Available Resource:: " + resourceAvail + ". Required Resource:: " + userCodeMaximumLevel, true );

          string[] errorParams = { resourceAvail.ToString(), userCodeMaximumLevel.ToString() };

          throw new ArgumentOutOfRangeException( "Err_Restore_Web_Resource", errorParams, "Unable to create the root Site. Avaialable Resource is insufficient. Available Resource:: " + resourceAvail + ". Required Resource:: " + userCodeMaximumLevel );
        }
      }
      catch ( Exception ex )
      {
        // Maps the two quota ParamNames to pairs of error codes, passing the values carried in
        // ActualValue as message parameters. Any other exception is recorded as a failed creation,
        // and every path rethrows.
        ArgumentOutOfRangeException rangeEx = ex as ArgumentOutOfRangeException;

        if ( rangeEx != null && !String.IsNullOrEmpty( rangeEx.ParamName ) )
        {
          if ( rangeEx.ParamName == "Err_Restore_Web_StorageResource" )
          {
            string[] errorCodes = { "Err_Restore_Web_StorageResource", "Err_Restore_Web_StorageResource2" };
            string[] errorParams = rangeEx.ActualValue as string[];

            RecordError( "CreateSite: " + ex.Message, ex.Message, ex.StackTrace, errorCodes, errorParams );

          }
          else if ( rangeEx.ParamName == "Err_Restore_Web_Resource" )
          {
            string[] errorCodes = { "Err_Restore_Web_Resource", "Err_Restore_Web_Resource2" };
            string[] errorParams = rangeEx.ActualValue as string[];

            RecordError( "CreateSite: " + ex.Message, ex.Message, ex.StackTrace, errorCodes, errorParams );
          }
          else
          {
            RecordError( "CreateSite: Exceeded the maximum number of retry attempt. Unable to create the SiteCollection at the url: " + siteUrl, ex.Message, ex.StackTrace, "Err_New_Web_Root_Crt", siteUrl );
          }
        }
        else
        {
          RecordError( "CreateSite: Exceeded the maximum number of retry attempt. Unable to create the SiteCollection at the url: " + siteUrl, ex.Message, ex.StackTrace, "Err_New_Web_Root_Crt", siteUrl );
        }

        throw;
      }

      return webNew;
    }


    /// <summary>
    /// Routine to connect to the SharePoint Online admin center url; we need our
    /// dummy account's credentials there
    /// </summary>
    /// <returns>Tenant object</returns>
    private Microsoft.Online.SharePoint.TenantAdministration.Tenant ConnectToSharePointAdmin()
    {
      Tenant tenant = null;
      string url = string.Empty;

      try
      {
        url = Utility.GetDomainName( ctx.Url );

        // keep only the part before the first '-'
        if ( url.Contains( "-" ) )
        {
          url = url.Split( '-' )[ 0 ];
        }

        url = "https://" + url + "-admin.sharepoint.com";

        // connect using dummy account's credentials here
        connect.ConnectToSharePointAdmin( ref url, connect.userName, connect.password, connect.domain );        

        // The Tenant is bound to connect.adminCtx, so CreateSite loads and executes its tenant
        // requests on that same context.
        tenant = new Microsoft.Online.SharePoint.TenantAdministration.Tenant( connect.adminCtx );
      }
      catch ( Exception ex )
      {
        RecordError( "ConnectToSharePointAdmin: Unable to connect to the admin center at the url: " + url, ex.Message, ex.StackTrace, "Err_Web_Admn_Cnt", url );

        throw;
      }

      return tenant;
    }

    /// <summary>
    /// Copies the display, master page and navigation settings of the backup web into a new
    /// webEntityGlobal, replacing any earlier one, and records whether navigation is shared. The
    /// GUIDs of the top navigation and quick launch entries are then cached through the two
    /// helpers. Exceptions pass to the caller unchanged.
    /// </summary>
    private void CacheWebProperties( WebEntity webEntity )
    {
      try
      {
        webEntityGlobal = new WebEntity();
        webEntityGlobal.CustomMasterUrl = webEntity.CustomMasterUrl;
        webEntityGlobal.Description = webEntity.Description;
        webEntityGlobal.MasterUrl = webEntity.MasterUrl;
        webEntityGlobal.PageContent = webEntity.PageContent;
        webEntityGlobal.QuickLaunchedEnabled = webEntity.QuickLaunchedEnabled;
        webEntityGlobal.ServerRelativeURL = webEntity.ServerRelativeURL;
        webEntityGlobal.SyndicationEnabled = webEntity.SyndicationEnabled;
        webEntityGlobal.Title = webEntity.Title;
        webEntityGlobal.TreeViewEnabled = webEntity.TreeViewEnabled;
        webEntityGlobal.UIVersion = webEntity.UIVersion;
        webEntityGlobal.UIVersionConfigurationEnabled = webEntity.UIVersionConfigurationEnabled;

        webEntityGlobal.Navigation = webEntity.Navigation;

        IsNavShared = webEntity.Navigation.UseShared;

        CacheGuidFromTopNavigation( webEntity.Navigation.TopNavigationEntities );
        CacheGuidFromQuickLaunch( webEntity.Navigation.QuickLaunchEntities );

      }
      catch ( Exception )
      {
        throw;
      }
    }

    #endregion

    #endregion RESTORE
  }
}
