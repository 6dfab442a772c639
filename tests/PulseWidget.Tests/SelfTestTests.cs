/*
 * Runs SelfTest.RunAsync in-process against a stub server and captures Console.Out so the tests
 * can check both the printed lines and the exit code. xUnit creates a new instance for each test,
 * so each test gets a fresh server, and Dispose stops it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PulseWidget.Services;
using Xunit;

namespace PulseWidget.Tests;

public sealed class SelfTestTests : IDisposable
{
    private readonly StubServer _server = new();

    public void Dispose() => _server.Dispose();

    // Como App.OnStartup: los argumentos empiezan por --selftest y van con los ajustes cargados.
    private async Task<(int Code, string Output)> RunAsync(params string[] extraArgs)
    {
        // The password and any clock event come from extraArgs, so a call with no extra arguments
        // fails with the missing-argument error.
        var args = new[] { "--selftest", "--url", _server.Url, "--email", StubServer.Email }.Concat(extraArgs).ToArray();
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is process-wide, so the original writer is restored in finally even when
        // RunAsync throws.
        Console.SetOut(output);
        try
        {
            return (await SelfTest.RunAsync(args, new AppSettings()), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public async Task LogsInReadsStatusAndClocks()
    {
        var (code, output) = await RunAsync("--password", StubServer.Password, "--clock", "entrada");

        Assert.Equal(0, code);
        Assert.Contains($"OK usuario: {StubServer.Name} <{StubServer.Email}>", output);
        // The status is printed once before clocking ("off") and once after ("working"), so both
        // lines must appear.
        Assert.Contains("Status : Fuera de jornada (off)", output);
        Assert.Contains("Status : Trabajando (working)", output);
        Assert.Contains("Ultimo evento: entrada", output);
        Assert.EndsWith("SELFTEST OK", output.TrimEnd());
    }

    /// <summary>
    /// Exit codes: 2 for missing arguments, 1 for rejected credentials, and 3 for a server refusal.
    /// On a fresh server the state is "off", so "salida" is refused, and only the start of the
    /// stub's message is matched.
    /// </summary>
    [Theory]
    [InlineData(2, "ERROR: faltan --url/--email/--password")]
    [InlineData(1, "AUTH ERROR: Credenciales inválidas.", "--password", "otra")]
    [InlineData(3, "ERROR del servidor: No se puede fichar \"salida\"", "--password", StubServer.Password, "--clock", "salida")]
    public async Task FailuresEndWithTheirExitCode(int expectedCode, string expectedLine, params string[] extraArgs)
    {
        var (code, output) = await RunAsync(extraArgs);

        Assert.Equal(expectedCode, code);
        Assert.Contains(expectedLine, output);
    }
}
