/*
 * Runs a console check against the server. It takes the URL and email from the command line or
 * from the saved settings, logs in, reads and prints the status, and can send one clock event and
 * read the status again. Every line goes both to the console and to a buffer that is written to
 * pulse_widget_selftest.txt in the temp folder. The exit code tells the outcome: 0 for success, 1
 * for any exception, 2 for missing arguments and 3 when the server refuses the clock event.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PulseWidget.Services;

/// <summary>
/// Prueba headless para comprobar la sesión y los endpoints /api sin abrir ventanas
/// (útil para diagnostico remoto). Invocación: PulseWidget.exe --selftest --url U --email E --password P [--clock TIPO]
/// </summary>
public static class SelfTest
{
    public static async Task<int> RunAsync(string[] args, AppSettings settings)
    {
        var sb = new StringBuilder();
        // Each log line is kept in sb as well as printed, so WriteLog can save the whole run.
        void Log(string line) { Console.WriteLine(line); sb.AppendLine(line); }

        var url = GetArg(args, "url") ?? settings.ServerUrl;
        var email = GetArg(args, "email") ?? settings.Email;
        // The password has no fallback and is not read from the saved settings, so --password has
        // to be given.
        var password = GetArg(args, "password");
        var clockType = GetArg(args, "clock");
        // --only-login stops after a successful login with exit code 0.
        var onlyLogin = args.Any(a => a == "--only-login");

        try
        {
            Log("PulseWidget selftest");
            Log("URL     : " + url);
            Log("Email   : " + email);
            Log("Hora    : " + DateTimeOffset.Now.ToString("O"));

            // An empty password passes this check; only a missing --password fails it.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(email) || password == null)
            {
                Log("ERROR: faltan --url/--email/--password");
                // Returns before any log file is written.
                return 2;
            }

            using var client = new PulseClient(url);

            Log("1) Login...");
            var user = await client.LoginAsync(email, password);
            Log($"   OK usuario: {user.Name} <{user.Email}>");
            // False means a 404 from the JSON endpoint switched this client to the form login.
            Log($"   Login JSON disponible: {client.SupportsJsonLogin}");

            if (onlyLogin)
            {
                Log("SELFTEST OK (login)");
                WriteLog(sb);
                return 0;
            }

            Log("2) Estado...");
            var status = await client.GetStatusAsync();
            Log($"   Status : {status.CurrentStatusLabel} ({status.CurrentStatus})");
            Log("   Entrada: " + Format(status.EntryTime));
            // Second counts are shown as hh:mm:ss; for example 3725 seconds prints 01:02:05, and
            // whole days are not shown.
            Log($"   Trabajado: {TimeSpan.FromSeconds(status.WorkedSeconds):hh\\:mm\\:ss}");
            Log($"   Sesion : {TimeSpan.FromSeconds(status.CurrentSessionSeconds):hh\\:mm\\:ss}");
            Log($"   Pausas : {TimeSpan.FromSeconds(status.PauseSeconds):hh\\:mm\\:ss}");
            Log($"   Restante: {TimeSpan.FromSeconds(status.RemainingSeconds):hh\\:mm\\:ss}");
            Log("   Salida est.: " + Format(status.EstimatedExitAt));
            Log("   Acciones: " + string.Join(", ", status.AvailableActions));
            Log($"   Geo: {status.GeoEnabled} / timezone: {status.Timezone}");

            if (!string.IsNullOrWhiteSpace(clockType))
            {
                Log($"3) Fichar '{clockType}'...");
                var result = await client.SendClockAsync(clockType);
                if (!result.Success)
                {
                    Log("   ERROR del servidor: " + result.Error);
                    // Exit code 3 marks a refused clock event; this path returns without writing
                    // the log file.
                    return 3;
                }
                Log("   OK");

                Log("4) Estado tras fichar...");
                status = await client.GetStatusAsync();
                Log($"   Status : {status.CurrentStatusLabel} ({status.CurrentStatus})");
                Log("   Ultimo evento: " + status.LastEventType + " a las " + Format(status.LastEventAt));
            }

            Log("SELFTEST OK");
            WriteLog(sb);
            return 0;
        }
        catch (PulseAuthException ex)
        {
            Log("AUTH ERROR: " + ex.Message);
            WriteLog(sb);
            return 1;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged with the full exception text, including the stack
            // trace.
            Log("ERROR: " + ex);
            WriteLog(sb);
            return 1;
        }
    }

    /// <summary>
    /// Shows a timestamp converted to the machine's local time, or --:--:-- when there is none.
    /// </summary>
    private static string Format(DateTimeOffset? dt) =>
        dt?.ToLocalTime().ToString("HH:mm:ss") ?? "--:--:--";

    private static string? GetArg(string[] args, string key)
    {
        // Stops one short of the end so that a matched key always has a value after it; a trailing
        // "--url" with nothing after it yields null, and the first match wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--" + key)
            {
                return args[i + 1];
            }
        }
        return null;
    }

    private static void WriteLog(StringBuilder log)
    {
        try
        {
            // Write errors are ignored so that saving the log never changes the exit code.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "pulse_widget_selftest.txt"), log.ToString());
        }
        catch { }
    }
}
