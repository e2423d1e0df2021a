using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Evnoro.Services;
using Newtonsoft.Json;

// The tests share one data folder (settings, presets, licence cache), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evnoro.Tests;

internal static class TestData
{
    /// <summary>
    /// The program keeps its files under LocalApplicationData, which .NET reads from XDG_DATA_HOME on
    /// Linux; every test run gets a fresh one, so the real data folder is never touched. HTTPS, which only
    /// the licence and update servers use, goes to a closed port here, so those servers are out of reach.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectDataFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "evnoro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{FakeServer.ClosedPort()}");
    }

    public static string AppDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnoro");

    private static string LicenseFile => Path.Combine(AppDataPath, "license.dat");

    /// <summary>
    /// Writes the licence cache in LicenseService's own file format (Base64 of its JSON), as a successful
    /// activation leaves it.
    /// </summary>
    public static void WriteLicenseCache(Action<LicenseCache>? change = null)
    {
        var cache = new LicenseCache
        {
            LicenseKey = "TEST-KEY-0001",
            HwId = LicenseService.GetMachineId(),
            Status = "active",
            LastVerified = DateTime.Now,
            ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o"),
            MaxOfflineDays = 7
        };
        change?.Invoke(cache);
        Directory.CreateDirectory(AppDataPath);
        File.WriteAllText(LicenseFile, Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cache))));
    }

    public static void DeleteLicenseCache() => File.Delete(LicenseFile);

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "evnoro-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// A listener on 127.0.0.1 that answers every request with one status and body and keeps the request bodies.
/// </summary>
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Requests { get; } = new();
    public string Url { get; }
    /// <summary>
    /// Answers wait until this task ends.
    /// </summary>
    public Task Hold { get; init; } = Task.CompletedTask;

    public FakeServer(int status, byte[] body)
    {
        Url = $"http://127.0.0.1:{ClosedPort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync(status, body);
    }

    public FakeServer(string body) : this(200, Encoding.UTF8.GetBytes(body)) { }

    private async Task ServeAsync(int status, byte[] body)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                var request = await reader.ReadToEndAsync();
                lock (Requests) Requests.Add(request);
            }
            await Hold;
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// A port that nothing listens on (until a FakeServer takes it).
    /// </summary>
    public static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
