/*
 * Lists what must hold before employee accounts are switched on, and switches them. Every active
 * user allowed to sell needs a binding; every bound drawer needs a verified opening; every binding
 * must still match its account types; and no shift may be open while the switch changes. Turning
 * the feature on is refused while any requirement fails; turning it off always passes once no
 * shift is open.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class EmployeeAccountSetupService
{
    /// <summary>
    /// Value stored as the text "true" or "false" in AppSettings.
    /// </summary>
    private const string EnabledKey = "Finance.EmployeeAccounts.Enabled";

    /// <summary>
    /// Yields rows in a fixed order: one binding row per active user who may sell, then an accounts
    /// row and a cash-verified row per binding, then a single shifts-closed row. A list with no
    /// bindings still ends with the shifts row.
    /// </summary>
    private async Task<IReadOnlyList<EmployeeAccountRequirement>> ReadinessCoreAsync(CancellationToken ct)
    {
        var result = new List<EmployeeAccountRequirement>();
        var bindings = await _db.EmployeeAccountBindings.AsNoTracking().ToListAsync(ct);
        var bound = bindings.Select(b => b.UserId).ToHashSet();
        var sellers = await _db.Users.AsNoTracking().Where(u => u.IsActive && !u.IsDeleted)
            .OrderBy(u => u.DisplayName).Select(u => new { u.Id, u.DisplayName }).ToListAsync(ct);
        foreach (var user in sellers)
        {
            // Users without sales.create need no binding and get no row.
            if (!await PermissionQueries.HasPermissionAsync(_db, user.Id, "sales.create", ct)) continue;
            result.Add(new EmployeeAccountRequirement("binding",
                bound.Contains(user.Id)
                    ? $"{user.DisplayName}: الحسابات مربوطة / accounts assigned"
                    : $"{user.DisplayName}: اربط صندوقًا وحساب شبكة للمستخدم / assign a drawer and a card account",
                bound.Contains(user.Id), user.Id));
        }

        // Drawer account ids with a verified opening; a binding passes when its CashAccountId is
        // among them.
        var verified = (await VerifiedDrawersAsync(ct)).ToHashSet();
        foreach (var binding in bindings)
        {
            var valid = true;
            // Only InvalidOperationException marks the binding invalid; any other exception ends
            // the whole readiness check.
            try { await EmployeeAccountAccess.ValidateAsync(_db, binding, ct); }
            catch (InvalidOperationException) { valid = false; }
            result.Add(new EmployeeAccountRequirement("accounts",
                valid ? "أنواع الحسابات المربوطة صحيحة / assigned account types are valid"
                      : "الحسابات المربوطة لا تطابق أنواعها المطلوبة / assigned accounts do not match their required types",
                valid, binding.UserId, binding.CashAccountId));
            result.Add(new EmployeeAccountRequirement("cash-verified",
                verified.Contains(binding.CashAccountId)
                    ? "رصيد الصندوق معتمد / drawer balance verified"
                    : "اعتمد رصيد الصندوق قبل التفعيل / verify the drawer balance before enabling",
                verified.Contains(binding.CashAccountId), binding.UserId, binding.CashAccountId));
        }

        // Counts open shifts rather than testing for one, so the message can show how many must be
        // closed.
        var openShifts = await _db.CashShifts.AsNoTracking().CountAsync(s => s.Status == CashShiftStatus.Open, ct);
        result.Add(new EmployeeAccountRequirement("shifts-closed",
            openShifts == 0 ? "لا مناوبات مفتوحة / no open shifts" : $"أقفل المناوبات المفتوحة ({openShifts}) / close the open shifts ({openShifts})",
            openShifts == 0));
        return result;
    }

    /// <summary>
    /// The shifts rule blocks both directions; enabling also needs every row satisfied. Readiness
    /// is read once, before the atomic write.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled, Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        var requirements = await ReadinessCoreAsync(ct);
        if (requirements.Any(r => r.Code == "shifts-closed" && !r.Satisfied))
            throw new InvalidOperationException("أقفل المناوبات المفتوحة قبل تغيير وضع حسابات الموظفين / Close open shifts before switching employee accounts");
        if (enabled && requirements.Any(r => !r.Satisfied))
            throw new InvalidOperationException("أكمل متطلبات حسابات الموظفين قبل التفعيل / Complete the employee account requirements before enabling");
        await AtomicAsync(async () =>
        {
            var setting = await _db.AppSettings.SingleOrDefaultAsync(s => s.Key == EnabledKey, ct);
            // Creates the setting on first use; later calls update the existing row.
            if (setting is null) { setting = new AppSetting { Key = EnabledKey, CreatedById = actor }; _db.AppSettings.Add(setting); }
            setting.Value = enabled ? "true" : "false";
            setting.UpdatedById = actor;
            return true;
        }, ct);
    }
}
