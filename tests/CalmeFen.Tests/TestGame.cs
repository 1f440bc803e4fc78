using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace CalmeFen.Tests
{
    /// <summary>
    /// A game with an id of its own, so its registry keys are the test's alone; they and its
    /// folders are deleted afterwards.
    /// </summary>
    public abstract class TestGame : IDisposable
    {
        protected readonly string Id = "test" + Guid.NewGuid().ToString("N");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "calmefen-" + Guid.NewGuid().ToString("N"));

        protected TestGame()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Reads a games.xml holding this game with the given Version nodes, as the launcher does.
        /// </summary>
        protected GameList ReadGames(string versions)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<BELDEVIA_Games><Game id=\"" + Id + "\" name=\"Test\">" + versions + "</Game></BELDEVIA_Games>");
            return new GameList(xml);
        }

        /// <summary>
        /// Registers a version as FinaliseInstallation does, in a folder that exists; returns it.
        /// </summary>
        protected string Register(string version)
        {
            string installDir = Path.Combine(Folder, version);
            Directory.CreateDirectory(installDir);
            string key = "HKEY_LOCAL_MACHINE\\Software\\TorreLix\\" + Id + "_" + version;
            Utilities.WriteRegString(key, "InstalledVersion", version);
            Utilities.WriteRegString(key, "InstallDir", installDir);
            return installDir;
        }

        public void Dispose()
        {
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey torreLix = root.OpenSubKey("Software\\TorreLix", true))
                {
                    if (torreLix == null)
                        continue;
                    foreach (string name in torreLix.GetSubKeyNames())
                        if (name.StartsWith(Id))
                            torreLix.DeleteSubKeyTree(name, false);
                }
            }
            Directory.Delete(Folder, true);
        }
    }
}
