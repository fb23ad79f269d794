/*
 * Keeps the cashier's pairing profile and at most one unfinished write operation in protected
 * files, each opened through CentralProtectedFile with its own fixed label. The pending store sits
 * in a folder made from the company and terminal ids, and its label carries both ids too. Save
 * will not replace an operation that is already stored, and Clear removes one only when the
 * request id matches. Disconnect leans on that store: the profile stays while any operation is
 * pending.
 */
using System.IO;
using System.Security.Cryptography;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Infrastructure.Central;

namespace SELVOBEX.POS.Desktop;

/// <summary>المداولة المعلقة مرتبطة بالمنشأة والجهاز وتعامل معها كملف متسلسل واحد.</summary>
internal sealed class CentralDiskPendingStore(string folder, Guid company, Guid terminal) : ICentralPendingStore
{
    private readonly CentralProtectedFile<CentralPendingOperation> file = new(Path.Combine(folder, "pending.dpapi"),
        "SELVOBEX.central.pending.v1|" + company.ToString("N") + "|" + terminal.ToString("N"));

    public CentralPendingOperation? Read()
    {
        var value = file.Read(); if (value is null) return null;
        // A record from another company, one without a request id, or one whose RPC Resolve does
        // not mark as a write throws instead of returning null, so a bad file is never mistaken
        // for "nothing pending".
        if (value.CompanyId != company || value.Request.RequestId is null || value.Request.RequestId == Guid.Empty ||
            !CentralRpc.Resolve(value.Request.Service, value.Request.Method).Write) throw new InvalidDataException("سجل العملية المعلقة لا يطابق المنشأة / Invalid pending operation identity");
        return value;
    }
    /// <summary>
    /// The check and the replace run inside one Update over the old value: a second Save while one
    /// is stored throws, and a company mismatch or a null or empty request id throws
    /// InvalidDataException.
    /// </summary>
    public void Save(CentralPendingOperation operation) => file.Update(old => old is not null
        ? throw new InvalidOperationException("توجد عملية معلقة بالفعل / A pending operation already exists")
        : operation.CompanyId != company || operation.Request.RequestId is null || operation.Request.RequestId == Guid.Empty
            ? throw new InvalidDataException("Invalid pending operation")
            : operation);
    /// <summary>
    /// Returning null empties the file; with nothing stored, old?.Request.RequestId is null and
    /// never equals the Guid, so clearing an empty store also throws.
    /// </summary>
    public void Clear(Guid expectedRequestId) => file.Update(old =>
        old?.Request.RequestId != expectedRequestId ? throw new InvalidOperationException("تغير مرجع العملية المعلقة / Pending operation identity changed") : null);
}

internal sealed record CentralClientProfile(CentralConnectionInvitation Invitation, Guid TerminalId, string Secret, string DeviceId, bool Paired = false);

/// <summary>ملف الربط الأول فقط؛ لا يحول تلقائيًا إلى تشغيل قاعدة محلية.</summary>
internal static class CentralConnectionFiles
{
    /// <summary>
    /// Each access builds a new handle on one fixed path under InstallationRoot, shared by every
    /// company and terminal.
    /// </summary>
    private static CentralProtectedFile<CentralClientProfile> FileStore => new(
        Path.Combine(AppPaths.InstallationRoot, "central-client", "connection.dpapi"), "SELVOBEX.central.connection.v1");
    internal static CentralClientProfile? Read() => FileStore.Read();
    internal static void Save(CentralClientProfile profile) => FileStore.Update(_ => profile);

    /// <summary>
    /// Gives central-client/{company:N}/{terminal:N}, the same folder Disconnect hands to the
    /// pending store.
    /// </summary>
    internal static string DataRoot(CentralClientProfile profile)
        => Path.Combine(AppPaths.InstallationRoot, "central-client", profile.Invitation.CompanyId.ToString("N"), profile.TerminalId.ToString("N"));

    internal static void Disconnect()
    {
        var profile = Read();
        // Read throws on an invalid record, so a damaged pending file also blocks disconnecting.
        if (profile is not null && new CentralDiskPendingStore(DataRoot(profile), profile.Invitation.CompanyId, profile.TerminalId).Read() is not null)
            throw new InvalidOperationException("تحقق من العملية المعلقة قبل فصل الكاشير / Resolve the pending operation before disconnecting");
        FileStore.Update(_ => null);
    }
}
