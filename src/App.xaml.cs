using System;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Windows;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using System.Windows.Controls;

namespace CalmeFen
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application, INotifyPropertyChanged
	{
        /// <summary>
        /// Null when the running Application is not an App.
        /// </summary>
        public static App Instance { get { return Current as App; } }
        public static System.Version Version { get; private set; }
        public static String Directory { get; private set; }
        public static String FileName { get; private set; }

        /// <summary>
        /// Runs before the App constructor creates the web client. The resolver is hooked first, so
        /// later code can load assemblies embedded in the exe.
        /// </summary>
        static App()
        {
            // Avoiding any problems in the designer
            if ( DesignerProperties.GetIsInDesignMode(new DependencyObject()) )
            {
                // In the designer nothing below runs, so Directory, FileName and Version stay
                // null.
                return;
            }

            // Support .dll's in the EXE file
            RegisterAppDomainDllLoader();

            // Install our .NET ssl certificate validation callback
            ServicePointManager.ServerCertificateValidationCallback = SSLCertificateValidationCallBack;

            // Try and find the .exe name ;)
            String exeName = Assembly.GetEntryAssembly().Location;
            // Ends with a backslash, e.g. "C:\Launcher\", so file names can be appended directly.
            Directory = Path.GetDirectoryName(exeName) + @"\";
            FileName = Path.GetFileName( exeName );

            // Get the version using the .exe metadata
            FileVersionInfo assemblyInfo = FileVersionInfo.GetVersionInfo( exeName );
            // Throws if FileVersion is missing or is not a dotted version of two to four numbers.
            // An exception here surfaces as TypeInitializationException on any use of App.
            Version = new Version(assemblyInfo.FileVersion);
        }

        // Event Data
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged( String property )
        {
            if ( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( property ) );
            }
        }

        private Boolean m_bInOfflineMode;
        public Boolean InOfflineMode
        {
            get { return m_bInOfflineMode; }
            set
            {
                // The old value is compared before storing, so only an online-to-offline change
                // clears the user and login status.
                if ( !InOfflineMode && value )
                {
                    // We're going offline..
                    User        = null;
                    LoginStatus = Localisation.LOGIN_STATUS_NOTLOGGEDIN;
                }
                m_bInOfflineMode = value;
                NotifyPropertyChanged( "InOfflineMode" );
            }
        }

        private BackendWebClient m_backendWebClient;
        public BackendWebClient BackendWebClient
        {
            get { return m_backendWebClient; }
            set
            {
                m_backendWebClient = value;
                NotifyPropertyChanged( "BackendWebClient" );
            }
        }

        private GameList m_gamesList;
        public GameList GamesList
        {
            get { return m_gamesList; }
            set
            {
                m_gamesList = value;
                NotifyPropertyChanged( "GamesList" );
            }
        }

        private UserAccount m_userAccount;
        public UserAccount User
        {
            get { return m_userAccount; }
            set
            {
                m_userAccount = value;
                NotifyPropertyChanged( "User" );
            }
        }

        private String m_loginStatus = Localisation.LOGIN_STATUS_NOTLOGGEDIN;
        public String LoginStatus
        {
            get { return m_loginStatus; }
            set
            {
                m_loginStatus = value;
                NotifyPropertyChanged( "LoginStatus" );
            }
        }

        // Constructors
        public App()
        {
            // We start in online mode
            InOfflineMode = false;

            // Create the default Web Client
            BackendWebClient = new BackendWebClient( CalmeFen.Properties.Settings.Default.BackendDomain );
        }

        Boolean m_bInitialised;
        public delegate void InitialiseComplete();
        /// <summary>
        /// Only the first call proceeds; later calls log and return without invoking callback.
        /// callback runs through Dispatcher.Invoke on the dispatcher captured at the call, which
        /// blocks the load callback until it returns.
        /// </summary>
        public void Initialise( InitialiseComplete callback )
        {
            // The lock guards the flag, so concurrent first calls cannot both pass.
            lock (this)
            {
                if (m_bInitialised)
                {
                    Utilities.LogError(new Exception("App.Initialise() called multiple times..."));
                    return;
                }
                m_bInitialised = true;
            }

            // Fetch the current dispatcher
            Dispatcher dispatcher = Current.Dispatcher;

            // Load the configuration
            Resource.Load( "games.xml", delegate( bool bSuccess, Resource resource, Object userState )
            {
                // Store the config 
                if ( bSuccess )
                {
                    try
                    {
                        // A failed load or parse leaves GamesList as it was, and callback still
                        // runs below.
                        GamesList = new GameList( resource.ResourceObject as XmlDocument );
                    }
                    catch ( Exception e )
                    {
                        Utilities.LogError( e );
                    }                    
                }

                // Kick the rest of the init..
                dispatcher.Invoke((Action)(() => { callback(); }));
            }, null, !InOfflineMode, null );
        }

        /// <summary>
        /// Afterwards BackendWebClient is null. Anything still calling through
        /// App.Instance.BackendWebClient, such as a running GameVersionInstaller, would throw.
        /// </summary>
        public void Shutdown()
        {
            // Goes offline
            InOfflineMode = true;
            LoginStatus   = Localisation.LOGIN_STATUS_NOTLOGGEDIN;
            User          = null;

            // Kill the backend client
            BackendWebClient.Shutdown();
            BackendWebClient = null;
        }

        protected override void OnExit( ExitEventArgs e )
        {
            // Saves the login cookies before the launcher exits
            Shutdown();
            base.OnExit( e );
        }

        // This allows us to have 1 exe that draws in super helpful dll's ;) ... and we need the dll's to help detect any failures in trying to retrieve
        // resources (loading error message xaml and such ;) )
        private static void RegisterAppDomainDllLoader()
        {
            // Raised only for assemblies that normal probing cannot find. It returns null when no
            // matching resource exists, so the load fails as usual.
            AppDomain.CurrentDomain.AssemblyResolve += delegate( object sender, ResolveEventArgs args )
            {
                // Fetch any required assemblies
                String requestedAssemblyName = new AssemblyName(args.Name).Name + ".dll";

                // Look up the manifest name
                String[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                foreach (String str in resourceNames)
                {
                    // A suffix match where the first hit wins. "Foo.dll" matches a resource named
                    // "CalmeFen.Foo.dll" and would also match "BarFoo.dll".
                    if (str.EndsWith(requestedAssemblyName))
                    {
                        requestedAssemblyName = str;
                        break;
                    }
                }

                // Try and find the requested assembly as an embedded resource in our .exe file
                using ( Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream( requestedAssemblyName ) )
                {
                    if ( resourceStream != null )
                    {
                        byte[] assemblyData = new byte[resourceStream.Length];
                        resourceStream.Read( assemblyData, 0, assemblyData.Length );
                        return Assembly.Load( assemblyData );
                    }
                }
                return null;
            };
        }

        /// <summary>
        /// Set process-wide on ServicePointManager, so it decides every HTTPS connection made
        /// through System.Net in this AppDomain, not only backend ones.
        /// </summary>
        private static Boolean SSLCertificateValidationCallBack
        (
           Object sender,
           X509Certificate certificate,
           X509Chain chain,
           SslPolicyErrors sslPolicyErrors
         )
         {
            // If there are no errors, there is nothing to validate, the connection is valid
            if ( sslPolicyErrors == SslPolicyErrors.None )
            {
               return true;
            }

            // Any chain, name or availability error means the connection is not valid
            return false;
        }
    }
}
