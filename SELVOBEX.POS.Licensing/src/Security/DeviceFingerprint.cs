/*
 * Produces the device identifiers that activation codes are bound to, and compares them. The D2
 * form hashes three strings read through WMI, and each one falls back to other properties, the
 * machine GUID or the processor count when a value is missing or a known placeholder. The D1 form
 * hashes the machine GUID, the system-drive details and the machine profile. Each token is the
 * first three bytes of a SHA-256 hash in hex. IsMatch accepts two of three matching tokens between
 * identifiers with the same prefix.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SELVOBEX.POS.Licensing.Security;

/// <summary>
/// Builds a stable device identifier from machine identity and hardware properties.
/// D1: MachineGuid + system drive + machine profile (fast, no WMI)
/// D2: Hardware-based: motherboard UUID + baseboard serial + CPU ID (survives Windows reinstall)
/// </summary>
public static class DeviceFingerprint
{
    // Prefer serial-number tokens over short model/name text. Some white-box motherboards/BIOSes return
    // placeholder vendor strings such as "Default string"; reporting those creates a fake D2 value that
    // cannot match the later real identifier during strict hardware comparison.
    private static readonly string[] Placeholders =
    [
        "", "0", "none", "default string", "to be filled by o.e.m.", "to be filled by oem",
        "not applicable", "not specified", "system serial number", "base board serial number",
        "123456789", "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
        "03000200-0400-0500-0006-000700080009"
    ];

    /// <summary>
    /// CreateHardwareId takes its sources as delegates; here they are the live WMI reader and the
    /// registry reader.
    /// </summary>
    public static string GetCurrentDeviceId() => CreateHardwareId(Wmi, GetMachineGuid, Environment.ProcessorCount);

    /// <summary>
    /// Yields D1- followed by three hashed tokens joined by '-'.
    /// </summary>
    public static string GetLegacyDeviceId() =>
        "D1-" + string.Join('-', new[] { GetMachineGuid(), GetSystemDrive(), GetMachineProfile() }.Select(HashToken));

    internal static string CreateHardwareId(
        Func<string, string, string?> hardware,
        Func<string> machineGuid,
        int processorCount)
    {
        // Do not include Windows C: volume serial. Disk replacement/ghosting commonly changes it while
        // the motherboard identity remains stable.
        var uuid = hardware("Win32_ComputerSystemProduct", "UUID");
        var board = hardware("Win32_BaseBoard", "SerialNumber");
        var cpu = hardware("Win32_Processor", "ProcessorId");
        var bios = hardware("Win32_BIOS", "SerialNumber");
        // Reads the system product name first and falls back to the board product.
        var product = hardware("Win32_ComputerSystemProduct", "Name") ?? hardware("Win32_BaseBoard", "Product");
        // Build a stable fingerprint from hardware identifiers.
        // Priority: if dedicated serial-number fields are missing, use the product-name
        // fallback so that machines with the same motherboard model can still match.
        var components = new[]
        {
            "uuid:" + (uuid ?? bios ?? machineGuid()),
            "board:" + (board ?? bios ?? product ?? machineGuid()),
            "cpu:" + (cpu ?? product ?? processorCount.ToString()),
        };
        // Example: each token is 6 hex characters, so an identifier looks like
        // D2-XXXXXX-XXXXXX-XXXXXX (23 characters), and the same inputs always give the same
        // identifier.
        return "D2-" + string.Join('-', components.Select(HashToken));
    }

    /// <summary>
    /// Returns the first value across all rows that is not a placeholder and contains a letter or
    /// digit, upper-cased; returns null on non-Windows, when no row qualifies or when the query
    /// fails, which sends the caller to its fallback.
    /// </summary>
    private static string? Wmi(string table, string property)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {table}");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var value = obj[property]?.ToString()?.Trim();
                if (value is not null && !Placeholders.Contains(value.ToLowerInvariant()) &&
                    value.Any(char.IsLetterOrDigit))
                    return value.ToUpperInvariant();
            }
        }
        catch { /* WMI may be unavailable */ }
        return null;
    }

    /// <summary>
    /// True when the licensed device matches the current one. Exact match is preferred, but
    /// a repair can replace the physical boot volume and change the original drive serial
    /// inside D1. Two of three matching tokens cover that benign repair while still
    /// rejecting another counted device.
    /// </summary>
    public static bool IsMatch(string licensedDeviceId, string currentDeviceId)
    {
        var licensed = Parse(licensedDeviceId);
        var current = Parse(currentDeviceId);
        // Identifiers without exactly three tokens, or with different D1/D2 prefixes, fall back to
        // exact ordinal equality, so a D1 license never partly matches a D2 device.
        if (licensed.Count != 3 || current.Count != 3 ||
            !string.Equals(licensedDeviceId[..3], currentDeviceId[..3], StringComparison.OrdinalIgnoreCase))
            return string.Equals(licensedDeviceId, currentDeviceId, StringComparison.Ordinal);

        // Example: licensed A-B-C against current A-B-X counts 2 and matches; against A-X-Y it
        // counts 1 and fails.
        return licensed.Count(left => current.Any(right => TokensMatch(left, right))) >= 2;
    }

    private static IReadOnlyList<string> Parse(string value)
    {
        // An empty result for short or unprefixed values makes the Count check in IsMatch fail
        // first, so its three-character slice is only reached on longer strings.
        if (value.Length <= 3 ||
            !value.StartsWith("D1-", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("D2-", StringComparison.OrdinalIgnoreCase))
            return [];
        // Upper-casing lets tokens compare regardless of case; empty entries from doubled dashes
        // are dropped, which changes the token count.
        return value[3..].ToUpperInvariant().Split('-', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string GetMachineGuid()
    {
        // Fixed fallback strings keep the identifier deterministic when the registry value can't
        // be read.
        if (!OperatingSystem.IsWindows()) return "non-windows-guid";
        try
        {
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null)?.ToString() ?? "unknown-guid";
        }
        catch { return "unknown-guid"; }
    }

    private static string GetSystemDrive()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(Environment.SystemDirectory)!;
            var drive = new DriveInfo(root);
            // Name, total size and file system of the system drive; formatting or replacing that
            // drive changes the D1 token.
            return $"{drive.Name}|{drive.TotalSize}|{drive.DriveFormat}";
        }
        catch { return "unknown-drive"; }
    }

    /// <summary>
    /// Renaming the computer or changing the processor count changes this token.
    /// </summary>
    private static string GetMachineProfile() =>
        $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}";

    /// <summary>
    /// Prefix matching in either direction lets a token equal a shorter or longer form of itself;
    /// two equal tokens always match.
    /// </summary>
    private static bool TokensMatch(string left, string right) =>
        left.StartsWith(right, StringComparison.Ordinal) ||
        right.StartsWith(left, StringComparison.Ordinal);

    /// <summary>
    /// Keeps 3 of the 32 hash bytes, giving 6 upper-case hex characters per token.
    /// </summary>
    private static string HashToken(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)).AsSpan(0, 3));
}
