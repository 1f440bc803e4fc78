using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Windows;
using System.Threading;
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Diagnostics;

namespace CalmeFen
{
    /// <summary>
    /// 
    /// handles communication with the remote backend server for sending/recieving information over HTTP 
    /// 
    /// </summary>
    public class BackendWebClient
    {
        #region Delegates and Events

        /// <summary>
        /// Fired multiple times by a download to indicate that the download has progressed; used to display status bars
        /// </summary>
        /// <param name="url"></param>The URL being downloaded
        /// <param name="bytesRecieved"></param>Number of bytes that have been downloaded
        /// <param name="bytesTotal"></param>Number of bytes to download
        /// <param name="averageSpeed"></param>The average speed of the download
        /// <param name="userState"></param>Optional data provided by the user
        public delegate void DownloadProgress(string url, long bytesRecieved, long bytesTotal, double averageSpeed, object userState);

        /// <summary>
        /// Called to indicate that login has finished
        /// </summary>
        /// <param name="bSuccess">Whether the login was successfull</param>
        public delegate void LoginFinished(bool bSuccess);
        /// <summary>
        /// Called to indicate that authentication has started
        /// </summary>
        public delegate void LoginStarting();
        /// <summary>
        /// Called to indicate that the current user account has logged out
        /// </summary>
        /// <param name="bSuccess">Whether the logout was successfull</param>
        public delegate void LogoutFinished(bool bSuccess);

        /// <summary>
        /// Fired; when a file is about to be downloaded onto the disk.
        /// </summary>
        /// <remarks>
        /// 
        /// This delegate must be returned a stream which the web client can write the downloading data into.
        /// If a null stream is returned then the request will be aborted.
        /// All time consuming work in this callback is done in the worker thread of the HTTP request
        /// 
        /// </remarks>
        /// <param name="url">The URL being downloaded</param>
        /// <param name="error">
        /// If the file could not be downloaded this will be an exception indicating the error,
        /// otherwise it will be null.
        /// Exceptions are auto wrapped into a <see cref="System.Exception"/> object. 
        /// </param>
        /// <param name="userState">The optional user state object supplied to the request</param>
        public delegate Stream RequestGotResponse(string url, Exception error, object userState);

        /// <summary>
        /// Called to indicate that data has been recieved from the download 
        /// </summary>
        /// <param name="url">The URL related to the webrequest</param>
        /// <param name="bytesRecieved">How many bytes have been recieved thusfar</param>
        /// <param name="bytesTotal">How many bytes are expected to be the full size of the file</param>
        /// <param name="userState">The optional user state object supplied to the initial request</param>
        public delegate void RequestReadProgress(string url, long bytesRecieved, long bytesTotal, object userState);

        /// <summary>
        /// Called to indicate that a request has finished.
        /// This will be called on all requests.
        /// </summary>
        /// <param name="url">The URL related to this webrequest</param>
        /// <param name="error">If the request could not be completed; this will not be null</param>
        /// <param name="userState">The optional user state object supplied to the request</param>
        public delegate void RequestReadComplete(string url, Exception error, object userState);


        /// <summary>
        /// Fired when login is starting
        /// </summary>
        public event LoginStarting LoginStartingEvent;
        /// <summary>
        /// Fired when login is finished
        /// </summary>
        public event LoginFinished LoginFinishedEvent;
        /// <summary>
        /// Fired when logout is finished
        /// </summary>
        public event LogoutFinished LogoutFinishedEvent;

        #endregion

        /// <summary>
        /// Stores extra read data; used internally to handle requests and send responses to callbacks
        /// </summary>
        private class RequestState
        {
            /// <summary>
            /// The web request being performed
            /// </summary>
            public WebRequest Request { get; private set; }
            /// <summary>
            /// Storage for the response of the request
            /// </summary>
            public WebResponse response;
            /// <summary>
            /// Storage for the optional user state
            /// </summary>
            public object userState;
            /// <summary>
            /// Stores the buffer used to transfer data between web stream and local disk
            /// </summary>
            public byte[] buffer = new byte[10 * 1024]; // 10kb
            /// <summary>
            /// Output stream being written to
            /// </summary>
            public Stream outputStream;
            /// <summary>
            /// Total bytes read currently
            /// </summary>
            public long totalBytesRead;

            /// <summary>
            /// Storage for the handler called when a response is received
            /// </summary>
            public BackendWebClient.RequestGotResponse gotResponseHandler;
            /// <summary>
            /// Storage for the handler called when reading makes progress
            /// </summary>
            public BackendWebClient.RequestReadProgress readProgressHandler;
            /// <summary>
            /// Storage for the handler called when reading is complete
            /// </summary>
            public BackendWebClient.RequestReadComplete readCompleteHandler;

            /// <summary>
            /// The async operation used to post callbacks to the thread that created this state
            /// </summary>
            public readonly AsyncOperation m_asyncOp;

            /// <summary>
            /// Create an instance of this state object using the supplied webrequest
            /// </summary>
            /// <param name="req">The request related to this state object</param>
            public RequestState(WebRequest req)
            {
                Request = req;

                // The current thread is kept as the user state so WebRequestResponseCallback can
                // tell whether it already runs on the creating thread. Post marshals callbacks to
                // the synchronization context captured here, so a request started on the UI thread
                // gets its callbacks there.
                m_asyncOp = AsyncOperationManager.CreateOperation(Thread.CurrentThread);
            }
        }

        /// <summary>
        /// Stores custom data used by the package broker system
        /// </summary>
        private class PackageDownloadData
        {
            /// <summary>
            /// Storage for the local filename the completed package is saved to
            /// </summary>
            public string filename;
            /// <summary>
            /// Storage for the optional custom user state variable
            /// </summary>
            public object userState;
            /// <summary>
            /// Storage for the memory containing the broker response from the remote server
            /// </summary>
            public MemoryStream brokerResponseStream;
            /// <summary>
            /// Storage for the progress handler to call upon file receiving progress
            /// </summary>
            public DownloadProgress progressHandler;
            /// <summary>
            /// Storage for the completion handler to call upon file completion
            /// </summary>
            public RequestReadComplete completeHandler;
        }
        /// <summary>
        /// Stores custom data used by the file downloader
        /// </summary>
        private class FileDownloadData
        {
            /// <summary>
            /// Storage for local file to save data to.
            /// </summary>
            public string filename;
            /// <summary>
            /// Storage for the optional custom user state variable
            /// </summary>
            public object userState;
            /// <summary>
            /// Storage for the file on disk to save data to.
            /// </summary>
            public FileStream filestream;
            
            /// <summary>
            /// Storage for the progress handler to call upon file receiving progress
            /// </summary>
            public DownloadProgress progressHandler;
            /// <summary>
            /// Storage for the completion handler to call upon file completion
            /// </summary>
            public RequestReadComplete completeHandler;

            /// <summary>
            /// Stores the last retrieved number of bytes read
            /// </summary>
            public long lastBytesRead;
            /// <summary>
            /// Stores the current download speed
            /// </summary>
            public double averageSpeed;
            /// <summary>
            /// Stores the stopwatch used to calculate the average speed
            /// </summary>
            public Stopwatch averageSpeedStopwatch;

            public FileDownloadData()
            {
                averageSpeedStopwatch = new Stopwatch();
                averageSpeedStopwatch.Start();
            }
        }

        private string m_domain;
        /// <summary>
        /// The backend server domain, always ending with a slash
        /// </summary>
        public string Domain {
            get { return m_domain; }
            // Backslashes become slashes and one trailing slash is added, so "host\api" becomes
            // "host/api/" and names like "authenticate.php" can be appended directly. A null
            // domain throws here.
            private set { m_domain = value.Replace('\\', '/'); if (!m_domain.EndsWith("/")) m_domain += "/"; }
        }
        
        /// <summary>
        /// Allows us to maintain state between requests such as login data
        /// </summary>
        private readonly CookieContainer m_cookies;
        private string CookieFilePath { get; set; }

        /// <summary>
        /// Create a web client to use to communicate with the backend server
        /// </summary>
        /// <param name="domain"></param>The backend server domain for this web client
        public BackendWebClient(string domain)
        {
            Domain = domain;

            // Cookies persist per user in this file between runs. Shutdown writes it and the
            // constructor reads it back.
            CookieFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Torrelix Productions\Launcher", "cookiedata");
            if (File.Exists(CookieFilePath))
            {
                try
                {
                    CookieContainer loadedCookies = new CookieContainer();
                    foreach (string line in File.ReadAllLines(CookieFilePath))
                    {
                        // Each line holds the seven tab-separated fields written by Shutdown:
                        // name, value, domain, path, expiry ticks, secure, http-only. The text
                        // fields are URI-escaped, so a tab inside a value cannot split the line.
                        string[] parts = line.Split('\t');
                        // Lines with fewer fields are skipped rather than failing the whole file.
                        if (parts.Length < 7)
                            continue;
                        // The Cookie constructor takes path before domain, hence index 3 before
                        // index 2.
                        Cookie cookie = new Cookie(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[3]), Uri.UnescapeDataString(parts[2]));
                        cookie.Expires = new DateTime(long.Parse(parts[4]));
                        cookie.Secure = bool.Parse(parts[5]);
                        cookie.HttpOnly = bool.Parse(parts[6]);
                        loadedCookies.Add(cookie);
                    }
                    // This is assigned only after every line has parsed. Any parse error leaves
                    // m_cookies null, and the empty container below is used instead of a partly
                    // loaded one.
                    m_cookies = loadedCookies;

                    // This must come after the assignment above, because the validation request
                    // attaches m_cookies. Only a cookie matching Domain triggers validation.
                    CookieCollection cookies = m_cookies.GetCookies(new Uri(Domain));
                    if (cookies.Count > 0)
                    {
                        // This runs inside the constructor, before any caller can subscribe, so
                        // LoginStartingEvent has no handler at this point. LoginFinishedEvent
                        // reaches whoever has subscribed by the time the response arrives.
                        ValidateLogin();
                    }
                }
                catch (Exception) { /* guard against old or broken cookie files */ }
            }
            if (m_cookies == null)
                m_cookies = new CookieContainer();
        }
        /// <summary>
        /// Called when shutting down the application to clean up IO
        /// </summary>
        public void Shutdown()
        {
            try
            {
                List<string> lines = new List<string>();
                // Only cookies sent for Domain are saved. Expired cookies, including those expired
                // by Logout, are not returned and so are dropped from the file.
                foreach (Cookie cookie in m_cookies.GetCookies(new Uri(Domain)))
                {
                    lines.Add(string.Join("\t",
                        Uri.EscapeDataString(cookie.Name),
                        Uri.EscapeDataString(cookie.Value),
                        Uri.EscapeDataString(cookie.Domain),
                        Uri.EscapeDataString(cookie.Path),
                        cookie.Expires.Ticks.ToString(),
                        cookie.Secure.ToString(),
                        cookie.HttpOnly.ToString()));
                }
                // The folder may not exist yet on first run.
                Directory.CreateDirectory(Path.GetDirectoryName(CookieFilePath));
                File.WriteAllLines(CookieFilePath, lines);
            }
            catch (Exception) { /* gracefully fail silently */ }
        }

        #region Login

        /// <summary>
        /// Will attempt to authenticate using the remote server with the supplied username and password
        /// This will fire LoginStartEvent when the routine starts and LoginFinshedEvent when it finishes 
        /// </summary>
        /// <param name="username">The username to login with</param>
        /// <param name="password">The password to login with</param>
        public void Login(string username, string password)
        {
            // ensure we aren't already logging in, and aren't in offline mode
            lock (this)
            {
                // The check and the switch to LOGIN_STATUS_AUTHENTICATING happen under one lock,
                // so two concurrent calls cannot both start a request.
                if (App.Instance.InOfflineMode
                    || App.Instance.LoginStatus == Localisation.LOGIN_STATUS_AUTHENTICATING) return;
                App.Instance.LoginStatus = Localisation.LOGIN_STATUS_AUTHENTICATING;
            }

            if (LoginStartingEvent != null) LoginStartingEvent();

            // "&" is replaced first, because otherwise the "&" in entities added by the later
            // replacements would be escaped again. For example, "a!&" becomes "a&#33;&amp;".
            password = password.Replace("&", "&amp;");
            password = password.Replace("\\", "&#092;");
            password = password.Replace("!", "&#33;");
            password = password.Replace("$", "&#036;");
            password = password.Replace("\"", "&quot;");
            password = password.Replace("<", "&lt;");
            password = password.Replace(">", "&gt;");
            password = password.Replace("'", "&#39;");
            // create login request
            IPSConnect.LoginRequest request = new IPSConnect.LoginRequest();
            request.IDType = "username";
            request.ID = username;
            // The MD5 is taken over the escaped text, so changing any replacement above changes
            // the value sent for the same password.
            request.PasswordMD5 = Utilities.MD5Hash(password);
            password = null; // erase password from memory as much as we can
            // create HTTP webrequest to validate login via ips create account broker
            MemoryStream ms = null;
            // A null state means the connection failed and LoginComplete(false) has already run.
            RequestState state = CreateLoginRequestState(request.ToString());
            if (state == null)
                return;
            // On error this reports the failure and returns null. WebRequestResponseCallback then
            // skips readCompleteHandler because a got-response handler exists, so the failure is
            // reported once.
            state.gotResponseHandler = delegate(string url, Exception error, object userState)
            {
                if (error != null)
                {
                    LoginComplete(false);
                    return null;
                }
                // The stream is captured by both handlers, and readCompleteHandler reads it back
                // from position 0.
                ms = new MemoryStream();
                return ms;
            };
            state.readCompleteHandler = delegate(string url, Exception error, object userState)
            {
                if (error != null)
                {
                    LoginComplete(false);
                }
                else
                {
                    try
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(IPSConnect.LoginResponseExt));
                        ms.Position = 0;
                        IPSConnect.LoginResponseExt response = ser.ReadObject(ms) as IPSConnect.LoginResponseExt;
                        // Only the exact status "SUCCESS" logs in. Any other status, or a body
                        // that cannot be parsed, ends as a failed login.
                        if (response != null && response.Status == "SUCCESS")
                        {
                            UserAccount account = new UserAccount();
                            account.ID = response.ID;
                            account.Username = response.Username;
                            account.DisplayName = response.DisplayName;
                            account.EmailAddress = response.Email;
                            account.IsTester = response.IsTester;
                            account.IsStaffMember = response.IsStaff;
                            LoginComplete(true, account);
                            return;
                        }
                    }
                    catch (Exception e) { Utilities.LogError(new Exception("Failed to parse login response, error: ", e)); }
                    LoginComplete(false);
                }
                if (ms != null)
                    ms.Close();
            };
            BeginWebRequest(state);
        }
        /// <summary>
        /// Will attempt to validate the current user account using a cookie in the event of not knowing the password.
        /// This will fire LoginStartEvent when the routine starts and LoginFinshedEvent when it finishes 
        /// </summary>
        public void ValidateLogin()
        {
            // ensure we aren't already logging in, and aren't in offline mode
            lock (this)
            {
                if (App.Instance.InOfflineMode
                    || App.Instance.LoginStatus == Localisation.LOGIN_STATUS_AUTHENTICATING) return;
                App.Instance.LoginStatus = Localisation.LOGIN_STATUS_AUTHENTICATING;
            }

            if (LoginStartingEvent != null) LoginStartingEvent();

            // create login request where params are empty to hint at using cookies instead
            IPSConnect.ValidateLoginRequest request = new IPSConnect.ValidateLoginRequest();
            // create HTTP webrequest to validate login via ips create account broker
            MemoryStream ms = null;
            RequestState state = CreateLoginRequestState(request.ToString());
            if (state == null)
                return;
            state.gotResponseHandler = delegate(string url, Exception error, object userState)
            {
                if (error != null)
                {
                    LoginComplete(false);
                    return null;
                }
                ms = new MemoryStream();
                return ms;
            };
            state.readCompleteHandler = delegate(string url, Exception error, object userState)
            {
                if (error != null)
                {
                    LoginComplete(false);
                    return;
                }
                try
                {
                    try
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(IPSConnect.ValidateLoginResponseExt));
                        ms.Position = 0;
                        IPSConnect.ValidateLoginResponseExt response = ser.ReadObject(ms) as IPSConnect.ValidateLoginResponseExt;
                        if (response != null && response.Status == "SUCCESS")
                        {
                            UserAccount account = new UserAccount();
                            account.ID = response.ID;
                            account.Username = response.Username;
                            account.DisplayName = response.DisplayName;
                            account.EmailAddress = response.Email;
                            account.IsTester = response.IsTester;
                            account.IsStaffMember = response.IsStaff;
                            LoginComplete(true, account);
                            return;
                        }
                        else LoginComplete(false);
                    }
                    catch (Exception e)
                    {
                        Utilities.LogError(e);
                        LoginComplete(false);
                    }
                }
                finally
                {
                    // The memory stream is closed on every path, including the successful return
                    // above.
                    if (ms != null)
                        ms.Close();
                    ms = null;
                }
            };
            BeginWebRequest(state);
        }
        /// <summary>
        /// Creates the request state for a login body sent to authenticate.php. The body is sent here,
        /// so an unreachable server fails before any callback: the login is then finished as failed
        /// and null is returned.
        /// </summary>
        /// <param name="body">The form body of the login request</param>
        private RequestState CreateLoginRequestState(string body)
        {
            try
            {
                return new RequestState(CreateWebRequest(Domain + "authenticate.php", Encoding.UTF8.GetBytes(body), "application/x-www-form-urlencoded", "UTF-8"));
            }
            catch (Exception)
            {
                LoginComplete(false);
                return null;
            }
        }
        /// <summary>
        /// Called to finish off a login routine
        /// </summary>
        /// <param name="bSuccess">Whether the login was successfull</param>
        /// <param name="account">The user account to use</param>
        private void LoginComplete(bool bSuccess, UserAccount account = null)
        {
            // store account data in the app - we logged in okay, so this is the user object!
            if (bSuccess)
            {
                // Every outcome replaces LOGIN_STATUS_AUTHENTICATING, which lets the next Login or
                // ValidateLogin through. On success the account must not be null, since its
                // DisplayName is read.
                App.Instance.User = account;
                App.Instance.LoginStatus = string.Format(Localisation.LOGIN_STATUS_LOGGEDIN, App.Instance.User.DisplayName);
            }
            else App.Instance.LoginStatus = Localisation.LOGIN_STATUS_FAILED;
            if (LoginFinishedEvent != null) LoginFinishedEvent(bSuccess);
        }
        /// <summary>
        /// Will logout the current user account
        /// </summary>
        public void Logout()
        {
            lock (this)
            {
                // Only the check is locked. Logging out while offline or with no user does nothing
                // and raises no event.
                if (App.Instance.InOfflineMode || App.Instance.User == null)
                    return;
            }
            App.Instance.User = null;
            App.Instance.LoginStatus = Localisation.LOGIN_STATUS_NOTLOGGEDIN;

            // invalidate all cookies
            CookieCollection cookies = m_cookies.GetCookies(new Uri(Domain));
            foreach (Cookie cookie in cookies)
                cookie.Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1));

            if (LogoutFinishedEvent != null) LogoutFinishedEvent(true);
        }

        #endregion
        #region Common file downloads (auto handles login check & broker downloads)

        /// <summary>
        /// Starts a request to download the latest version of the launcher
        /// </summary>
        /// <param name="version">The version of the current launcher (required for latest package)</param>
        /// <param name="localFile">The file to save the downloaded data to</param>
        /// <param name="completeHandler">Handler to respond to when the download has completed</param>
        /// <param name="progressHandler">Handler to respond to when the download is making progress</param>
        /// <param name="userState">Optional data to keep in a state variable for the handlers to access</param>
        public void DownloadLauncherUpdate(Version version, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            args.Add(new KeyValuePair<string, string>("type", "launcher"));
            args.Add(new KeyValuePair<string, string>("launcher_version", version.ToString()));
            DownloadPackage(localFile, args, completeHandler, progressHandler, userState);
        }
        /// <summary>
        /// Starts a request to download a specific resource package
        /// </summary>
        /// <param name="resource">The resource to download from the remote backend</param>
        /// <param name="localFile">The file to save the downloaded data to</param>
        /// <param name="completeHandler">Handler to respond to when the download has completed</param>
        /// <param name="progressHandler">Handler to respond to when the download is making progress</param>
        /// <param name="userState">Optional data to keep in a state variable for the handlers to access</param>
        public void DownloadResource(string resource, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            args.Add(new KeyValuePair<string, string>("type", "resource"));
            args.Add(new KeyValuePair<string, string>("package", resource));
            DownloadPackage(localFile, args, completeHandler, progressHandler, userState);
        }
        /// <summary>
        /// Starts a request to download the supplied game package
        /// </summary>
        /// <param name="package">The package to download from remote backend for this game</param>
        /// <param name="gameVersion">The game version this package will be for</param>
        /// <param name="localFile">The file to save the downloaded data to</param>
        /// <param name="completeHandler">Handler to respond to when the download has completed</param>
        /// <param name="progressHandler">Handler to respond to when the download is making progress</param>
        /// <param name="userState">Optional data to keep in a state variable for the handlers to access</param>
        public void DownloadGamePackage(string package, GameVersion gameVersion, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            args.Add(new KeyValuePair<string, string>("type", "game"));
            args.Add(new KeyValuePair<string, string>("package", package));
            args.Add(new KeyValuePair<string, string>("game_id", gameVersion.Game.ID));
            args.Add(new KeyValuePair<string, string>("game_version", gameVersion.Version.ToString()));
            DownloadPackage(localFile, args, completeHandler, progressHandler, userState);
        }
        /// <summary>
        /// Starts a request to download the supplied dependency package
        /// </summary>
        /// <param name="file">The dependency package to download</param>
        /// <param name="localFile">The file to save the downloaded data to</param>
        /// <param name="completeHandler">Handler to respond to when the download has completed</param>
        /// <param name="progressHandler">Handler to respond to when the download is making progress</param>
        /// <param name="userState">Optional data to keep in a state variable for the handlers to access</param>
        public void DownloadDependency(string file, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            args.Add(new KeyValuePair<string, string>("type", "dependency"));
            args.Add(new KeyValuePair<string, string>("package", file));
            DownloadPackage(localFile, args, completeHandler, progressHandler, userState);
        }

        /// <summary>
        /// Will download a package from the remote backend server
        /// </summary>
        /// <param name="localFile">The local file to save the downloaded file to</param>
        /// <param name="postParams">The extra parameters to send to the remote package broker server</param>
        /// <param name="completeHandler">The handler to call when downloading is complete</param>
        /// <param name="progressHandler">The optional handler to call when downloading the file is making progress; used for updating progress bars</param>
        /// <param name="userState">The optional state used to pass to the two handlers</param>
        protected void DownloadPackage(string localFile, List<KeyValuePair<string, string>> postParams, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            // At least one pair is required, because the trailing "&" is cut off below and an
            // empty string would give Substring a negative length.
            if (postParams == null || postParams.Count < 1)
                throw new ArgumentException("Cannot be null or empty", "postParams");

            string postData = "";
            foreach (KeyValuePair<string, string> param in postParams)
                postData += string.Concat(param.Key, "=", param.Value, "&");
            // Pairs are joined as "key=value&" and the final "&" is dropped, so type=resource and
            // package=x give "type=resource&package=x". Keys and values are sent as given.
            byte[] postBytes = Encoding.UTF8.GetBytes(postData.Substring(0, postData.Length - 1));

            PackageDownloadData dlData = new PackageDownloadData();
            dlData.filename = localFile;
            dlData.userState = userState;
            dlData.completeHandler = completeHandler;
            dlData.progressHandler = progressHandler;
            // The broker's reply is buffered in memory and parsed once the request completes. No
            // got-response handler is set, so this stream is the output.
            dlData.brokerResponseStream = new MemoryStream(512);

            // Unlike login, a connection failure here throws to the caller of DownloadPackage
            // instead of reaching completeHandler.
            RequestState state = new RequestState(CreateWebRequest(Domain + "packageBroker.php", postBytes, "application/x-www-form-urlencoded", "UTF-8"));
            state.readCompleteHandler = DownloadPackageCompleteCallback;
            state.outputStream = dlData.brokerResponseStream;
            state.userState = dlData;
            BeginWebRequest(state);
        }
        /// <summary>
        /// Called when the HTTP request for the package broker is complete.
        /// This validates the response and starts another HTTP request for the download package itself.
        /// </summary>
        /// <param name="url">The URL related to the webrequest</param>
        /// <param name="error">If the request could not be completed; this will not be null</param>
        /// <param name="userState">The optional user state object supplied to the initial request</param>
        private void DownloadPackageCompleteCallback(string url, Exception error, object userState)
        {
            PackageDownloadData dlData = userState as PackageDownloadData;
            if (dlData != null)
            {
                try
                {
                    // Rethrowing sends request errors through the same catch as parse errors, so
                    // completeHandler sees both.
                    if (error != null)
                        throw error;

                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PackageBrokerResponse));
                    dlData.brokerResponseStream.Position = 0;
                    PackageBrokerResponse response = ser.ReadObject(dlData.brokerResponseStream) as PackageBrokerResponse;
                    // A Success of 1 starts a second request against the mirror using the download
                    // key. The broker stream is not needed after this and is closed in finally.
                    if (response != null && response.Success == 1)
                        DownloadFile(response.MirrorURL, "download.php?downloadkey=" + response.DownloadKey, dlData.filename, dlData.completeHandler, dlData.progressHandler, dlData.userState);
                    else
                        dlData.completeHandler("", new Exception("Failed to get download key from broker"), dlData.userState);
                }
                catch (Exception e)
                {
                    // Failures are reported with an empty url, since no file URL is known at this
                    // stage.
                    dlData.completeHandler("", e, dlData.userState);
                    Utilities.LogError(e);
                }
                finally
                {
                    dlData.brokerResponseStream.Close();
                }
            }
        }

        #endregion

        #region Generic Downloads

        /// <summary>
        /// Start downloading a file from the remote domain server 
        /// </summary>
        /// <param name="remoteFile">The file to download from the remote server</param>
        /// <param name="localFile">The local file to save recieved data to</param>
        /// <param name="completeHandler">The handler to call when downloading is complete</param>
        /// <param name="progressHandler">The optional handler to call when downloading the file is making progress; used for updating progress bars</param>
        /// <param name="userState">The optional state used to pass to the two handlers</param>
        public void DownloadFile(string remoteFile, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            DownloadFile(Domain, remoteFile, localFile, completeHandler, progressHandler, userState);
        }
        /// <summary>
        /// Start downloading a file from the specified domain
        /// </summary>
        /// <param name="domain">The remote domain to download from; mirrors, backups, etc</param>
        /// <param name="remoteFile">The file to download from the remote server</param>
        /// <param name="localFile">The local file to save recieved data to</param>
        /// <param name="completeHandler">The handler to call when downloading is complete</param>
        /// <param name="progressHandler">The optional handler to call when downloading the file is making progress; used for updating progress bars</param>
        /// <param name="userState">The optional state used to pass to the two handlers</param>
        public void DownloadFile(string domain, string remoteFile, string localFile, RequestReadComplete completeHandler, DownloadProgress progressHandler = null, object userState = null)
        {
            // Unlike Domain, a trailing backslash is kept as is.
            if (!domain.EndsWith("/") && !domain.EndsWith("\\"))
                domain += "/";

            FileDownloadData fileData = new FileDownloadData();
            fileData.filename = localFile;
            fileData.userState = userState;
            fileData.completeHandler = completeHandler;
            fileData.progressHandler = progressHandler;

            // Nothing is sent until BeginWebRequest, so network errors arrive through the
            // callbacks set below.
            RequestState state = new RequestState(CreateWebRequest(domain + remoteFile, "GET", "text/plain", "UTF-8"));
            state.gotResponseHandler = DownloadFileGotResponseCallback;
            // Without a progress handler, no progress callbacks are posted at all.
            if (progressHandler != null)
                state.readProgressHandler = DownloadFileProgressCallback;
            state.readCompleteHandler = DownloadFileCompleteCallback;
            state.userState = fileData; 
            BeginWebRequest(state);
        }
        /// <summary>
        /// This function is required by generic downloads to setup the output stream for the download.
        /// The local output file is created here when the server starts sending data.
        /// </summary>
        /// <param name="url">The URL related to the webrequest</param>
        /// <param name="error">If the request could not be completed; this will not be null</param>
        /// <param name="userState">The optional user state object supplied to the initial request</param>
        /// <returns></returns>
        private Stream DownloadFileGotResponseCallback(string url, Exception error, object userState)
        {
            FileDownloadData fileData = userState as FileDownloadData;
            if (fileData != null)
            {
                if (error != null)
                {
                    // The error reaches completeHandler here. The completion callback is then
                    // skipped because this got-response handler exists, so the error is reported
                    // once.
                    if (fileData.completeHandler != null)
                        fileData.completeHandler(url, error, fileData.userState);
                    return null;
                }
                try
                {
                    // The file is created only after the server has answered without error, so a
                    // failed request leaves no empty file. An existing file is truncated.
                    Directory.CreateDirectory(Path.GetDirectoryName(fileData.filename));
                    fileData.filestream = File.Open(fileData.filename, FileMode.Create);
                    return fileData.filestream;
                }
                catch (Exception e)
                {
                    if (fileData.completeHandler != null)
                        fileData.completeHandler(url, e, fileData.userState);
                    // the request still completes without a stream, which must not be reported as a success
                    fileData.completeHandler = null;
                }
            }
            return null;
        }
        /// <summary>
        /// This function is required by generic downloads to relay progress information back to the user supplied handlers.
        /// The average download speed is recalculated at most every 100 milliseconds.
        /// </summary>
        /// <param name="url">The URL related to the webrequest</param>
        /// <param name="bytesRead">How many bytes have been recieved thusfar</param>
        /// <param name="bytesTotal">How many bytes are expected to be the full size of the file</param>
        /// <param name="userState">The optional user state object supplied to the initial request</param>
        private void DownloadFileProgressCallback(string url, long bytesRead, long bytesTotal, object userState)
        {
            FileDownloadData fileData = userState as FileDownloadData;
            if (fileData != null && fileData.progressHandler != null)
            {
                // The speed is sampled at most every 100 ms, and calls in between report the
                // previous average.
                if (fileData.averageSpeedStopwatch.ElapsedMilliseconds > 100)
                {
                    // This gives bytes per second since the last sample: 51200 new bytes over 200
                    // ms gives 256000. The stopwatch starts when the download data is created, so
                    // the first sample also counts connection time.
                    double calculatedSpeed = Convert.ToDouble(bytesRead - fileData.lastBytesRead) / (Convert.ToDouble(fileData.averageSpeedStopwatch.ElapsedMilliseconds) / 1000.0);
                    fileData.averageSpeedStopwatch.Restart();
                    fileData.lastBytesRead = bytesRead;

                    // While the average is zero, the sample replaces it. Later samples go through
                    // ExponentialMovingAverageStep with a factor of 0.1.
                    if (fileData.averageSpeed == 0)
                        fileData.averageSpeed = calculatedSpeed;
                    else fileData.averageSpeed = Utilities.ExponentialMovingAverageStep(calculatedSpeed, fileData.averageSpeed, 0.1f);
                }

                fileData.progressHandler(url, bytesRead, bytesTotal, fileData.averageSpeed, fileData.userState);
            }
        }
        /// <summary>
        /// This function is required by generic downloads to finish downloads, meaning closing tidying up and calling the user specified complete with a nice callback
        /// </summary>
        /// <param name="url">The URL related to the webrequest</param>
        /// <param name="error">If the request could not be completed; this will not be null</param>
        /// <param name="userState">The optional user state object supplied to the initial request</param>
        private void DownloadFileCompleteCallback(string url, Exception error, object userState)
        {
            FileDownloadData fileData = userState as FileDownloadData;
            if (fileData != null)
            {
                // The file is closed before the user handler runs. filestream is null if the file
                // was never created.
                if (fileData.filestream != null)
                    fileData.filestream.Close();
                // completeHandler is null when file creation failed, because that error was
                // already reported.
                if (fileData.completeHandler != null)
                    fileData.completeHandler(url, error, fileData.userState);
            }
        }

        #endregion

        #region Web Requests

        /// <summary>
        /// Given a destional URI, creates a GET web request object suitable for using as a JSON request
        /// </summary>
        /// <param name="uri">The uri of to create the web request for</param>
        /// <param name="method">The accessor method to use</param>
        /// <param name="contentType">The content type for the request</param>
        /// <param name="encoding">The encoding expected from the request string</param>
        /// <returns>A WebRequest object with default setup applied (user agent, cookies, etc)</returns>
        private WebRequest CreateWebRequest(string uri, string method = "GET", string contentType = "text/plain", string encoding = "UTF-8")
        {
            WebRequest req = WebRequest.Create(uri);
            req.Method = method.ToUpper();
            // Responses are neither read from nor stored in the cache, so each login and broker
            // request reaches the server.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            req.ContentType = string.Concat(contentType, "; charset=", encoding);

            HttpWebRequest httpReq = req as HttpWebRequest;
            if (httpReq != null)
            {
                httpReq.UserAgent = "CalmeFen_" + App.Version.ToString();
                // One container shared by all requests carries login cookies into broker and
                // download requests and collects any cookies the server sets.
                httpReq.CookieContainer = m_cookies;
            }

            return req;
        }
        /// <summary>
        /// Given a destional URI, creates a POST web request object suitable for using as a JSON request
        /// </summary>
        /// <param name="uri">The uri of to create the web request for</param>
        /// <param name="postData">The data to attach to the post request</param>
        /// <param name="contentType">The content type for the request</param>
        /// <param name="encoding">The encoding expected from the request string</param>
        /// <returns>A WebRequest object with default setup applied (user agent, cookies, etc)</returns>
        private WebRequest CreateWebRequest(string uri, byte[] postData, string contentType = "application/x-www-form-urlencoded", string encoding = "UTF-8")
        {
            WebRequest req = CreateWebRequest(uri, "POST", contentType, encoding);
            // Opening the request stream connects on the calling thread, so an unreachable server
            // throws here, before any request state or callback exists.
            Stream dataStream = req.GetRequestStream();
            dataStream.Write(postData, 0, postData.Length);
            dataStream.Close();
            return req;
        }
        
        /// <summary>
        /// Given a webrequest object, starts the request off from (what appears to the user to be) the client thread
        /// </summary>
        /// <param name="state">The state object used to track this request</param>
        private void BeginWebRequest(RequestState state)
        {
            // BeginGetResponse is issued from a pool thread, so any synchronous setup it performs
            // does not block the caller. Callbacks still return through the state's
            // AsyncOperation.
            ThreadPool.QueueUserWorkItem(delegate(Object o)
            {
                state.Request.BeginGetResponse(new AsyncCallback(WebRequestResponseCallback), state);
            });
        }
        /// <summary>
        /// Threaded callback for when a webrequest response was recieved; handles calling delegates to inform what to do exactly
        /// </summary>
        /// <param name="ar">The result of the operation for this callback</param>
        private void WebRequestResponseCallback(IAsyncResult ar)
        {
            RequestState state = ar.AsyncState as RequestState;
            if (state != null)
            {
                try
                {
                    WebResponse response = state.Request.EndGetResponse(ar);
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    Exception error = null;
                    // Any status other than 200, such as 204 or 206, becomes an error here. It is
                    // passed to the got-response handler, and the body is not read.
                    if (httpResponse != null && httpResponse.StatusCode != HttpStatusCode.OK)
                        error = new Exception("Web request failed with status code " + httpResponse.StatusCode.ToString());

                    if (state.gotResponseHandler != null)
                    {
                        // run the handler on the thread that created the request and wait for its stream
                        Stream stream = null;
                        // Posting to the creating thread and then waiting for it would deadlock if
                        // this callback already runs on that thread, so in that case the handler
                        // is called directly. The thread was stored as the operation's user state
                        // for this check.
                        if (!(state.m_asyncOp.UserSuppliedState is Thread && (Thread)state.m_asyncOp.UserSuppliedState == Thread.CurrentThread))
                        {
                            AutoResetEvent waitHandle = new AutoResetEvent(false);
                            state.m_asyncOp.Post(delegate(object arg)
                            {
                                stream = state.gotResponseHandler(state.Request.RequestUri.ToString(), error, state.userState);
                                waitHandle.Set();
                            }, null);
                            // This I/O thread is blocked until the handler has returned its
                            // stream, so outputStream is set before the first read is started
                            // below.
                            waitHandle.WaitOne();
                        }
                        else stream = state.gotResponseHandler(state.Request.RequestUri.ToString(), error, state.userState);

                        if (stream != null)
                            state.outputStream = stream;
                    }

                    if (error == null)
                    {
                        state.response = response;
                        if (state.outputStream != null)
                            response.GetResponseStream().BeginRead(state.buffer, 0, state.buffer.Length, new AsyncCallback(WebRequestReadCallback), state);
                        else
                        {
                            // A null stream from the got-response handler ends the request here
                            // and reports completion with no error. A handler that returns null
                            // must therefore report its own failure first.
                            response.Close();
                            state.m_asyncOp.Post(delegate(object arg)
                            { state.readCompleteHandler(state.Request.RequestUri.ToString(), null, state.userState); }, null);
                        }
                    }
                    else
                    {
                        response.Close();
                        // without a got-response handler nothing else reports the error
                        if (state.gotResponseHandler == null) state.m_asyncOp.Post(delegate(object arg)
                        { state.readCompleteHandler(state.Request.RequestUri.ToString(), error, state.userState); }, null);
                    }
                }
                catch (Exception ex)
                {
                    // Closing the response carried by a WebException releases its connection.
                    // Every failure in this method, including one thrown by a handler, is reported
                    // through readCompleteHandler when one is set.
                    WebException webException = ex as WebException;
                    if (webException != null && webException.Response != null)
                        webException.Response.Close();
                    if (state.readCompleteHandler != null) state.m_asyncOp.Post(delegate(object arg)
                    { state.readCompleteHandler(state.Request.RequestUri.ToString(), ex, state.userState); }, null);
                }
            }
        }
        /// <summary>
        /// Threaded callback for when a read progress was partially recieved; handles calling delegates to inform what to do exactly
        /// </summary>
        /// <param name="ar">The result of the operation for this callback</param>
        private void WebRequestReadCallback(IAsyncResult ar)
        {
            RequestState state = ar.AsyncState as RequestState;
            if (state != null)
            {
                try
                {
                    int bytesRead = state.response.GetResponseStream().EndRead(ar);
                    state.totalBytesRead += bytesRead;

                    // A zero-byte read marks the end of the body. Only then is completion
                    // reported, with a null error.
                    if (bytesRead == 0)
                    {
                        state.response.Close();
                        if (state.readCompleteHandler != null)
                            state.m_asyncOp.Post(delegate(object arg) { state.readCompleteHandler(state.Request.RequestUri.ToString(), null, state.userState); }, null);
                    }
                    else
                    {
                        // The buffer is written out before the next BeginRead because that read
                        // reuses the same buffer and would overwrite data not yet written.
                        state.outputStream.Write(state.buffer, 0, bytesRead);
                        state.response.GetResponseStream().BeginRead(state.buffer, 0, state.buffer.Length, new AsyncCallback(WebRequestReadCallback), state);
                        // The progress callback runs later on the creating thread and reads
                        // totalBytesRead at that time, so it may report more bytes than were
                        // counted when it was posted. ContentLength is -1 when the server sends no
                        // length.
                        if (state.readProgressHandler != null)
                            state.m_asyncOp.Post(delegate(object arg) { state.readProgressHandler(state.Request.RequestUri.ToString(), state.totalBytesRead, state.response.ContentLength, state.userState); }, null);
                    }
                }
                catch (Exception ex) 
                {
                    // A failed read or write closes the response and reports the exception as
                    // completion. No further read is started, so completion is reported once.
                    state.response.Close();
                    if (state.readCompleteHandler != null)
                        state.m_asyncOp.Post(delegate(object arg) { state.readCompleteHandler(state.Request.RequestUri.ToString(), ex, state.userState); }, null);
                }
            }
        }

        #endregion
    }


}
