/*
 * Launches the built stub PulseServer.dll with dotnet as a child process on a loopback port the OS
 * picks, and registers a single user. The constructor blocks until ASP.NET prints its listening
 * address, takes the URL from that line and keeps draining the output. Dispose kills the whole
 * process tree.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PulseWidget.Tests;

/// <summary>Arranca stubs/PulseServer en un puerto libre de loopback con una usuaria.</summary>
internal sealed class StubServer : IDisposable
{
    public const string Email = "ana@pulse.test";
    public const string Password = "secreto";
    public const string Name = "Ana García";

    private const string ListeningPrefix = "Now listening on: ";
    private readonly Process _process;

    public StubServer(params string[] extraArgs)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PulseServer.dll"));
        // Port 0 lets the OS choose a free port. The --user value is split by the stub at its
        // first two colons, and ArgumentList passes the name with its space as a single argument.
        foreach (var arg in new[] { "--urls", "http://127.0.0.1:0", "--user", $"{Email}:{Password}:{Name}" })
        {
            psi.ArgumentList.Add(arg);
        }
        foreach (var arg in extraArgs)
        {
            psi.ArgumentList.Add(arg);
        }
        _process = Process.Start(psi)!;

        string? line;
        // ReadLine returns null only once stdout closes, meaning the process ended without logging
        // the listening line.
        while ((line = _process.StandardOutput.ReadLine()) != null)
        {
            var at = line.IndexOf(ListeningPrefix, StringComparison.Ordinal);
            if (at >= 0)
            {
                Url = line[(at + ListeningPrefix.Length)..].Trim();
                // Stdout is redirected, so it must keep being read. Otherwise the server could
                // block on a full pipe once it logs more.
                _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                return;
            }
        }
        throw new InvalidOperationException("El servidor de prueba terminó sin escuchar.");
    }

    public string Url { get; } = "";

    public void Dispose()
    {
        // entireProcessTree also ends any child processes the dotnet host started.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
