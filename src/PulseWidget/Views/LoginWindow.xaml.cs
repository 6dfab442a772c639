/*
 * Collects the server URL, email, password and remember-me choice, prefilled from the shared App
 * settings, and runs the login through App. It saves the trimmed URL into settings, rebuilds the
 * client, then awaits App.LoginAsync while its inputs are disabled. Errors from App appear in the
 * status text, and a successful login closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PulseWidget.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();

            var app = (App)System.Windows.Application.Current;
            ServerUrlBox.Text = app.Settings.ServerUrl;
            EmailBox.Text = app.Settings.Email;
            RememberCheck.IsChecked = app.Settings.RememberMe;

            Loaded += (_, _) =>
            {
                // Focus goes to the field that most likely needs typing: the email when none is
                // saved, otherwise the password.
                if (string.IsNullOrEmpty(EmailBox.Text)) EmailBox.Focus();
                else PasswordBox.Focus();
            };
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, hence the check; it lets the header drag
            // the window.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts the same login as the button; the task is discarded because
            // DoLoginAsync catches its own errors.
            if (e.Key == Key.Enter) _ = DoLoginAsync();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await DoLoginAsync();
        }

        private async Task DoLoginAsync()
        {
            var email = EmailBox.Text.Trim();
            var password = PasswordBox.Password;
            var server = ServerUrlBox.Text.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowStatus("Introduce email y contraseña.", true);
                return;
            }

            if (string.IsNullOrEmpty(server))
            {
                ShowStatus("Indica la URL del servidor (ej. https://pulse.empresa.example).", true);
                return;
            }

            var app = (App)System.Windows.Application.Current;
            app.Settings.ServerUrl = server.TrimEnd('/');
            app.RecreateClient();

            // The inputs stay disabled until the finally block, so neither a click nor Enter can
            // start a second login while one is running.
            SetBusy(true);
            ShowStatus("Conectando...", false);

            try
            {
                var ok = await app.LoginAsync(email, password, RememberCheck.IsChecked == true);
                if (ok)
                {
                    HideStatus();
                    Close();
                }
            }
            catch (Services.PulseAuthException ex)
            {
                ShowStatus(ex.Message, true);
            }
            catch (Exception ex)
            {
                ShowStatus($"Error: {ex.Message}", true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            LoginButton.IsEnabled = !busy;
            EmailBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            ServerUrlBox.IsEnabled = !busy;
            RememberCheck.IsEnabled = !busy;
        }

        private void ShowStatus(string message, bool isError = true)
        {
            StatusText.Text = message;
            // Brushes are looked up by resource key, so FindResource throws if DangerBrush or
            // MutedBrush can't be found.
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "MutedBrush");
            StatusText.Visibility = Visibility.Visible;
        }

        private void HideStatus() => StatusText.Visibility = Visibility.Collapsed;
    }
}
