/*
 * Drives a startup window that fetches a remote launcher.xml and compares its latest and minimum
 * versions with App.Version. It then either offers a self-update or moves on to app
 * initialisation, setting App.Instance.InOfflineMode when the fetch fails, the data is unusable,
 * or a required update is declined. InitialiseApp checks the loaded games list and refuses to run
 * from inside an installed game directory. It then opens MainWindow, or first offers to import an
 * older installation found in the registry. The self-update path downloads a zip into a staging
 * folder, extracts it, swaps the running executable and other files into place, and restarts.
 * Status and progress reach the UI through properties bound via DataContext = this, each raising
 * PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Collections.ObjectModel;

namespace CalmeFen
{
    public partial class Splash : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Status lines for the startup flow. Every step appends to this collection rather than
        /// replacing it, so the ObservableCollection's own change notifications update a bound
        /// list; the setter's PropertyChanged only matters if the whole collection is swapped.
        /// </summary>
        public ObservableCollection<string> LoadingActions
        {
            get { return m_loadingActions; }
            private set
            {
                m_loadingActions = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("LoadingActions"));
                }
            }
        }

        /// <summary>
        /// Set true when an accepted update starts downloading, and set back to false only when the
        /// download itself fails. Extraction or install failures leave it true.
        /// </summary>
        public bool IsDownloadingPatch
        {
            get { return m_downloadingPatch; }
            private set
            {
                m_downloadingPatch = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsDownloadingPatch"));
                }
            }
        }

        /// <summary>
        /// Byte counts and speed are copied unchanged from the progress callback in UpdateLauncher,
        /// so their units are whatever BackendWebClient reports.
        /// </summary>
        public long DownloadBytesRecieved
        {
            get { return m_downloadBytesRecieved; }
            private set
            {
                m_downloadBytesRecieved = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DownloadBytesRecieved"));
                }
            }
        }

        public long DownloadBytesTotal
        {
            get { return m_downloadBytesTotal; }
            private set
            {
                m_downloadBytesTotal = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DownloadBytesTotal"));
                }
            }
        }

        public double DownloadAverageSpeed
        {
            get { return m_downloadAverageSpeed; }
            private set
            {
                m_downloadAverageSpeed = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DownloadAverageSpeed"));
                }
            }
        }

        private ObservableCollection<string> m_loadingActions = new ObservableCollection<string>();
        private bool m_downloadingPatch = false;
        private long m_downloadBytesRecieved = 0;
        private long m_downloadBytesTotal = 0;
        private double m_downloadAverageSpeed = 0;

        /// <summary>
        /// Setting DataContext to the window itself lets the XAML bind directly to the properties
        /// above. The whole startup chain is started from the constructor, so the first status
        /// lines exist before the window is shown.
        /// </summary>
        public Splash()
        {
            InitializeComponent();

            DataContext = this;

            // add text that the launcher is starting
            LoadingActions.Add("BELDEVIA Launcher version " + App.Version);

            // checking for updates
            GetLauncherXml();
        }

        private void GetLauncherXml()
        {
            LoadingActions.Add("Checking for updates...");

            // get latest launcher.xml file
            Resource.Load("launcher.xml", (bool bSuccess, Resource resource, object userState) =>
                {
                    // This callback decides the whole path. Success goes to version checking,
                    // while failure forces offline mode and skips the update check entirely.
                    if (bSuccess)
                    {
                        // only do if successful
                        GotLauncherXml(resource.ResourceObject as XmlDocument);
                    }
                    else
                    {
                        LoadingActions.Add("Failed to download launcher.xml from server...");
                        App.Instance.InOfflineMode = true;

                        // initialise app with offline flag
                        InitialiseApp();
                    }
                }, null, true, null);
        }

        /// <summary>
        /// A null document is treated like a corrupt file, leading to offline mode and then
        /// initialisation.
        /// </summary>
        private void GotLauncherXml(XmlDocument xml)
        {
            if (xml != null)
            {
                Version LatestVersion = null;
                Version MinimumVersion = null;

                XmlNode versionData = xml.SelectSingleNode("/CalmeFen/Version");
                if (versionData != null)
                {
                    // A missing attribute makes the indexer return null, so .Value throws, and an
                    // unparsable string makes the Version constructor throw. Both are swallowed,
                    // leaving one or both versions null, which the check below turns into offline
                    // mode. If only 'minimum' fails, LatestVersion is set but still ignored.
                    try
                    {
                        LatestVersion = new Version(versionData.Attributes["latest"].Value);
                        MinimumVersion = new Version(versionData.Attributes["minimum"].Value);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                if (LatestVersion == null || MinimumVersion == null)
                {
                    // XML was probably malformed, go into offline mode
                    LoadingActions.Add("launcher.xml is incomplete or corrupt, starting in offline mode...!");
                    App.Instance.InOfflineMode = true;
                }

                // Because InOfflineMode is tested first, the version comparisons never run with
                // null versions. Example: App.Version 1.1.0, latest 1.2.0 and minimum 1.0.0 give
                // an optional prompt; with minimum 1.2.0 the update is required, and offline mode
                // is set before asking.
                if (!App.Instance.InOfflineMode && LatestVersion > App.Version)
                {
                    string msg = "";
                    if (MinimumVersion > App.Version)
                    {
                        // set offline mode in case we decide not to update
                        App.Instance.InOfflineMode = true;
                        msg = "This version of the launcher is no longer supported. You must update to the latest version to play online. Update now?";
                    }
                    else
                    {
                        msg = "An updated version of the launcher is available, would you like to update now?";
                    }

                    // Accepting hands off to UpdateLauncher and does not call InitialiseApp here.
                    // The app is only initialised later if the download fails, and then with
                    // whatever offline flag was set above.
                    if (MessageBoxResult.OK == MessageBox.Show(msg,
                        "Launcher update", MessageBoxButton.OKCancel))
                    {
                        UpdateLauncher(LatestVersion);
                    }
                    else
                    {
                        LoadingActions.Add("Update to version " + LatestVersion.ToString() + " of the launcher was declined...");

                        // initialise app with offline flag
                        InitialiseApp();
                    }
                }
                else
                {
                    // initialise app with default flags
                    InitialiseApp();
                }
            }
            else
            {
                LoadingActions.Add("launcher.xml file was corrupted...");
                App.Instance.InOfflineMode = true;

                // initialise app with offline flag
                InitialiseApp();
            }
        }

        /// <summary>
        /// Exits the process with code -1 right after closing, so no later callback from the
        /// startup chain can go on to open the main window.
        /// </summary>
        private void CancelLoading(object sender, RoutedEventArgs e)
        {
            Close();
            System.Environment.Exit(-1);
        }

        /// <summary>
        /// Runs once the update decision is made, in online or offline mode.
        /// App.Instance.Initialise takes a completion callback, and all further startup steps run
        /// from inside it.
        /// </summary>
        private void InitialiseApp()
        {
            if (!App.Instance.InOfflineMode)
            {
                // download games list
                LoadingActions.Add("Updating main application data...");
            }
            else
            {
                LoadingActions.Add("Starting in offline mode...");
            }

            App.Instance.Initialise(() =>
            {
                // Without at least one game definition the flow stops here with a message and the
                // splash stays open, since nothing else opens the main window.
                if (App.Instance.GamesList != null && App.Instance.GamesList.Games.Count > 0)
                {
                    LoadingActions.Add("Ready, " + App.Instance.GamesList.Games.Count + " games definitions loaded");

                    // verify we're not inside an installed directory.
                    string currentDir = System.IO.Path.GetDirectoryName(CalmeFen.App.Directory);
                    // string.Contains is an ordinal, case-sensitive substring test, so an install
                    // directory C:\Games\X matches a launcher in C:\Games\X\Tools. On the first
                    // match the splash closes without opening MainWindow.
                    foreach (Game game in App.Instance.GamesList.Games)
                    {
                        foreach (GameVersion version in game.Versions)
                        {
                            if (version.IsInstalled && currentDir.Contains(version.InstallDirectory))
                            {
                                MessageBox.Show("The launcher cannot start until the directory conflict is resolved. Please move the launcher out of the game folder or move the game into a subfolder before running the launcher again", "Automatic directory repair declined");
                                Close();
                                return;
                            }
                        }
                    }

                    // check based on some stored data, to see if we have imported APB or not
                    int? apbFlag = Utilities.ReadRegDWord("HKEY_LOCAL_MACHINE\\Software\\Torrelix\\Launcher", "APBImportFlag", null);
                    // Any stored value skips the import offer: 1 is written after a successful
                    // import and 2 after the user declines. Only an absent value triggers the
                    // offer, so a failed import is offered again on the next start.
                    if (!apbFlag.HasValue)
                    {
                        ImportAPB();
                    }
                    else
                    {
                        OpenMainDialog();
                    }
                }
                else
                {
                    LoadingActions.Add("Failed to download games list or load cached copy...");
                }
            });
        }

        private void ImportAPB()
        {
            // if we have the APB gold installer version, and it registry hasn't been imported AND it isnt installed elsewhere
            Game apb = App.Instance.GamesList.FindGame("apb");
            GameVersion apb212 = apb != null ? apb.GetVersion(new Version(2, 1, 2, 0)) : null;
            Version RegistryVersion = Utilities.ReadRegStringAsVersion("HKEY_LOCAL_MACHINE\\SOFTWARE\\Torrelix Productions\\Red Alert - A Path Beyond -- Gamma", "Version", null);

            if ((apb212 != null) && (null != RegistryVersion)
                && !apb212.IsInstalled
                && (RegistryVersion.Major == apb212.Version.Major) && (RegistryVersion.Minor == apb212.Version.Minor) && (RegistryVersion.Build == apb212.Version.Build))
            {
                // import the version!
                if (MessageBoxResult.No == MessageBox.Show("You appear to have a copy of " + apb.Name + " version " + apb212.Version.ToString() + " installed on your machine. Would you like the launcher to import this installation?",
                    "Import APB?", MessageBoxButton.YesNo))
                {
                    // Recording the decline with value 2 stops the question from being asked on
                    // later starts.
                    Utilities.WriteRegDWord("HKEY_LOCAL_MACHINE\\Software\\Torrelix\\Launcher", "APBImportFlag", 2);
                    OpenMainDialog();
                    return;
                }

                LoadingActions.Add("Attempting to import APB 2.1.2...");
                string existingDir = Utilities.ReadRegString("HKEY_CURRENT_USER\\Software\\Torrelix Productions\\Red Alert - A Path Beyond -- Gamma", "Install_Dir", null);
                // This is evaluated before the copy: the imported version becomes the installed
                // release only if no release of the game was installed beforehand.
                apb212.IsLatestInstalled = (apb.InstalledRelease == null);
                string installDir = Path.GetFullPath(apb212.DefaultInstallDirectory);

                // The rest runs in the completion callback, where moveError is null on success. On
                // failure the error is logged, no flag is written, and the splash stays open
                // without a main window.
                Utilities.CopyDirectoryAsync(existingDir, installDir, false, true, (moveError) =>
                {
                    if (moveError == null)
                    {
                        // update registry keys
                        Utilities.WriteRegString(apb212.ClientRegistryKey, "InstalledVersion", apb212.Version.ToString());
                        Utilities.WriteRegString(apb212.ClientRegistryKey, "InstallDir", installDir);
                        Utilities.CopyRegistryKey("HKEY_CURRENT_USER\\Software\\TorreLix\\APBSetup", apb212.ClientUserRegistryKey, true);

                        // force binary to rewrite path.ini file
                        GameVersionInstaller.WritePathsIni(installDir, apb212);

                        // refresh the version info
                        apb212.EvaluateInstallationState();
                        // EvaluateInstallationState runs first, so the version's state reflects
                        // the copied files and new registry values before it may be recorded as
                        // the game's installed release.
                        if (apb212.IsLatestInstalled)
                        {
                            apb.InstalledRelease = apb212;
                        }

                        // check if the uninstaller exists
                        if (File.Exists(Path.Combine(installDir, "uninstall.exe")))
                            File.Delete(Path.Combine(installDir, "uninstall.exe"));

                        // delete paths.ini file
                        if (File.Exists(Path.Combine(installDir, "paths.ini")))
                            File.Delete(Path.Combine(installDir, "paths.ini"));

                        // remove auto updater shortcuts
                        if (File.Exists(Path.Combine(installDir, "Red Alert - A Path Beyond.url")))
                            File.Delete(Path.Combine(installDir, "Red Alert - A Path Beyond.url"));

                        // remove start menu folder
                        string startMenuPrograms = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                        if (Directory.Exists(Path.Combine(startMenuPrograms, "Programs\\Torrelix Productions\\Red Alert - A Path Beyond (Gamma)")))
                            Directory.Delete(Path.Combine(startMenuPrograms, "Programs\\Torrelix Productions\\Red Alert - A Path Beyond (Gamma)"), true);

                        // remove folder link
                        string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        if (File.Exists(Path.Combine(desktopFolder, "Red Alert - A Path Beyond Gamma.lnk")))
                            File.Delete(Path.Combine(desktopFolder, "Red Alert - A Path Beyond Gamma.lnk"));

                        // delete leftover registry keys
                        Utilities.DeleteRegistryKey("HKEY_CURRENT_USER\\Software\\TorreLix\\APBSetup");
                        Utilities.DeleteRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Red Alert - A Path Beyond -- Gamma");

                        // The success flag is written last, after all cleanup, so an exception
                        // part way through the cleanup leaves the flag unset.
                        Utilities.WriteRegDWord("HKEY_LOCAL_MACHINE\\Software\\Torrelix\\Launcher", "APBImportFlag", 1);
                        OpenMainDialog();
                    }
                    else
                    {
                        LoadingActions.Add("Failed to import APB 2.1.2, see error log for details.");
                        Utilities.LogError(new System.Exception("Error importing APB 2.1.2 - move files step", moveError));
                    }
                });
            }
            else
            {
                OpenMainDialog();
            }
        }

        /// <summary>
        /// Showing MainWindow before closing the splash keeps a window open throughout; under WPF's
        /// default shutdown mode, closing the last window ends the application. If construction
        /// throws, the message goes to the status list and the splash stays open.
        /// </summary>
        private void OpenMainDialog()
        {
            try
            {
                MainWindow mw = new MainWindow();
                mw.Show();
                Close();
            }
            catch (System.Exception e)
            {
                LoadingActions.Add("An error occured whilst constructing the main dialog: " + e.Message);
                Utilities.LogError(e);
            }
        }

        private void UpdateLauncher(Version version)
        {
            IsDownloadingPatch = true;
            string stagingFile = "staging/launcher/packages/launcher_" + version.ToString() + ".zip";
            App.Instance.BackendWebClient.DownloadLauncherUpdate(version, stagingFile, new BackendWebClient.RequestReadComplete((url, error, userState) =>
            {
                if (error == null)
                {
                    // queue extraction of downloaded file
                    LoadingActions.Add("Successfully downloaded update package.");

                    string updateDir = "staging/launcher/" + version.ToString() + "/";
                    Utilities.ExtractZip(stagingFile, updateDir, null, LauncherUpdateExtracted, null, version);
                }
                else
                {
                    LoadingActions.Add("Failed to download update package.");
                    IsDownloadingPatch = false;

                    // carry on as if the update was declined
                    InitialiseApp();
                }
            }), new BackendWebClient.DownloadProgress((url, bytes, totalBytes, averageSpeed, userState) =>
            {
                // Each assignment raises PropertyChanged, so anything bound to these values
                // refreshes on every progress report.
                DownloadBytesRecieved = bytes;
                DownloadBytesTotal = totalBytes;
                DownloadAverageSpeed = averageSpeed;
            }), null);
        }

        /// <summary>
        /// Installs an extracted update in four steps: check that the new executable exists and
        /// carries the expected version, swap it with the running executable, copy the remaining
        /// files over the working directory, and restart. Any failure adds a status line and
        /// returns with the splash left open.
        /// </summary>
        private void LauncherUpdateExtracted(string zipfile, string stagingDir, bool bSuccess, string error, object userState)
        {
            if (!bSuccess)
            {
                LoadingActions.Add(error);
                return;
            }

            if (!File.Exists(stagingDir + "/BELDEVIA Launcher.exe"))
            {
                LoadingActions.Add("Failed to complete installation, unable to locate required file BELDEVIA Launcher.exe...");
                return;
            }

            Version expected = userState as Version;
            System.Diagnostics.FileVersionInfo vinfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(stagingDir + "/BELDEVIA Launcher.exe");
            Version actual = vinfo != null ? new Version(vinfo.FileVersion) : null;
            // The check is skipped if either version is unavailable. Version equality compares all
            // four components, with missing ones left undefined, so a file version 1.2.0 does not
            // equal an expected 1.2.0.0.
            if (expected != null && actual != null)
            {
                if (actual != expected)
                {
                    LoadingActions.Add("Update aborted, staging file version " + actual.ToString() + " doesn't match expected version " + expected.ToString());
                    LoadingActions.Add("Please report this issue on the bug tracker at gamestudio.example");
                    return;
                }
            }

            try
            {
                // overwrite the running copy and restart
                string fileName = App.FileName + "." + App.Version.ToString();

                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // The running executable is renamed rather than overwritten, because Windows
                // generally allows renaming a file in use by a running process but not replacing
                // its contents.
                File.Move(App.FileName, fileName);
                try
                {
                    File.Copy(stagingDir + "/BELDEVIA Launcher.exe", App.FileName, true);
                }
                catch (System.Exception)
                {
                    // put the running copy back so the launcher can still start
                    File.Delete(App.FileName);
                    // Restores the renamed executable under its original name, then rethrows so
                    // the outer handler logs the failure and stops the install.
                    File.Move(fileName, App.FileName);
                    throw;
                }
            }
            catch (System.Exception e)
            {
                LoadingActions.Add("Failed to overwrite executable, check error log for more details");
                Utilities.LogError(new System.Exception("Failed to overwrite launcher executable", e));
                return;
            }

            // copy all other files in the directory over also
            try
            {
                foreach (string dirPath in Directory.GetDirectories(stagingDir, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(dirPath.Replace(stagingDir, ""));
                }

                foreach (string newPath in Directory.GetFiles(stagingDir, "*.*", SearchOption.AllDirectories))
                {
                    // The executable was already put in place by the swap above, so it is skipped
                    // here. The name test is case-sensitive.
                    if (!Path.GetFileName(newPath).Equals("BELDEVIA Launcher.exe"))
                    {
                        File.Copy(newPath, newPath.Replace(stagingDir, ""), true);
                    }
                }
            }
            catch (System.Exception e)
            {
                LoadingActions.Add("Failed to copy all files from staging directory, check error log for more details");
                Utilities.LogError(new System.Exception("Failed to copy all files from staging directory", e));
                return;
            }

            // start the new process and close this one
            System.Diagnostics.Process.Start(App.FileName);
            // The new executable is started before this window closes, and every file copied above
            // is already in place when it starts.
            Close();
        }
    }
}
