/*
 * Sign-in window whose button awaits the shared client's login with the typed credentials, then
 * opens Main and closes itself on success, or shows the client's message in an error box.
 */
using KeyAuth;
using System.Windows;

namespace KeyAuth_WPF_Example
{
    /// <summary>
    /// Interaction logic for login.xaml
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// Static, so the same client and its state stay reachable after this window closes.
        /// </summary>
        public static api KeyAuthApp = new api();

        public Login()
        {
            InitializeComponent();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (await KeyAuthApp.login(usernameField.Text, passwordField.Password))
            {
                new Main().Show();
                Close();
            }
            else
            {
                MessageBox.Show(KeyAuthApp.message, "Login", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
