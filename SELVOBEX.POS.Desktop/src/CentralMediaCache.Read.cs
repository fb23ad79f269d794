/*
 * The reading half of the central media cache: ReadAsync turns an image path held by the primary
 * (a product, category or logo image) into a file on this device. An image this device uploaded
 * itself resolves to its own local file; any other image is asked for with the hash of the copy
 * already cached, so an unchanged image costs no download. New bytes are checked against the
 * server's SHA-256, saved under media-cache named by their hash, and recorded in the index.
 */
using System.IO;
using System.Security.Cryptography;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class CentralMediaCache
{
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);

    /// <summary>A local path for the server image, or null when there is none.</summary>
    internal async Task<string?> ReadAsync(string kind, Guid? id, string? source, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var key = $"{kind}:{id?.ToString("N") ?? "-"}";
        var values = index.Read();
        var own = values?.Values.FirstOrDefault(x => x.Source == source && x.LocalPath.Length > 0 && File.Exists(Path.Combine(root, x.LocalPath)));
        if (own is not null) return own.LocalPath;
        var known = values?.GetValueOrDefault(key);
        var cached = known is not null && known.Source == source && File.Exists(known.LocalPath);
        if (cached && DateTime.UtcNow - known!.CheckedUtc < Fresh) return known.LocalPath;
        await gate.WaitAsync(ct);
        try
        {
            var asset = await client.ReadAssetAsync(kind, id, cached ? known!.Hash : null, ct);
            if (asset.Known && cached)
            {
                index.Update(all => { all ??= []; all[key] = known! with { CheckedUtc = DateTime.UtcNow }; return all; });
                return known!.LocalPath;
            }
            if (string.IsNullOrEmpty(asset.Base64)) return null;
            var bytes = Convert.FromBase64String(asset.Base64);
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (asset.Sha256 is { Length: > 0 } expected && !hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Downloaded image fingerprint mismatch");
            var extension = (asset.Extension ?? "").Trim().TrimStart('.').ToLowerInvariant();
            if (extension is not ("png" or "jpg" or "jpeg" or "bmp" or "gif")) extension = "png";
            var folder = Path.Combine(root, "media-cache");
            Directory.CreateDirectory(folder);
            var local = Path.Combine(folder, hash.ToLowerInvariant() + "." + extension);
            if (!File.Exists(local)) await File.WriteAllBytesAsync(local, bytes, ct);
            index.Update(all => { all ??= []; all[key] = new(source, local, hash, DateTime.UtcNow); return all; });
            return local;
        }
        finally { gate.Release(); }
    }
}
