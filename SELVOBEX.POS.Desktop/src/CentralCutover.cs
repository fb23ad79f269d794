/*
 * Checks that an existing local database may be switched to a connected cashier, then archives it.
 * With no database file it returns null and no backup is made. Otherwise the signed-in user must
 * hold settings.manage and no shift may be open, both checked over a read-only SQLite connection.
 * The archive is then created on a worker thread and its result is returned.
 */
using System;
using System.IO;
using SELVOBEX.POS.Application.Abstractions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Stores;
using Microsoft.Data.Sqlite;
namespace SELVOBEX.POS.Desktop;
internal static class CentralCutover
{
    internal static async System.Threading.Tasks.Task<string?> PrepareExistingLocalAsync()
    {
        var path=AppPaths.Database(AppPaths.Root);if(!File.Exists(path))return null;
        // A local database with nobody signed in cannot be switched.
        var userId=AppServices.Get<ICurrentUser>().UserId??throw new UnauthorizedAccessException("Sign in before switching an existing company");
        // Read-only mode keeps these checks from writing to the database before it is archived.
        var options=new DbContextOptionsBuilder<PosDbContext>().UseSqlite(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString()).Options;
        await using(var db=new PosDbContext(options,null))
        {
            if(!(await new UserStore(db).GetPermissionCodesAsync(userId)).Contains("settings.manage"))throw new UnauthorizedAccessException("Settings permission required");
            // Any open shift stops the switch, so no shift is left open in the archived data.
            if(await db.CashShifts.AsNoTracking().AnyAsync(x=>x.Status==ShiftStatus.Open))throw new InvalidOperationException("أقفل جميع مناوبات هذا الجهاز قبل تحويله إلى كاشير مرتبط. تبقى فواتيره السابقة محفوظة. / Close all local shifts before switching this device to a connected cashier; earlier invoices stay saved.");
        }
        var folder=Path.Combine(AppPaths.Root,"before-central-connection");
        return await System.Threading.Tasks.Task.Run(()=>BackupManager.CreateArchive(folder,null,true));
    }
}
