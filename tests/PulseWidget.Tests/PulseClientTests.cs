/*
 * Each test starts its own stub server process and talks to it only through PulseClient. Because
 * the stub keeps clock events in memory per process, no test sees another's events, and every test
 * begins in the "off" state. The tests check four things: JSON widget login, the fallback to the
 * web form and dashboard when the widget routes answer 404, the order of clocking transitions, and
 * clocking with no session. A last test needs no server and checks the IANA time zone lookup.
 */
using System;
using System.Threading.Tasks;
using PulseWidget.Services;
using Xunit;

namespace PulseWidget.Tests;

public sealed class PulseClientTests
{
    [Fact]
    public async Task LogsInAndReadsStatusThroughWidgetApi()
    {
        using var server = new StubServer();
        using var client = new PulseClient(server.Url);

        var user = await client.LoginAsync(StubServer.Email, StubServer.Password);
        var status = await client.GetStatusAsync();

        Assert.Equal(StubServer.Name, user.Name);
        Assert.True(client.SupportsJsonLogin);
        Assert.Equal(StubServer.Name, status.User?.Name);
        Assert.Equal("off", status.CurrentStatus);
        Assert.Equal(new[] { "entrada" }, status.AvailableActions);
        // The stub fills entry_time from today's first "entrada", and nothing has been clocked
        // yet, so it is null.
        Assert.Null(status.EntryTime);
    }

    [Fact]
    public async Task WithoutWidgetApiUsesWebFormAndDashboard()
    {
        using var server = new StubServer("--no-widget-api");
        using var client = new PulseClient(server.Url);

        // With --no-widget-api the JSON login route is not mapped. The stub's login form page
        // shows "Credenciales inválidas." in its alert, and the client must raise that exact text
        // as the exception message.
        var error = await Assert.ThrowsAsync<PulseAuthException>(() => client.LoginAsync(StubServer.Email, "otra"));
        Assert.Equal("Credenciales inválidas.", error.Message);
        // This is checked after the first attempt, so the client has already found that the widget
        // login route is missing on this server.
        Assert.False(client.SupportsJsonLogin);

        var user = await client.LoginAsync(StubServer.Email, StubServer.Password);
        Assert.Equal(StubServer.Name, user.Name);
        Assert.True((await client.SendClockAsync("entrada")).Success);

        var status = await client.GetStatusAsync();
        Assert.Equal("Trabajando", status.CurrentStatusLabel);
        Assert.NotNull(status.EntryTime);
        // The dashboard config the stub serves has entry_time removed. A non-null EntryTime
        // therefore comes from somewhere other than that field, and with a single "entrada" it
        // matches the last event's time.
        Assert.Equal(status.LastEventAt, status.EntryTime);
    }

    [Fact]
    public async Task ClockingADayMovesStateAndAvailableActions()
    {
        using var server = new StubServer();
        using var client = new PulseClient(server.Url);
        await client.LoginAsync(StubServer.Email, StubServer.Password);

        // In "off" the stub allows only "entrada". It answers 400 with an error that names the
        // state label, and the client reports that as Success false rather than throwing.
        var refused = await client.SendClockAsync("salida");
        Assert.False(refused.Success);
        Assert.Contains("Fuera de jornada", refused.Error);

        // Each tuple holds the event to send, the expected state and the expected actions. The
        // order matters because each event is valid only in the state the previous one left.
        foreach (var (type, state, actions) in new[]
                 {
                     ("entrada", "working", new[] { "pausa", "salida" }),
                     ("pausa", "paused", new[] { "reanudacion", "salida" }),
                     ("reanudacion", "working", new[] { "pausa", "salida" }),
                     ("salida", "off", new[] { "entrada" }),
                 })
        {
            Assert.True((await client.SendClockAsync(type)).Success);
            var status = await client.GetStatusAsync();
            Assert.Equal(state, status.CurrentStatus);
            Assert.Equal(actions, status.AvailableActions);
            Assert.Equal(type, status.LastEventType);
        }
    }

    [Fact]
    public async Task ClockWithoutSessionAsksToLogInAgain()
    {
        using var server = new StubServer();
        using var client = new PulseClient(server.Url);

        // LoginAsync was never called, so there is no session cookie. The stub answers the clock
        // request with 401, which must surface as PulseAuthException.
        await Assert.ThrowsAsync<PulseAuthException>(() => client.SendClockAsync("entrada"));
    }

    [Fact]
    public void TimeZonesResolveIanaIdsAndFallBackToLocal()
    {
        // BaseUtcOffset ignores daylight saving, so the +1 hour holds on any date. An empty or
        // unknown id falls back to the local zone.
        Assert.Equal(TimeSpan.FromHours(1), TimeZones.FromIana("Europe/Madrid").BaseUtcOffset);
        Assert.Equal(TimeZoneInfo.Local, TimeZones.FromIana(""));
        Assert.Equal(TimeZoneInfo.Local, TimeZones.FromIana("Nada/Inexistente"));
    }
}
