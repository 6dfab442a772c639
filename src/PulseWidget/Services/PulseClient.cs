/*
 * Talks to the Pulse server through one HttpClient whose cookie container holds the session, so
 * every call after login relies on the cookies set during login. LoginAsync tries the JSON login
 * first and, on a 404, turns SupportsJsonLogin off and falls back to the web form: it scrapes the
 * CSRF token, posts the form, then checks the final URL reached after redirects. GetStatusAsync
 * prefers the JSON widget status and otherwise scrapes the dashboard, filling a missing entry time
 * from today's entries list. SendClockAsync posts one clock event and turns the JSON reply into a
 * ClockResult. A lost session surfaces as PulseAuthException, and other server failures as
 * PulseApiException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PulseWidget.Models;

namespace PulseWidget.Services;

/// <summary>
/// Raised when the server refuses the credentials or the cookie session is no longer valid, so
/// callers can handle it apart from other errors, as SelfTest does.
/// </summary>
public sealed class PulseAuthException : Exception
{
    public PulseAuthException(string message) : base(message) { }
}

public sealed class PulseApiException : Exception
{
    /// <summary>
    /// statusCode stays 0 when no HTTP status applies, as when a dashboard page loads but cannot be
    /// interpreted.
    /// </summary>
    public PulseApiException(string message, int statusCode = 0, string? serverMessage = null)
        : base(message)
    {
        StatusCode = statusCode;
        ServerMessage = serverMessage;
    }

    public int StatusCode { get; }
    public string? ServerMessage { get; }
}

/// <summary>
/// Outcome of one clock request: Success comes from the reply's success flag and Error from its
/// error field, and either may be absent.
/// </summary>
public sealed class ClockResult
{
    public ClockResult(bool success, string? error)
    {
        Success = success;
        Error = error;
    }

    public bool Success { get; }
    public string? Error { get; }
}

/// <summary>
/// Cliente HTTP para Pulse. Usa el login JSON (/api/widget/login) si el servidor lo ofrece;
/// si no, el formulario web:
/// 1) GET /login                -> se extrae el token CSRF del campo "_csrf_token" del formulario.
/// 2) POST /login (form-urlencoded, mismo cliente con cookies) con email, password,
///    _csrf_token y _remember_me=on.
/// 3) Las peticiones siguientes usan la sesión por cookies del mismo cliente.
/// </summary>
public sealed class PulseClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and shared by all requests; Dispose releases it together with the
    /// handler it was built on.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The handler is bound to this container, so login, status and clock calls share one session
    /// only when they go through the same PulseClient.
    /// </summary>
    private readonly CookieContainer _cookies;

    /// <summary>Si false, se omite el login JSON y se usa el flujo de formulario web.</summary>
    public bool SupportsJsonLogin { get; set; } = true;

    public PulseClient(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _cookies = new CookieContainer();
        // Redirects are followed so that the form login can read where the server finally sent it
        // from the response's RequestMessage.
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PulseWidget/1.0 (Windows)");
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>
    /// Throws PulseAuthException when the server refuses the login. Once a 404 has switched
    /// SupportsJsonLogin off, later calls on this instance go straight to the form.
    /// </summary>
    public async Task<UserInfo> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        if (SupportsJsonLogin)
        {
            var (success, notFound, error, user) = await TryJsonLoginAsync(email, password, ct);
            if (success)
            {
                return user!;
            }
            if (notFound)
            {
                // El servidor aún no expone /api/widget/login: usar el formulario web.
                SupportsJsonLogin = false;
            }
            else
            {
                // Any JSON failure other than a 404 is final, so a rejected password does not lead
                // to a second attempt through the form.
                throw new PulseAuthException(error ?? "Credenciales inválidas.");
            }
        }

        return await FormLoginAsync(email, password, ct);
    }

    /// <summary>
    /// notFound is true only for HTTP 404; every other returned outcome is either success with a
    /// user or failure with an error message.
    /// </summary>
    private async Task<(bool success, bool notFound, string? error, UserInfo? user)> TryJsonLoginAsync(
        string email, string password, CancellationToken ct)
    {
        var payload = new { email, password };
        using var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        using var resp = await _http.PostAsync(BaseUrl + "/api/widget/login", content, ct);

        // Checked before reading the body, because a 404 page is not expected to be JSON.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return (false, true, null, null);
        }

        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Success needs both a 2xx status and a JSON success of true; a 2xx with success
            // false, or an error status, falls through to read the error field.
            if (resp.IsSuccessStatusCode
                && doc.RootElement.TryGetProperty("success", out var successEl)
                && successEl.GetBoolean())
            {
                // name falls back to an empty string and email to the address the caller passed.
                var userEl = doc.RootElement.GetProperty("user");
                var name = userEl.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                var userEmail = userEl.TryGetProperty("email", out var emailEl) ? emailEl.GetString() ?? "" : email;
                return (true, false, null, new UserInfo(name, userEmail));
            }

            // Without an error field, the generic invalid-credentials message is returned.
            var error = doc.RootElement.TryGetProperty("error", out var errEl)
                ? errEl.GetString()
                : "Credenciales inválidas.";
            return (false, false, error, null);
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML page, ends as a failure and does not
            // trigger the form fallback.
            return (false, false, "La respuesta del servidor no es válida.", null);
        }
    }

    /// <summary>
    /// Both requests go through the same client, so any cookie set by the GET is sent with the POST
    /// that carries the scraped token.
    /// </summary>
    private async Task<UserInfo> FormLoginAsync(string email, string password, CancellationToken ct)
    {
        // Paso 1: obtener el token CSRF con un GET a la pantalla de login (campo oculto
        // "_csrf_token" del formulario).
        using var pageResp = await _http.GetAsync(BaseUrl + "/login", ct);
        var pageBody = await pageResp.Content.ReadAsStringAsync(ct);
        var csrfToken = ExtractCsrfToken(pageBody);
        if (csrfToken == null)
        {
            throw new PulseAuthException("No se pudo obtener el token de seguridad de la página de login.");
        }

        // Paso 2: enviar el formulario con email, password, CSRF token y _remember_me.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
            ["_csrf_token"] = csrfToken,
            ["_remember_me"] = "on",
        });

        using var loginResp = await _http.PostAsync(BaseUrl + "/login", form, ct);
        // RequestUri of the final request reflects the last redirect target; if it is missing, the
        // login URL is assumed, which counts as failure below.
        var landedUrl = loginResp.RequestMessage?.RequestUri ?? new Uri(BaseUrl + "/login");

        // Login OK => la URL final es /dashboard. Si no, hubo un error (credenciales o CSRF)
        // y el mensaje se extrae de la página de login devuelta.
        if (!landedUrl.AbsolutePath.Contains("dashboard", StringComparison.OrdinalIgnoreCase))
        {
            // A final path without "dashboard", for example "/login" after a redirect back, means
            // failure, and the message is taken from the page returned.
            var loginHtml = await loginResp.Content.ReadAsStringAsync(ct);
            var serverMsg = ExtractErrorFromLoginPage(loginHtml);
            throw new PulseAuthException(serverMsg ?? "No se pudo iniciar sesión.");
        }

        // Reading the status right after login also exercises the new session; the display name
        // comes from it, or the email when no name is present.
        var status = await GetStatusAsync(ct);
        return new UserInfo(status.User?.Name ?? email, email);
    }

    /// <summary>
    /// The dashboard is scraped whenever the widget API returns nothing usable.
    /// </summary>
    public async Task<WidgetStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var widgetStatus = await TryGetWidgetStatusAsync(ct);
        if (widgetStatus != null)
        {
            return widgetStatus;
        }

        return await GetStatusFromDashboardAsync(ct);
    }

    /// <summary>
    /// Returns null instead of throwing for a non-2xx status, a non-JSON content type such as an
    /// HTML login page reached by redirect, a transport error or a timeout or cancellation, so that
    /// GetStatusAsync can try the dashboard.
    /// </summary>
    private async Task<WidgetStatus?> TryGetWidgetStatusAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(BaseUrl + "/api/widget/status", ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
            if (!contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(ct);
            return WidgetStatusParser.ParseWidgetApi(body);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The login-page check runs both on error statuses and on a 200, since an expired session can
    /// redirect to the login form and still end in 200.
    /// </summary>
    private async Task<WidgetStatus> GetStatusFromDashboardAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(BaseUrl + "/dashboard", ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            if (IsLoginPage(body))
            {
                throw new PulseAuthException("La sesión ha expirado. Inicia sesión de nuevo.");
            }
            // Any other HTTP failure carries its status code, e.g. a 500 gives the message with
            // "HTTP 500" and StatusCode 500.
            throw new PulseApiException(
                $"No se pudo obtener el dashboard (HTTP {(int)resp.StatusCode}).",
                (int)resp.StatusCode);
        }

        if (IsLoginPage(body))
        {
            throw new PulseAuthException("La sesión ha expirado. Inicia sesión de nuevo.");
        }

        var status = WidgetStatusParser.ParseDashboardConfig(body);
        if (status == null)
        {
            // No status code is available here, so StatusCode stays 0.
            throw new PulseApiException("No se pudo interpretar el estado del dashboard.");
        }

        // The entries endpoint is queried only when the dashboard gave no entry time, and it may
        // still leave the value null.
        if (status.EntryTime == null)
        {
            status.EntryTime = await GetFirstEntryTimeTodayAsync(ct);
        }

        return status;
    }

    /// <summary>
    /// tipoEvento is sent unchanged; timestamp_local is the local time in ISO 8601 round-trip
    /// format including its UTC offset.
    /// </summary>
    public async Task<ClockResult> SendClockAsync(string tipoEvento, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["tipo_evento"] = tipoEvento,
            ["timestamp_local"] = DateTimeOffset.Now.ToString("o"),
        };

        using var content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        // La API exige la cabecera AJAX; la sesión viaja en las cookies del cliente.
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/time-tracking/clock")
        {
            Content = content,
        };
        req.Headers.Add("X-Requested-With", "XMLHttpRequest");

        using var resp = await _http.SendAsync(req, ct);
        var responseBody = await resp.Content.ReadAsStringAsync(ct);

        // A reply that is not JSON leaves success false and error null.
        string? error = null;
        var success = false;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            success = doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean();
            error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException)
        {
            // Respuesta no-JSON: se trata como error.
        }

        // Only a 401 without success becomes an exception; any other failure, including other HTTP
        // errors, comes back as a ClockResult with Success false.
        if (!success && resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new PulseAuthException("La sesión ha expirado. Inicia sesión de nuevo.");
        }

        return new ClockResult(success, error);
    }

    /// <summary>La API web no expone la hora de entrada del día; se deriva del historial de hoy.</summary>
    private async Task<DateTimeOffset?> GetFirstEntryTimeTodayAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(BaseUrl + "/api/time-tracking/entries", ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Both today and each entry are compared by their UTC calendar date, so near midnight
            // the match follows the UTC day rather than the local one.
            var today = DateTimeOffset.UtcNow.Date;

            // Recorremos desde el más reciente: el último "entrada"/"reanudacion" con marca
            // de tiempo de hoy es la hora de inicio de la jornada actual.
            for (var i = doc.RootElement.GetArrayLength() - 1; i >= 0; i--)
            {
                // Each entry is read for tipo_evento and timestamp_utc; if either is missing, or
                // the root is not an array, the exception is caught below and the lookup yields
                // null.
                var item = doc.RootElement[i];
                var tipoEvento = item.GetProperty("tipo_evento").GetString();
                var esInicioJornada = tipoEvento == "entrada" || tipoEvento == "reanudacion";
                // Events other than entrada or reanudacion, and those whose timestamp is null, are
                // skipped.
                if (!esInicioJornada || item.GetProperty("timestamp_utc").GetString() is not { } iso)
                {
                    continue;
                }

                // The first match found walking backwards wins: for entrada 08:00, pausa 10:00 and
                // reanudacion 10:15, all today, the result is 10:15. Unparseable timestamps and
                // other days are skipped.
                if (DateTimeOffset.TryParse(iso, out var ts) && ts.UtcDateTime.Date == today)
                {
                    return ts;
                }
            }
        }
        catch (Exception)
        {
            // Sin datos de hora de entrada: el widget mostrará "--:--:--".
        }

        return null;
    }

    private static string? ExtractCsrfToken(string html)
    {
        // The name attribute must come right before value, separated only by whitespace; an empty
        // value yields an empty string, not null.
        var m = Regex.Match(html, @"name=""_csrf_token""\s+value=""([^""]*)""");
        return m.Success ? m.Groups[1].Value : null;
    }

    private static bool IsLoginPage(string html)
    {
        // Detected by markers from the login form markup, compared without regard to case.
        return html.Contains("m_login__form", StringComparison.OrdinalIgnoreCase)
               || html.Contains("id=\"m_login\"", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractErrorFromLoginPage(string html)
    {
        // The CSRF message takes precedence over any alert text on the same page.
        if (html.Contains("Invalid CSRF token", StringComparison.OrdinalIgnoreCase))
        {
            return "Error de seguridad en el servidor (token CSRF inválido). Contacta con el administrador.";
        }

        // Takes the first div whose class starts with m-alert, up to the nearest closing div; tags
        // become spaces and whitespace runs collapse, so "<strong>Error</strong>  bad" gives
        // "Error bad".
        var m = Regex.Match(html, @"<div class=""m-alert[^""]*""[^>]*>(.*?)</div>", RegexOptions.Singleline);
        if (m.Success)
        {
            var text = Regex.Replace(m.Groups[1].Value, @"<[^>]+>", " ").Trim();
            text = Regex.Replace(text, @"\s+", " ");
            // Alert text that is empty after cleaning counts as no message.
            if (text.Length > 0)
            {
                return text;
            }
        }

        return null;
    }
}
