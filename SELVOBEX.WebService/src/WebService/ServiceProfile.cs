/*
 * The profile of the independent web service of one data folder: which folder it serves, where its
 * own files live (WebServiceIdentity.Folder: profile.json, the machine-protected certificate,
 * trust.cer, session keys, status.json) and its Windows service name. State writes status.json,
 * which the desktop reads to show whether the service runs and at which address.
 */
using System.Text.Json;
using SELVOBEX.WebManager;

namespace SELVOBEX.WebService;

/// <summary>Value equality on all three fields lets Load compare a stored profile with a fresh one.</summary>
internal sealed record ServiceProfile(string OwnerRoot, string Folder, string ServiceName)
{
    internal static ServiceProfile ForRoot(string root)
    {
        var identity = WebServiceIdentity.ForRoot(root);
        return new(identity.Root, identity.Folder, identity.Name);
    }

    /// <summary>
    /// Accepted only if it equals what ForRoot computes from its OwnerRoot and the file sits at
    /// Folder/profile.json, so a copied or edited profile cannot point the service elsewhere.
    /// </summary>
    internal static ServiceProfile Load(string file)
    {
        var value = JsonSerializer.Deserialize<ServiceProfile>(File.ReadAllText(file)) ?? throw new InvalidDataException();
        var expected = ForRoot(value.OwnerRoot);
        if (value != expected || Path.GetFullPath(file) != Path.Combine(expected.Folder, "profile.json"))
            throw new InvalidDataException("Unexpected web service profile");
        return value;
    }

    internal string Database => WebServiceIdentity.ForRoot(OwnerRoot).Database;
    internal string StatusFile => Path.Combine(Folder, "status.json");

    /// <summary>
    /// Writes {at, state, url, error}; a failed write is ignored so reporting never stops the
    /// worker, and the desktop then sees the status go stale.
    /// </summary>
    internal void State(string state, string? url, string? error)
    {
        try
        {
            SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(StatusFile,
                JsonSerializer.SerializeToUtf8Bytes(new { at = DateTime.UtcNow, state, url, error }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
