/*
 * Shows the signed-in user's account and subscription details from the shared login session, then
 * downloads, unpacks and launches a packaged program on request. On load, Main_Loaded reads
 * Login.KeyAuthApp.user_data, formats its Unix timestamps through UnixTimeToDateTime and
 * expirydaysleft, fills the dashboard, account and subscription fields, and then queries the
 * online user list. Tab buttons go through ShowPanel, which resets all three panels and tab styles
 * before the caller highlights its own tab. NextButton_Click downloads, replaces the install
 * folder, extracts and launches in that order, and the temporary archive is removed whatever the
 * outcome.
 */
using KeyAuth;
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;

namespace KeyAuth_WPF_Example
{
    /// <summary>
    /// Interaction logic for main.xaml
    /// </summary>
    public partial class Main : Window
    {
        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads Login.KeyAuthApp.user_data without a null check, so a session must already exist;
        /// any exception lands in the catch as a warning box, and fields not yet reached keep their
        /// XAML defaults.
        /// </summary>
        private async void Main_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = Login.KeyAuthApp.user_data;
                var username = data.username ?? "User";
                var plan = "N/A";
                var expiry = "N/A";
                var timeLeft = "N/A";

                // Only the first subscription is shown. With none, plan, expiry and time left stay
                // "N/A"; if only the expiry fails to parse, the plan is still set.
                if (data.subscriptions != null && data.subscriptions.Count > 0)
                {
                    plan = data.subscriptions[0].subscription ?? "N/A";
                    if (long.TryParse(data.subscriptions[0].expiry, out long expiryUnix))
                    {
                        expiry = UnixTimeToDateTime(expiryUnix).ToString("MMM dd, yyyy h:mm tt");
                        // expirydaysleft re-reads the same first subscription, so both values come
                        // from the same expiry.
                        timeLeft = expirydaysleft();
                    }
                }

                sidebarUsername.Text = username;
                usernameValue.Text = username;
                subscriptionValue.Text = plan;
                expiryValue.Text = "Expires " + expiry;
                timeLeftValue.Text = timeLeft;
                ipValue.Text = data.ip ?? "N/A";
                hwidValue.Text = data.hwid ?? "N/A";
                fullExpiryValue.Text = expiry;
                accountUsernameValue.Text = username;
                accountIpValue.Text = data.ip ?? "N/A";
                accountHwidValue.Text = data.hwid ?? "N/A";
                subscriptionPlanValue.Text = plan;
                subscriptionTimeValue.Text = timeLeft;
                subscriptionExpiryValue.Text = expiry;

                if (long.TryParse(data.createdate, out long createdUnix))
                    createdValue.Text = UnixTimeToDateTime(createdUnix).ToString("MMM dd, yyyy h:mm tt");
                else
                    createdValue.Text = "N/A";

                if (long.TryParse(data.lastlogin, out long lastUnix))
                    lastLoginValue.Text = UnixTimeToDateTime(lastUnix).ToString("MMM dd, yyyy h:mm tt");
                else
                    lastLoginValue.Text = "N/A";
                // Copies the already formatted text so both last-login fields match, including
                // "N/A".
                accountLastLoginValue.Text = lastLoginValue.Text;

                // Awaited only after every account field is filled, so a slow or failing online
                // query leaves them populated; an exception here still shows the warning box.
                var onlineUsers = await Login.KeyAuthApp.fetchOnline();
                onlineUsersField.Items.Clear();
                int onlineTotal = 0;

                if (onlineUsers != null)
                {
                    foreach (var user in onlineUsers)
                    {
                        onlineUsersField.Items.Add("●   " + user.credential);
                        onlineTotal++;
                    }
                }

                onlineCount.Text = onlineTotal.ToString();

                // The count is written before this row is added, so the placeholder is never
                // counted as a user.
                if (onlineTotal == 0)
                {
                    onlineUsersField.Items.Add("No users currently online");
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Unable to load account information.\n\n" + exception.Message, "Dashboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application rather than closing only this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Collapses every panel and resets every tab to the inactive style before showing the
        /// requested panel; callers must apply the active highlight afterwards, or this reset would
        /// overwrite it.
        /// </summary>
        private void ShowPanel(UIElement panel)
        {
            dashboardPanel.Visibility = Visibility.Collapsed;
            accountPanel.Visibility = Visibility.Collapsed;
            subscriptionPanel.Visibility = Visibility.Collapsed;
            panel.Visibility = Visibility.Visible;

            dashboardTabButton.Background = Brushes.Transparent;
            accountTabButton.Background = Brushes.Transparent;
            subscriptionTabButton.Background = Brushes.Transparent;
            dashboardTabButton.Foreground = new SolidColorBrush(Color.FromRgb(139, 146, 159));
            accountTabButton.Foreground = new SolidColorBrush(Color.FromRgb(139, 146, 159));
            subscriptionTabButton.Foreground = new SolidColorBrush(Color.FromRgb(139, 146, 159));
        }

        private void DashboardTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(dashboardPanel);
            dashboardTabButton.Background = new SolidColorBrush(Color.FromRgb(26, 32, 48));
            dashboardTabButton.Foreground = Brushes.White;
        }

        private void AccountTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(accountPanel);
            accountTabButton.Background = new SolidColorBrush(Color.FromRgb(26, 32, 48));
            accountTabButton.Foreground = Brushes.White;
        }

        private void SubscriptionTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(subscriptionPanel);
            subscriptionTabButton.Background = new SolidColorBrush(Color.FromRgb(26, 32, 48));
            subscriptionTabButton.Foreground = Brushes.White;
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // The program installs under the per-user local application data folder, and the
            // archive uses a fixed temp name, so File.Create overwrites any leftover archive.
            var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelleBex", "Program");
            var zipPath = Path.Combine(Path.GetTempPath(), "MelleBex-build.zip");

            try
            {
                // Disabling the button blocks a second download while this one is awaited; it is
                // re-enabled only on failure because success closes the window.
                nextButton.IsEnabled = false;
                nextButton.Content = "Downloading...";
                Directory.CreateDirectory(installRoot);

                // ResponseHeadersRead streams the body into the file instead of buffering it in
                // memory; EnsureSuccessStatusCode turns a non-success status into an exception
                // caught below.
                using (var http = new HttpClient())
                using (var response = await http.GetAsync("https://downloads.example/build.zip", HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(zipPath))
                    {
                        await input.CopyToAsync(output);
                    }
                }

                nextButton.Content = "Installing...";
                // The old install is deleted only after the download has finished, so a failed
                // download leaves the previous installation in place.
                if (Directory.Exists(installRoot))
                    Directory.Delete(installRoot, true);

                Directory.CreateDirectory(installRoot);
                ZipFile.ExtractToDirectory(zipPath, installRoot, true);

                // Searches every subfolder because the archive may wrap the executable in a
                // folder; the first match wins.
                var exePath = Directory.EnumerateFiles(installRoot, "MelleBex.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (exePath == null)
                    throw new FileNotFoundException("MelleBex.exe was not found in the downloaded build.");

                var buildFolder = Path.GetDirectoryName(exePath)!;
                // Opens the folder holding the executable in the shell, then starts the executable
                // with that folder as its working directory.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{buildFolder}\"",
                    UseShellExecute = true
                });
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = buildFolder,
                    UseShellExecute = true
                });
                // Reached only if both processes started; a start failure goes to the catch and
                // keeps the window open.
                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show("MelleBex could not be downloaded or started.\n\n" + exception.Message, "MelleBex", MessageBoxButton.OK, MessageBoxImage.Error);
                nextButton.IsEnabled = true;
                nextButton.Content = "Next";
            }
            finally
            {
                // Cleanup errors are swallowed so a locked or missing archive cannot raise a new
                // exception after success or after the error box.
                try
                {
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reports the first subscription's remaining time as days and hours. For example, 3 days 5
        /// hours 40 minutes left gives "3d 5h", with minutes dropped; an expiry at or before now
        /// gives "Expired".
        /// </summary>
        public string expirydaysleft()
        {
            if (Login.KeyAuthApp.user_data.subscriptions == null || Login.KeyAuthApp.user_data.subscriptions.Count == 0)
                return "N/A";

            if (!long.TryParse(Login.KeyAuthApp.user_data.subscriptions[0].expiry, out long unixtime))
                return "N/A";

            // Both sides are local time; an out-of-range timestamp becomes DateTime.MaxValue and
            // yields a huge remaining span instead of an error.
            var remaining = UnixTimeToDateTime(unixtime) - DateTime.Now;
            if (remaining.TotalSeconds <= 0)
                return "Expired";

            return $"{remaining.Days}d {remaining.Hours}h";
        }

        /// <summary>
        /// FromUnixTimeSeconds throws for seconds outside its supported range; that case returns
        /// DateTime.MaxValue, so callers never see the exception and format that date instead.
        /// </summary>
        public DateTime UnixTimeToDateTime(long unixtime)
        {
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(unixtime).LocalDateTime;
            }
            catch
            {
                return DateTime.MaxValue;
            }
        }
    }
}
