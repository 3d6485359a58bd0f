/*
 * Tests the update client against a local HttpListener. The listener answers the update-check POST
 * with whatever JSON the current test put in _checkAnswer, and it serves a fixed 5000-byte
 * installer. The constructor picks a free loopback port, starts the serve loop in the background
 * and points a SettingsService at that host and port before building the UpdateService. Each test
 * rewrites _checkAnswer before calling the service, and the listener reads it fresh on every
 * request. xUnit creates a new instance for each test, so every test gets its own listener and
 * port.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrariNia.Services;

namespace BrariNia.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// The download test hashes these 5000 bytes for the good case and uses 4999 as the wrong size.
    /// </summary>
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes(new string('x', 5000));
    private readonly HttpListener _listener = new();
    private readonly UpdateService _service;
    /// <summary>
    /// The default reply is a successful check with no update offered.
    /// </summary>
    private string _checkAnswer = """{"success":true,"update":null}""";

    public UpdateServiceTests()
    {
        // Binding to port 0 lets the OS choose a free port, which is read and then released so the
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);

        var settings = new SettingsService();
        settings.Settings.BackendHost = "127.0.0.1";
        settings.Settings.BackendPort = port;
        // The 10-second timeout makes a hung request fail the test instead of blocking it.
        _service = new UpdateService(settings, new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Only a POST to the check path gets the JSON. The installer path is served for any
            // method, and every other path gets no body.
            var body = context.Request.Url!.AbsolutePath == "/api/client/update/check" && context.Request.HttpMethod == "POST"
                ? Encoding.UTF8.GetBytes(_checkAnswer)
                : context.Request.Url.AbsolutePath == "/files/setup.exe" ? Installer : null;
            // A null body becomes a 404, so an unexpected URL from the service shows up as an HTTP
            // failure.
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(body);
            // Closing the response ends each exchange so the client's read completes.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    [Theory]
    [InlineData("2.8.0", true)]
    [InlineData("v2.10.1", true)]
    [InlineData("2.7.26", false)]
    [InlineData("2.7.3", false)]
    public async Task Check_OffersOnlyNewerVersions(string version, bool offered)
    {
        // The version token is spliced into the reply. 2.10.1 is offered while 2.7.26 is not, so
        // versions compare numerically by component and a leading "v" is accepted; these rows need
        // the running version to be at least 2.7.26 and below 2.8.0.
        _checkAnswer = """{"success":true,"update":{"version":"V","downloadUrl":"/files/setup.exe","mandatory":"0"}}""".Replace("V", version);

        var info = await _service.CheckForUpdateAsync();

        Assert.Equal(offered, info != null);
        // A successful check leaves LastError null whether or not an update is offered.
        Assert.Null(_service.LastError);
    }

    [Fact]
    public async Task Check_ReportsServerRefusalInLastError()
    {
        // A refusal carries success false plus an error text, which the service must copy verbatim
        // into LastError.
        _checkAnswer = """{"success":false,"error":"更新服务维护中"}""";

        Assert.Null(await _service.CheckForUpdateAsync());
        Assert.Equal("更新服务维护中", _service.LastError);
    }

    [Fact]
    public async Task Download_VerifiesSizeAndHash_AndDeletesBadFiles()
    {
        // Lowercase hex SHA-256 of the served bytes, matching the form the service is given.
        var sha = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();
        var reports = new List<UpdateDownloadProgress>();
        // Unlike Progress<T>, which posts reports asynchronously, this forwards each report
        // inline, so the list is complete once the download returns.
        var progress = new SyncProgress(reports.Add);

        // The relative DownloadUrl must be resolved against the configured backend host and port.
        var path = await _service.DownloadUpdateDetailedAsync(new UpdateInfo { Version = "2.8.0", DownloadUrl = "/files/setup.exe", FileSize = Installer.Length, Sha256 = sha }, progress);

        Assert.True(path != null, _service.LastError);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // The final report must reach 100 percent.
        Assert.Equal(100, reports[^1].Percent);

        // One entry has a wrong hash and the other a size one byte short. Each must fail, set
        // LastError, and leave no file at the earlier good download's path.
        foreach (var bad in new[] { new UpdateInfo { DownloadUrl = "/files/setup.exe", Sha256 = new string('0', 64) }, new UpdateInfo { DownloadUrl = "/files/setup.exe", FileSize = 4999 } })
        {
            Assert.Null(await _service.DownloadUpdateDetailedAsync(bad, progress));
            Assert.False(string.IsNullOrEmpty(_service.LastError));
            Assert.False(File.Exists(path));
        }
    }

    [Fact]
    public void ProgressDetail_ShowsSpeedAndSize()
    {
        // The invariant culture fixes '.' as the decimal separator in the formatted sizes.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // Speed comes first, then received over total: 2048 B/s gives 2.0 KiB/s, 1536 B gives 1.5
        // KiB, and 3 << 20 = 3145728 B gives 3.0 MiB.
        Assert.Equal("2.0 KiB/s · 1.5 KiB / 3.0 MiB", new UpdateDownloadProgress { BytesReceived = 1536, TotalBytes = 3 << 20, BytesPerSecond = 2048 }.Detail);
        // Below 1024 bytes the count is shown in plain bytes, and a zero speed and zero total are
        // omitted.
        Assert.Equal("500 B", new UpdateDownloadProgress { BytesReceived = 500 }.Detail);
        // With nothing received, the detail text is empty.
        Assert.Equal("", new UpdateDownloadProgress().Detail);
    }

    private sealed class SyncProgress(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
