using System.Windows;

namespace CalmeFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The status bar shows the login status and offline flag of the app
            DataContext = App.Instance;
        }

        private void Login(object sender, RoutedEventArgs e)
        {
            LoginDialog dialog = new LoginDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
                App.Instance.BackendWebClient.Login(dialog.Username, dialog.Password);
        }

        private void Logout(object sender, RoutedEventArgs e)
        {
            App.Instance.BackendWebClient.Logout();
        }
    }
}
