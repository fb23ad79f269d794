/*
 * Moves a point-of-sale install into live tax reporting under admin control, and runs each
 * mutating entry point inside a database-wide gate. Seller data is first copied from the
 * registered unit into key-value settings rows. Activation then checks that the stored name and
 * VAT still match that unit before it writes the environment, the unit id and the Phase2 mode.
 * Once Phase2 is stored, seller sync and activation both refuse to run. After that, only a
 * replacement by a unit with the same VAT can repoint the unit id, and each replacement leaves a
 * transition row that the retired-document count relies on.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Phase-2 activation: copies the ZATCA-registered unit's company data into the app's
/// company settings and switches the device to Phase-2 fiscal mode.
/// </summary>
public sealed class FiscalActivationService(
    PosDbContext db, ILicenseService licenses, IFiscalUnitSource units)
{
    /// <summary>
    /// Injected collaborators are held for the instance's lifetime. The unit source hands out a
    /// unit per call, and each method disposes that unit when it returns.
    /// </summary>
    private readonly PosDbContext _db = db;
    private readonly ILicenseService _licenses = licenses;
    private readonly IFiscalUnitSource _units = units;

    /// <summary>
    /// Compared with the caller's trimmed text using ordinal string equality, so any change in
    /// wording or diacritics makes production activation fail.
    /// </summary>
    public const string ProductionConfirmation = "أؤكد أن فواتير الربط الفعلي رسمية ونهائية";

    /// <summary>Current fiscal mode; "Disabled" when none is stored.</summary>
    public async Task<string> CurrentModeAsync(CancellationToken ct = default) =>
        await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode")
            .Select(x => x.Value)
            .SingleOrDefaultAsync(ct) ?? "Disabled";

    /// <summary>Pull the bound unit's seller data into the company settings.</summary>
    public async Task SyncCompanyFromUnitAsync(string environment, Guid userId,
        CancellationToken ct = default)
    {
        // The gate is looked up from the connection's data source and held for the whole core
        // method. Release sits in finally, so a throw inside the core still frees the gate, while
        // a cancelled wait throws before try and never takes it.
        var gate = CentralDatabaseGate.For(_db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try { await SyncCompanyFromUnitCoreAsync(environment, userId, ct); }
        finally { gate.Release(); }
    }

    private async Task SyncCompanyFromUnitCoreAsync(string environment, Guid userId,
        CancellationToken ct = default)
    {
        // The permission query runs first, so a non-admin gets UnauthorizedAccessException before
        // any setting or unit is read.
        await RequireAdminAsync(userId, ct);
        // After activation the company data must not be silently overwritten.
        if (await CurrentModeAsync(ct) == "Phase2")
            throw new InvalidOperationException(
                "بيانات المنشأة ثابتة بعد تفعيل الربط؛ للتعديل تواصل مع الدعم / Seller data is fixed after activation; contact support");
        // The unit stays open until the method returns, after WriteAsync has consumed its seller
        // values.
        using var unit = _units.Open(environment);
        var s = unit.Seller;
        // Identifier repeats the commercial registration under a fixed CRN scheme. Address keeps
        // only non-empty parts, so Street "A", District "", City "B" gives "A، B".
        var values = new Dictionary<string, string>
        {
            ["Company.Name"] = s.LegalName,
            ["Company.TaxNumber"] = s.Vat,
            ["Company.Street"] = s.Street,
            ["Company.District"] = s.District,
            ["Company.City"] = s.City,
            ["Company.Building"] = s.Building,
            ["Company.PostalCode"] = s.PostalCode,
            ["Company.CommercialRegistration"] = s.CommercialRegistration,
            ["Company.IdentifierScheme"] = "CRN",
            ["Company.Identifier"] = s.CommercialRegistration,
            ["Company.Address"] = string.Join("، ",
                new[] { s.Street, s.District, s.City }.Where(x => x.Length > 0)),
        };
        // All eleven keys are upserted in one transaction, so a half-copied company record is
        // never committed.
        await WriteAsync(values, userId, ct);
    }

    /// <summary>Explicit Phase-2 switch-over: environment, unit and mode.</summary>
    public async Task ActivateAsync(string environment, string? confirmation, Guid userId,
        CancellationToken ct = default)
    {
        var gate = CentralDatabaseGate.For(_db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try { await ActivateCoreAsync(environment, confirmation, userId, ct); }
        finally { gate.Release(); }
    }

    private async Task ActivateCoreAsync(string environment, string? confirmation, Guid userId,
        CancellationToken ct = default)
    {
        await RequireAdminAsync(userId, ct);
        // The licence check runs before the environment argument is validated, so an unlicensed
        // caller fails here even with a bad environment.
        LicenseAccess.Require(_licenses, true);
        // Only the exact lowercase strings pass; "Production", an empty string or null all throw.
        if (environment is not ("simulation" or "production"))
            throw new ArgumentException("اختر بيئة الربط / Choose the linking environment");
        if (environment == "production")
        {
            // Production needs the owner's production licence and a deliberate typed confirmation.
            if (!_units.ProductionIssuingAllowed())
                throw new InvalidOperationException(
                    "الربط الفعلي يحتاج ترخيص «ضريبة • ربط فعلي» ساريًا من المالك / Production needs a valid owner production license");
            // A null confirmation stays null and fails. Outer spaces are trimmed, but the inner
            // text must match the constant exactly.
            if (confirmation?.Trim() != ProductionConfirmation)
                throw new ArgumentException("اكتب عبارة التأكيد كما هي / Type the confirmation exactly");
        }
        // Checked after the argument checks, so a repeated call with bad input reports the input
        // error first.
        if (await CurrentModeAsync(ct) == "Phase2")
            throw new InvalidOperationException("المرحلة الثانية مفعلة على هذا الجهاز / Phase 2 is already active");
        using var unit = _units.Open(environment);
        // A missing key yields null here, which differs from a non-null unit value, so activation
        // fails until the seller sync has stored matching name and VAT.
        var persisted = await _db.AppSettings.AsNoTracking().ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        if (persisted.GetValueOrDefault("Company.TaxNumber") != unit.Seller.Vat
            || persisted.GetValueOrDefault("Company.Name") != unit.Seller.LegalName)
        {
            throw new InvalidOperationException(
                "بيانات المنشأة لا تطابق الوحدة المعتمدة؛ انقل بيانات الوحدة إلى صفحة المنشأة أولًا / Company data differs from the linked unit; copy the unit data first");
        }
        // Mode is written in the same transaction as the environment and unit id, so a stored
        // Phase2 always comes with both of them.
        await WriteAsync(new Dictionary<string, string>
        {
            ["Fiscal.Environment"] = environment,
            ["Fiscal.UnitId"] = unit.UnitId,
            ["Fiscal.Mode"] = "Phase2",
        }, userId, ct);
    }

    /// <summary>
    /// Moves an active Phase-2 install to a different unit of the same company: records a
    /// <see cref="FiscalUnitTransition"/> row and repoints <c>Fiscal.UnitId</c>. It does not
    /// cancel the old unit's pending documents.
    /// </summary>
    public async Task ReplaceUnitAsync(string reason, Guid userId, CancellationToken ct = default)
    {
        var gate = CentralDatabaseGate.For(_db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try { await ReplaceUnitCoreAsync(reason, userId, ct); }
        finally { gate.Release(); }
    }

    private async Task ReplaceUnitCoreAsync(string reason, Guid userId, CancellationToken ct = default)
    {
        await RequireAdminAsync(userId, ct);
        // Trimming happens before the length test, so "ab   " fails at 2 characters; 300 trimmed
        // characters pass and 301 fail. The trimmed text is what gets stored.
        if (reason.Trim().Length is < 5 or > 300)
            throw new ArgumentException("اكتب سبب تغيير الجهاز / Write the reason for the device change");
        var persisted = await _db.AppSettings.AsNoTracking().ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        if (persisted.GetValueOrDefault("Fiscal.Mode") != "Phase2")
            throw new InvalidOperationException(
                "المرحلة الثانية غير مفعلة؛ استخدم التفعيل العادي / Phase 2 is not active; use the normal activation");
        // A missing environment falls back to simulation and a missing unit id to an empty string,
        // and the same-unit check below compares against these values.
        var environment = persisted.GetValueOrDefault("Fiscal.Environment") ?? "simulation";
        var current = persisted.GetValueOrDefault("Fiscal.UnitId") ?? "";
        using var unit = _units.Open(environment);
        if (unit.UnitId == current)
            throw new InvalidOperationException(
                "الوحدة المفعلة موجودة على هذا الجهاز؛ لا حاجة لتغيير الوحدة / The active unit is on this device");
        // Identity guard: the new unit must belong to the same company. A different VAT
        // would switch invoices onto another taxpayer's number.
        if (unit.Seller.Vat != persisted.GetValueOrDefault("Company.TaxNumber"))
            throw new InvalidOperationException(
                "الوحدة الجديدة لرقم ضريبي مختلف / The new unit has a different VAT number");
        // Rejects the move if the current unit has already been retired once or the new unit has
        // already been a target, so each unit leaves at most once and arrives at most once.
        if (await _db.FiscalUnitTransitions.AnyAsync(x => x.FromUnitId == current || x.ToUnitId == unit.UnitId, ct))
            throw new InvalidOperationException("سُجّل انتقال لهذه الوحدة من قبل / A transition already exists for this unit");
        // One explicit transaction spans both saves, so the transition row and the repointed
        // Fiscal.UnitId commit or roll back together.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            _db.FiscalUnitTransitions.Add(new FiscalUnitTransition
            {
                FromUnitId = current, ToUnitId = unit.UnitId,
                Environment = environment, Reason = reason.Trim(), UserId = userId,
                CreatedAtUtc = DateTime.UtcNow,
            });
            await _db.SaveChangesAsync(ct);
            // SingleAsync throws if the Fiscal.UnitId row is absent, which lands in the catch and
            // undoes the transition insert already saved.
            var row = await _db.AppSettings.SingleAsync(x => x.Key == "Fiscal.UnitId", ct);
            row.Value = unit.UnitId;
            row.UpdatedById = userId;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            // Clearing the tracker drops the added transition and the edited setting, so a later
            // SaveChanges on this context does not resubmit them.
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// How many documents are still unreported on units retired by <see cref="ReplaceUnitAsync"/>.
    /// </summary>
    public async Task<int> RetiredUnreportedAsync(CancellationToken ct = default)
    {
        var currentRow = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.UnitId").Select(x => x.Value).SingleOrDefaultAsync(ct);
        // With no stored unit id, the comparison uses an empty string, so documents of every
        // retired unit are counted.
        var current = currentRow ?? "";
        // Left as a query rather than a list, so EF Core turns Contains into a subquery inside the
        // single COUNT. Documents that are reported, cleared or phase-one archives are excluded.
        var retired = _db.FiscalUnitTransitions.Select(x => x.FromUnitId);
        // If the company is ever moved back to a unit it replaced, those documents belong
        // to it again and are not counted.
        return await _db.FiscalDocuments.CountAsync(x =>
            retired.Contains(x.EgsId) && x.EgsId != current
            && x.State != FiscalSubmissionState.PhaseOneArchived
            && x.State != FiscalSubmissionState.Reported
            && x.State != FiscalSubmissionState.Cleared, ct);
    }

    /// <summary>
    /// Loads the existing rows for the given keys in one query, adds the missing ones, and updates
    /// Value and UpdatedById on all of them. A single SaveChanges inside a transaction makes the
    /// batch all-or-nothing.
    /// </summary>
    private async Task WriteAsync(IReadOnlyDictionary<string, string> values, Guid userId, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var rows = await _db.AppSettings.Where(x => values.Keys.Contains(x.Key)).ToDictionaryAsync(x => x.Key, ct);
            foreach (var (key, value) in values)
            {
                if (!rows.TryGetValue(key, out var row))
                {
                    // CreatedById is set only on insert, so an existing row keeps its original
                    // creator.
                    row = new AppSetting { Key = key, CreatedById = userId };
                    _db.AppSettings.Add(row);
                }
                // Audit attribution.
                row.Value = value; row.UpdatedById = userId;
            }
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(CancellationToken.None); _db.ChangeTracker.Clear(); throw; }
    }

    private async Task RequireAdminAsync(Guid userId, CancellationToken ct)
    {
        // Every mutating path calls this first while holding the gate; the settings.manage
        // permission is what makes a user an admin here.
        if (!await PermissionQueries.HasPermissionAsync(_db, userId, "settings.manage", ct))
            throw new UnauthorizedAccessException("صلاحية المدير مطلوبة / Admin permission required");
    }
}
