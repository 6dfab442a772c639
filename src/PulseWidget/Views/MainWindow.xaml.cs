/*
 * Runs a small always-on-top time-clock window that shows the signed-in user's work status and
 * lets them clock in, pause, resume or clock out. A 30-second timer and the Loaded event pull
 * status from the app's client; each result is stored with its fetch time, and a 1-second timer
 * adds the time since then to the worked counter. Clicking an action button sends that action,
 * then refreshes status, which rebuilds the buttons. The window switches between a full and a
 * compact layout, and it hides instead of closing unless AllowClose is set.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PulseWidget.Models;
using PulseWidget.Services;

namespace PulseWidget.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// When false, a close request only hides the window so it can be shown again later.
    /// </summary>
    public bool AllowClose { get; set; }

    private const double FullHeight = 430;
    private const double CompactHeight = 48;
    private const double TranslucentOpacity = 0.45;

    private readonly DispatcherTimer _tickTimer;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Last status received; together with _fetchedAt it is the base the per-second display counts
    /// up from.
    /// </summary>
    private WidgetStatus? _status;
    private DateTimeOffset _fetchedAt;
    /// <summary>
    /// Set while a clock action is in flight so a second click on either panel is dropped.
    /// </summary>
    private bool _busy;
    private bool _compact;
    private string _displayMode = "normal";

    public MainWindow()
    {
        InitializeComponent();

        // The constructor reads both settings only once; ReapplySettings reads them again after
        // the settings dialog closes.
        _displayMode = ((App)Application.Current).Settings.DisplayMode;
        _compact = ((App)Application.Current).Settings.CompactMode;

        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tickTimer.Tick += (_, _) => UpdateElapsedDisplay();
        _tickTimer.Start();

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _refreshTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _refreshTimer.Start();

        // The first fetch runs on load instead of waiting 30 seconds for the refresh timer's first
        // tick.
        Loaded += async (_, _) =>
        {
            ApplyCompact(_compact);
            ApplyDisplayMode();
            await RefreshStatusAsync();
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowClose)
        {
            // Cancelling and hiding keeps the window and its timers alive; base.OnClosing still
            // runs with Cancel already set.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Minimizing is turned back into Normal and shown as the compact strip, so the widget
        // stays on screen.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
            EnterCompact();
        }
    }

    private void ApplyDisplayMode()
    {
        // All three branches keep the window topmost. Only "translucent" changes opacity, to 0.45,
        // and the mouse handlers further down raise it to 1.0 while the pointer is over the
        // window.
        switch (_displayMode)
        {
            case "always":
                Topmost = true;
                Opacity = 1.0;
                break;
            case "translucent":
                Topmost = true;
                Opacity = TranslucentOpacity;
                break;
            default:
                Topmost = true;
                Opacity = 1.0;
                break;
        }
    }

    private void ApplyCompact(bool compact)
    {
        _compact = compact;
        // The height switches between 430 for the full panel and 48 for the strip, while exactly
        // one of the two roots stays visible.
        Height = compact ? CompactHeight : FullHeight;
        CompactRoot.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        FullRoot.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EnterCompact()
    {
        ApplyCompact(true);
        ApplyDisplayMode();
    }

    public async Task RefreshStatusAsync()
    {
        var app = (App)Application.Current;
        // Without a login or a client the call does nothing, so timer ticks before sign-in are
        // harmless.
        if (!app.IsLoggedIn || app.Client is null)
            return;

        try
        {
            var status = await app.Client.GetStatusAsync();
            _status = status;
            // The local fetch time anchors the ticking counter in UpdateElapsedDisplay.
            _fetchedAt = DateTimeOffset.Now;
            UpdateStatusUi(status);
        }
        catch (PulseAuthException)
        {
            // An auth failure signs the user out instead of showing an error line.
            app.Logout();
        }
        catch (Exception ex)
        {
            ShowStatus($"No se pudo conectar: {ex.Message}");
        }
    }

    private void UpdateStatusUi(WidgetStatus status)
    {
        // The name is used when non-empty, otherwise the email, otherwise "Pulse"; a null User
        // also gives "Pulse".
        var displayName = status.User?.Name is { Length: > 0 } ? status.User.Name : status.User?.Email ?? "Pulse";
        UserNameText.Text = displayName;
        CompactNameText.Text = displayName;

        StatusLabelText.Text = status.CurrentStatusLabel;
        CompactBadgeText.Text = status.CurrentStatusLabel;

        var (bg, fg) = status.CurrentStatus switch
        {
            "working" => (FindResource("SuccessBrush") as Brush ?? Brushes.Green, Brushes.White),
            "paused" => (FindResource("WarningBrush") as Brush ?? Brushes.Orange, Brushes.Black),
            _ => (FindResource("PanelBrush") as Brush ?? Brushes.Gray, Brushes.White)
        };
        StatusBadge.Background = bg;
        StatusLabelText.Foreground = fg;
        CompactBadge.Background = bg;
        CompactBadgeText.Foreground = fg;

        // Times are shown in the status's own time zone; GetTzOffset applies the zone's current
        // offset to each of them.
        var zone = TimeZones.FromIana(status.Timezone);
        EntryTimeText.Text = status.EntryTime?.ToOffset(GetTzOffset(zone)).ToString("HH:mm") ?? "--:--";
        ExitTimeText.Text = status.EstimatedExitAt?.ToOffset(GetTzOffset(zone)).ToString("HH:mm") ?? "--:--";
        CompactExitText.Text = ExitTimeText.Text;

        LastEventText.Text = status.LastEventAt is { } le
            ? $"Último fichaje: {status.LastEventType ?? ""} · {le.ToOffset(GetTzOffset(zone)):HH:mm:ss}"
            : "Sin fichajes hoy";

        HideStatus();
        UpdateElapsedDisplay();
        RebuildButtons(status);
        ((App)Application.Current).IsLoggedIn = true;
    }

    private static TimeSpan GetTzOffset(TimeZoneInfo tz)
    {
        return tz.GetUtcOffset(DateTime.UtcNow);
    }

    private void UpdateElapsedDisplay()
    {
        if (_status is null) return;
        var worked = _status.WorkedSeconds;
        var remaining = _status.RemainingSeconds;
        // Time is added only while working. For example, with 3600 s worked, 60 s remaining and a
        // fetch 90 s ago, the display shows 01:01:30 worked and 00:00 remaining, because remaining
        // is clamped at zero.
        if (_status.IsWorking)
        {
            var delta = (long)(DateTimeOffset.Now - _fetchedAt).TotalSeconds;
            if (delta > 0)
            {
                worked += delta;
                remaining = Math.Max(0, remaining - delta);
            }
        }
        var elapsed = TimeSpan.FromSeconds(worked);
        ElapsedText.Text = elapsed.ToString(@"hh\:mm\:ss");
        CompactElapsedText.Text = elapsed.ToString(@"hh\:mm\:ss");
        RemainingText.Text = TimeSpan.FromSeconds(remaining).ToString(@"hh\:mm");
    }

    private void RebuildButtons(WidgetStatus status)
    {
        // Both panels are cleared and refilled on each status update, so the buttons always match
        // the latest AvailableActions.
        ClockButtonsPanel.Children.Clear();
        CompactActionsWrap.Children.Clear();

        foreach (var action in status.AvailableActions)
        {
            // Known actions get a translated title and a colour; any other action string is shown
            // as-is on the panel brush.
            var (title, bg, fg) = action switch
            {
                "entrada" => ("Entrada", (Brush)(FindResource("SuccessBrush") ?? Brushes.Green), Brushes.White),
                "pausa" => ("Pausa", (Brush)(FindResource("WarningBrush") ?? Brushes.Orange), Brushes.Black),
                "reanudacion" => ("Reanudar", (Brush)(FindResource("InfoBrush") ?? Brushes.SkyBlue), Brushes.White),
                "salida" => ("Salida", (Brush)(FindResource("DangerBrush") ?? Brushes.Red), Brushes.White),
                _ => (action, (Brush)(FindResource("PanelBrush") ?? Brushes.Gray), Brushes.White)
            };

            // Each action makes two buttons, full and compact, carrying the same action string in
            // Tag for RunClock.
            var button = new Button
            {
                Content = title,
                Tag = action,
                Background = bg,
                Foreground = fg,
                MinWidth = 92,
                Margin = new Thickness(4),
                Style = (Style)FindResource("PillButton")
            };
            button.Click += ClockButton_Click;
            ClockButtonsPanel.Children.Add(button);

            var compactButton = new Button
            {
                Content = title,
                Tag = action,
                Background = bg,
                Foreground = fg,
                MinWidth = 26,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(2, 0, 2, 0),
                Style = (Style)FindResource("PillButton")
            };
            compactButton.Click += CompactClockButton_Click;
            CompactActionsWrap.Children.Add(compactButton);
        }

        // The placeholder goes only into the full panel; the compact strip stays empty.
        if (ClockButtonsPanel.Children.Count == 0)
        {
            ClockButtonsPanel.Children.Add(new TextBlock
            {
                Text = "Sin acciones disponibles",
                Foreground = (Brush)FindResource("MutedBrush"),
                FontSize = 12,
                Margin = new Thickness(4)
            });
        }
    }

    private async void ClockButton_Click(object sender, RoutedEventArgs e)
    {
        // The action comes from the button's Tag, which RebuildButtons sets to the raw action
        // string.
        if (sender is Button { Tag: string type })
            await RunClock(type);
    }

    private async void CompactClockButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string type })
            await RunClock(type);
    }

    private async Task RunClock(string type)
    {
        // The _busy guard and the disabled buttons together stop duplicate submissions while a
        // request is pending.
        if (_busy) return;
        var app = (App)Application.Current;
        if (app.Client is null) return;

        _busy = true;
        SetBusyState(true);

        try
        {
            var result = await app.Client.SendClockAsync(type);
            if (result.Success)
            {
                HideStatus();
                app.ShowAlert("Pulse", App.ClockMessage(type), System.Windows.Forms.ToolTipIcon.Info);
                // The refresh rebuilds the buttons, so the actions offered next follow the new
                // state.
                await RefreshStatusAsync();
            }
            else
            {
                ShowStatus(result.Error ?? "No se pudo registrar el fichaje.");
            }
        }
        catch (PulseAuthException)
        {
            app.Logout();
        }
        catch (Exception ex)
        {
            ShowStatus($"Error: {ex.Message}");
        }
        finally
        {
            // The finally block clears the busy state on success, failure or logout alike.
            _busy = false;
            SetBusyState(false);
        }
    }

    private void SetBusyState(bool busy)
    {
        // Only Button children are toggled; the placeholder TextBlock is skipped.
        foreach (var child in ClockButtonsPanel.Children)
            if (child is Button button)
                button.IsEnabled = !busy;
        foreach (var child in CompactActionsWrap.Children)
            if (child is Button button)
                button.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
    }

    private void ShowStatus(string message, bool isWarning = true)
    {
        StatusLine.Text = message;
        // isWarning picks WarningBrush, otherwise DangerBrush.
        StatusLine.Foreground = (Brush)FindResource(isWarning ? "WarningBrush" : "DangerBrush");
        StatusLine.Visibility = Visibility.Visible;
    }

    private void HideStatus()
    {
        StatusLine.Visibility = Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // The window becomes fully opaque before DragMove so it stays solid while it is
            // dragged.
            if (_displayMode == "translucent")
                Opacity = 1.0;
            DragMove();
        }
    }

    private void Root_MouseEnter(object sender, MouseEventArgs e)
    {
        if (_displayMode == "translucent")
            Opacity = 1.0;
    }

    private void Root_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_displayMode == "translucent")
            Opacity = TranslucentOpacity;
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => EnterCompact();

    private void HideButton_Click(object sender, RoutedEventArgs e) => Hide();

    /// <summary>
    /// Expanding reapplies the display mode so Topmost and opacity match the full layout.
    /// </summary>
    private void CompactExpandButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyCompact(false);
        ApplyDisplayMode();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled only for this manual refresh, so repeated clicks wait for it to
        // finish.
        RefreshButton.IsEnabled = false;
        await RefreshStatusAsync();
        RefreshButton.IsEnabled = true;
    }

    private void WebButton_Click(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        try
        {
            // Opens the server's dashboard through the shell's default handler; any failure to
            // start it is swallowed.
            Process.Start(new ProcessStartInfo($"{app.Settings.ServerUrl}/dashboard") { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void OpenSettings()
    {
        var win = new SettingsWindow { Owner = this };
        // ShowDialog blocks until the settings window closes, so ReapplySettings sees the saved
        // values.
        win.ShowDialog();
        ReapplySettings();
    }

    private void ReapplySettings()
    {
        var app = (App)Application.Current;
        _displayMode = app.Settings.DisplayMode;
        ApplyDisplayMode();
        // Compact mode is entered when the setting is on, but turning it off does not expand the
        // window here.
        if (app.Settings.CompactMode)
            EnterCompact();
    }

    /// <summary>
    /// Logout is handled by the app; this window only forwards the click.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
        => ((App)Application.Current).Logout();
}
