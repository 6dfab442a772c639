using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PulseWidget.Services;

/// <summary>
/// Preferencias persistentes de la aplicación (JSON en %APPDATA%\PulseWidget\settings.json).
/// La contraseña se guarda cifrada con DPAPI (solo el mismo usuario de Windows puede descifrarla).
/// </summary>
public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "https://pulse.example";

    public string Email { get; set; } = "";

    /// <summary>
    /// Intentar el login JSON (/api/widget/login) si el servidor lo ofrece.
    /// Se desactiva automáticamente si el endpoint no existe en el servidor.
    /// </summary>
    public bool UseJsonLogin { get; set; } = true;

    public bool RememberMe { get; set; } = true;

    public bool CompactMode { get; set; } = false;

    public bool RunAtStartup { get; set; } = false;

    /// <summary>Password protegida con DPAPI y codificada en Base64.</summary>
    public string PasswordProtectedB64 { get; set; } = "";

    /// <summary>Modo de visualización: "normal" | "always" | "translucent".</summary>
    public string DisplayMode { get; set; } = "normal";

    /// <summary>Mostrar alertas (toasts) al superar horas de jornada o exceso de pausas.</summary>
    public bool ShowAlerts { get; set; } = true;

    /// <summary>
    /// Both a stored email and a protected password are required. RememberMe is not checked here.
    /// </summary>
    public bool HasSavedCredentials =>
        !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(PasswordProtectedB64);
}

public static class AppSettingsStore
{
    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PulseWidget");

    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file holding the JSON literal null deserializes to null, so it falls back to
                // defaults. Properties missing from the file keep their initializer values.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            // Archivo corrupto o sin permisos: usar valores por defecto.
        }
        // Reached when the file is missing or reading or parsing fails.
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // Errors are swallowed, so the caller is never told the write failed.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // No se pudo guardar: las preferencias se perderán al cerrar.
        }
    }

    public static string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope with no extra entropy: any process of the same Windows user can
        // decrypt it, and no other user can.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string? Unprotect(string protectedB64)
    {
        try
        {
            var protectedBytes = Convert.FromBase64String(protectedB64);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Covers bad Base64 and data protected by another user or machine. Callers must treat
            // null as "no password".
            return null;
        }
    }
}
