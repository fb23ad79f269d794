/*
 * Keeps two kinds of local asset under the app's data folders: a protected web certificate pair
 * and product images. The certificate code keeps one authority certificate and reissues the server
 * certificate on every renewal. Both are stored as PFX encrypted with Windows DPAPI for the
 * current user, and a plain public copy of the authority is kept for clients to trust. Loading
 * decrypts the server certificate and checks it against that public copy before returning it.
 * Image code copies a picked picture into a media folder as a downscaled PNG, and reads stored
 * pictures back as small frozen bitmaps for bindings.
 */
using System.Globalization;

namespace SELVOBEX.POS.Desktop;

internal static class ManagedWebCertificate
{
    /// <summary>
    /// Serializes renewals and loads so a load never sees a half-replaced set of vault files.
    /// </summary>
    private static readonly object Gate = new();
    private static string Folder => Path.Combine(AppPaths.Root, "web-security");
    internal static string PublicAuthority => Path.Combine(Folder, "SELVOBEX-Web-Trust.cer");

    internal static (string Fingerprint, DateTime Expires) CreateOrRenew(SELVOBEX.POS.Application.Settings.WebManagerOptions options)
    {
        lock (Gate)
        {
            options.Validate();
            Directory.CreateDirectory(Folder);
            string authorityFile = Path.Combine(Folder, "authority.dpapi");
            // An existing authority is decrypted and reused, so the trust certificate clients
            // installed stays valid across renewals; only a first run creates one.
            using var authority = File.Exists(authorityFile) ? Read(authorityFile) : SELVOBEX.WebManager.WebCertificateFactory.CreateAuthority(DateTimeOffset.UtcNow);
            // Only a newly created authority is written, so the stored one is never overwritten.
            if (!File.Exists(authorityFile)) Save(authorityFile, authority);
            // A fresh server certificate is issued on every call, which is what makes this a
            // renewal.
            using var server = SELVOBEX.WebManager.WebCertificateFactory.IssueServer(authority, options, DateTimeOffset.UtcNow);
            Save(Path.Combine(Folder, "server.dpapi"), server);
            Atomic(PublicAuthority, authority.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
            // The fingerprint is the authority's, not the server's, because clients pin the trust
            // certificate that survives renewals.
            return (SELVOBEX.WebManager.WebCertificateFactory.Fingerprint(authority), server.NotAfter);
        }
    }

    internal static System.Security.Cryptography.X509Certificates.X509Certificate2 Load(SELVOBEX.POS.Application.Settings.WebManagerOptions options, string? dataRoot = null)
    {
        lock (Gate)
        {
            // A non-null dataRoot reads the vault from another data root's "web-security" folder
            // instead of the app's own.
            string folder = dataRoot is null ? Folder : Path.Combine(dataRoot, "web-security");
            // Loaded with persisted user key storage because this certificate is handed to the
            // server for serving.
            var server = Read(Path.Combine(folder, "server.dpapi"), true);
            try
            {
                using var trust = new System.Security.Cryptography.X509Certificates.X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "SELVOBEX-Web-Trust.cer")));
                SELVOBEX.WebManager.WebCertificateFactory.ValidateServer(server, trust, options);
                return server;
            }
            catch
            {
                server.Dispose();
                throw;
            }
        }
    }

    internal static string Summary(SELVOBEX.POS.Application.Settings.WebManagerOptions options)
    {
        // Goes through Load, so a summary is shown only for a server certificate that passes
        // validation.
        using var server = Load(options);
        using var authority = new System.Security.Cryptography.X509Certificates.X509Certificate2(File.ReadAllBytes(PublicAuthority));

        return UiLanguage.T($"شهادة الاتصال صالحة حتى {server.NotAfter:yyyy-MM-dd}\nبصمة شهادة الثقة SHA256: {SELVOBEX.WebManager.WebCertificateFactory.Fingerprint(authority)}", $"Certificate valid until {server.NotAfter:yyyy-MM-dd}\nTrust certificate SHA256: {SELVOBEX.WebManager.WebCertificateFactory.Fingerprint(authority)}");
    }

    private static System.Security.Cryptography.X509Certificates.X509Certificate2 Read(
        string path,
        bool serving = false)
    {
        // DPAPI exists only on Windows.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        byte[] bytes = File.ReadAllBytes(path);
        // Rejects vault files over 64 KiB before decrypting them.
        if (bytes.Length > 65536) throw new InvalidDataException("Invalid certificate vault");
        // CurrentUser scope means only the same Windows account that saved the file can decrypt
        // it.
        byte[] pfx = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(
                pfx,
                (string?)null,
                serving
                    ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet
                    : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet |
                      System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx); }
    }

    private static void Save(string path, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        byte[] pfx = certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx);
        // Only the DPAPI-encrypted bytes reach disk; the plaintext PFX is wiped afterwards.
        try { Atomic(path, System.Security.Cryptography.ProtectedData.Protect(pfx, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx); }
    }

    private static void Atomic(string path, byte[] bytes)
    {
        // The random temporary name sits beside the target, so the move stays in one directory and
        // parallel writers never share a temp file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // The overwrite leaves either the old file or the new one in place, never a partly
            // written target.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

internal static class MediaStore
{
    /// <summary>
    /// Returns null when the dialog is cancelled; otherwise the stored path relative to
    /// BackupManager.Root.
    /// </summary>
    internal static string? Pick(System.Windows.Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", Title = UiLanguage.T("اختيار صورة", "Choose image") };
        if (dialog.ShowDialog(owner) != true) return null;
        var info = new FileInfo(dialog.FileName);
        // 8 MB here is 8,388,608 bytes; larger files are refused before decoding.
        if (info.Length > 8 * 1024 * 1024) throw new InvalidOperationException(UiLanguage.T("الصورة تتجاوز 8 ميجابايت", "Image exceeds 8 MB"));
        using var input = File.OpenRead(info.FullName);
        var source = System.Windows.Media.Imaging.BitmapDecoder.Create(input, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        // The long cast keeps the pixel product from overflowing int. For example 6000×4000 is
        // exactly 24,000,000 and passes, while 6000×4001 is refused.
        if ((long)source.PixelWidth * source.PixelHeight > 24_000_000L) throw new InvalidOperationException(UiLanguage.T("أبعاد الصورة كبيرة", "Image dimensions are too large"));
        // A random name means picking the same file twice yields two separate copies.
        string relative = Path.Combine("media", Guid.NewGuid().ToString("N") + ".png");
        Directory.CreateDirectory(Path.Combine(BackupManager.Root, "media"));
        using var output = File.Create(Path.Combine(BackupManager.Root, relative));
        // Caps the longer side at 1024 pixels. A 3000×2000 image gets 1024/3000 ≈ 0.341, about
        // 1024×683; an 800×600 image gets min(1, 1.28) = 1 and is kept as is.
        double scale = Math.Min(1, 1024.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(scale < 1 ? System.Windows.Media.Imaging.BitmapFrame.Create(new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale))) : source);
        encoder.Save(output);
        return relative;
    }

    /// <summary>
    /// Returns null for blank paths, missing files or any decode failure, so bound images simply
    /// show nothing.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapImage? Load(string? path, int decodeWidth = 320)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Relative paths, as returned by Pick, resolve against BackupManager.Root.
            string full = Path.IsPathRooted(path) ? path : Path.Combine(BackupManager.Root, path);
            if (!File.Exists(full)) return null;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(full);
            // Decoding at a limited width keeps memory small for thumbnails.
            image.DecodePixelWidth = decodeWidth;
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
}

public sealed class MediaImageConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// A non-string value becomes null and therefore loads no image.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        MediaStore.Load(value as string);

    /// <summary>
    /// One-way only; edits in the view never write back a path.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        System.Windows.Data.Binding.DoNothing;
}
