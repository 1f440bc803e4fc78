using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Net.NetworkInformation;

using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace CalmeFen
{
    /// <summary>
    /// Drives one install, patch or repair as a chain of callbacks: manifest, then each package
    /// downloaded in turn, then each extracted in turn, then validation and registry writes. The
    /// chain ends in InstallationCompleted or InstallationFailed, and both set
    /// IsInstallationComplete.
    /// </summary>
    public class GameVersionInstaller : INotifyPropertyChanged
    {
        // Event Data
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged( String property )
        {
            if ( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( property ) );
            }
        }

        /// <summary>
        /// Per-package progress row. ProgressBytes and TotalBytes hold download byte counts first,
        /// then extraction byte counts.
        /// </summary>
        public class GamePackageWrapper : INotifyPropertyChanged
        {
            public enum PackageState
            {
                PACKAGE_PENDING,
                PACKAGE_DOWNLOADING,
                PACKAGE_DOWNLOADED,
                PACKAGE_INSTALLING,
                PACKAGE_INSTALLED,
                PACKAGE_ERROR
            }

            public event PropertyChangedEventHandler PropertyChanged;

            // Properties
            public GamePackage Package { get; set; }

            private long m_progressBytes;
            public long ProgressBytes 
            {
                get { return m_progressBytes; }
                set 
                { 
                    m_progressBytes = value;
                    if ( PropertyChanged != null )
                    {
                        PropertyChanged( this, new PropertyChangedEventArgs( "ProgressBytes" ) );
                    }
                }
            }

            private long m_totalBytes;
            public long TotalBytes 
            {
                get { return m_totalBytes; }
                set 
                { 
                    m_totalBytes = value;
                    if ( PropertyChanged != null )
                    {
                        PropertyChanged( this, new PropertyChangedEventArgs( "TotalBytes" ) );
                    }
                }
            }

            private double m_averageSpeed;
            public double AverageSpeed 
            {
                get { return m_averageSpeed; }
                set
                {
                    m_averageSpeed = value;
                    if ( PropertyChanged != null )
                    {
                        PropertyChanged( this, new PropertyChangedEventArgs( "AverageSpeed" ) );
                    }
                }
            }

            private PackageState m_state;
            public PackageState State
            {
                get { return m_state; }
                set
                {
                    m_state = value;
                    if ( PropertyChanged != null )
                    {
                        PropertyChanged( this, new PropertyChangedEventArgs( "State" ) );
                        // StateString is derived from State, so it is announced with it or bound
                        // text would go stale.
                        PropertyChanged( this, new PropertyChangedEventArgs( "StateString" ) );
                    }
                }
            }

            public string StateString 
            {
                get 
                {
                    if ( State == PackageState.PACKAGE_PENDING )
                    {
                        return "Pending";
                    }
                    else if ( State == PackageState.PACKAGE_DOWNLOADING )
                    {
                        return "Downloading";
                    }
                    else if ( State == PackageState.PACKAGE_DOWNLOADED )
                    {
                        return "Downloaded";
                    }
                    else if ( State == PackageState.PACKAGE_INSTALLING )
                    {
                        return "Installing";
                    }
                    else if ( State == PackageState.PACKAGE_INSTALLED )
                    {
                        return "Installed";
                    }
                    else if ( State == PackageState.PACKAGE_ERROR )
                    {
                        return "Error";
                    }
                    else
                    {
                        return "Unknown State...";
                    }
                }
            }
        }

        public enum InstallType
        {
            INSTALL,
            PATCH,
            REPAIR,
            UNINSTALL
        }

        // Properties
        public GameVersion GameVersion      { get; private set; }
        public InstallType InstallationType { get; private set; }
        public GameVersion PatchFromGameVersion { get; private set; }
        public Game Game { get { return GameVersion.Game; } }
        public ObservableCollection<GamePackageWrapper> PackageDownloads   { get; private set; }
        /// <summary>
        /// Relative to the working directory. For game ID 3 and a version printing as 7 this is
        /// "staging/3/7/".
        /// </summary>
        public String          StagingDirectory { get { return "staging/" + Game.ID + "/" + GameVersion.Version.ToString() + "/"; } }
        public String          InstallDirectory { get; private set; }
        protected GameManifest Manifest         { get; set; }
        protected GameManifest PatchFromManifest { get; set; }
        protected ObservableCollection<GamePackage> RequiredPackages;

        private Boolean m_bIsInstallationComplete;
        public Boolean IsInstallationComplete
        {
            get { return m_bIsInstallationComplete; }
            set
            {
                m_bIsInstallationComplete = value;
                NotifyPropertyChanged( "IsInstallationComplete" );
            }
        }

        private String m_installationError;
        public String InstallationError
        {
            get { return m_installationError; }
            set
            {
                m_installationError = value;
                NotifyPropertyChanged( "InstallationError" );
            }
        }

        public GameVersionInstaller( GameVersion version, GameVersion patchFromVersion = null, String installDir = null )
        {
            // Store the version we want to install
            GameVersion = version;

            // The version to patch from
            PatchFromGameVersion = patchFromVersion;

            // External code can use this to track all ongoing installations
            GameVersionInstallers.Installers.Add( this );

            // Patching applies only when the patch-from version is older. An equal or newer one,
            // or none, falls through to repair or install.
            if ( PatchFromGameVersion != null && PatchFromGameVersion.Version < GameVersion.Version )
            {
                // We're patching up to a version we don't have installed
                InstallationType = InstallType.PATCH;
                // A patch installs into the directory of the version being replaced.
                InstallDirectory = PatchFromGameVersion.InstallDirectory;

                try
                {
                    // Update the state of both game versions
                    GameVersion.CurrentState = GameVersion.State.STATE_UPDATINGTO;
                    PatchFromGameVersion.CurrentState = GameVersion.State.STATE_UPDATINGFROM;
                }
                catch ( Exception e )
                {
                    Utilities.LogError( new Exception( "Failed to set state for gameversion or patchfromgameversion in gameversioninstaller", e ) );
                    // The constructor returns here before PackageDownloads is created, so it stays
                    // null after this failure.
                    InstallationFailed( "Internal state failure" );
                    return;
                }
            }
            else
            {
                // Are we repairing an existing install or is this a fresh install / update?
                InstallationType = GameVersion.IsInstalled ? InstallType.REPAIR : InstallType.INSTALL;
                InstallDirectory = GameVersion.IsInstalled ? GameVersion.InstallDirectory : GameVersion.DefaultInstallDirectory;

                try
                {
                    // Update the state of the game version
                    GameVersion.CurrentState = GameVersion.IsInstalled ? GameVersion.State.STATE_REPAIRING : GameVersion.State.STATE_INSTALLING;
                }
                catch ( Exception e )
                {
                    Utilities.LogError( new Exception( "Failed to set state for gameversion in gameversioninstaller", e ) );
                    // As above, PackageDownloads stays null after this failure.
                    InstallationFailed( "Internal state failure" );
                    return;
                }
            }

            // Create the list of package downloads
            PackageDownloads = new ObservableCollection<GamePackageWrapper>();

            // Delete the target directory if it exists
            if ( Directory.Exists( InstallDirectory ) )
            {
                // Is this for installing a fresh copy of the game or repairing an existing?
                if ( InstallationType == InstallType.INSTALL || InstallationType == InstallType.PATCH )
                {
                    // For PATCH this is the patch-from version's directory, so its files are gone
                    // before any download starts. REPAIR keeps the directory and only overwrites
                    // files that fail validation.
                    try 
                    {
                        // Start with a fresh install directory
                        Directory.Delete( InstallDirectory, true );
                    }
                    catch ( Exception e )
                    {
                        // Something bad happened
                        Utilities.LogError( new Exception( "Unable to erase target directory for an installation", e ) );
                        InstallationFailed( "Failed to clean target directory" );
                        return;
                    }
                }
            }

            // Steps 1: Download the version manifest
            GameManifestDownloader.GetManifest( GameVersion, StagingDirectory, new GameManifestDownloader.GotManifest( ManifestDownloaded ), null );
        }

        /// <summary>
        /// Called back by GameManifestDownloader. Every later step needs Manifest: the package list
        /// and both validation passes.
        /// </summary>
        protected void ManifestDownloaded( GameManifest manifest, Exception error, object userState )
        {
            if ( error != null )
            {
                InstallationFailed( "Failed to download game manifest" );
                return;
            }

            // Track the manifest
            Manifest = manifest;

            // Was this supposed to be used for patching?
            if ( InstallationType == InstallType.PATCH )
            {
                // Yup, now get the manifest for the patch
                GameManifestDownloader.GetManifest( PatchFromGameVersion, StagingDirectory, new GameManifestDownloader.GotManifest( PatchFromManifestDownloaded ), null );
            }
            else if ( InstallationType == InstallType.REPAIR )
            {
                // Repair validates first, so only packages holding failed files are fetched.
                StartRepair();
            }
            else
            {
                // Continue the installation
                StartInstallation();
            }
        }

        protected void PatchFromManifestDownloaded( GameManifest manifest, Exception error, object userState )
        {
            if ( error != null )
            {
                // The install still replaces the patch-from directory, so InstallationCompleted hands
                // the patch-from version over either way.
                Utilities.LogError( new Exception( "Failed to download the manifest for the patch-from version, falling back to a full installation.", error ) );

                // We don't really have enough information to repair the installation, break off into a fresh installation
                InstallationType = InstallType.INSTALL;
            }

            // Track the manifest
            PatchFromManifest = manifest;

            // Continue the installation
            StartInstallation();
        }

        /// <summary>
        /// Requires at least one package, because StartPackageDownload( 0 ) indexes
        /// PackageDownloads directly.
        /// </summary>
        protected void StartInstallation()
        {
            // Now we need to work out what packages we need to download
            RequiredPackages = DetermineRequiredPackages();

            // Create them all in the installation
            foreach ( GamePackage package in RequiredPackages )
            {
                // Add this to the download list
                GamePackageWrapper packageWrapper = new GamePackageWrapper(); 
 
                packageWrapper.Package = package; 
                PackageDownloads.Add( packageWrapper );
            }

            // Start the download of the packages
            StartPackageDownload( 0 );
        }

        /// <summary>
        /// A repair with nothing invalid goes straight to InstallationCompleted, so the registry
        /// entries and paths.ini are not rewritten.
        /// </summary>
        protected void StartRepair()
        {
             // Just check a bunch of installed files
             Manifest.ValidateFiles( InstallDirectory, delegate( List<GameManifest.GameManifestFile> invalidFiles, Exception error, object userState ) 
             {
                 if ( error != null )
                 {
                     InstallationFailed( "Failed to validate the installed files" );
                     return;
                 }

                 // These are the files that failed validation
                 if ( invalidFiles == null || invalidFiles.Count == 0 )
                 {
                     // No need to repair anything, just mark it as installed
                     InstallationCompleted();
                     return;
                 }

                 // Only packages holding an invalid file are listed, and each one extracts just
                 // those files.
                 RequiredPackages = DetermineRequiredPackages( invalidFiles );
                 foreach ( GamePackage package in RequiredPackages )
                 {
                     // Add this to the download list
                     GamePackageWrapper packageWrapper = new GamePackageWrapper(); 

                     packageWrapper.Package = package; 
                     PackageDownloads.Add( packageWrapper );
                 }

                 // Start the download of the packages
                 StartPackageDownload( 0 );
             }, null );
        }

        /// <summary>
        /// Groups manifest files by base package name and version, in the order each package first
        /// appears. Example: files a (core, 5), b (extra, 6), c (core, 5) give core@5 with a and c,
        /// then extra@6 with b. With requiredFiles, Contains uses the file type's equality, so the
        /// list must hold entries that compare equal to those in Manifest.Files.
        /// </summary>
        ObservableCollection<GamePackage> DetermineRequiredPackages( List<GameManifest.GameManifestFile> requiredFiles = null )
        {
            // Create the new list we're alling to create
            ObservableCollection<GamePackage> requiredPackages = new ObservableCollection<GamePackage>();

            // Run through all the files
            foreach ( GameManifest.GameManifestFile file in Manifest.Files )
            { 
                 // OK, do we want all files or only specified files?
                 if ( requiredFiles == null || requiredFiles.Contains( file ) )
                 {
                     // Which package will have this file included?
                     GamePackage basePackage = null;

                     // Do we already have it in the list?
                     foreach ( GamePackage package in requiredPackages )
                     {
                         // A linear search keeps first-appearance order. Its cost grows with files
                         // times packages.
                         if ( ( package.Name == file.BasePackage ) && ( package.GameVersion.Version == file.BasePackageVersion ) )
                         {
                             basePackage = package;
                             break;
                         }
                     }

                     // Nope, not already in the required list, create a new one
                     if ( basePackage == null )
                     {
                         // The new package starts with an empty RequiredFiles list that this loop
                         // fills.
                         basePackage = new GamePackage( file.BasePackage, Game.GetVersion( file.BasePackageVersion ), new List<String>(), null );
                         requiredPackages.Add( basePackage );
                     }

                     // Add the required file
                     basePackage.RequiredFiles.Add( file.Filename );
                 }
            }

            return requiredPackages;
        }

        /// <summary>
        /// Downloads are strictly sequential. The index travels as userState, and
        /// PackageDownloadComplete starts the next one.
        /// </summary>
        private void StartPackageDownload( Int32 index )
        {
            // TotalBytes is a nonzero placeholder until the first progress report supplies the
            // real size.
            GamePackageWrapper package = PackageDownloads[ index ];
            package.State     = GamePackageWrapper.PackageState.PACKAGE_DOWNLOADING;
            package.TotalBytes = 1;
            // This staging path must match the one InstallPackage rebuilds, or extraction opens a
            // missing file. Example: when installing version 7, core.zip from version 5 lands at
            // "staging/<id>/7/5/core.zip" and one from version 7 at "staging/<id>/7/core.zip".
            App.Instance.BackendWebClient.DownloadGamePackage( package.Package.Filename, Game.GetVersion( package.Package.GameVersion.Version ), StagingDirectory + (( package.Package.GameVersion.Version == GameVersion.Version ) ? "" : ( package.Package.GameVersion.Version.ToString() + "/" ) ) + package.Package.Filename, new BackendWebClient.RequestReadComplete( PackageDownloadComplete ), new BackendWebClient.DownloadProgress( PackageDownloadProgress ), index );
        }

        protected void PackageDownloadProgress( string url, long bytesRecieved, long bytesTotal, double averageSpeed, object userState )
        {   
            Int32 index             = ( Int32 )userState;
            GamePackageWrapper package = PackageDownloads[ index ];

             if ( package != null )
             {
                 package.ProgressBytes = bytesRecieved;
                 package.TotalBytes = bytesTotal;
                 package.AverageSpeed = averageSpeed;
             }
        }

        /// <summary>
        /// On error the chain stops: later packages stay Pending and nothing is extracted.
        /// InstallationFailed runs before this package is marked Error. The install directory is
        /// created only after every download succeeds, because INSTALL and PATCH deleted it in the
        /// constructor and extraction writes into it.
        /// </summary>
        protected void PackageDownloadComplete( string url, Exception error, object userState )
        {
            Int32 index         = ( int )userState;
            GamePackageWrapper package = PackageDownloads[ index ];

            // Did the package download OK?
            if ( error != null )
            {
                // Failed, disable this download
                this.InstallationFailed( "Failed to download a required package" );
                package.State = GamePackageWrapper.PackageState.PACKAGE_ERROR;
                return;
            }
            else
            {
                package.State = GamePackageWrapper.PackageState.PACKAGE_DOWNLOADED;
                
                // Package downloaded correctly, just increment the index to point to the package to download
                if ( ++index < PackageDownloads.Count )
                {
                    // Continue the download..
                    StartPackageDownload( index );
                }
                else
                {
                    // Finished downloading, now we need to create the target directory
                    Directory.CreateDirectory( InstallDirectory );

                    // And start installing each downloaded package
                    InstallPackage( 0 );
                }
            }
        }

        /// <summary>
        /// Extracts only the files in RequiredFiles, one package at a time. The counters restart
        /// from the download values.
        /// </summary>
        protected void InstallPackage( int index )
        {
            GamePackageWrapper package = PackageDownloads[ index ];
            package.State         = GamePackageWrapper.PackageState.PACKAGE_INSTALLING;
            
            package.ProgressBytes = 0;
            package.TotalBytes     = 1;

            // Must match the path built in StartPackageDownload.
            string outputPackage = StagingDirectory + (( package.Package.GameVersion.Version == GameVersion.Version ) ? "" : ( package.Package.GameVersion.Version.ToString() + "/" ) ) + package.Package.Filename;

            // Just pull out the specified files
            Utilities.ExtractZip( outputPackage, InstallDirectory, package.Package.RequiredFiles, PackageInstalled, InstallPackageProgress, index );
        }

        protected void InstallPackageProgress( string zipfile, Int32 nCurrentFile, string strCurrentFile, long nCurrentfileBytes, long nCurrentfileTotalBytes, Int32 nTotalFiles, long nExtractedBytes, long nTotalBytes, object userState ) 
        {          
            Int32 index             = ( Int32 )userState; 
            GamePackageWrapper package = PackageDownloads[ index ]; 
 
            if ( package != null ) 
            {
                package.ProgressBytes = nExtractedBytes;
                package.TotalBytes = nTotalBytes;
             }
         }

        /// <summary>
        /// Same chaining as downloads: the next package is extracted only after this one succeeds.
        /// </summary>
        protected void PackageInstalled( string zipfile, string outputDirectory, bool bSuccess, string error, object userState )
        {
            Int32 index             = ( int )userState;
            GamePackageWrapper package = PackageDownloads[ index ];

            if ( !bSuccess )
            {
                // Failed, disable this download
                this.InstallationFailed( "Failed to extract all required files from zip archive" );
                package.State = GamePackageWrapper.PackageState.PACKAGE_ERROR;
                return;
            }
            else
            {
                package.State = GamePackageWrapper.PackageState.PACKAGE_INSTALLED;

                // Package installed correctly, just increment the index to point to the next package to install
                if ( ++index < PackageDownloads.Count )
                {
                    // Continue the installation..
                    InstallPackage( index );
                }
                else
                {
                    // Validate the installation
                    ValidateInstallation();
                }
            }
        }

        /// <summary>
        /// Validates every manifest file, not only the extracted ones, so a repair also checks
        /// untouched files.
        /// </summary>
        protected void ValidateInstallation()
        {
            Manifest.ValidateFiles( InstallDirectory, delegate( List<GameManifest.GameManifestFile> invalidFiles, Exception error, object userState )
            {
                // Did all the files validate OK?
                if ( error == null && ( invalidFiles == null || invalidFiles.Count == 0 ) )
                {
                   // Write all the registry entries and let any external callers know we've finished
                    FinaliseInstallation();
                    return;
                }

                // No?  Right, trigger a fail
                InstallationFailed( "One or more files failed validation" );
           }, null );
        }

        protected void FinaliseInstallation() 
        {
            // Write out the registry entries for the installed version
            String registryPathDir = System.IO.Path.GetFullPath( InstallDirectory );
            // GetFullPath resolves a relative InstallDirectory against the working directory.
            // Trimming turns "C:\Games\X\" into "C:\Games\X", so InstallPath does not get a
            // doubled separator.
            registryPathDir = registryPathDir.TrimEnd(new char[] { '\\', '/' }); // Remove any trailing slashes
            Utilities.WriteRegString( GameVersion.ClientRegistryKey, "InstalledVersion", GameVersion.Version.ToString() );
            Utilities.WriteRegString(GameVersion.ClientRegistryKey, "InstallDir", registryPathDir );
            Utilities.WriteRegString(GameVersion.ClientRegistryKey, "InstallPath", registryPathDir + "\\game.exe");

            // Write out the registry paths.ini file
            WritePathsIni( InstallDirectory, GameVersion );

            // Runs whether or not WritePathsIni succeeded.
            InstallationCompleted();
       }

        /// <summary>
        /// Reached from FinaliseInstallation and from a repair that found nothing invalid.
        /// </summary>
        protected void InstallationCompleted()
        {
            // Update the patchfrom gameversion, also after a patch fell back to a full installation
            if ( PatchFromGameVersion != null && PatchFromGameVersion.CurrentState == GameVersion.State.STATE_UPDATINGFROM )
            {
                // The latest-installed flag and the game's test or release slot move to the new
                // version only if the old one held them.
                if ( PatchFromGameVersion.IsLatestInstalled )
                {
                    // We're taking over the latest installed version for this game...
                    GameVersion.IsLatestInstalled     = true;
                    PatchFromGameVersion.IsLatestInstalled = false;

                    if ( GameVersion.IsTestVersion )
                    {
                        Game.InstalledTest = GameVersion;
                    }
                    else
                    {
                        Game.InstalledRelease = GameVersion;
                    }
                }

                // It's no longer installed...
                PatchFromGameVersion.CurrentState = GameVersion.State.STATE_NOTINSTALLED;
            }

            // Finished with this version...
            GameVersion.CurrentState = GameVersion.State.STATE_INSTALLED;

            // We're done!
            IsInstallationComplete = true;
        }

        /// <summary>
        /// State is restored from IsInstalled, so a version installed beforehand returns to
        /// STATE_INSTALLED. Nothing written to disk is undone here.
        /// </summary>
        protected void InstallationFailed( string reason ) 
        {
            // Restore the state of the version
            GameVersion.CurrentState = GameVersion.IsInstalled ? GameVersion.State.STATE_INSTALLED : GameVersion.State.STATE_NOTINSTALLED;

            // Restore the state of the patch-from version
            if ( PatchFromGameVersion != null )
            {
                PatchFromGameVersion.CurrentState = PatchFromGameVersion.IsInstalled ? GameVersion.State.STATE_INSTALLED : GameVersion.State.STATE_NOTINSTALLED;
            }

            // We're done!
            IsInstallationComplete = true;
            // IsInstallationComplete is raised before this is set, so a handler of that
            // notification still sees the previous value. Success in this class never sets it, so
            // a non-null value after completion marks a failure.
            InstallationError      = reason;
        }

        // We need to write out Paths.ini so RenEx doesn't freak out ;)
        public static Boolean WritePathsIni( String directory, GameVersion gameVersion )
        {
            // Needs an existing data folder under directory. A missing folder or any write error
            // is logged and returns false.
            try
            {
                using ( FileStream fileStream = System.IO.File.OpenWrite( System.IO.Path.Combine( directory, @"data\paths.ini" ) ) )
                {
                    StreamWriter writer = new StreamWriter( fileStream );
                                               
                    writer.WriteLine( "[paths]" );
                    writer.WriteLine( "RegBase=" + "TorreLix" );
                    writer.WriteLine( "RegClient=" + gameVersion.FullClientVersionString );
                    writer.WriteLine( "RegFDS=" + gameVersion.FullServerVersionString );
                    writer.WriteLine( "FileBase=" + "TorreLix" );
                    writer.WriteLine( "FileClient=" + gameVersion.FullClientVersionString );
                    writer.WriteLine( "FileFDS=" + gameVersion.FullServerVersionString );
                    writer.WriteLine( "UseRenFolder=false" );
                    // Close flushes the writer's buffer. Disposing only the FileStream would drop
                    // the buffered lines.
                    writer.Close();
                }

                return true;
            }
            catch ( Exception e )
            {
                Utilities.LogError( e );
                return false;
            }
        }
    }
}
