/*
 * Runs one FollowupRunner pass at a time over a temporary root under a trial verdict, and reads
 * the state the pass writes to its status file. The HTTP handler counts every request and then
 * throws, so a count of zero shows that neither a missing configuration nor the trial lets a pass
 * contact the server.
 */
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.WebManager.Followup;

namespace SELVOBEX.Tests.Web;

/// <summary>A Fact for code that needs Windows (DPAPI machine scope holds the follow-up configuration).</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip makes xUnit skip the test rather than fail it.
    /// </summary>
    public WindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "FollowupFiles keeps its configuration with DPAPI machine scope (Windows only)"; }
}

/// <summary>
/// One follow-up pass (FollowupRunner.TickAsync) over a temporary root. Its client's handler
/// refuses every request, so a pass that tried to reach the server would fail the test.
/// </summary>
public sealed class FollowupRunnerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selvobex-followup").FullName;

    private sealed class NoServer : HttpMessageHandler
    {
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request is counted before throwing, so even a failure the runner catches shows
            // up in Requests.
            Interlocked.Increment(ref Requests);
            throw new HttpRequestException("no follow-up server in tests");
        }
    }

    private readonly NoServer _server = new();
    private static readonly LicenseValidationResult Trial = new(LicenseStatus.Trial, "",
        new LicenseDocument("TRIAL", "Trial", "device", DateTime.UtcNow, null, true, ["core"]));

    private async Task<string?> TickAsync()
    {
        // Each pass gets a new runner, and the base address is never reached because the handler
        // throws first.
        var runner = new FollowupRunner(_root, () => Trial,
            new FollowupClient(new HttpClient(_server) { BaseAddress = new Uri("https://127.0.0.1:9/") }));
        await runner.TickAsync(DateTime.UtcNow, CancellationToken.None);
        // The state property is matched ignoring case, whatever casing the status file uses.
        return JsonDocument.Parse(File.ReadAllBytes(FollowupRunner.StatusPath(_root))).RootElement
            .EnumerateObject().Single(x => x.Name.Equals("state", StringComparison.OrdinalIgnoreCase)).Value.GetString();
    }

    [Fact]
    public async Task Without_a_configuration_a_pass_records_disabled_and_calls_no_server()
    {
        Assert.Equal("disabled", await TickAsync());
        Assert.Equal(0, _server.Requests);
    }

    [WindowsFact]
    public async Task On_the_trial_an_enrolled_configuration_is_not_synchronized()
    {
        // Saving the configuration needs DPAPI, hence WindowsFact.
        FollowupFiles.Save(_root, new FollowupConfiguration(Guid.NewGuid(), "source", "token", true));

        Assert.Equal("unlicensed", await TickAsync());
        Assert.Equal(0, _server.Requests);
    }

    public void Dispose() => Directory.Delete(_root, true);
}
