/*
 * Places the look-and-feel files. AppearanceFile names a shared file under the data root (the
 * names BackupManager archives as prefs). PersonalFile gives each signed-in user a copy of a
 * device preference under prefs/users/<id>, seeded once from the older shared file, and falls back
 * to that shared file while nobody is signed in. An instance reads and writes small per-user
 * values (such as Home.AccountOrder) in that user's profile.json. AddPersonalPresentation
 * registers the instance for the container.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Desktop;

internal sealed class PresentationProfile(ICurrentUser user)
{
    /// <summary>The signed-in user of the container, or null before sign-in or without a provider.</summary>
    private static Guid? SignedIn
    {
        get
        {
            try { return AppServices.Provider?.GetService<ICurrentUser>()?.UserId; }
            catch (ObjectDisposedException) { return null; }
        }
    }

    private static string UserFolder(Guid id) => Path.Combine(BackupManager.Root, "prefs", "users", id.ToString("N"));

    /// <summary>A shared appearance file directly under the data root, e.g. ui-font.json.</summary>
    internal static string AppearanceFile(string name) => Path.Combine(BackupManager.Root, name);

    /// <summary>
    /// The user's own copy of a preference file. The first time a user asks for it, the shared
    /// legacy file is copied so the user starts from the device's old choice. Without a user the
    /// legacy path itself is returned.
    /// </summary>
    internal static string PersonalFile(string name, string legacy)
    {
        if (SignedIn is not { } id) return legacy;
        var folder = UserFolder(id);
        var file = Path.Combine(folder, name);
        try
        {
            if (!File.Exists(file) && File.Exists(legacy))
            {
                Directory.CreateDirectory(folder);
                File.Copy(legacy, file, false);
            }
            else Directory.CreateDirectory(folder);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return file;
    }

    /// <summary>Marks a written preference file as not indexed and hidden from casual browsing.</summary>
    internal static void Protect(string file)
    {
        try
        {
            if (File.Exists(file))
                File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.NotContentIndexed);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string? ProfileFile => user.UserId is { } id ? Path.Combine(UserFolder(id), "profile.json") : null;

    private Dictionary<string, string> Read()
    {
        try { return ProfileFile is { } f && File.Exists(f) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? [] : []; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    internal string? Get(string key) => Read().TryGetValue(key, out var value) ? value : null;

    /// <summary>Stores one value for the signed-in user; without a user nothing is written.</summary>
    internal void Set(string key, string value)
    {
        if (ProfileFile is not { } file) return;
        var values = Read();
        values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(file, JsonSerializer.SerializeToUtf8Bytes(values));
    }
}

internal static class PresentationRegistration
{
    internal static IServiceCollection AddPersonalPresentation(this IServiceCollection services)
        => services.AddTransient<PresentationProfile>();
}
