/*
 * Keeps a small queue of activation receipts in a file encrypted with DPAPI for the current
 * Windows user, and sends each one to the activation server (OnlineActivation.Endpoint) with a PUT
 * request until the server confirms it.
 * EnqueueAsync and RetryAsync both hold the Gate semaphore while they read the whole file, change
 * the list and write it back, so their read-modify-write cycles never interleave.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Desktop
{
    internal static class ActivationReceiptQueue
    {
        /// <summary>
        /// Attempts counts the sends made so far, and a null NextAttemptUtc means the receipt is
        /// due at once. Records compare by value, and RetryAsync relies on that to find and remove
        /// rows.
        /// </summary>
        internal sealed record Receipt(string Reference, string ReceiptToken, string AppliedHash, string AppVersion, int Attempts = 0, DateTime? NextAttemptUtc = null);

        private static readonly SemaphoreSlim Gate = new(1, 1);

        /// <summary>
        /// This shared client is used when RetryAsync is given none. It does not follow redirects,
        /// so a 3xx answer never counts as success and the row stays queued.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(4) };

        private static string FilePath => Path.Combine(AppPaths.LicenseRoot, "application-receipts.bin");

        private static List<Receipt> Read()
        {
            if (!File.Exists(FilePath)) return [];
            // A file over 128 KiB is refused before decryption, and the exception reaches the
            // caller of EnqueueAsync or RetryAsync.
            if (new FileInfo(FilePath).Length > 128 * 1024) throw new InvalidDataException("Invalid receipt queue size");
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            // The decrypted JSON is wiped whether or not deserialising succeeds. A JSON null
            // yields an empty list.
            try { return JsonSerializer.Deserialize<List<Receipt>>(plain) ?? []; }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }

        private static void Save(List<Receipt> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(rows);
            try
            {
                // The queue is written to a side file first and then moved over the old one, so a
                // failed write leaves the previous queue intact.
                File.WriteAllBytes(FilePath + ".new", ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                File.Move(FilePath + ".new", FilePath, true);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }

        internal static async Task EnqueueAsync(string reference, string token, string code, string version)
        {
            if (!Regex.IsMatch(reference, @"^ACT-[A-F0-9]{12}$") || !Regex.IsMatch(token, "^[a-f0-9]{64}$") || version.Length > 40)
                throw new InvalidDataException("Invalid application receipt");
            // Only a lowercase SHA-256 hex digest of the trimmed code is stored, so the code
            // itself never reaches disk. Codes that differ only in outer whitespace produce the
            // same digest.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code.Trim()))).ToLowerInvariant();
            await Gate.WaitAsync();
            try
            {
                var rows = Read();
                // The same reference with the same hash is a silent no-op. The same reference with
                // a different hash is queued as a new row.
                if (rows.Any(x => x.Reference == reference && x.AppliedHash == hash)) return;
                // Past 32 pending rows, enqueueing throws rather than growing the file.
                if (rows.Count >= 32) throw new InvalidOperationException("Application receipt queue needs manual review");
                rows.Add(new(reference, token, hash, version));
                Save(rows);
            }
            finally { Gate.Release(); }
        }

        internal static async Task RetryAsync(HttpClient? http = null, bool manual = false, CancellationToken ct = default)
        {
            if (!File.Exists(FilePath)) return;
            await Gate.WaitAsync(ct);
            try
            {
                var rows = Read();
                // Picks at most four due rows, meaning fewer than 8 attempts and no future
                // NextAttemptUtc. When manual is set, it takes the first four rows of any kind.
                // ToArray snapshots them because the list is changed inside the loop.
                foreach (var row in rows.Where(x => manual || (x.Attempts < 8 && (x.NextAttemptUtc is null || x.NextAttemptUtc <= DateTime.UtcNow))).Take(4).ToArray())
                {
                    if (!manual && (row.Attempts >= 8 || row.NextAttemptUtc > DateTime.UtcNow)) continue;
                    // The bumped count and the next try 15 minutes out are saved before sending,
                    // so a crash mid-send still counts as an attempt. A manual retry sets the
                    // count to 1, which gives a row that reached 8 fresh automatic tries.
                    var updated = row with { Attempts = manual ? 1 : row.Attempts + 1, NextAttemptUtc = DateTime.UtcNow.AddMinutes(15) };
                    rows[rows.IndexOf(row)] = updated;
                    Save(rows);
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Put, OnlineActivation.Endpoint)
                        { Content = new StringContent(JsonSerializer.Serialize(new { reference = row.Reference, receiptToken = row.ReceiptToken, appliedHash = row.AppliedHash, appVersion = row.AppVersion }), Encoding.UTF8, "application/json") };
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(TimeSpan.FromSeconds(4));
                        using var response = await (http ?? Client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                        // One byte beyond the 16 KiB limit is read, so an oversized body ends with
                        // length 16385, fails the size check and is never parsed truncated.
                        var buffer = new byte[16 * 1024 + 1];
                        var length = 0;
                        while (length < buffer.Length)
                        {
                            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
                            if (read == 0) break;
                            length += read;
                        }
                        var body = buffer.AsSpan(0, length).ToArray();
                        if (response.IsSuccessStatusCode && body.Length <= 16 * 1024)
                        {
                            using var doc = JsonDocument.Parse(body);
                            // The row is dropped only when applied is true and the server echoes
                            // both the stored hash and the reference. A missing reference throws
                            // KeyNotFoundException, which leaves the row queued.
                            if (doc.RootElement.TryGetProperty("applied", out var applied) &&
                                applied.ValueKind == JsonValueKind.True &&
                                doc.RootElement.TryGetProperty("appliedHash", out var accepted) &&
                                accepted.GetString() == row.AppliedHash &&
                                doc.RootElement.GetProperty("reference").GetString() == row.Reference)
                                rows.Remove(updated);
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException) { }
                    // Network, timeout, parse and shape errors are swallowed, so the row keeps its
                    // bumped count. This second save stores the removal when one happened.
                    Save(rows);
                    // Caller cancellation stops the loop after the current row is saved. The
                    // linked 4-second timeout on its own only ends that one request.
                    if (ct.IsCancellationRequested) break;
                }
            }
            finally { Gate.Release(); }
        }
    }
}
