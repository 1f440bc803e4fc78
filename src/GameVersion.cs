using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CalmeFen
{
    /// <summary>
    /// One version of a game. An installed version is registered under ClientRegistryKey, where
    /// GameVersionInstaller.FinaliseInstallation writes InstalledVersion, InstallDir and InstallPath.
    /// </summary>
    public class GameVersion : INotifyPropertyChanged
    {
        public enum State
        {
            STATE_NOTINSTALLED,
            STATE_INSTALLED,
            STATE_INSTALLING,
            STATE_REPAIRING,
            STATE_UPDATINGTO,
            STATE_UPDATINGFROM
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

        public Game    Game          { get; private set; }
        public Version Version       { get; private set; }
        public Boolean IsTestVersion { get; private set; }

        /// <summary>
        /// No higher version of the same channel exists in the game.
        /// </summary>
        public Boolean IsLatest { get { return !Game.Versions.Any( v => v.IsTestVersion == IsTestVersion && v.Version > Version ); } }

        private Boolean m_bIsInstalled;
        public Boolean IsInstalled
        {
            get { return m_bIsInstalled; }
            private set
            {
                m_bIsInstalled = value;
                NotifyPropertyChanged( "IsInstalled" );
            }
        }

        private Boolean m_bIsLatestInstalled;
        public Boolean IsLatestInstalled
        {
            get { return m_bIsLatestInstalled; }
            set
            {
                m_bIsLatestInstalled = value;
                NotifyPropertyChanged( "IsLatestInstalled" );
            }
        }

        private String m_installDirectory;
        /// <summary>
        /// Full path ending with a separator, so file names can be appended directly; null when
        /// not installed.
        /// </summary>
        public String InstallDirectory
        {
            get { return m_installDirectory; }
            private set
            {
                m_installDirectory = value;
                NotifyPropertyChanged( "InstallDirectory" );
            }
        }

        /// <summary>
        /// Relative to the working directory, like the installer's StagingDirectory.
        /// </summary>
        public String DefaultInstallDirectory { get { return "games/" + Game.ID + "/" + Version.ToString() + "/"; } }
        public String FullClientVersionString { get { return Game.ID + "_" + Version.ToString(); } }
        public String FullServerVersionString { get { return FullClientVersionString + "_FDS"; } }
        public String ClientRegistryKey       { get { return "HKEY_LOCAL_MACHINE\\Software\\TorreLix\\" + FullClientVersionString; } }
        public String ClientUserRegistryKey   { get { return "HKEY_CURRENT_USER\\Software\\TorreLix\\" + FullClientVersionString; } }

        private State m_currentState;
        /// <summary>
        /// STATE_INSTALLED on a version that wasn't installed reads back what the installer has
        /// registered; STATE_NOTINSTALLED on an installed one removes its registration.
        /// </summary>
        public State CurrentState
        {
            get { return m_currentState; }
            set
            {
                if ( value == State.STATE_INSTALLED && !IsInstalled )
                {
                    EvaluateInstallationState();
                    return;
                }

                if ( value == State.STATE_NOTINSTALLED && IsInstalled )
                {
                    Utilities.DeleteRegistryKey( ClientRegistryKey );
                    IsInstalled = false;
                }

                m_currentState = value;
                NotifyPropertyChanged( "CurrentState" );
            }
        }

        public GameVersion( Game game, Version version, Boolean bTestVersion )
        {
            Game          = game;
            Version       = version;
            IsTestVersion = bTestVersion;
        }

        /// <summary>
        /// Installed when the registry names this version and its install folder exists.
        /// </summary>
        public void EvaluateInstallationState()
        {
            String installDir = Utilities.ReadRegString( ClientRegistryKey, "InstallDir" );

            IsInstalled      = Utilities.ReadRegStringAsVersion( ClientRegistryKey, "InstalledVersion" ) == Version
                               && installDir != null && Directory.Exists( installDir );
            InstallDirectory = IsInstalled ? installDir.TrimEnd( '\\', '/' ) + Path.DirectorySeparatorChar : null;

            m_currentState = IsInstalled ? State.STATE_INSTALLED : State.STATE_NOTINSTALLED;
            NotifyPropertyChanged( "CurrentState" );
        }

        /// <summary>
        /// Starts the installed game.exe in its install folder; does nothing when not installed.
        /// </summary>
        public void Launch( String arguments = null )
        {
            if ( !IsInstalled )
            {
                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo( InstallDirectory + "game.exe", arguments ?? "" );
            startInfo.WorkingDirectory = InstallDirectory;
            startInfo.UseShellExecute  = false;
            Process.Start( startInfo );
        }

        public override String ToString()
        {
            return Version.ToString();
        }
    }
}
