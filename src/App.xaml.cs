/*
 * Runs the tray-resident widget. On startup it keeps to a single instance and loads settings, and
 * it builds a PulseClient when a server URL is stored. It then either runs a headless self-test
 * and exits, or wires up the tray icon and starts a session. A session starts by auto-login with
 * the stored protected password or through the login window, which calls back into LoginAsync. A
 * successful login swaps the login window for the main window, and an auth failure during a tray
 * clock action logs out back to the login window. Settings and Client are shared with the windows
 * through Application.Current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using PulseWidget.Models;
using PulseWidget.Services;
using PulseWidget.Views;
using MessageBox = System.Windows.MessageBox;

namespace PulseWidget
{
    public partial class App : System.Windows.Application
    {
        // Una sola instancia del widget a la vez (si no, habría dos iconos en la bandeja).
        private static readonly Mutex SingleInstanceMutex = new(true, @"Local\PulseWidget.SingleInstance");

        /// <summary>
        /// Loaded in OnStartup and changed by login, logout and the login window; changes are
        /// persisted only when AppSettingsStore.Save is called.
        /// </summary>
        public AppSettings Settings { get; private set; } = new();
        /// <summary>
        /// Null until a server URL is known; RecreateClient replaces it and disposes the previous
        /// instance.
        /// </summary>
        public PulseClient? Client { get; private set; }
        public bool IsLoggedIn { get; internal set; }

        private TrayIconService? _tray;
        private LoginWindow? _loginWindow;
        private MainWindow? _mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A zero timeout makes this a non-blocking check: when another process holds the named
            // mutex, this instance shuts down at once instead of adding a second tray icon.
            if (!SingleInstanceMutex.WaitOne(TimeSpan.Zero, exitContext: true))
            {
                Shutdown();
                return;
            }

            Settings = AppSettingsStore.Load();
            StartupManager.Apply(Settings.RunAtStartup);

            if (!string.IsNullOrWhiteSpace(Settings.ServerUrl))
            {
                Client = new PulseClient(Settings.ServerUrl)
                {
                    SupportsJsonLogin = Settings.UseJsonLogin,
                };
            }

            // Modo de prueba sin interfaz: pulse.exe --selftest
            if (e.Args.Length > 0 && e.Args[0] == "--selftest")
            {
                // Runs the self-test on a thread-pool thread and blocks for its exit code, so the
                // self-test's awaits don't try to resume on the UI thread that is blocked here.
                var exitCode = Task.Run(() => SelfTest.RunAsync(e.Args, Settings)).GetAwaiter().GetResult();
                Environment.Exit(exitCode);
                return;
            }

            DispatcherUnhandledException += OnDispatcherUnhandledException;

            _tray = new TrayIconService();
            _tray.ShowRequested += ToggleMainWindow;
            _tray.QuitRequested += Quit;
            // The returned task is discarded because QuickClockAsync catches its own exceptions
            // and reports them in message boxes.
            _tray.ClockRequested += type => { _ = QuickClockAsync(type); };

            if (Settings.HasSavedCredentials)
            {
                // When Unprotect returns null, the stored password can't be used and startup falls
                // through to the login window.
                var password = AppSettingsStore.Unprotect(Settings.PasswordProtectedB64);
                if (password is not null)
                {
                    // Returning here means no window appears until the background login finishes
                    // and shows either the main window or the login window.
                    _ = AutoLoginAsync(Settings.Email, password);
                    return;
                }
            }

            ShowLogin();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _tray?.Dispose();
            Client?.Dispose();
            // The empty catch keeps a release failure, such as when this thread doesn't own the
            // mutex, from stopping the exit.
            try { SingleInstanceMutex.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"Error inesperado: {e.Exception.Message}", "Pulse Widget", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box instead of
            // terminating it.
            e.Handled = true;
        }

        /// <summary>
        /// Auth errors and connection errors end the same way: the user is left at the login window
        /// and no settings are changed.
        /// </summary>
        private async Task AutoLoginAsync(string email, string password)
        {
            try
            {
                await Client!.LoginAsync(email, password);
                IsLoggedIn = true;
                EnsureMainWindow();
            }
            catch (PulseAuthException)
            {
                ShowLogin();
            }
            catch (Exception)
            {
                // Sin conexión: mantenemos el login visible para reintentar o ver el error.
                ShowLogin();
            }
        }

        // ------------------------------------------------------------------
        // Sesión
        // ------------------------------------------------------------------

        public async Task<bool> LoginAsync(string email, string password, bool rememberMe)
        {
            // The client is built lazily from the stored URL when none exists yet.
            if (Client is null) RecreateClient();

            try
            {
                UserInfo user = await Client!.LoginAsync(email, password);

                Settings.Email = user.Email;
                // Copies the client's flag back after login, so the next client built from
                // settings starts with the same value.
                Settings.UseJsonLogin = Client.SupportsJsonLogin;
                Settings.RememberMe = rememberMe;
                // With rememberMe off, the stored password is cleared rather than kept from an
                // earlier session.
                Settings.PasswordProtectedB64 = rememberMe ? AppSettingsStore.Protect(password) : "";
                AppSettingsStore.Save(Settings);

                IsLoggedIn = true;
                // Window changes go through the dispatcher so they run on the UI thread, whichever
                // thread the await resumed on.
                Dispatcher.Invoke(() =>
                {
                    _loginWindow?.Close();
                    _loginWindow = null;
                    EnsureMainWindow();
                });
                return true;
            }
            catch (PulseAuthException)
            {
                throw; // lo gestiona el formulario de login
            }
            catch (Exception ex)
            {
                // Every other failure is rewrapped so callers see one exception type; only the
                // original message text is kept.
                throw new PulseAuthException($"No se pudo conectar con el servidor: {ex.Message}");
            }
        }

        public void Logout()
        {
            IsLoggedIn = false;
            // Only the protected password is cleared; the email and remember-me flag stay saved,
            // so the login form comes up prefilled.
            Settings.PasswordProtectedB64 = "";
            AppSettingsStore.Save(Settings);

            if (_mainWindow is not null)
            {
                // AllowClose is set before Close, as Quit also does before shutting down.
                _mainWindow.AllowClose = true;
                _mainWindow.Close();
                _mainWindow = null;
            }

            ShowLogin();
        }

        public void RecreateClient()
        {
            Client?.Dispose();
            // Reads the current Settings.ServerUrl, which is why the login window updates that URL
            // before calling this.
            Client = new PulseClient(Settings.ServerUrl) { SupportsJsonLogin = Settings.UseJsonLogin };
        }

        // ------------------------------------------------------------------
        // Ventanas
        // ------------------------------------------------------------------

        public void ShowLogin()
        {
            Dispatcher.Invoke(() =>
            {
                if (_loginWindow is null)
                {
                    _loginWindow = new LoginWindow();
                    // A closed WPF window can't be shown again, so clearing the field makes the
                    // next call build a new one.
                    _loginWindow.Closed += (_, _) => _loginWindow = null;
                }
                _loginWindow.Show();
                _loginWindow.Activate();
            });
        }

        private void EnsureMainWindow()
        {
            if (_mainWindow is null)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Closed += (_, _) => _mainWindow = null;
            }
            _mainWindow.Show();
            _mainWindow.Activate();
        }

        private void ToggleMainWindow()
        {
            // A missing or hidden window is shown; a visible one is hidden rather than closed, so
            // it is kept for the next toggle.
            if (_mainWindow is not null && _mainWindow.IsVisible)
                _mainWindow.Hide();
            else
                EnsureMainWindow();
        }

        /// <summary>Registra un fichaje desde el menú de la bandeja sin abrir la ventana.</summary>
        private async Task QuickClockAsync(string type)
        {
            // Without a session, a tray clock action only brings up the login window.
            if (!IsLoggedIn || Client is null)
            {
                Dispatcher.Invoke(ShowLogin);
                return;
            }

            try
            {
                var result = await Client.SendClockAsync(type);
                if (!result.Success)
                {
                    Dispatcher.Invoke(() => MessageBox.Show(result.Error ?? "No se pudo registrar el fichaje.",
                        "Pulse", MessageBoxButton.OK, MessageBoxImage.Warning));
                    // The status is refreshed even after a rejected clock, so the main window
                    // shows the server's current state.
                    if (_mainWindow is not null) await _mainWindow.RefreshStatusAsync();
                    return;
                }

                ShowAlert("Pulse", ClockMessage(type), ToolTipIcon.Info);
                if (_mainWindow is not null) await _mainWindow.RefreshStatusAsync();
            }
            catch (PulseAuthException)
            {
                // An auth failure ends the session: Logout clears the stored password and returns
                // to the login window.
                Dispatcher.Invoke(Logout);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => MessageBox.Show($"Error: {ex.Message}", "Pulse",
                    MessageBoxButton.OK, MessageBoxImage.Warning));
            }
        }

        private void Quit()
        {
            // AllowClose lets the main window close during Shutdown, and disposing the tray here
            // removes its icon first.
            if (_mainWindow is not null) _mainWindow.AllowClose = true;
            _tray?.Dispose();
            Shutdown();
        }

        // ------------------------------------------------------------------
        // Avisos en segundo plano
        // ------------------------------------------------------------------

        public void ShowAlert(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // Notifications are dropped silently when alerts are off or when no tray exists, as in
            // self-test mode.
            if (!Settings.ShowAlerts || _tray is null) return;
            _tray.Notify(title, message, icon);
        }

        /// <summary>
        /// The string match is case-sensitive, so "Entrada" or any unknown type gets the generic
        /// message.
        /// </summary>
        public static string ClockMessage(string type) => type switch
        {
            "entrada" => "Entrada registrada. ¡Buen día de trabajo!",
            "pausa" => "Pausa registrada. ¡Que tengas buen descanso!",
            "reanudacion" => "Reanudación registrada. ¡A seguir!",
            "salida" => "Salida registrada. ¡Fin de la jornada!",
            _ => "Fichaje registrado correctamente.",
        };
    }
}
