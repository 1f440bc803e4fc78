/*
 * Code-behind for the games tab. The control is its own data context and tracks SelectedGame. Its
 * click handlers read a Game or GameVersion from the clicked button's Tag to select a game, launch
 * a version, or open an installer dialog. The multi-value converter lets XAML show a details panel
 * only when two bound values are the same Game.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System;
using System.Linq;
using CalmeFen.Properties;
using System.ComponentModel;

namespace CalmeFen
{
    public class TabGames_GameDetailsVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The comparison is by reference: values [gameA, gameA] give Visible, while [gameA,
            // gameB], [null, null] or any count other than two give Collapsed.
            if (values.Count() == 2 && values[0] is Game && values[0] == values[1])
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter is one-way only.
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Interaction logic for TabGames.xaml
    /// </summary>
    public partial class TabGames : UserControl, INotifyPropertyChanged
    {
        #region property changed implementation
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
        #endregion

        private Game m_selectedGame = null;
        public Game SelectedGame
        {
            get {
                return m_selectedGame;
            }
            // Only SelectGame sets this, and it notifies even when the same game is chosen again.
            private set {
                m_selectedGame = value;
                NotifyPropertyChanged("SelectedGame");
            }
        }

        public TabGames()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties, such as
            // SelectedGame.
            DataContext = this;
        }

        /// <summary>
        /// Clicks from anything other than a Button tagged with a GameVersion are ignored silently.
        /// </summary>
        private void LaunchGame(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b != null && b.Tag is GameVersion)
            {
                GameVersion selectedVersion = b.Tag as GameVersion;
                selectedVersion.Launch();
            }
        }

        private void InstallGameVersion(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b != null && b.Tag is GameVersion)
            {
                GameVersion selectedVersion = b.Tag as GameVersion;
                GameVersion currentlyInstalled = null;
                // Only the latest version looks up the copy installed on its own track, test or
                // release. Other versions pass null to the installer.
                if (selectedVersion.IsLatest)
                    currentlyInstalled = selectedVersion.IsTestVersion ? selectedVersion.Game.InstalledTest : selectedVersion.Game.InstalledRelease;

                GameVersionInstaller installer = new GameVersionInstaller(selectedVersion, currentlyInstalled);
                GameVersionInstallerDialog dialog = new GameVersionInstallerDialog(installer);
                // The dialog is modeless, so the handler returns at once.
                dialog.Show();
            }
        }

        private void SelectGame(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
                if (((Button)sender).Tag is Game)
                    SelectedGame = ((Button)sender).Tag as Game;
        }
    }
}
