using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// Starts the backend stand-in (stubs/server) once per test run on a free loopback port and points the program
/// at it through the ini key api_host, before any of the program's classes read their hosts.
/// </summary>
public sealed class StubServerFixture
{
    static readonly Lazy<string> Started = new(Start);
    static WebApplication sApp;

    /// <summary>The stand-in's base address, e.g. http://127.0.0.1:40123.</summary>
    public string Host => Started.Value;

    [DllImport("kernel32", CharSet = CharSet.Auto)]
    static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

    [ModuleInitializer]
    internal static void Init() => _ = Started.Value;

    static string Start()
    {
        // the program keeps its ini file (Config) and its databases relative to the working directory here
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        if (Directory.Exists("database")) Directory.Delete("database", true);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var host = "http://127.0.0.1:" + port;

        sApp = StubHost.Create(new[] { "--urls", host });
        sApp.StartAsync().GetAwaiter().GetResult();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => sApp.StopAsync().GetAwaiter().GetResult();

        // the same file and section Config reads: SystemX86 + \lorsalia_lorverel_config.ini, [lorsalia_lorverel]
        var ini = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + "\\lorsalia_lorverel_config.ini";
        WritePrivateProfileString("lorsalia_lorverel", "api_host", host, ini);
        return host;
    }
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<StubServerFixture>
{
}
