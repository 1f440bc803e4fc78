/*
 * Settings tab that binds its controls to a GameSettings instance loaded from the registry when
 * the tab is built, and writes the instance back when the save handler runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace CalmeFen
{
    /// <summary>
    /// Interaction logic for TabSettings.xaml
    /// </summary>
    public partial class TabSettings : UserControl
    {
        public GameSettings GameSettings = new GameSettings();

        public TabSettings()
        {
            InitializeComponent();

            
            // In the designer, loading is skipped to avoid the registry and App.Instance.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            GameSettings.LoadSettings();
            DataContext = GameSettings;
        }

        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            GameSettings.SaveSettings();
        }
    }
}
