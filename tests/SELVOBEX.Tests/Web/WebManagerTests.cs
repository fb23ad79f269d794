/*
 * Starts WebManagerHost on a free loopback port over the ShopFixture database, with both the
 * feature gate and the commercial status taken from the delegate each test passes. Under the
 * device trial the host refuses to start. Under a Valid verdict with the web feature, an HTTP
 * client fetches a CSRF token, signs in as the fixture user and reads the reports.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.Tests.Jobs;
using SELVOBEX.WebManager;

namespace SELVOBEX.Tests.Web;

/// <summary>The web manager on a loopback port over the shop's migrated database.</summary>
public class WebManagerTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is disposed on return, which frees the port for the host.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private readonly int _port = FreePort();

    private Task<WebManagerHost> StartAsync(Func<LicenseValidationResult> status) => WebManagerHost.StartAsync(
        shop.DatabasePath, Path.Combine(shop.Root, "keys"), new WebManagerOptions(Enabled: true, Port: _port),
        () => WebFeaturePolicy.Allows(status()), commercialStatus: status);

    [Fact]
    public async Task On_the_device_trial_the_web_manager_does_not_start()
    {
        var license = shop.Get<ILicenseService>();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => StartAsync(license.GetStatus));
    }

    [Fact]
    public async Task Behind_a_licence_with_the_web_feature_a_manager_signs_in_and_reads_the_reports()
    {
        // The test begins behind the licence check: the verdict a signed code with "web" gives.
        var licensed = new LicenseValidationResult(LicenseStatus.Valid, "",
            new LicenseDocument("T", "Test", "device", DateTime.UtcNow, DateTime.UtcNow.AddDays(30), false, ["core", "web"]));
        await using var host = await StartAsync(() => licensed);
        // The cookie container keeps the session cookie set at login, so the later reports request
        // is signed in.
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };

        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/reports")).StatusCode);
        // The token from /api/session must travel in the X-SELVOBEX-CSRF header of each login
        // post.
        var csrf = (await http.GetFromJsonAsync<JsonElement>("/api/session")).GetProperty("csrf").GetString();
        async Task<HttpStatusCode> LoginAsync(string password)
        {
            var login = new HttpRequestMessage(HttpMethod.Post, "/api/login") { Content = JsonContent.Create(new { userName = ShopFixture.User, password }) };
            login.Headers.Add("X-SELVOBEX-CSRF", csrf);
            return (await http.SendAsync(login)).StatusCode;
        }
        Assert.NotEqual(HttpStatusCode.OK, await LoginAsync("wrong"));
        Assert.Equal(HttpStatusCode.OK, await LoginAsync(ShopFixture.Password));

        var reports = await http.GetFromJsonAsync<JsonElement>("/api/reports");
        Assert.True(reports.TryGetProperty("totals", out _));
        Assert.Equal(JsonValueKind.Array, reports.GetProperty("rows").ValueKind);
    }
}
