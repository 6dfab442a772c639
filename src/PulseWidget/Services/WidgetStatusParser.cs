using System.Text.Json;
using System.Text.RegularExpressions;
using PulseWidget.Models;

namespace PulseWidget.Services;

/// <summary>
/// Lee el objeto de estado del servidor: la respuesta de /api/widget/status o el
/// <c>window.dashboardConfig = {...};</c> de la página del dashboard (mismas claves).
/// </summary>
public static class WidgetStatusParser
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static WidgetStatus ParseWidgetApi(string json)
    {
        return JsonSerializer.Deserialize<WidgetStatus>(json, Options)
               ?? throw new PulseApiException("El servidor no devolvió el estado.");
    }

    /// <summary>Devuelve null si la página no contiene window.dashboardConfig.</summary>
    public static WidgetStatus? ParseDashboardConfig(string html)
    {
        var m = Regex.Match(html, @"window\.dashboardConfig\s*=\s*(\{.*?\})\s*;", RegexOptions.Singleline);
        return m.Success ? ParseWidgetApi(m.Groups[1].Value) : null;
    }
}
