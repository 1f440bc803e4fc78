using System;
using System.Windows;

namespace CalmeFen
{
    /// <summary>
    /// Interaction logic for GameVersionInstallerDialog.xaml
    /// </summary>
    public partial class GameVersionInstallerDialog : Window
    {
        /// <summary>
        /// The installer whose progress this dialog shows
        /// </summary>
        public GameVersionInstaller GameVersionInstaller { get; private set; }

        /// <summary>
        /// Create a dialog showing the progress of the supplied game version installer
        /// </summary>
        /// <param name="installer">The installer to display</param>
        public GameVersionInstallerDialog(GameVersionInstaller installer)
        {
            InitializeComponent();
            GameVersionInstaller = installer;
            // Bindings declared in the window's markup resolve against the installer, so the
            // dialog reflects its progress without copying any values.
            DataContext = GameVersionInstaller;
        }
        /// <summary>
        /// Called when the close button is clicked on the dialog
        /// </summary>
        /// <param name="sender">Object sending the message</param>
        /// <param name="e">Arguments for the event</param>
        private void CloseDialog(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
