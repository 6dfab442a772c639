// Sustituto del servidor web de Pulse (no es el servidor real): los siete endpoints que usa
// PulseClient, con sesión por cookie y token CSRF, usuarios de --user "email:password:nombre"
// y los fichajes del día guardados en memoria. --no-widget-api responde 404 en /api/widget/*,
// como un servidor antiguo, para que el widget use el formulario web y el dashboard.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

const string SessionCookie = "PULSESESSID";
const string CredencialesInvalidas = "Credenciales inválidas.";

var users = new Dictionary<string, (string Password, string Name)>(StringComparer.OrdinalIgnoreCase);
var widgetApi = true;
var hostArgs = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--user" && i + 1 < args.Length)
    {
        var parts = args[++i].Split(':', 3);
        users[parts[0]] = (parts[1], parts.Length > 2 ? parts[2] : parts[0]);
    }
    else if (args[i] == "--no-widget-api")
    {
        widgetApi = false;
    }
    else
    {
        hostArgs.Add(args[i]);
    }
}

var labels = new Dictionary<string, string>
{
    ["off"] = "Fuera de jornada",
    ["working"] = "Trabajando",
    ["paused"] = "En pausa",
};
var actions = new Dictionary<string, string[]>
{
    ["off"] = new[] { "entrada" },
    ["working"] = new[] { "pausa", "salida" },
    ["paused"] = new[] { "reanudacion", "salida" },
};
var sessions = new ConcurrentDictionary<string, Session>();
var fichajes = new List<Fichaje>();

var app = WebApplication.CreateBuilder(hostArgs.ToArray()).Build();

app.MapGet("/login", (HttpContext ctx) => LoginPage(FindSession(ctx) ?? StartSession(ctx), null));

app.MapPost("/login", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var session = FindSession(ctx);
    if (session is null || form["_csrf_token"] != session.CsrfToken)
    {
        return LoginPage(session ?? StartSession(ctx), "Invalid CSRF token.");
    }
    if (!IsValidUser(form["email"].ToString(), form["password"].ToString()))
    {
        return LoginPage(session, CredencialesInvalidas);
    }
    session.Email = form["email"].ToString();
    return Results.Redirect("/dashboard");
});

app.MapGet("/dashboard", (HttpContext ctx) =>
{
    if (FindSession(ctx)?.Email is not { } email)
    {
        return Results.Redirect("/login");
    }
    var config = Status(email);
    config.Remove("entry_time");
    return Results.Content(
        "<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Pulse · Dashboard</title></head><body>"
        + $"<h1>Dashboard</h1><script>window.dashboardConfig = {JsonSerializer.Serialize(config)};</script></body></html>",
        "text/html; charset=utf-8");
});

if (widgetApi)
{
    app.MapPost("/api/widget/login", (LoginRequest req, HttpContext ctx) =>
    {
        if (!IsValidUser(req.Email, req.Password))
        {
            return Results.Json(new { success = false, error = CredencialesInvalidas }, statusCode: 401);
        }
        (FindSession(ctx) ?? StartSession(ctx)).Email = req.Email;
        return Results.Json(new { success = true, user = new { name = users[req.Email].Name, email = req.Email } });
    });

    app.MapGet("/api/widget/status", (HttpContext ctx) =>
        FindSession(ctx)?.Email is { } email ? Results.Json(Status(email)) : Results.Unauthorized());
}

app.MapPost("/api/time-tracking/clock", (JsonElement body, HttpContext ctx) =>
{
    if (FindSession(ctx)?.Email is not { } email)
    {
        return Results.Json(new { success = false, error = "No has iniciado sesión." }, statusCode: 401);
    }
    var tipo = body.TryGetProperty("tipo_evento", out var t) ? t.GetString() : null;
    lock (fichajes)
    {
        var state = CurrentState(Today(email));
        if (tipo is null || !actions[state].Contains(tipo))
        {
            return Results.Json(new
            {
                success = false,
                error = $"No se puede fichar \"{tipo}\" en el estado actual ({labels[state]}).",
            }, statusCode: 400);
        }
        fichajes.Add(new Fichaje(email, tipo, DateTimeOffset.UtcNow));
    }
    return Results.Json(new { success = true });
});

app.MapGet("/api/time-tracking/entries", (HttpContext ctx) =>
    FindSession(ctx)?.Email is { } email
        ? Results.Json(Today(email).Select(f => new { tipo_evento = f.Tipo, timestamp_utc = f.At }))
        : Results.Unauthorized());

app.Run();

bool IsValidUser(string email, string password) =>
    users.TryGetValue(email, out var user) && user.Password == password;

Session? FindSession(HttpContext ctx) =>
    ctx.Request.Cookies.TryGetValue(SessionCookie, out var id) && sessions.TryGetValue(id, out var s) ? s : null;

Session StartSession(HttpContext ctx)
{
    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    var session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    sessions[id] = session;
    ctx.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, Path = "/" });
    return session;
}

IResult LoginPage(Session session, string? alert)
{
    var alertHtml = alert is null
        ? ""
        : $"<div class=\"m-alert m-alert--outline alert alert-danger\" role=\"alert\">{alert}</div>";
    return Results.Content($"""
        <!DOCTYPE html>
        <html lang="es"><head><meta charset="utf-8"><title>Pulse · Iniciar sesión</title></head>
        <body>
        {alertHtml}
        <form id="m_login" class="m_login__form" method="post" action="/login">
            <input type="email" name="email">
            <input type="password" name="password">
            <input type="hidden" name="_csrf_token" value="{session.CsrfToken}">
            <input type="checkbox" name="_remember_me">
            <button type="submit">Iniciar sesión</button>
        </form>
        </body></html>
        """, "text/html; charset=utf-8");
}

// Fichajes de hoy (fecha UTC), del más antiguo al más reciente.
List<Fichaje> Today(string email)
{
    lock (fichajes)
    {
        var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
        return fichajes.Where(f => f.Email == email && f.At.UtcDateTime.Date == today).ToList();
    }
}

static string CurrentState(List<Fichaje> today) => today.LastOrDefault()?.Tipo switch
{
    null or "salida" => "off",
    "pausa" => "paused",
    _ => "working",
};

Dictionary<string, object?> Status(string email)
{
    var now = DateTimeOffset.UtcNow;
    var today = Today(email);
    var worked = TimeSpan.Zero;
    var paused = TimeSpan.Zero;
    for (var i = 0; i < today.Count; i++)
    {
        var span = (i + 1 < today.Count ? today[i + 1].At : now) - today[i].At;
        if (today[i].Tipo is "entrada" or "reanudacion") worked += span;
        else if (today[i].Tipo == "pausa") paused += span;
    }
    var state = CurrentState(today);
    var last = today.LastOrDefault();
    var remaining = Math.Max(0, (long)(TimeSpan.FromHours(8) - worked).TotalSeconds);
    return new Dictionary<string, object?>
    {
        ["user"] = new { name = users[email].Name, email },
        ["current_status"] = state,
        ["current_status_label"] = labels[state],
        ["entry_time"] = today.FirstOrDefault(f => f.Tipo == "entrada")?.At,
        ["worked_seconds"] = (long)worked.TotalSeconds,
        ["current_session_seconds"] = state == "working" ? (long)(now - last!.At).TotalSeconds : 0L,
        ["pause_seconds"] = (long)paused.TotalSeconds,
        ["remaining_seconds"] = remaining,
        ["estimated_exit_at"] = state == "off" ? null : now.AddSeconds(remaining),
        ["available_actions"] = actions[state],
        ["geo_enabled"] = false,
        ["timezone"] = TimeZoneInfo.Local.Id,
        ["last_event_type"] = last?.Tipo,
        ["last_event_at"] = last?.At,
    };
}

sealed class Session(string csrfToken)
{
    public string CsrfToken { get; } = csrfToken;
    public string? Email { get; set; }
}

sealed record Fichaje(string Email, string Tipo, DateTimeOffset At);

sealed record LoginRequest(string Email, string Password);
