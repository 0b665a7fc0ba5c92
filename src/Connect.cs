/*
 * Creates authenticated SharePoint Online client contexts and wraps the network calls made through
 * them in retry handling. Each context gets SharePointOnlineCredentials built from the user name
 * and password, and, when a proxy is configured, a handler that sets the proxy on every outgoing
 * request. For domains without the default tenant suffix, the admin portal address is worked out
 * by running MSOnline cmdlets in a PowerShell runspace, which also lists administrator role
 * members and can narrow them to a site's users. Most query, upload, download and raw HTTP helpers
 * set the shared Utility's Success flag when they succeed and send an IOException or WebException
 * to its RetryAttemptExceeded check. They rethrow only when that check reports the limit is
 * reached, and otherwise return a default value. Dispose releases whichever of the three context
 * fields are set.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace MiraRio
{
    /// <summary>
    /// Holds the account and proxy settings given to the constructor and the contexts built from
    /// them; the contexts stored in its fields are owned by it and released by Dispose.
    /// </summary>
    class Connect: IDisposable
    {
        /// <summary>
        /// Shared Utility whose Success flag the helpers set on success and whose
        /// RetryAttemptExceeded answer decides whether they rethrow or swallow an IOException or
        /// WebException.
        /// </summary>
        internal Utility utility;
        /// <summary>
        /// Written by ConnectToSharePoint before any attempt, so it holds the requested URL even
        /// when every attempt fails.
        /// </summary>
        internal string targetURL = string.Empty;
        internal string userName = string.Empty;
        /// <summary>
        /// Held as plain text and turned into a new SecureString each time a credential object is
        /// built for a context or for PowerShell.
        /// </summary>
        internal string password = string.Empty;
        /// <summary>
        /// Only a non-empty domain that lacks the default tenant suffix makes the admin methods
        /// look up the portal through PowerShell.
        /// </summary>
        internal string domain = string.Empty;
        /// <summary>
        /// When true, every context built here gets an ExecutingWebRequest handler that sends each
        /// request through proxyUrl using the proxy credentials.
        /// </summary>
        private bool useProxy = false;
        private string proxyUrl = string.Empty;
        private string proxyUserName = string.Empty;
        private string proxyPassword = string.Empty;
        
        /// <summary>
        /// Released by Dispose when set; ConnectToSharePoint works on the context passed to it and
        /// returns that one, not this field.
        /// </summary>
        internal ClientContext ctx = null;
        /// <summary>
        /// Created once by ConnectToSharePointAdmin; while it is non-null, later calls there build
        /// nothing and do no authentication.
        /// </summary>
        internal ClientContext adminCtx = null;
        /// <summary>
        /// Replaced by a new context on each ConnectToSharePointForBrowse call.
        /// </summary>
        internal ClientContext liveCtx = null;
        internal string siteUrl = string.Empty;

        /// <summary>
        /// Only stores the settings; no context is created and no network call is made until one of
        /// the connect methods runs.
        /// </summary>
        internal Connect(Utility utility, string userName, string password, string domain, bool useProxy, string proxyUrl, string proxyUserName, string proxyPassword)
        {
            this.utility = utility;
            this.userName = userName;
            this.password = password;
            this.domain = domain;
            this.useProxy = useProxy;
            this.proxyUrl = proxyUrl;
            this.proxyUserName = proxyUserName;
            this.proxyPassword = proxyPassword;
        }

        /* Summary: This method checks if context is null, or if the given url is different from the URL currently connected with the context
         * Object already created with a differnt context URI. if any of these condition is true, it will create a new instance with the passed url and returns client context
         * If the context object is not null and the URL that is being passed to this function is the same as it currently is it is not re-created.
         */
        internal ClientContext ConnectToSharePoint(string targetURL, ClientContext ctx)
        {
            // Outer retry state. Each failed attempt raises retryCnt and adds Constants.waitTime
            // to the pause, so with a base of w the pauses run 2w, 3w and so on.
            int retryCnt = 0;
            bool success = false;
            int waitTime = Constants.waitTime;

            try
            {
                // Stored before connecting, so the field shows the requested URL even when
                // connecting fails.
                this.targetURL = targetURL;

                while (!success)
                {
                    try
                    {
                        // A fresh SecureString is built from the stored plain password on every
                        // attempt.
                        SecureString passWord = Utility.ConvertToSecureString(password);

                        // creating and setting clientcontext.
                        if (ctx == null || ctx.Url != targetURL)
                        {
                            // The given context is reused only when its Url equals targetURL;
                            // otherwise a new context replaces it locally and is what gets
                            // returned.
                            ctx = new ClientContext(targetURL);
                        }

                        if (this.useProxy)
                        {
                            // The handler runs before each request the context sends and builds a
                            // new WebProxy every time, so it reads the proxy fields at request
                            // time.
                            ctx.ExecutingWebRequest += (sen, args) =>
                            {
                                WebProxy webProxy = new WebProxy();
                                webProxy.Address = new Uri(proxyUrl);
                                webProxy.Credentials = new System.Net.NetworkCredential(proxyUserName, proxyPassword);
                                args.WebRequestExecutor.WebRequest.Proxy = webProxy;
                            };
                        }

                        // A separate Utility keeps the credential retries apart from the shared
                        // utility's counters.
                        Utility ut = new Utility();

                        // Only an IdcrlException carrying Constants.idcrlRetryCode is retried
                        // here, until ut reports its limit. Any other error code, or reaching that
                        // limit, rethrows into the catch below, which counts it as one failed
                        // outer attempt.
                        while (!ut.Success)
                        {
                            try
                            {
                                ctx.Credentials = new SharePointOnlineCredentials(userName, passWord);
                                ut.Success = true;
                            }
                            catch (Microsoft.SharePoint.Client.IdcrlException ex)
                            {
                                if (ex.ErrorCode == Constants.idcrlRetryCode)
                                {
                                    if (ut.RetryAttemptExceeded(ex, true))
                                        throw;
                                }
                                else
                                    throw;
                            }
                        }

                        // resetting variable to default
                        ut.ResetRetryVariables();

                        // Ends the outer loop; the context is returned after the try.
                        success = true;
                    }
                    catch (Exception)
                    {
                        // The wait grows before the limit check, so the first retry already sleeps
                        // twice Constants.waitTime.
                        waitTime = waitTime + Constants.waitTime;

                        retryCnt = retryCnt + 1;

                        // After Constants.retryCount failures the last error goes on to the outer
                        // catch, which records it and throws it to the caller.
                        if (retryCnt >= Constants.retryCount)
                        {
                            throw;
                        }

                        // Reached only while retryCnt is below Constants.retryCount, so there are
                        // at most retryCount - 1 pauses before the final rethrow.
                        Thread.Sleep(waitTime);

                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached once the inner catch gives up. The error is recorded under Err_Connect
                // together with the retry count, and the original exception is rethrown unchanged.
                utility.RecordError("Failed to connect to the SharePoint. Exceeded the maximum number of retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, "Err_Connect", Constants.retryCount.ToString());
                throw;
            }

            // This can be a different object from the ctx argument when a new context was created,
            // so callers have to use the returned value.
            return ctx;
        }

        /// <summary>
        /// Builds a new browse context in liveCtx for targetURL, with credentials and the optional
        /// proxy. It returns true or throws after recording the error; it never returns false.
        /// </summary>
        internal bool ConnectToSharePointForBrowse(string targetURL)
        {
            Utility ut = new Utility();
            // ut is new, so this reset starts its credential retry count from zero before the
            // loop.
            ut.ResetRetryVariables();
            SecureString passWord = null;
            bool success = false;

            try
            {
                liveCtx = new ClientContext(targetURL);
                passWord = Utility.ConvertToSecureString(password);
                // Same credential retry rule as in ConnectToSharePoint, but with no outer retry
                // loop, so an exhausted or non-retryable failure goes straight to the catch below.
                while (!ut.Success)
                {
                    try
                    {
                        liveCtx.Credentials = new SharePointOnlineCredentials(userName, passWord);
                        ut.Success = true;
                    }
                    catch (Microsoft.SharePoint.Client.IdcrlException ex)
                    {
                        if (ex.ErrorCode == Constants.idcrlRetryCode)
                        {
                            if (ut.RetryAttemptExceeded(ex, true))
                                throw;
                        }
                        else
                            throw;
                    }
                }
                ut.ResetRetryVariables();
                if (useProxy)
                {
                    // The handler only affects requests sent later through liveCtx, so attaching
                    // it after the credentials still covers the first query.
                    liveCtx.ExecutingWebRequest += (sen, args) =>
                   {
                       WebProxy webProxy = new WebProxy();
                       webProxy.Address = new Uri(proxyUrl);
                       webProxy.Credentials = new System.Net.NetworkCredential(proxyUserName, proxyPassword);
                       args.WebRequestExecutor.WebRequest.Proxy = webProxy;
                   };
                }
                success = true;
            }
            catch (Exception ex)
            {
                // Recorded under Err_Connect, then the original exception is rethrown to the
                // caller.
                utility.RecordError("Failed to connect to the SharePoint. Exceeded the maximum number of retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, "Err_Connect", Constants.retryCount.ToString());

                throw;
            }

            return success;
        }

        /// <summary>
        /// Works out the admin portal URL and, only when adminCtx does not exist yet, creates and
        /// authenticates it with the userName and password arguments rather than the fields. The
        /// ref targetURL passes a looked-up portal URL back to the caller. Returns true only when a
        /// context was built here; an existing adminCtx gives false.
        /// </summary>
        internal bool ConnectToSharePointAdmin(ref string targetURL, string userName, string password, string domain)
        {
            Utility.DebugLog("ConnectToSharePointAdmin target " + targetURL + " domain " + domain, true);
            string adminTargetUrl = targetURL;
            // This check runs before the adminCtx test, so the PowerShell lookup happens on every
            // call for a domain without the default suffix. An empty domain, or one that contains
            // the suffix, keeps targetURL as the admin URL.
            if ( !string.IsNullOrEmpty(domain) && !domain.Contains("onmicrosoft.com") )
            {
                string newTargetUrl = GetAdminPortalByPowerShell(userName, password);
                // A null or empty result leaves both adminTargetUrl and the caller's targetURL
                // unchanged.
                if (!string.IsNullOrEmpty(newTargetUrl))
                {
                    // PowerShell call successful
                    adminTargetUrl = newTargetUrl;
                    // This is important so that we don't send it at every token renewal
                    targetURL = adminTargetUrl;
                }
            }
            Utility ut = new Utility();
            ut.ResetRetryVariables();
            SecureString passWord = null;
            bool success = false;
            try
            {
                // With a context already present, none of the steps below run and success stays
                // false.
                if (this.adminCtx == null)
                {
                    Utility.DebugLog("ConnectToSharePointAdmin creating client context admin portal " + adminTargetUrl + " target URL " + targetURL, true);
                    this.adminCtx = new ClientContext(adminTargetUrl);
                    if (useProxy)
                    {
                        adminCtx.ExecutingWebRequest += (sen, args) =>
                        {
                            WebProxy webProxy = new WebProxy();
                            webProxy.Address = new Uri(proxyUrl);
                            webProxy.Credentials = new System.Net.NetworkCredential(proxyUserName, proxyPassword);
                            args.WebRequestExecutor.WebRequest.Proxy = webProxy;
                        };
                    }
                    passWord = Utility.ConvertToSecureString(password);
                    // Same IdcrlException retry rule as the other connect methods; reaching the
                    // limit, or any other failure, lands in the catch below.
                    while (!ut.Success)
                    {
                        try
                        {
                            adminCtx.Credentials = new SharePointOnlineCredentials(userName, passWord);
                            ut.Success = true;
                        }
                        catch (Microsoft.SharePoint.Client.IdcrlException ex)
                        {
                            if (ex.ErrorCode == Constants.idcrlRetryCode)
                            {
                                if (ut.RetryAttemptExceeded(ex, true))
                                    throw;
                            }
                            else
                                throw;
                        }
                    }

                    ut.ResetRetryVariables();

                    success = true;
                }
            }
            catch (Exception ex)
            {
                // Recorded under Err_Connect_Admn, without a retry count, then rethrown.
                utility.RecordError("Failed to connect to the SharePoint-Admin.", ex.Message, ex.StackTrace, "Err_Connect_Admn");

                throw;
            }
            return success;
        }

        /*
         * The Execution Policy should be changed to Unrestricted since it's written on the customer's balance
         * that they are responsible to change it. Since the change is only for current process the AV 'may'
         * not complain about it.
         */
        private void SetExecPolicy()
        {
            // The policy change is scoped to the current process and made through a short-lived
            // RunspaceInvoke that is disposed right after; both PowerShell methods call this
            // before using the MSOnline cmdlets.
            using (RunspaceInvoke runspace = new RunspaceInvoke())
            {
                runspace.Invoke("Set-ExecutionPolicy Unrestricted -Scope Process");
            }
        }
        /*
         * Query SharePoint PowerShell services to get access to the initial domain and build the Admin Portal url
         * Requires the MSOnline PowerShell module installed in the host system.
         */
        private string GetAdminPortalByPowerShell(string userName, string password)
        {
            // Returns the admin portal URL built from the tenant's initial domain, or null when no
            // single initial domain is found or the name has no usable dot.
            Utility.DebugLog("GetAdminPortalByPowerShell method start", true);
            SetExecPolicy();
            SecureString passWord = Utility.ConvertToSecureString(password);
            PSCredential credential = new PSCredential(userName, passWord);
            RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
            string strInitialDomain = null;
            // Create Runspace using default RunspaceConfiguration
            using (Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration))
            {
                using (PowerShell shell = PowerShell.Create())
                {
                    Utility.DebugLog("GetAdminPortalByPowerShell shell created", true);
                    shell.Runspace = runspace;
                    // The command is queued before the runspace is opened; it only has to be open
                    // by the time Invoke runs.
                    Command connCmd = new Command("Connect-MsolService");
                    connCmd.Parameters.Add("Credential", credential);
                    shell.Commands.AddCommand(connCmd);
                    runspace.Open();
                    // The connect output is not read; the next invocation in the same shell relies
                    // on this connection having been made.
                    Collection<PSObject> results = shell.Invoke();
                    // Clearing the queue keeps Connect-MsolService from running a second time
                    // along with the script.
                    shell.Commands.Clear();
                    // Outputs only the Name of domains flagged IsInitial, one string per domain.
                    shell.AddScript(" Get-MsolDomain | Where-Object{$_.IsInitial -eq \"True\"} | select -exp Name");
                    results = shell.Invoke();
                    Utility.DebugLog("GetAdminPortalByPowerShell commands invoked", true);
                    // Exactly one result is required; zero or several leave strInitialDomain null,
                    // and null is returned below.
                    if (results.Count == 1)
                    {
                        strInitialDomain = results[0].ToString();
                    }
                }
            }
            // Returning null lets the admin methods keep the caller's URL instead of failing.
            if (string.IsNullOrEmpty(strInitialDomain))
            {
                Utility.DebugLog("GetAdminPortalByPowerShell PowerShell initial domain is empty", true);
                return null; // Don't want to fail here
            }
            else
            {
                Utility.DebugLog("GetAdminPortalByPowerShell PowerShell initial domain is " + strInitialDomain, true);
                string fullUrl = null;
                // Example: an initial domain abc.x.y gives pos 3 and the label abc, so the host
                // becomes abc-admin under sharepoint.com. A name with no dot, or one that starts
                // with a dot, gives pos -1 or 0, and null is returned.
                int pos = strInitialDomain.IndexOf('.');
                if (pos > 0)
                {
                    string subDomainLabel = strInitialDomain.Substring(0, pos);
                    fullUrl = "https://" + subDomainLabel + "-admin.sharepoint.com";
                }
                return fullUrl;
            }
        }

        /// <summary>
        /// Runs one ExecuteQuery round trip and returns true on success. An IOException or
        /// WebException that the shared utility still allows to retry is swallowed and false is
        /// returned, leaving the caller to decide whether to call again. Responses 401 and 403 are
        /// rethrown at once, and any other exception type passes through unchanged.
        /// </summary>
        internal bool ExecuteQuery(ClientContext _ctx)
        {
            try
            {
                _ctx.ExecuteQuery();
                // Sets the shared utility's Success flag, as the other helpers here do when their
                // call succeeds.
                utility.Success = true;
                
                return true;
            }
            catch (IOException ex)
            {
                // try again -- our retry logic here will throw an exception after the max amount of attempts that we attempt.
                if (utility.RetryAttemptExceeded(ex, true))
                throw;
            }
            catch (WebException ex)
            {
                // The 401/403 check runs on every WebException. Those codes are thrown at once with
                // no retry.
                if (IsAuthorizationFailure(ex.Message))
                    throw;

                // Only non-authorization web errors reach the retry check.
                if (utility.RetryAttemptExceeded(ex, true))
                    throw;
            }

            // Reached only when a retry is still allowed.
            return false;
        }

        /// <summary>
        /// Decides from the text of the exception message: true when it contains either status
        /// phrase exactly as written here.
        /// </summary>
        private bool IsAuthorizationFailure(string errMsg)
        {
            return (errMsg.Contains("(401) Unauthorized") || errMsg.Contains("(403) Forbidden"));
        }

        /// <summary>
        /// Builds two selector lambdas of the form w =&gt; (object)w.Property for the named public
        /// properties of T and returns them in a two-element array, in argument order.
        /// </summary>
        internal Expression<Func<T, object>>[] ExecuteQueryTEST<T>(ClientContext ctx, T web, string propertyName1, string propertyName2) where T : ClientObject
        {
            bool success = false;
            int retryCnt = 0;
            int waitTime = Constants.waitTime;

            while (!success)
            {
                try
                {
					var param = Expression.Parameter(typeof(T), "w");
                    // GetProperty returns null for an unknown name and Expression.Property then
                    // throws; that exception is not a WebException, so the last catch rethrows it
                    // to the caller.
                    var prop1 = Expression.Property(param, typeof(T).GetProperty(propertyName1));
                    var prop2 = Expression.Property(param, typeof(T).GetProperty(propertyName2));
					
					
                    // Converting to object boxes value-type properties, so both selectors fit
                    // Func<T, object>.
                    var body1 = Expression.Convert(prop1, typeof(object));
                    var body2 = Expression.Convert(prop2, typeof(object));
                    var selector1 = Expression.Lambda<Func<T, object>>(body1, param);
                    var selector2 = Expression.Lambda<Func<T, object>>(body2, param);


					
					 Expression<Func<T, object>>[] returnExpr = new List<Expression<Func<T, object>>>() {
                            selector1,
                            selector2
                        }.ToArray();
                    success = true;
                    
                    return returnExpr;
                }
                catch (WebException ex)
                {
                    retryCnt++;

                    // Sleeps for waitTime and reports whether retryCnt has reached the limit; the
                    // wait then grows by Constants.waitTime for the next pass.
                    bool retryLimitReached = RetryExecuteQuery(ex, retryCnt, waitTime);

                    waitTime = waitTime + Constants.waitTime;

                    success = false;

                    if (retryLimitReached)
                    {
                        break;
                    }
                }

                catch (Exception)
                {
                    throw;
                }
            }

            // Reached only when the retry limit breaks the loop.
            return null;
        }

        internal void ExecuteTestQuery<T>(Dictionary<T, T> dictionary, ClientContext _ctx) where T : ClientObject
        {
            foreach (T key in dictionary.Keys)
            {
                var item = dictionary[key] as IEnumerable<T>;

                foreach (var subItem in item)
                {
                    var subSubItem = key as ICollection<T>;
                }
            }
        }

        /// <summary>
        /// Reports whether currentRetryNo has reached Constants.retryCount and records the error
        /// when it has; it sleeps currentWaitTime in both cases before returning. Example: with a
        /// limit of 3, calls 1 and 2 return false, and call 3 records the error and returns true
        /// after its sleep.
        /// </summary>
        internal bool RetryExecuteQuery(Exception ex, int currentRetryNo, int currentWaitTime)
        {
            bool retryLimitReached = false;

            if (currentRetryNo >= Constants.retryCount)
            {
                utility.RecordError("Failed to connect to the SharePoint. Exceeded the maximum number of retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, "Err_Connect", Constants.retryCount.ToString());

                retryLimitReached = true;
            }

            System.Threading.Thread.Sleep(currentWaitTime);

            return retryLimitReached;
        }


        /// <summary>
        /// Sends webRequest and reads the whole body as text. With CheckForSuccess on, a body that
        /// contains neither marker becomes a plain Exception carrying the body, which the catch
        /// records and rethrows. IOException and WebException are rethrown only after the shared
        /// retry limit; until then they are swallowed and whatever response holds is returned, the
        /// empty string if the failure came before reading.
        /// </summary>
        internal string GetResponse(HttpWebRequest webRequest, string errorMsg, string generalExceptionKey, string generalExceptionVal, bool CheckForSuccess = true)
        {
            string response = string.Empty;

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                    {
                        response = sr.ReadToEnd();
                    }
                }

                webRequest = null;


                // Either marker counts as success; with CheckForSuccess off, any body is accepted.
                if (CheckForSuccess && response.IndexOf("message=successfully") < 0 && response.IndexOf("msg=Save Conflict") < 0)
                    throw new Exception(response);


                utility.Success = true;
            }
            catch (Exception ex)
            {
                // Network errors go through the retry check; every other error, including a failed
                // marker check, is recorded and rethrown at once.
                if (ex is WebException || ex is System.IO.IOException)
                {
                    if (utility.RetryAttemptExceeded(ex, recordError:true))
                    {
                        utility.RecordError(errorMsg + " after the max retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, "Err_Web_doc_Rmv", generalExceptionVal);
                        throw;
                    }
                }
                else
                {
                    utility.RecordError(errorMsg, ex.Message, ex.StackTrace, "Err_Web_doc_Rmv", generalExceptionVal);
                    throw;
                }
            }

            return response;
        }

        /// <summary>
        /// Same flow as the other GetResponse, except that when network retries run out the error
        /// is recorded with the parallel key and value arrays instead of a single key.
        /// </summary>
        internal string GetResponse(HttpWebRequest webRequest, string errorMsg, string generalExceptionKey, string generalExceptionVal, string[] resourcefileWebExceptionKeys, string[] resourceValues, bool CheckForSuccess = true)
        {
            string response = string.Empty;

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                    {
                        response = sr.ReadToEnd();
                    }
                }

                webRequest = null;


                if (CheckForSuccess && response.IndexOf("message=successfully") < 0 && response.IndexOf("msg=Save Conflict") < 0)
                    throw new Exception(response);


                utility.Success = true;
            }
            catch (Exception ex)
            {
                if (ex is WebException || ex is System.IO.IOException)
                {
                    if (utility.RetryAttemptExceeded(ex, recordError:true))
                    {
                        utility.RecordError(errorMsg + " after the max retry attempt: " + Constants.retryCount, ex.Message, ex.StackTrace, resourcefileWebExceptionKeys, resourceValues);
                        throw;
                    }
                }
                else
                {
                    utility.RecordError(errorMsg, ex.Message, ex.StackTrace, "Err_Web_doc_Rmv", generalExceptionVal);
                    throw;
                }
            }

            return response;
        }

        /// <summary>
        /// Reads the whole response body into a byte array. Any IOException or WebException is
        /// replaced by a new WebException with message AttemptRetry and status ConnectFailure, so
        /// the caller sees one retryable error type. Other exceptions pass through, and no retry
        /// check is done here.
        /// </summary>
        internal byte[] GetResponseByte(HttpWebRequest webRequest)
        {
            byte[] responseByte = null;

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The body is copied as it is, so binary content keeps its bytes.
                        webResponse.GetResponseStream().CopyTo(memoryStream);
                        responseByte = memoryStream.ToArray();
                    }
                }

                utility.Success = true;
            }
            catch (IOException)
            {
                throw new WebException("AttemptRetry", WebExceptionStatus.ConnectFailure);
            }
            catch (WebException)
            {
                throw new WebException("AttemptRetry", WebExceptionStatus.ConnectFailure);
            }

            return responseByte;
        }

        /// <summary>
        /// Records the error with the key and value arrays and rethrows once the shared retry limit
        /// is reached; before that the failure is swallowed and null is returned. Exceptions other
        /// than IOException and WebException are rethrown without being recorded.
        /// </summary>
        internal byte[] GetResponseByte(HttpWebRequest webRequest, string errorMsg, string generalExceptionKey, string generalExceptionVal, string[] resourcefileWebExceptionKeys, string[] resourceValues)
        {
            byte[] responseByte = null;

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        webResponse.GetResponseStream().CopyTo(memoryStream);
                        responseByte = memoryStream.ToArray();
                    }
                }

                utility.Success = true;
            }
            catch (Exception ex)
            {
                if (ex is WebException || ex is System.IO.IOException)
                {
                    if (utility.RetryAttemptExceeded(ex, recordError: true))
                    {
                        utility.RecordError(errorMsg, ex.Message, ex.StackTrace, resourcefileWebExceptionKeys, resourceValues);
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            return responseByte;
        }

        /// <summary>
        /// Asks the context's SharePointOnlineCredentials for the cookie of targetSite. If the
        /// context holds some other credential type, the cast throws InvalidCastException, which no
        /// catch here handles.
        /// </summary>
        internal string GetAuthenticationCookie(ClientContext _ctx, Uri targetSite)
        {
            string authenticationCookie = string.Empty;

            try
            {
                SharePointOnlineCredentials credentials = (SharePointOnlineCredentials) _ctx.Credentials;

                authenticationCookie = credentials.GetAuthenticationCookie(targetSite);

                // An empty cookie is thrown as a WebException that the WebException catch below
                // handles, so it counts as one retry attempt; if more attempts remain, the empty
                // string is returned.
                if (String.IsNullOrEmpty(authenticationCookie))
                    throw new WebException("AttemptRetry", WebExceptionStatus.ConnectFailure);
            }
            catch (IOException ex)
            {
                if (utility.RetryAttemptExceeded(ex, true))
                    throw;
            }
            catch (WebException ex)
            {
                if (utility.RetryAttemptExceeded(ex, recordError:true))
                    throw;
            }

            return authenticationCookie;
        }

        /* Downloads the file through OpenBinaryDirect. The request and stream timeouts are raised for the
         * duration of the download and the previous request timeout is restored afterwards.
         */
		internal byte[] OpenBinaryDirect(ClientContext _ctx, string serverRelativeUrl, bool skipErrorFiles = false)
        {
            byte[] fileByte = null;

			// Saved so the finally block can restore it whether the download succeeds, is
			// swallowed for a retry, or throws.
			int preTimeout = _ctx.RequestTimeout;

			try {
				_ctx.RequestTimeout = Constants.largeFileWaitTime;
				var fileInfo = Microsoft.SharePoint.Client.File.OpenBinaryDirect(_ctx, serverRelativeUrl);
				// Stream timeouts are set only when the stream supports them; setting them on
				// other streams throws InvalidOperationException.
				if(fileInfo.Stream.CanTimeout) {
					fileInfo.Stream.WriteTimeout = Constants.largeFileWaitTime;
					fileInfo.Stream.ReadTimeout = Constants.largeFileWaitTime;
				}

				// Copies in 16 KB chunks until Read returns 0 at the end of the stream.
				byte[] buffer = new byte[16384];

				using(MemoryStream memoryStream = new MemoryStream()) {
					int read;
					while((read = fileInfo.Stream.Read(buffer, 0, buffer.Length)) > 0) {
						memoryStream.Write(buffer, 0, read);
					}
					fileByte = memoryStream.ToArray();
				}
				fileInfo.Stream.Close();
				utility.Success = true;
			} catch(IOException ex) {
				// If more attempts remain, the failure is swallowed and null is returned.
				if(utility.RetryAttemptExceeded(ex, recordError: true)) {
					Utility.DebugLog("OpenBinaryDirect:: Failed " + serverRelativeUrl + " " + ex.Message + ex.StackTrace, true);
					throw;
				}
			} catch(WebException ex) {
				// This WebException passes recordError false to the retry check, unlike the IOException
				// branch above, so giving up here records no Err_Connect error of the utility's own.
				if(utility.RetryAttemptExceeded(ex, recordError: false)) {
					Utility.DebugLog("OpenBinaryDirect:: Failed " + serverRelativeUrl + " " + ex.Message + ex.StackTrace, true);
					// With skipErrorFiles, a download that has used up its retries is marked as a
					// success and null is returned, so the caller moves on without the file.
					if(skipErrorFiles) {
						utility.Success = true;
					} else {
						throw;
					}
				}
			} finally {
				_ctx.RequestTimeout = preTimeout;
            }

            return fileByte;
        }

        /// <summary>
        /// Fetches a document by sending a form-encoded POST to the site's author.dll endpoint,
        /// authenticated by the given cookie, and streams it into a new, uniquely named folder
        /// under tempFileLoc. Returns the full path of the saved file. Once that path is known, a
        /// failure removes the folder, and the error is rethrown only when the shared retry limit
        /// is reached.
        /// </summary>
        internal String DownloadAndSaveFile(ClientContext ctx, string authCookieValue, string serviceName, string documentName, string fileName, string tempFileLoc)
        {
            String filePath = string.Empty;

            try
            {
                // Only the authority of the web URL is used, as the cookie's domain.
                Uri targetSite = new Uri(ctx.Web.Url);

                string authorDllUrl = ctx.Url + "/_vti_bin/_vti_aut/author.dll";

                // The method value and both names are encoded by Utility.GetEncodedString before
                // they go into the form body.
                string method = Utility.GetEncodedString("get document:15.0.0.4455");
                serviceName = Utility.GetEncodedString(serviceName); 
                // The first character has to be "/" for a valid URL minus the site sub portion of the URL
                if (documentName.StartsWith("/"))
                {
                    // Example: /Shared/a.docx becomes Shared/a.docx before encoding.
                    documentName = documentName.Substring(1);
                }
                documentName = Utility.GetEncodedString(documentName);
                String expandWebPartPages = "false";
                String force = "true";
                String get_option = "none";
                String doc_version = String.Empty;
                String timeout = "0";
                String old_theme_html = "true";

                // Build request
                string postData =
                    string.Format("method={0}&service%5fname={1}&document%5fname={2}&old%5ftheme%5fhtml={3}&force={4}&get%5foption={5}&doc%5fversion={6}&timeout={7}&expandWebPartPages={8}",
                    method, serviceName, documentName, old_theme_html, force, get_option, doc_version, timeout, expandWebPartPages);

                // Authentication relies on the cookie added below, since default credentials are
                // turned off for this request.
                HttpWebRequest webRequest = WebRequest.Create(authorDllUrl) as HttpWebRequest;
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-vermeer-urlencoded";
                webRequest.Headers["X-Vermeer-Content-Type"] = "application/x-vermeer-urlencoded";
                webRequest.UserAgent = "MSFrontPage/15.0";
                webRequest.UseDefaultCredentials = false;
                webRequest.Accept = "auth/sicily";
                webRequest.Headers["MIME-Version"] = "1.0";
                webRequest.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "T";
                webRequest.Headers["Accept-encoding"] = "gzip, deflate";
                webRequest.Headers["Cache-Control"] = "no-cache";

                // Setting Cookie
                webRequest.CookieContainer = new CookieContainer();
                // The cookie is scoped to the target site's authority with an empty path.
                webRequest.CookieContainer.Add(new Cookie("SPOIDCRL", authCookieValue.TrimStart("SPOIDCRL=".ToCharArray()), string.Empty, targetSite.Authority));
                webRequest.KeepAlive = true;

                // A new GUID folder keeps repeated downloads of the same fileName from overwriting
                // each other.
                DirectoryInfo directoryInfo = Directory.CreateDirectory(Path.Combine(tempFileLoc, Guid.NewGuid().ToString()));
                // The body has to be written and its stream closed before GetResponse is called on
                // the same request.
                using (var requestStream = webRequest.GetRequestStream())
                {
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    requestStream.Write(data, 0, data.Length);

                    requestStream.Close();

                    // From here on filePath is set, so a later failure makes the catch delete the
                    // GUID folder.
                    filePath = Path.Combine(directoryInfo.FullName, fileName);

                    // OpenWrite does not truncate an existing file, but the folder is new, so the
                    // file starts out empty.
                    using (var localFileStream = System.IO.File.OpenWrite(filePath))
                    {
                        using (var serverFileStream = webRequest.GetResponse().GetResponseStream())
                        {
                            byte[] buffer = new byte[16384];
                            bool markerFound = false;
                            int bytesRead;

                            while ((bytesRead = serverFileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (!markerFound)
                                {
                                    // Only the first chunk that holds the marker is searched. The
                                    // author.dll response puts an HTML status block in front of
                                    // the raw document bytes, and everything up to the closing tag
                                    // is dropped. Only the bytes read are decoded, one character
                                    // per byte, so a position in the text is the same byte here.
                                    string str = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                                    int pos = str.IndexOf("</html>");
                                    if (pos > -1)
                                    {
                                        // The seven characters of "</html>" are skipped, and the
                                        // line break after it, LF or CRLF.
                                        pos = pos + 7;
                                        // Example: if the marker starts at byte 113 of a
                                        // 16384-byte chunk and is followed by CR LF, pos moves
                                        // from 113 + 7 = 120 to 122, and the 16262 bytes from 122
                                        // onward are written. The bound checks keep pos inside the
                                        // bytes read.
                                        if (pos < bytesRead && buffer[pos] == '\r')
                                            pos++;
                                        if (pos < bytesRead && buffer[pos] == '\n')
                                            pos++;
                                        localFileStream.Write(buffer, pos, bytesRead - pos);
                                        markerFound = true;
                                    }
                                }
                                else
                                {
                                    // After the marker has been found, every chunk is copied
                                    // whole.
                                    localFileStream.Write(buffer, 0, bytesRead);
                                }
                            }
                        }
                    }
                }

                utility.Success = true;
            }
            catch (Exception ex)
            {
                // Removes the folder that holds filePath, which is the GUID folder created above.
                if (!string.IsNullOrEmpty(filePath))
                    Utility.DeleteFolder(Path.GetDirectoryName(filePath), true);

                if (utility.RetryAttemptExceeded(ex, recordError:true))
                    throw;
            }

            return filePath;
        }

        /// <summary>
        /// Uploads mStream to serverRelativeUrl, overwriting an existing file only when
        /// overwriteIfExists is set. IOException and WebException are rethrown only after the
        /// shared retry limit; before that the method returns normally even though nothing was
        /// uploaded. Other exceptions pass through.
        /// </summary>
        internal void SaveBinaryDirect(ClientContext _ctx, string serverRelativeUrl, MemoryStream mStream, bool overwriteIfExists)
        {
            try
            {
                Microsoft.SharePoint.Client.File.SaveBinaryDirect(_ctx, serverRelativeUrl, mStream, overwriteIfExists);
                utility.Success = true;
            }
            catch (IOException ex)
            {
                if (utility.RetryAttemptExceeded(ex, true))
                    throw;
            }
            catch (WebException ex)
            {
                if (utility.RetryAttemptExceeded(ex, true))
                    throw;
            }
        }

        /// <summary>
        /// Returns the email addresses of the Company Administrator role members or, when
        /// targetSiteUrl is given, only those that also appear among the site's user login names.
        /// Returns null when the role has no members. The ref adminSiteUrl is updated as in
        /// ConnectToSharePointAdmin when the PowerShell lookup finds a portal.
        /// </summary>
        internal string[] GetAllowedUsers(ref string adminSiteUrl, string userName, string password, string domain, string targetSiteUrl) // targetSiteUrl account for cases when we need to know if a particular user has rights to read a specific site
        {
            Utility.DebugLog("GetAllowedUsers admin " + adminSiteUrl + " domain " + domain + " target " + targetSiteUrl, true);

            string adminTargetUrl = adminSiteUrl;
            if (!string.IsNullOrEmpty(domain) && !domain.Contains("onmicrosoft.com"))
            {
                string newTargetUrl = GetAdminPortalByPowerShell(userName, password);
                // As on the admin connect path, a lookup that finds nothing keeps the caller's admin URL.
                if (!string.IsNullOrEmpty(newTargetUrl))
                {
                    adminTargetUrl = newTargetUrl;
                    adminSiteUrl = adminTargetUrl;
                }
            }

            Utility ut = new Utility();
            ut.ResetRetryVariables();
            SetExecPolicy();
            SecureString passWord = Utility.ConvertToSecureString(password);
            PSCredential credential = new PSCredential(userName, passWord);
            RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
            // The SharePoint Online snap-in is added to the configuration only when a site is to
            // be checked, since only that path runs its cmdlets.
            if ( targetSiteUrl != null && targetSiteUrl.Length > 0 )
            {
                PSSnapInException snapInException = null;
                runspaceConfiguration.AddPSSnapIn("Microsoft.Online.SharePoint.PowerShell", out snapInException);
            }
            // Create Runspace using default RunspaceConfiguration
            using (Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration))
            {
                using (PowerShell shell = PowerShell.Create())
                {
                    // Here the runspace is opened before any command is queued; either order works
                    // as long as it is open before Invoke.
                    shell.Runspace = runspace;
                    // Open Runspace
                    runspace.Open();

                    Command connCmd = new Command("Connect-MsolService");
                    connCmd.Parameters.Add("Credential", credential);
                    shell.Commands.AddCommand(connCmd);

                    Collection<PSObject> results = shell.Invoke();

                    shell.Commands.Clear();
                    // Outputs each role member's EmailAddress as one string.
                    shell.AddScript(" Get-MsolRole -RoleName \"Company Administrator\" | ForEach-Object {Get-MsolRoleMember -RoleObjectId $_.ObjectId} | select -exp EmailAddress");

                    results = shell.Invoke();

                    shell.Commands.Clear();

                    // No administrators means null rather than an empty array, and the site check
                    // is skipped.
                    if (results.Count <= 0)
                    {
                        return null;
                    }

                    string[] tenantAllowedUsers = new string[results.Count];
                    // Iterate through the results.  
                    // The results is a collection of the base type PSObject
                    for (int i = 0; i < results.Count; i++)
                    {
                        tenantAllowedUsers[i] = results[i].ToString();
                    }

                    if (targetSiteUrl != null && targetSiteUrl.Length > 0)
                    {
                        // Connects to the admin URL worked out above, which differs from the one
                        // passed in when the lookup succeeded.
                        Command connSpoCmd = new Command("Connect-SPOService");
                        connSpoCmd.Parameters.Add("Credential", credential);
                        connSpoCmd.Parameters.Add("Url", adminTargetUrl);
                        shell.Commands.AddCommand(connSpoCmd);
                        shell.Invoke();

                        shell.Commands.Clear();
                        // The two commands form one pipeline, so only the LoginName strings come
                        // back.
                        shell.AddCommand("Get-SPOUser").AddParameter("Site", targetSiteUrl);
                        shell.AddCommand("Select-Object").AddParameter("ExpandProperty", "LoginName");

                        Collection<PSObject> siteUsers = shell.Invoke();

                        shell.Commands.Clear();

                        // An empty site user list falls back to the tenant administrators.
                        if (siteUsers.Count <= 0)
                        {
                            return tenantAllowedUsers;
                        }

                        // Two passes: the first sizes the array and the second fills it in site
                        // order, using exact, case-sensitive string equality. Example:
                        // administrators a, b, c and site users b, d, a give a count of 2 and the
                        // result b, a. A login name listed twice among the site users appears
                        // twice.
                        int siteAllowedCount = 0;
                        for (int x = 0; x < siteUsers.Count; x++)
                        {
                            if (tenantAllowedUsers.Contains((siteUsers[x]).ToString()))
                                siteAllowedCount++;
                        }
                        string[] siteAllowedUsers = new string[siteAllowedCount];
                        siteAllowedCount = 0;
                        for (int y = 0; y < siteUsers.Count; y++)
                        {
                            if (tenantAllowedUsers.Contains((siteUsers[y]).ToString()))
                                siteAllowedUsers[siteAllowedCount++] = (siteUsers[y]).ToString();
                        }
                        return siteAllowedUsers;
                    }

                    return tenantAllowedUsers;
                }
            }
        }

        /// <summary>
        /// Disposes each context field that is non-null; the fields keep their references
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (ctx != null)
                ctx.Dispose();
            if (adminCtx != null)
                adminCtx.Dispose();
            if (liveCtx != null)
                liveCtx.Dispose();
        }
    }
}
