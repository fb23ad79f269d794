/*
 * Runs the built web service DLL through the dotnet host as a child process, with its service-data
 * folder moved into a per-test temporary directory. Settings seeds the company's SQLite settings
 * table, and RunAsync writes a profile.json for one verb, starts the service and polls the
 * status.json it writes until a chosen property reaches the expected value. Settings must run
 * before RunAsync so the database exists when the service reads it. Dispose deletes the whole
 * temporary tree, including the seeded database and any status files.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.WebManager;

namespace SELVOBEX.Tests.Web;

/// <summary>
/// The web service executable (SELVOBEX.WebService.dll) run as a console process over a
/// temporary data root on the device trial, with its service folders under a temporary
/// SELVOBEX_SERVICE_DATA and the follow-up origin on loopback; each run is killed once its status
/// file shows the expected state (at most 30 seconds).
/// </summary>
public sealed class WebServiceProcessTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own directory and
    /// tests never share service folders or databases.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("selvobex-service").FullName;
    private string ServiceData => Path.Combine(_temp, "service-data");
    private string Root => Path.Combine(_temp, "company");

    /// <summary>tests/SELVOBEX.Tests/bin/{configuration}/{tfm} mirrors SELVOBEX.WebService/bin/{configuration}/{tfm}.</summary>
    private static readonly string Executable = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SELVOBEX.WebService/bin",
        Directory.GetParent(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!.Name, "net10.0", "SELVOBEX.WebService.dll"));

    /// <summary>Standard output is drained and dropped; standard error is kept for the assertions.</summary>
    private Process Start(List<string> errors, params string[] arguments)
    {
        // The host comes from DOTNET_HOST_PATH when it is set, otherwise "dotnet" is resolved from
        // PATH. The DLL path goes first so the host runs it, followed by the verb arguments.
        // UseShellExecute must be false for the redirection and Environment changes to apply.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [Executable, .. arguments])
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // These variables are set only on the child's environment, so the test process and other
        // runs are left untouched.
        start.Environment["SELVOBEX_SERVICE_DATA"] = ServiceData;
        start.Environment["SELVOBEX_FOLLOWUP_ORIGIN"] = "https://127.0.0.1:9/";
        var process = Process.Start(start)!;
        // Events arrive on pool threads, hence the lock; a null Data marks the end of the stream.
        // The handler is attached before BeginErrorReadLine so no early lines are missed.
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.Add(e.Data); };
        // Standard output is read even though it is discarded, so the child never blocks on a full
        // pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>The company's settings table holding one setting, as the workers read it.</summary>
    private void Settings(string key, object value)
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        // Pooling=False closes the file handle on dispose, so Dispose can delete the directory
        // afterwards.
        using var db = new SqliteConnection($"Data Source={Path.Combine(Root, "data", "smcopos.db")};Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        // The table is created on every call, so a second call on the same root fails because the
        // table already exists.
        command.CommandText = "CREATE TABLE AppSettings (Key TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL); INSERT INTO AppSettings VALUES ($key, $value)";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(value));
        command.ExecuteNonQuery();
    }

    /// <summary>Writes the service profile where the service's identity puts it, runs the verb and reads status.json.</summary>
    private async Task<JsonElement?> RunAsync(string verb, string kind, string name, string prefix, string stateName, string expected)
    {
        // The folder is the service name with the prefix cut off: with prefix "P-" and name
        // "P-1234" it is ServiceData/kind/1234. A name shorter than the prefix throws.
        var folder = Path.Combine(ServiceData, kind, name[prefix.Length..]);
        Directory.CreateDirectory(folder);
        var profile = Path.Combine(folder, "profile.json");
        File.WriteAllText(profile, JsonSerializer.Serialize(new { OwnerRoot = Path.GetFullPath(Root), Folder = folder, ServiceName = name }));
        List<string> errors = [];
        using var process = Start(errors, verb, profile);
        JsonElement? status = null;
        try
        {
            // The loop polls every 200 ms for up to 30 s, or until the process exits. The delay
            // sits in the iterator slot, so it also runs after a continue.
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(30) && !process.HasExited; await Task.Delay(200))
            {
                // A missing or half-written status file is skipped, and status keeps the last
                // value that parsed.
                try { status = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "status.json"))).RootElement; }
                catch (Exception error) when (error is IOException or JsonException) { continue; }
                if (status.Value.GetProperty(stateName).GetString() == expected) break;
            }
            // Running past the timeout does not fail here; the callers' assertions on the returned
            // status do.
            Assert.False(process.HasExited, "the service ended: " + string.Join("\n", errors));
        }
        finally
        {
            // Killing in finally means the service never outlives a failed assertion, and the wait
            // releases its handles before Dispose.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        return status;
    }

    [Fact]
    public async Task A_verb_the_service_does_not_know_exits_with_2()
    {
        List<string> errors = [];
        using var unknown = Start(errors, "--bogus", Root);
        // A verb without its profile argument is also expected to exit with 2.
        using var bare = Start([], "--web");
        // WaitAsync throws a TimeoutException if either process runs longer than 60 s.
        await Task.WhenAll(unknown.WaitForExitAsync(), bare.WaitForExitAsync()).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(2, unknown.ExitCode);
        Assert.Equal(2, bare.ExitCode);
        Assert.Contains(errors, x => x.Contains("--bogus"));
    }

    [Fact]
    public async Task On_the_device_trial_the_web_service_keeps_an_enabled_web_manager_stopped_as_unlicensed()
    {
        Settings(WebManagerOptions.SettingKey, new WebManagerOptions(Enabled: true, Port: 5784, IndependentHost: true));
        var identity = WebServiceIdentity.ForRoot(Root);

        var status = await RunAsync("--web", "SELVOBEX-WebManager", identity.Name, WebServiceIdentity.Prefix, "state", "stopped");

        Assert.Equal("stopped", status?.GetProperty("state").GetString());
        Assert.Contains("Web is not licensed", status?.GetProperty("error").GetString());
    }

    [Fact]
    public async Task On_the_device_trial_the_cashier_service_reports_primary_mode_unlicensed()
    {
        Settings(CentralCashierOptions.SettingKey, new CentralCashierOptions(true, 5795, Guid.NewGuid(), Guid.NewGuid()));
        var identity = CashierServiceIdentity.ForRoot(Root);

        // The cashier status uses "State" while the web manager's uses "state"; property lookup
        // here is case-sensitive.
        var status = await RunAsync("--cashier", "SELVOBEX-Cashier", identity.Name, CashierServiceIdentity.Prefix, "State", "unlicensed");

        Assert.Equal("unlicensed", status?.GetProperty("State").GetString());
        Assert.Equal(JsonValueKind.Null, status?.GetProperty("Port").ValueKind);
    }

    public void Dispose() => Directory.Delete(_temp, true);
}
