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

}
