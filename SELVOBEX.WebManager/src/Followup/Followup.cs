/*
 * Stores each count review as JSON encrypted with machine-scope DPAPI, one file per id in a
 * count-reviews subfolder. Save checks the fields, encrypts and writes; Read reverses it. The two
 * other records are plain data shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELVOBEX.WebManager.Followup;

public sealed record FollowupDocumentReference(string Kind, string Id, string Number);
public sealed record FollowupDocumentLine(string Name, decimal Quantity, string Unit, decimal Price, decimal Discount, decimal Tax, decimal Total, IReadOnlyList<string> Serials);
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed record FollowupCountReview(string Id, string State, Guid Reviewer, DateTime At, string Result)
{
    public static string Folder(string root) => Path.Combine(FollowupFiles.Folder(root), "count-reviews");
    /// <summary>
    /// The id becomes a file name, so only 1–96 letters, digits, underscores or hyphens pass;
    /// "../x" throws before any path is built.
    /// </summary>
    public static string PathFor(string root, string id) => Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,96}$") ? Path.Combine(Folder(root), $"{id}.machine") : throw new InvalidDataException("Invalid count reference");
    public void Save(string root)
    {
        // Only the two final states are stored; an empty reviewer or a result outside 1–1000
        // characters fails before writing.
        if (State is not ("completed" or "rejected") || Reviewer == Guid.Empty || Result.Length is < 1 or > 1000) throw new InvalidDataException("Invalid count review");
        var plain = JsonSerializer.SerializeToUtf8Bytes(this, FollowupAuthentication.Json);
        // Plaintext is zeroed in finally even if encryption or the write throws.
        try { SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(PathFor(root, Id), ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public static FollowupCountReview Read(string path)
    {
        // Size is checked before reading, so an oversized file is never loaded.
        if (new FileInfo(path).Length > 8192) throw new InvalidDataException("Count review limit");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine);
        // A JSON null becomes an exception, so callers never receive null.
        try { return JsonSerializer.Deserialize<FollowupCountReview>(plain, FollowupAuthentication.Json) ?? throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
