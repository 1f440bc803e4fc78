/*
 * A user control that lists game servers read from a servers.xml resource and lets the player join
 * one with an optional nickname. The nickname is loaded from and saved to the current user's
 * registry key, and each change revalidates it through the Nickname setter. The constructor asks
 * Resource.Load for the XML, and its callback parses the entries into Servers for binding. Join
 * buttons carry a Server in their Tag, which JoinServer turns into launch arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Text.RegularExpressions;

namespace CalmeFen
{
	/// <summary>
	/// Interaction logic for TabServerBrowser.xaml
	/// </summary>
	public partial class TabServerBrowser : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

        public string Nickname {
			get { return m_nickname; }
			set {
				m_nickname = value;
                // Validation runs first, so NicknameValid is already current when listeners see
                // the new Nickname.
                ValidateNickname();
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Nickname"));
            }
		}
        private string m_nickname;

		public bool NicknameValid
		{
			get { return m_nicknameValid; }
			private set
			{
				m_nicknameValid = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("NicknameValid"));
            }
		}

		private bool m_nicknameValid;

        public List<Server> Servers
        {
            get { return m_servers; }
            private set {
				m_servers = value;
				if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Servers"));
			}
        }
		private List<Server> m_servers;

        public TabServerBrowser()
        {
            InitializeComponent();

            DataContext = this;
            // In the designer the registry read and resource load are skipped.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            Nickname = Utilities.ReadRegString("HKEY_CURRENT_USER\\Software\\TorreLix\\Launcher", "Nickname");

            Resource.Load("servers.xml", delegate (bool bSuccess, Resource resource, object userState) {
                // On failure nothing is assigned and Servers stays null.
                if (bSuccess)
                {
                    ReadServersXML(resource.ResourceObject as XmlDocument);
                }
            });
        }

        private void ReadServersXML(XmlDocument xml)
        {
            // Entries go into a temporary list that is assigned once, so bindings see a single
            // change and an exception partway through leaves the previous Servers untouched.
            var tempServers = new List<Server>();

            try
            {
                var xmlServers = xml.SelectNodes("/BELDEVIA_Servers/Server");

                //  For each XML entry, add a Server to our server browser.
                foreach (XmlNode xmlServer in xmlServers)
                {
                    // A missing attribute throws on .Value and a malformed version throws in
                    // Version.Parse; either one drops the whole list into the catch below.
                    var game = xmlServer.Attributes["game"].Value;
                    var version = Version.Parse(xmlServer.Attributes["version"].Value);
                    var ip = xmlServer.Attributes["ip"].Value;
                    var port = xmlServer.Attributes["port"].Value;
                    var name = xmlServer.Attributes["name"].Value;

                    // Entries whose game and version are not in the games list are skipped
                    // silently.
                    var gameversion = App.Instance.GamesList.FindGameVersion(game, version);
                    if (gameversion != null)
                    {
                        tempServers.Add(new Server(gameversion, ip + ":" + port, name));
                    }
                }

                Servers = tempServers;
            }
            catch (Exception e)
            {
                Utilities.LogError(e);
            }
        }

        private void JoinServer(object sender, RoutedEventArgs e)
        {
			if (sender is Button)
            {
				var target = (sender as Button).Tag as Server;
				if (target != null)
                    target.GameVersion.Launch("+connect " + target.Address + (NicknameValid ? " +netplayername " + Nickname : ""));
            }
        }

		/// <summary>
		/// A read-only server entry; its properties are set once, in the constructor.
		/// </summary>
		public class Server
        {
			public GameVersion GameVersion { get; private set; }
			public string Address { get; private set; }
            public string Name { get; private set; }

            public Server(GameVersion gameVersion, string address, string name)
            {
				GameVersion = gameVersion;
                Address = address;
                Name = name;
            }
        }

		void ValidateNickname()
		{
			// Requires at least 3 characters, all ASCII letters, digits, underscore or hyphen, so
			// "ab" and "a b" fail and "a-b" passes. Because spaces are excluded, the nickname
			// stays a single launch argument.
			NicknameValid = Nickname != null && Nickname.Length >= 3 && Regex.IsMatch(Nickname, @"^[a-zA-Z0-9_-]+$");
		}

        private void SaveNickname(object sender, RoutedEventArgs e)
        {
            // Only a valid nickname is written, so an invalid edit leaves the stored value
            // unchanged.
            if (Nickname != null && NicknameValid)
                Utilities.WriteRegString("HKEY_CURRENT_USER\\Software\\TorreLix\\Launcher", "Nickname", Nickname);
        }
	}
}
