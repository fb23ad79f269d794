/*
 * Reads and writes a time checkpoint protected with Windows DPAPI under local-machine scope, using
 * a fixed purpose value as extra entropy. Each write stores the same ciphertext in two files, and
 * Read returns the later of whichever copies decrypt and parse, so losing one copy still leaves a
 * value. On other platforms Write does nothing and Read returns DateTime.MinValue, which any real
 * time exceeds.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SELVOBEX.POS.Licensing.Services;

// The clock file stores a timestamp, not a license fact. Keep a DPAPI-protected duplicate so an
// elevation/deletion of the readable file cannot hide a future clock and allow offline time travel.
internal static class LicenseClockCheckpoint
{
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("SELVOBEX.license.clock.v1");

    /// <summary>
    /// Example: license-clock.txt maps to license-clock.dpapi, and its second copy is
    /// license-clock.dpapi.previous.
    /// </summary>
    internal static string PathFor(string clockFile) => Path.ChangeExtension(clockFile, ".dpapi");

    internal static DateTime Read(string clockFile)
    {
        if (!OperatingSystem.IsWindows()) return DateTime.MinValue;
        var best = DateTime.MinValue;
        foreach (var path in new[] { PathFor(clockFile), PathFor(clockFile) + ".previous" })
            try
            {
                var info = new FileInfo(path);
                // Files over 4096 bytes are skipped without being decrypted.
                if (!info.Exists || info.Length > 4096) continue;
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Purpose, DataProtectionScope.LocalMachine);
                try
                {
                    // The round-trip format keeps the DateTime kind; a copy that fails to decrypt
                    // or parse is ignored and the other copy decides.
                    var value = DateTime.ParseExact(Encoding.UTF8.GetString(plain), "O",
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    if (value > best) best = value;
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or CryptographicException or FormatException)
            { }
        return best;
    }

    internal static void Write(string clockFile, DateTime value)
    {
        if (!OperatingSystem.IsWindows()) return;
        var text = Encoding.UTF8.GetBytes(value.ToString("O", CultureInfo.InvariantCulture));
        byte[] protectedBytes;
        // Protecting once and writing the same bytes to both paths keeps the two copies identical.
        try { protectedBytes = ProtectedData.Protect(text, Purpose, DataProtectionScope.LocalMachine); }
        finally { CryptographicOperations.ZeroMemory(text); }
        foreach (var path in new[] { PathFor(clockFile), PathFor(clockFile) + ".previous" })
        {
            // Each write gets a unique temp name, and the finally deletes the temp file whenever
            // the move did not happen.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
