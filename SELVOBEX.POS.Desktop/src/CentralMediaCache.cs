/*
 * Hooks around central client calls so a product can be saved with an image picked on this device
 * and read back with local image paths. BeforeAsync uploads a local image, checks the server's
 * SHA-256 against the bytes sent and puts the server's path in its place. AfterAsync passes the
 * image paths of returned products and categories through ReadAsync. A persisted index maps each
 * upload's content hash to its server and local paths, so a known local path is swapped without
 * another upload.
 */
using System.IO;
using System.Reflection;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Infrastructure.Central;
using System.Security.Cryptography;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Source is the server path and LocalPath is the path given on this device for the same image.
/// </summary>
internal sealed record CentralCachedImage(string Source, string LocalPath, string Hash, DateTime CheckedUtc);

internal sealed partial class CentralMediaCache(CentralClient client, string root) : ICentralServiceHooks
{
    readonly SemaphoreSlim gate = new(1, 1);
    readonly CentralProtectedFile<Dictionary<string, CentralCachedImage>> index = new(Path.Combine(root, "media-cache.dpapi"), "SELVOBEX.central.media.v1");

    public async Task<object?[]> BeforeAsync(Type contract, MethodInfo method, object?[] arguments, CancellationToken ct)
    {
        if (contract == typeof(IProductService) && method.Name == "SaveAsync" &&
            arguments.FirstOrDefault() is ProductInput { ImagePath.Length: > 0 } input)
        {
            var path = input.ImagePath!;
            var visible = index.Read()?.Values.FirstOrDefault(x => x.LocalPath == path);
            // A path already in the index is swapped for its server source without reading or
            // uploading the file again.
            if (visible is not null) return [input with { ImagePath = visible.Source }, .. arguments[1..]];
            // The trailing separator keeps a sibling folder such as root\mediaX from passing the
            // prefix check. An absolute ImagePath makes Combine ignore root.
            var mediaRoot = Path.GetFullPath(Path.Combine(root, "media")) + Path.DirectorySeparatorChar;
            var source = Path.GetFullPath(Path.Combine(root, path));
            // When editing, and the path is not an existing file under the local media folder, a
            // path equal to the product's current image path is sent unchanged with no upload.
            if (input.Id is { } id && !(source.StartsWith(mediaRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(source)))
            {
                var existing = ((ProductInput?)await client.InvokeAsync(typeof(IProductService), typeof(IProductService).GetMethod("GetAsync")!, [id, ct], ct))?.ImagePath;
                if (existing == path) return arguments;
            }
            // Files over 5 MiB (5,242,880 bytes), or inside a folder that is a reparse point, are
            // refused.
            if (!source.StartsWith(mediaRoot, StringComparison.OrdinalIgnoreCase) ||
                (File.GetAttributes(Path.GetDirectoryName(source)!) & FileAttributes.ReparsePoint) != 0 || !File.Exists(source) || new FileInfo(source).Length > 5 * 1024 * 1024)
                throw new ArgumentException("اختر صورة الصنف من هذا الجهاز / Pick the item image on this device");
            var bytes = await File.ReadAllBytesAsync(source, ct);
            var uploaded = await client.UploadImageAsync(bytes, ct);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(uploaded.Sha256)))
                throw new InvalidDataException("Uploaded image fingerprint mismatch");
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            // Keying by hash means uploading the same bytes again overwrites one entry with the
            // newest local path.
            index.Update(values => { values ??= []; values[$"upload:{hash}"] = new(uploaded.Path, path, hash, DateTime.UtcNow); return values; });
            return [input with { ImagePath = uploaded.Path }, .. arguments[1..]];
        }
        return arguments;
    }

    public async Task<object?> AfterAsync(Type contract, MethodInfo method, object? value, CancellationToken ct)
    {
        if (value is IReadOnlyList<ProductListItem> products)
        {
            var items = new List<ProductListItem>(products.Count);
            foreach (var x in products) items.Add(x with { ImagePath = await ReadAsync("product", x.Id, x.ImagePath, ct) });
            return items.ToArray();
        }
        // For a single product a null result from ReadAsync keeps the original path, while list
        // items take whatever ReadAsync returns, null included.
        if (contract == typeof(IProductService) && value is ProductInput product)
            return product with { ImagePath = await ReadAsync("product", product.Id, product.ImagePath, ct) ?? product.ImagePath };
        if (contract == typeof(ILookupService) && method.Name == "GetCategoriesAsync" && value is IReadOnlyList<LookupItem> lookups)
        {
            var items = new List<LookupItem>(lookups.Count);
            foreach (var x in lookups) items.Add(x with { ImagePath = await ReadAsync("category", x.Id, x.ImagePath, ct) });
            return items.ToArray();
        }
        if (contract == typeof(IApplicationSettingsService) && method.Name == "GetAsync" && value is string settings)
            return settings;
        return value;
    }
}
