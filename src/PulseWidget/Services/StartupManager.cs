using System;
using Microsoft.Win32;

namespace PulseWidget.Services;

/// <summary>
/// Gestiona el inicio automático con Windows mediante la clave Run del Registro (HKCU).
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PulseWidget";

    public static void Apply(bool enable)
    {
        try
        {
            // HKCU opens or creates the key without admin rights.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enable)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Quoted so a path containing spaces is read as one executable. If ProcessPath
                    // is null, nothing is written.
                    key.SetValue(ValueName, $"\"{exePath}\"");
                }
            }
            else
            {
                // Does nothing if the value is already absent.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Sin permisos para escribir en el registro: se ignora silenciosamente.
        }
    }
}
