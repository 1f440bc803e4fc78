/*
 * A WPF login window that binds to itself and enables login only when a username is entered and
 * the password box is not empty. On login it copies the password out and closes with DialogResult
 * true, so the caller can read Username and Password afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace CalmeFen
{
	/// <summary>
	/// Interaction logic for LoginDialog.xaml
	/// </summary>
	public partial class LoginDialog : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		// Username

		public string Username {
			get { return m_username; }
			set
			{
				m_username = value;
				NotifyPropertyChanged("Username");
				// UI_LoginEnabled is computed and has no setter, so each input it depends on must
				// raise its change notification.
				NotifyPropertyChanged("UI_LoginEnabled");
			}
		}
        private string m_username;

		// Password

		public bool PasswordValid
        {
            get { return m_bPasswordValid; }
            set
            {
                m_bPasswordValid = value;
                NotifyPropertyChanged("UI_LoginEnabled");
            }
        }
        private bool m_bPasswordValid;

        // For the caller to retrieve
        public string Password { get; private set; }

        // XAML Binding

        public bool UI_LoginEnabled { get { return Username != null && Username.Length > 0 && PasswordValid; } }

		// Window

		public LoginDialog()
		{
			InitializeComponent();
			// Binding to itself lets the XAML bind directly to Username and UI_LoginEnabled.
			this.DataContext = this;
		}

		// UI event handlers

		private void UI_LoginClicked(object sender, RoutedEventArgs e)
		{
			if (UI_LoginEnabled)
			{
				// Password is copied only here, after the check, so it stays null if the window is
				// closed any other way.
				Password = (this.FindName("UI_PasswordBox") as PasswordBox).Password;
				DialogResult = true;
				Close();
			}
		}

		private void UI_Password_PasswordChanged(object sender, RoutedEventArgs e)
		{
			// Only the length is checked per keystroke; the plain text is read once, at login.
			PasswordValid = (sender as PasswordBox).SecurePassword.Length > 0;
		}
    }
}
