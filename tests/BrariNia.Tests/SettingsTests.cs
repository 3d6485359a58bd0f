using BrariNia.Models;
using BrariNia.Services;

namespace BrariNia.Tests;

public class SettingsTests
{
    [Theory]
    [InlineData("https://api.shop.example:8443/api/", 443, "api.shop.example", 8443)]
    [InlineData(" 127.0.0.1 ", 5080, "127.0.0.1", 5080)]
    [InlineData("legacy-backend.example", 8080, "backend.example", 443)]
    [InlineData("203.0.113.10", 80, "backend.example", 443)]
    [InlineData("host.example/path", 70000, "host.example", 443)]
    [InlineData("", 0, "backend.example", 443)]
    public void NormalizeBackendEndpoint_CleansUrlsPortsAndLegacyHosts(string host, int port, string expectedHost, int expectedPort)
    {
        Assert.Equal((expectedHost, expectedPort), SettingsService.NormalizeBackendEndpoint(host, port));
    }

    [Theory]
    [InlineData("backend.example", 443, "https://backend.example")]
    [InlineData("10.0.0.5", 80, "http://10.0.0.5")]
    [InlineData("127.0.0.1", 5080, "http://127.0.0.1:5080")]
    [InlineData("https://portal.example/", 8443, "https://portal.example")]
    public void BackendBase_PicksSchemeFromPort(string host, int port, string expected)
    {
        var settings = new AppSettings { BackendHost = host, BackendPort = port };

        Assert.Equal(expected, settings.BackendBase);
        Assert.Equal(expected, settings.ApiBase);
    }

    [Fact]
    public void SaveSettings_WritesAndReadsBackWithTheWindowPositionUnset()
    {
        var service = new SettingsService();
        service.Settings.Language = "ug";
        service.Settings.WindowLeft = double.NaN;
        service.SaveSettings();

        var reloaded = new SettingsService().Settings;
        Assert.Equal("ug", reloaded.Language);
        Assert.True(double.IsNaN(reloaded.WindowLeft));
    }
}
