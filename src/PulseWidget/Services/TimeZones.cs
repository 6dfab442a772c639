using System;

namespace PulseWidget.Services;

public static class TimeZones
{
    /// <summary>
    /// Convierte una zona horaria IANA ("Europe/Madrid") en TimeZoneInfo de Windows.
    /// Si no se puede resolver, devuelve la zona local.
    /// </summary>
    public static TimeZoneInfo FromIana(string? iana)
    {
        if (string.IsNullOrWhiteSpace(iana))
        {
            return TimeZoneInfo.Local;
        }

        try
        {
            // The direct lookup comes first, since the runtime may accept IANA ids as they are.
            return TimeZoneInfo.FindSystemTimeZoneById(iana);
        }
        catch (TimeZoneNotFoundException)
        {
            // En Windows se usan ids tipo "Romance Standard Time"; traducir desde IANA.
        }
        catch (InvalidTimeZoneException)
        {
        }

        // Fallback path: translate IANA to a Windows id, for example "Europe/Madrid" to a Windows
        // zone name.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(iana, out var windowsId))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
            }
            catch
            {
                // Ignorar: se usa la zona local.
            }
        }

        // Any unresolved id ends here, so unknown zones never throw.
        return TimeZoneInfo.Local;
    }
}
