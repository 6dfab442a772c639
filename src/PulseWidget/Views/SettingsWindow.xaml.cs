/*
 * Edits the settings object held by App: the constructor copies it into the controls and selects
 * the display-mode item whose Tag matches. Saving checks the URL, writes every value back, saves
 * the file, and then applies side effects only for what changed. The startup registry entry is
 * rewritten only when the startup box changed, and the HTTP client is recreated only when the URL
 * changed. DialogResult tells the opener whether the settings were saved.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PulseWidget.Services;

namespace PulseWidget.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        var app = (App)System.Windows.Application.Current;
        ServerUrlBox.Text = app.Settings.ServerUrl;
        EmailBox.Text = app.Settings.Email;
        RememberCheck.IsChecked = app.Settings.RememberMe;
        CompactCheck.IsChecked = app.Settings.CompactMode;
        StartupCheck.IsChecked = app.Settings.RunAtStartup;
        AlertsCheck.IsChecked = app.Settings.ShowAlerts;

        // Seleccionar modo de visualización actual.
        foreach (var item in DisplayModeBox.Items)
        {
            if (item is System.Windows.Controls.ComboBoxItem cbi
                && cbi.Tag is string tag && tag == app.Settings.DisplayMode)
            {
                DisplayModeBox.SelectedItem = item;
                break;
            }
        }

        // A stored mode that matches no item falls back to the first item.
        if (DisplayModeBox.SelectedItem == null)
        {
            DisplayModeBox.SelectedIndex = 0;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var app = (App)System.Windows.Application.Current;

        var url = ServerUrlBox.Text.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(url))
        {
            ShowStatus("La URL del servidor es obligatoria.");
            return;
        }

        // Both comparisons read the stored values before they are overwritten below, so they must
        // stay above the assignments; a URL that differs only in case does not count as changed.
        var urlChanged = !string.Equals(app.Settings.ServerUrl, url, StringComparison.OrdinalIgnoreCase);
        var startupChanged = app.Settings.RunAtStartup != (StartupCheck.IsChecked ?? false);

        app.Settings.ServerUrl = url;
        app.Settings.Email = EmailBox.Text.Trim();
        app.Settings.RememberMe = RememberCheck.IsChecked ?? false;
        app.Settings.CompactMode = CompactCheck.IsChecked ?? false;
        app.Settings.RunAtStartup = StartupCheck.IsChecked ?? false;
        app.Settings.ShowAlerts = AlertsCheck.IsChecked ?? false;
        // The Tag of the selected item is stored, and "normal" is used when nothing usable is
        // selected.
        app.Settings.DisplayMode = (DisplayModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "normal";

        // Write errors are swallowed inside Save, so the dialog still closes if the file could not
        // be written.
        AppSettingsStore.Save(app.Settings);

        if (startupChanged)
        {
            StartupManager.Apply(app.Settings.RunAtStartup);
        }

        if (urlChanged)
        {
            // PulseClient fixes its base URL when it is built, so a new URL needs a new client.
            app.RecreateClient();
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string message)
    {
        // The window stays open with the message shown in the DangerBrush colour until the input
        // is corrected or the dialog is cancelled.
        StatusText.Text = message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        StatusText.Visibility = Visibility.Visible;
    }
}
