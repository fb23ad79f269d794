/*
 * Opens inbound TCP access to this app's executable on a given port through netsh, limited to the
 * local subnet. ConfigureAsync first runs an unelevated show rule query to learn whether the named
 * rule exists. Arguments then checks the input and builds either an add or a set command, which
 * runs elevated. A failed change or a declined prompt becomes an InvalidOperationException with a
 * message in both languages.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SELVOBEX.POS.Desktop;

internal static class CentralFirewall
{
    const string RuleName = "SELVOBEX Connected Cashiers";

    internal static IReadOnlyList<string> Arguments(int port, string program, bool exists)
    {
        // Accepts only ports 1024–65535 and a fully qualified, valid path whose file name is
        // SELVOBEX.exe in any letter case.
        if (port is < 1024 or > 65535 ||
            !Path.IsPathFullyQualified(program) ||
            program.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            !Path.GetFileName(program).Equals("SELVOBEX.exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid central network configuration");
        var values = new List<string> { "advfirewall", "firewall", exists ? "set" : "add", "rule", $"name={RuleName}" };
        // For set, netsh expects the replacement values after the new keyword, while add takes
        // them directly.
        if (exists) values.Add("new");
        values.AddRange(["dir=in", "action=allow", "enable=yes", "protocol=TCP", $"localport={port}",
            $"program={Path.GetFullPath(program)}", "profile=any", "remoteip=localsubnet", "edge=no"]);
        return values;
    }

    internal static async Task ConfigureAsync(int port)
    {
        if (App.IsVisualCheck) throw new InvalidOperationException("Firewall changes are disabled in UI verification");
        var program = Path.Combine(AppContext.BaseDirectory, "SELVOBEX.exe");
        if (!File.Exists(program)) throw new FileNotFoundException("SELVOBEX executable missing");
        var netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
        var query = new ProcessStartInfo(netsh) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var value in new[] { "advfirewall", "firewall", "show", "rule", $"name={RuleName}" }) query.ArgumentList.Add(value);
        using var process = Process.Start(query) ?? throw new InvalidOperationException("Cannot query Windows Firewall");
        // Draining both pipes at the same time, before waiting, keeps netsh from stalling on a
        // full output buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        await Task.WhenAll(output, errors);
        // Any non-zero exit from show rule is taken to mean no rule by that name exists, so the
        // command becomes an add.
        var exists = process.ExitCode == 0;
        // Shell execution with runas raises the elevation prompt and cannot redirect output, so
        // only the exit code is checked.
        var change = new ProcessStartInfo(netsh) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        foreach (var value in Arguments(port, program, exists)) change.ArgumentList.Add(value);
        try
        {
            using var changed = Process.Start(change) ?? throw new InvalidOperationException("Cannot configure Windows Firewall");
            await changed.WaitForExitAsync();
            if (changed.ExitCode != 0) throw new InvalidOperationException(UiLanguage.T("لم يكتمل إعداد الشبكة؛ تحقق من صلاحية مسؤول Windows.", "Network setup did not complete; check Windows administrator access."));
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Error 1223 is the code the catch treats as the user declining the elevation prompt.
            throw new InvalidOperationException(UiLanguage.T("ألغي إذن Windows؛ لم يؤكد إعداد الاتصال.", "Windows permission was cancelled; network setup was not confirmed."));
        }
    }
}
