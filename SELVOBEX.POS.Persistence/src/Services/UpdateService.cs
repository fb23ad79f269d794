/*
 * Program updates from the update site, a plain static folder. The site's address is a setting:
 * the SELVOBEX_UPDATE_SITE environment variable, read again on every check, else a site on this
 * machine (http://localhost:8380/). A channel's manifest lies at <site>/<channel>/manifest.json.
 * A manifest is trusted only when UpdateManifestCodec.Verify accepts it under one of the public
 * keys given to the constructor (the registration passes Licensing's PublicKey.Trusted); anything
 * else is refused. The installer is downloaded under a .tmp name, hashed as it arrives, and kept
 * only when its SHA-256 is the one the signed manifest names.
 */
using System.Reflection;
using System.Security.Cryptography;
using SELVOBEX.POS.Application.Updates;
using SELVOBEX.POS.Licensing.Security;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class UpdateService(IReadOnlyList<string> publicKeys) : IUpdateService
{
    public const string SiteVariable = "SELVOBEX_UPDATE_SITE";
    static readonly HttpClient Http = new();

    public static Uri Site =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(SiteVariable), UriKind.Absolute, out var configured) && configured.Scheme is "http" or "https"
            ? new Uri(configured.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/")
            : new Uri("http://localhost:8380/");

    public async Task<UpdateInfo> CheckAsync(Uri manifestUri, CancellationToken cancellationToken = default)
    {
        var manifest = UpdateManifestCodec.Deserialize(await Http.GetStringAsync(manifestUri, cancellationToken));
        if (manifest is null || !publicKeys.Any(key => UpdateManifestCodec.Verify(manifest, key)))
            throw new InvalidDataException("بيان التحديث غير موقّع بمفتاح الشركة المصنّعة فرُفض / The update manifest is not signed with the maker's key and was refused");
        // The running program's version, as the desktop names it (three parts).
        var current = (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version ?? new Version(1, 0, 0);
        var available = Version.TryParse(manifest.Version, out var latest) && latest > current;
        return new(available, current.ToString(3), manifest.Version, manifest.ReleaseNotes ?? "", manifest.InstallerUrl, manifest.Sha256);
    }

    public async Task<UpdateInfo> CheckSiteAsync(string channel, string? deviceId, CancellationToken cancellationToken = default)
    {
        // The device id goes as a query, which a static site ignores and a site that gates beta
        // releases by device can read.
        var manifest = new Uri(Site, Uri.EscapeDataString(channel) + "/manifest.json" + (string.IsNullOrEmpty(deviceId) ? "" : "?device=" + Uri.EscapeDataString(deviceId)));
        return await CheckAsync(manifest, cancellationToken) with { Channel = channel };
    }

    public async Task<string> DownloadAsync(UpdateInfo update, string destinationDirectory,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(destinationDirectory);
        var name = Path.GetFileName(new Uri(update.InstallerUrl).LocalPath);
        var destination = Path.Combine(destinationDirectory, name.Length > 0 ? name : "SELVOBEX-" + update.LatestVersion + "-setup.exe");
        var work = destination + ".tmp";
        try
        {
            using var response = await Http.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(work))
            {
                var buffer = new byte[81920]; long done = 0; int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    // Progress runs from 0 to 1, as the prompt's bar expects.
                    if (total > 0) progress?.Report((double)(done += read) / total.Value);
                }
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ملف التحديث المنزّل لا يطابق البصمة الموقّعة فرُفض ولم يُثبت شيء / The downloaded installer does not match the signed hash; it was refused and nothing was installed");
            File.Move(work, destination, true);
            progress?.Report(1);
            return destination;
        }
        // Only a refused or unfinished download leaves a .tmp behind, and it is removed.
        finally { if (File.Exists(work)) File.Delete(work); }
    }
}
