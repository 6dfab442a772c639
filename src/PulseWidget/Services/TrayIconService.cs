/*
 * Shows an application icon in the Windows notification area and turns its menu clicks and
 * double-click into events for the owner to handle; a click with no subscriber does nothing. The
 * clock items pass a fixed action string through ClockRequested. Notify shows balloon tips, and
 * Dispose hides and releases the icon and its menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PulseWidget.Services;

/// <summary>
/// Icono de Pulse en la bandeja del sistema: menú para mostrar el widget, fichar y salir,
/// y globos de aviso.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;

    public event Action? ShowRequested;
    public event Action? QuitRequested;
    public event Action<string>? ClockRequested;

    public TrayIconService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Mostrar/ocultar", null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Entrada", null, (_, _) => ClockRequested?.Invoke("entrada"));
        menu.Items.Add("Pausa", null, (_, _) => ClockRequested?.Invoke("pausa"));
        menu.Items.Add("Reanudar", null, (_, _) => ClockRequested?.Invoke("reanudacion"));
        menu.Items.Add("Salida", null, (_, _) => ClockRequested?.Invoke("salida"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Cerrar Pulse", null, (_, _) => QuitRequested?.Invoke());

        // Visible is assigned last in the initializer, so the icon appears during construction
        // already carrying its menu.
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Pulse",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    public void Notify(string title, string message, ToolTipIcon icon)
    {
        _icon.ShowBalloonTip(5000, title, message, icon);
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the tray at once.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
