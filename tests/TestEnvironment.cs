using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Shotbox.Settings;
using ShotboxServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shotbox.Tests;

/// <summary>A temporary config folder for every run and one stand-in server on a free port.</summary>
internal static class TestEnvironment
{
    public const string Key = "test-key";
    public const long MaxBytes = 64 * 1024;

    [ModuleInitializer]
    internal static void UseTemporaryConfig()
    {
        // AppSettings.ConfigDirectory follows XDG_CONFIG_HOME on Linux, so no real profile is touched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("shotbox-tests").FullName);
    }

    public static readonly Lazy<StandInServer> Server = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new StandInServer(port, Key, "anna", "Testbox", MaxBytes);
        server.Start();
        return server;
    });

    public static AppSettings Settings(string key = Key, string? serverUrl = null) =>
        new() { ServerUrl = serverUrl ?? Server.Value.BaseUrl, ApiKey = key };
}
