using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace CalmeFen
{
    /// <summary>
    /// One game of games.xml. Its versions are the Version children of its node, e.g.
    /// &lt;Version version="2.1.2.0" test="true"/&gt;; one without test is a release version.
    /// </summary>
    public class Game : INotifyPropertyChanged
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

        public String ID   { get; private set; }
        public String Name { get; private set; }
        public ObservableCollection<GameVersion> Versions { get; private set; }

        /// <summary>
        /// The versions that are installed right now.
        /// </summary>
        public IEnumerable<GameVersion> InstalledVersions { get { return Versions.Where( v => v.IsInstalled ); } }

        private GameVersion m_installedRelease;
        public GameVersion InstalledRelease
        {
            get { return m_installedRelease; }
            set
            {
                m_installedRelease = value;
                NotifyPropertyChanged( "InstalledRelease" );
            }
        }

        private GameVersion m_installedTest;
        public GameVersion InstalledTest
        {
            get { return m_installedTest; }
            set
            {
                m_installedTest = value;
                NotifyPropertyChanged( "InstalledTest" );
            }
        }

        public Game( String id, String name, XmlNode gameNode )
        {
            ID   = id;
            Name = name;

            Versions = new ObservableCollection<GameVersion>();
            foreach ( XmlNode versionNode in gameNode.SelectNodes( "Version" ) )
            {
                XmlAttribute test = versionNode.Attributes["test"];
                Versions.Add( new GameVersion( this, Version.Parse( versionNode.Attributes["version"].Value ), test != null && Boolean.Parse( test.Value ) ) );
            }

            // Find out what is installed on this machine
            foreach ( GameVersion version in Versions )
            {
                version.EvaluateInstallationState();
            }

            InstalledRelease = LatestInstalled( false );
            InstalledTest    = LatestInstalled( true );
        }

        /// <summary>
        /// The highest installed version of the channel, marked as its latest installed one.
        /// </summary>
        private GameVersion LatestInstalled( Boolean bTestVersion )
        {
            GameVersion latest = InstalledVersions.Where( v => v.IsTestVersion == bTestVersion ).OrderByDescending( v => v.Version ).FirstOrDefault();
            if ( latest != null )
            {
                latest.IsLatestInstalled = true;
            }
            return latest;
        }

        /// <summary>
        /// The version with that number, or null.
        /// </summary>
        public GameVersion GetVersion( Version version )
        {
            return Versions.FirstOrDefault( v => v.Version == version );
        }
    }
}
