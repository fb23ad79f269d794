/*
 * The catalogue of the companies on one installation (device folder): a JSON roster at
 * profiles/companies.json holding one profile per company and the history of replacements and
 * reactivations. Slot 1 is the primary company, whose data lives in the installation root itself;
 * every other company lives in companies/<id as 32 hex digits>. Until the roster file exists (a
 * fresh installation, or one from before several companies) Read reports one provisional primary
 * profile, and EnsurePrimary writes the file with the primary database's own identity.
 * Seats: an active company holds its LicensedSeat and an archived one may keep a ReservedSeat; the
 * licence decides which seats may trade (CompanyLicenseService) and whether Create may add a company
 * on the next free seat. Every change re-reads the file under one lock and replaces it whole
 * through a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;

namespace SELVOBEX.POS.Licensing.Companies;

public sealed class CompanyCatalog
{
    private const int Schema = 1;
    private const int MaxSlot = 50;
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public CompanyCatalog(string installationRoot)
    {
        InstallationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
    }

    public string InstallationRoot { get; }
    /// <summary>Holds companies.json and the catalogue's side files (action logs, locks).</summary>
    public string MetadataRoot => Path.Combine(InstallationRoot, "profiles");
    private string FilePath => Path.Combine(MetadataRoot, "companies.json");

    /// <summary>Profiles ordered by slot; exactly one has slot 1.</summary>
    public IReadOnlyList<CompanyProfile> Read() => Load().Companies;

    public IReadOnlyList<CompanyLifecycleEvent> History() => Load().History ?? [];

    public CompanyProfile Get(Guid id) =>
        Read().SingleOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("المنشأة غير موجودة / Company not found");

    public string Root(CompanyProfile profile) =>
        profile.Slot == 1 ? InstallationRoot : Path.Combine(InstallationRoot, "companies", profile.Id.ToString("N"));

    /// <summary>
    /// Writes the primary profile with the identity, name and activity read from the primary
    /// database. The first call replaces the provisional identity; later calls refuse a database
    /// that carries another company's identity.
    /// </summary>
    public CompanyProfile EnsurePrimary(Guid? identity, string? name, string? activity, bool exists) => Change((roster, stored) =>
    {
        var primary = roster.Companies.Single(x => x.Slot == 1);
        if (identity is { } id && id != primary.Id)
        {
            if (stored || roster.Companies.Any(x => x.Id == id))
                throw new InvalidDataException("قاعدة البيانات الرئيسية تخص منشأة أخرى / The primary database belongs to another company");
            // The provisional entry leaves under its own id, as Put replaces by id.
            roster = roster with { Companies = roster.Companies.Where(x => x.Slot != 1).ToList() };
            primary = primary with { Id = id };
        }
        primary = primary with
        {
            Name = string.IsNullOrWhiteSpace(name) ? primary.Name : name.Trim(),
            Activity = string.IsNullOrWhiteSpace(activity) ? primary.Activity : activity.Trim(),
            Initialized = primary.Initialized || exists,
        };
        return (Put(roster, primary), primary);
    });

    /// <summary>Marks setup as finished; a blank name keeps the stored one.</summary>
    public void MarkInitialized(Guid id, string? name) => Change((roster, _) =>
    {
        var profile = Find(roster, id);
        profile = profile with { Initialized = true, Name = string.IsNullOrWhiteSpace(name) ? profile.Name : name.Trim() };
        return (Put(roster, profile), profile);
    });

    /// <summary>
    /// Gives a company restored from a backup its own slot, flagged Recovered so a trial cannot
    /// trade with it. A known identity returns its existing profile, and the caller refuses to
    /// overwrite a database already there.
    /// </summary>
    public CompanyProfile RegisterRecovery(Guid id, string name, string activity, bool archived) => Change((roster, _) =>
    {
        if (id == Guid.Empty) throw new ArgumentException("Invalid company identity");
        if (roster.Companies.SingleOrDefault(x => x.Id == id) is { } known) return (roster, known);
        var slot = NextSlot(roster);
        int? seat = archived ? null : FreeSeat(roster);
        var profile = new CompanyProfile(id, slot,
            string.IsNullOrWhiteSpace(name) ? "منشأة مستعادة / Recovered company" : name.Trim(),
            string.IsNullOrWhiteSpace(activity) ? "Unspecified" : activity.Trim(),
            Initialized: false, Recovered: true, Archived: archived, OperatingSeat: seat == slot ? null : seat);
        return (Put(roster, profile), profile);
    });

    /// <summary>
    /// Adds an uninitialized company on the next free slot and the lowest free seat, when the
    /// licence can add a company on that seat (CanCreate: Valid or Grace within its company limit).
    /// Its first sign-in creates its database and sets it up. A name an active company already
    /// uses is refused.
    /// </summary>
    public CompanyProfile Create(string name, string activity, LicenseValidationResult status) => Change((roster, _) =>
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length is < 2 or > 100) throw new ArgumentException("أدخل اسم المنشأة / Enter a company name");
        if (roster.Companies.Any(x => !x.Archived && string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("اسم المنشأة مستخدم / Company name already used");
        var seat = FreeSeat(roster);
        if (!CompanyLicenseService.CanCreate(status, seat))
            throw new InvalidOperationException("الترخيص لا يغطي منشأة إضافية؛ يلزم ترخيص نشط بعدد منشآت أكبر / The license has no seat for another company");
        var slot = NextSlot(roster);
        var created = new CompanyProfile(Guid.NewGuid(), slot, name.Trim(),
            string.IsNullOrWhiteSpace(activity) ? "Unspecified" : activity.Trim(), Initialized: false,
            OperatingSeat: seat == slot ? null : seat);
        return (Put(roster, created), created);
    });

    /// <summary>
    /// Archives an additional company; it keeps its seat as ReservedSeat, so only a replacement
    /// or a reactivation can use that seat again.
    /// </summary>
    public void ArchiveOnly(Guid id) => Change((roster, _) =>
    {
        var profile = Additional(roster, id);
        if (profile.Archived) return (roster, profile);
        profile = profile with { Archived = true, ReservedSeat = profile.LicensedSeat, OperatingSeat = null };
        return (Put(roster, profile), profile);
    });

    /// <summary>Takes an unused additional company off the list, freeing its slot and seat.</summary>
    public void RemoveUnusedAdditional(Guid id) => Change((roster, _) =>
    {
        var profile = Additional(roster, id);
        return (roster with { Companies = roster.Companies.Where(x => x.Id != id).ToList() }, profile);
    });

    /// <summary>
    /// One replacement per seat under one licence: the licence must be able to add a company at
    /// that seat, and no Replace event may name the same seat and licence id.
    /// </summary>
    public bool ReplacementAllowed(int seat, LicenseValidationResult status) => ReplacementAllowed(Load(), seat, status);

    /// <summary>
    /// Archives the selected company and opens a new, uninitialized one on its seat. The backup
    /// path and hash are recorded in the history; repeating the operation id returns the same
    /// replacement.
    /// </summary>
    public CompanyProfile Replace(Guid selected, string name, string activity, LicenseValidationResult status,
        Guid actor, string reason, string backupFile, string backupSha256, Guid operation) => Change((roster, _) =>
    {
        if (Done(roster, operation) is { } done)
            return (roster, Find(roster, done.ReplacementId ?? throw new InvalidOperationException("Operation is not a replacement")));
        var old = Additional(roster, selected);
        var seat = old.LicensedSeat ?? old.ReservedSeat ?? throw new InvalidOperationException("المنشأة لا تشغل مقعدًا / The company holds no seat");
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length is < 2 or > 100) throw new ArgumentException("Enter a new company name");
        if (string.IsNullOrWhiteSpace(backupFile) || backupSha256.Length != 64 || !backupSha256.All(Uri.IsHexDigit))
            throw new ArgumentException("A verified backup is required before replacement");
        if (!ReplacementAllowed(roster, seat, status))
            throw new InvalidOperationException("استُخدم استبدال هذا المقعد في الترخيص الحالي أو لا يغطيه الترخيص / This seat cannot be replaced under the current license");
        var slot = NextSlot(roster);
        var created = new CompanyProfile(Guid.NewGuid(), slot, name.Trim(),
            string.IsNullOrWhiteSpace(activity) ? "Unspecified" : activity.Trim(), Initialized: false,
            OperatingSeat: seat == slot ? null : seat);
        var record = new CompanyLifecycleEvent(operation, old.Id, created.Id, seat, actor, Reason(reason),
            backupFile, backupSha256.ToUpperInvariant(), DateTime.UtcNow, "Replace", status.License?.LicenseId);
        roster = Put(Put(roster, old with { Archived = true, OperatingSeat = null, ReservedSeat = null }), created);
        return (roster with { History = [.. roster.History ?? [], record] }, created);
    });

    /// <summary>
    /// Brings an archived company back on its reserved seat, or on the lowest free seat, when the
    /// licence can add a company there.
    /// </summary>
    public CompanyProfile Reactivate(Guid selected, LicenseValidationResult status, Guid actor, string reason, Guid operation) => Change((roster, _) =>
    {
        if (Done(roster, operation) is not null) return (roster, Find(roster, selected));
        var profile = Additional(roster, selected);
        if (!profile.Archived) throw new InvalidOperationException("Company is not archived");
        var seat = profile.ReservedSeat ?? FreeSeat(roster);
        if (Held(roster, profile.Id).Contains(seat) || !CompanyLicenseService.CanCreate(status, seat))
            throw new InvalidOperationException("الترخيص لا يغطي مقعدًا لهذه المنشأة / The license has no seat for this company");
        profile = profile with { Archived = false, ReservedSeat = null, OperatingSeat = seat == profile.Slot ? null : seat };
        var record = new CompanyLifecycleEvent(operation, profile.Id, null, seat, actor, Reason(reason), "", "",
            DateTime.UtcNow, "Reactivate", status.License?.LicenseId);
        roster = Put(roster, profile);
        return (roster with { History = [.. roster.History ?? [], record] }, profile);
    });

    private static bool ReplacementAllowed(CompanyRoster roster, int seat, LicenseValidationResult status) =>
        CompanyLicenseService.CanCreate(status, seat) && status.License is { } license &&
        !(roster.History ?? []).Any(x => x.Action == "Replace" && x.Seat == seat && x.LicenseId == license.LicenseId);

    private static CompanyLifecycleEvent? Done(CompanyRoster roster, Guid operation) =>
        (roster.History ?? []).SingleOrDefault(x => x.OperationId == operation);

    private static string Reason(string reason) =>
        reason?.Trim() is { Length: >= 5 and <= 500 } text && !text.Any(char.IsControl)
            ? text : throw new ArgumentException("اكتب سببًا واضحًا في سطر واحد / Enter a clear single-line reason");

    private static CompanyProfile Find(CompanyRoster roster, Guid id) =>
        roster.Companies.SingleOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("المنشأة غير موجودة / Company not found");

    private static CompanyProfile Additional(CompanyRoster roster, Guid id)
    {
        var profile = Find(roster, id);
        return profile.Slot > 1 ? profile : throw new InvalidOperationException("الرئيسية لا تؤرشف ولا تستبدل / The primary company cannot be archived or replaced");
    }

    private static CompanyRoster Put(CompanyRoster roster, CompanyProfile profile) =>
        roster with { Companies = roster.Companies.Where(x => x.Id != profile.Id).Append(profile).OrderBy(x => x.Slot).ToList() };

    /// <summary>Seats held by companies other than the one given: active seats and reserved ones.</summary>
    private static HashSet<int> Held(CompanyRoster roster, Guid except) =>
        roster.Companies.Where(x => x.Id != except).Select(x => x.LicensedSeat ?? x.ReservedSeat).OfType<int>().ToHashSet();

    private static int FreeSeat(CompanyRoster roster)
    {
        var held = Held(roster, Guid.Empty);
        return Enumerable.Range(2, MaxSlot - 1).FirstOrDefault(x => !held.Contains(x)) is var seat and > 0
            ? seat : throw new InvalidOperationException("لا مقعد متاح لمنشأة جديدة / No free company seat");
    }

    private static int NextSlot(CompanyRoster roster)
    {
        var used = roster.Companies.Select(x => x.Slot).ToHashSet();
        return Enumerable.Range(2, MaxSlot - 1).FirstOrDefault(x => !used.Contains(x)) is var slot and > 0
            ? slot : throw new InvalidOperationException("بلغ عدد المنشآت الحد الأقصى / The company list is full");
    }

    /// <summary>
    /// The identity the primary carries until EnsurePrimary stores the database's own: derived
    /// from the installation folder, so it reads the same on every call.
    /// </summary>
    private CompanyRoster Provisional()
    {
        var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("SELVOBEX.company.primary:" + InstallationRoot.ToUpperInvariant())).AsSpan(0, 16));
        var initialized = File.Exists(Path.Combine(InstallationRoot, "data", "smcopos.db"));
        return new(Schema, [new CompanyProfile(id, 1, "المنشأة الرئيسية / Main company", "Unspecified", initialized)], []);
    }

    private CompanyRoster Load()
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return Provisional();
            CompanyRoster? roster;
            try { roster = JsonSerializer.Deserialize<CompanyRoster>(File.ReadAllBytes(FilePath), Json); }
            catch (JsonException exception) { throw new InvalidDataException("Company catalog is damaged", exception); }
            return Check(roster);
        }
    }

    /// <summary>
    /// A roster is used only whole and consistent: unique identities and slots within 1 to 50,
    /// one primary, and no seat held twice.
    /// </summary>
    private static CompanyRoster Check(CompanyRoster? roster)
    {
        if (roster?.Companies is not { } companies || companies.Any(x => x is null || x.Id == Guid.Empty ||
                x.Slot is < 1 or > MaxSlot || x.Name is null || x.Activity is null) ||
            companies.Select(x => x.Id).Distinct().Count() != companies.Count ||
            companies.Select(x => x.Slot).Distinct().Count() != companies.Count ||
            companies.Count(x => x.Slot == 1) != 1)
            throw new InvalidDataException("Company catalog is damaged");
        var seats = companies.Select(x => x.LicensedSeat ?? x.ReservedSeat).OfType<int>().ToList();
        if (seats.Distinct().Count() != seats.Count || seats.Any(x => x is < 1 or > MaxSlot))
            throw new InvalidDataException("Company catalog is damaged");
        return roster with { Companies = companies.OrderBy(x => x.Slot).ToList() };
    }

    private T Change<T>(Func<CompanyRoster, bool, (CompanyRoster Roster, T Result)> change)
    {
        lock (Gate)
        {
            var stored = File.Exists(FilePath);
            var before = Load();
            var (after, result) = change(before, stored);
            if (!ReferenceEquals(after, before) || !stored) Save(Check(after) with { Schema = Schema });
            return result;
        }
    }

    private void Save(CompanyRoster roster)
    {
        Directory.CreateDirectory(MetadataRoot);
        // A unique temporary file moved over the roster, so a reader never sees half a file.
        var temp = FilePath + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(roster, Json));
            File.Move(temp, FilePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
