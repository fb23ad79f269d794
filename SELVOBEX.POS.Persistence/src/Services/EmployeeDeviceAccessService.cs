/*
 * Reads an employee's device-access policy, which is stored as JSON in the app settings table, but
 * only after checking that the caller is the given actor, that the operation source is not remote,
 * and that the actor holds three permissions. PolicyAsync is static and does no authorization
 * itself. It returns null when employee accounts are off, when no setting exists, or when the
 * stored policy is disabled. ReadAsync turns that null into a disabled policy with no devices.
 */
using System.Text.Json;
using Finance = SELVOBEX.POS.Application.Finance;
using Application = SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Finance;
using Microsoft.EntityFrameworkCore;
namespace SELVOBEX.POS.Persistence.Services;
public sealed partial class EmployeeDeviceAccessService(PosDbContext db, Application.Abstractions.ICurrentUser current) : IEmployeeDeviceAccessService
{
    private PosDbContext db = db; private Application.Abstractions.ICurrentUser current = current;
    internal const string Prefix = "Finance.EmployeeDevices.";
    public async Task<EmployeeDeviceAccess> ReadAsync(Guid employee, Guid actor, CancellationToken ct = default)
    {
        await AuthorizeAsync(actor, ct);
        return await PolicyAsync(db, employee, ct) ?? new(false, Array.Empty<Guid>());
    }
    private async Task AuthorizeAsync(Guid actor, CancellationToken ct)
    {
        // A null OperationSource passes this check; the call is rejected only when Remote is true.
        if(current.UserId != actor || db.OperationSource is { Remote: true }) throw new UnauthorizedAccessException("إدارة أجهزة الموظف من الرئيسي فقط / Employee devices are managed on the primary");
        // The permissions are required one after another, so the actor must hold all three.
        foreach(var permission in new[]{"users.manage","accounts.employee.manage","accounts.manage"}) await PermissionQueries.RequirePermissionAsync(db, actor, permission, ct);
    }
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, and the key is the prefix
    /// followed by those digits.
    /// </summary>
    internal static string Key(Guid employee) => Prefix + employee.ToString("N");
    internal static async Task<Finance.EmployeeDeviceAccess?> PolicyAsync(PosDbContext db, Guid employee, CancellationToken ct)
    {
        if(!await EmployeeAccountAccess.EnabledAsync(db,ct)) return null;
        var json = await db.AppSettings.AsNoTracking().Where(x => x.Key == Key(employee)).Select(x => x.Value).SingleOrDefaultAsync(ct);
        if(json is null) return null;
        // A setting whose JSON is the literal null throws here instead of being treated like a
        // missing setting.
        var policy = JsonSerializer.Deserialize<Finance.EmployeeDeviceAccess>(json) ?? throw new InvalidOperationException("إعداد أجهزة الموظف غير صالح / Invalid employee devices policy");
        return policy.Enabled ? policy : null;
    }

    /// <summary>
    /// Stores the policy as JSON under the employee's key. The employee must be an active user and
    /// every listed terminal an active cashier terminal; the list is kept without repeats. Saving a
    /// disabled policy keeps the row, so PolicyAsync reads it back as no policy.
    /// </summary>
    public async Task SaveAsync(Guid employee, EmployeeDeviceAccess access, Guid actor, CancellationToken ct = default)
    {
        await AuthorizeAsync(actor, ct);
        if(!await db.Users.AnyAsync(x => x.Id == employee && x.IsActive && !x.IsDeleted, ct)) throw new InvalidOperationException("اختر مستخدمًا فعالًا / Select an active user");
        var terminals = (access.TerminalIds ?? Array.Empty<Guid>()).Distinct().ToArray();
        if(access.Enabled && terminals.Length == 0) throw new ArgumentException("اختر جهازًا واحدًا على الأقل / Select at least one device");
        if(await db.CashierTerminals.CountAsync(x => terminals.Contains(x.Id) && x.IsActive, ct) != terminals.Length) throw new InvalidOperationException("أحد الأجهزة غير متاح / One of the devices is unavailable");
        var key = Key(employee);
        var row = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == key, ct);
        if(row is null) { row = new SELVOBEX.POS.Domain.Settings.AppSetting { Key = key, CreatedById = actor }; db.AppSettings.Add(row); }
        row.Value = JsonSerializer.Serialize(new Finance.EmployeeDeviceAccess(access.Enabled, terminals));
        row.UpdatedById = actor;
        await db.SaveChangesAsync(ct);
    }
}
