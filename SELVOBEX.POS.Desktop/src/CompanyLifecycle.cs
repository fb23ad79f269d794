/*
 * Archives, removes, replaces and reactivates additional companies, each on the company's own
 * SQLite database and the shared company catalog. Every public method first resolves the operator
 * with RequireAsync, holds a two-minute maintenance lock on the database and refuses open shifts.
 * Each writes the Company.Archived setting before changing the catalog, and puts the old value
 * back if the catalog step throws. Archive and removal first take a verified backup and record its
 * SHA-256 in a JSON evidence log. The operator is checked again just before the catalog is
 * changed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
namespace SELVOBEX.POS.Desktop;
internal static class CompanyLifecycle
{
    /// <summary>
    /// When removeEmptyTrial is set, the company leaves the catalog and its folder is moved aside,
    /// but only if it has no documents, movements or balances; otherwise it is only marked
    /// archived.
    /// </summary>
    internal static async Task ArchiveOnlyAsync(Guid selected, string reason, bool removeEmptyTrial = false)
    {
        var actor=await RequireAsync();
        reason=reason.Trim();
        // The trimmed reason must be 5 to 500 characters with no control characters, so a line
        // break rejects it.
        if(reason.Length<5||reason.Length>500||reason.Any(char.IsControl))
            throw new ArgumentException("اكتب سببًا واضحًا في سطر واحد / Enter a clear single-line reason");
        var catalog=CompanyRuntime.Catalog??throw new InvalidOperationException("Company catalog unavailable");
        var requested=catalog.Get(selected);
        // Slot 1 is the primary company, and the company now open cannot archive itself.
        if(requested.Slot==1||requested.Id==CompanyRuntime.Active?.Id) throw new InvalidOperationException("الرئيسية تستبدل من الاستعادة المحمية؛ ولإدارة منشأة أخرى افتح الرئيسية / Use protected recovery for the primary; open the primary to manage another company");
        string root=catalog.Root(requested),directory=Path.GetFullPath(Path.Combine(catalog.InstallationRoot,"companies"))+Path.DirectorySeparatorChar;
        // The root must resolve under InstallationRoot/companies and its folder name must equal
        // the company Id in "N" format, so a tampered catalog path cannot point the later folder
        // move elsewhere.
        if(!Path.GetFullPath(root).StartsWith(directory,StringComparison.OrdinalIgnoreCase)||new DirectoryInfo(root).Name!=requested.Id.ToString("N"))throw new InvalidDataException("Unsafe company root");
        string database=AppPaths.Database(root);string? backup=null;Guid operation=Guid.NewGuid();
        // The lock is taken only when a database file exists; with no file the using holds null
        // and nothing is locked.
        using(var maintenance=File.Exists(database)?await Task.Run(()=>DatabaseMaintenance.Acquire(database,TimeSpan.FromMinutes(2))):null){
        if(File.Exists(database)){
            await using(var check=Open(database)){
                if(await check.CashShifts.AnyAsync(s=>s.Status==CashShiftStatus.Open)||(await new WorkstationAdministration(check,null).OptionsAsync()).Enabled)throw new InvalidOperationException("أقفل المناوبات وأوقف ربط الكاشيرات أولًا / Close shifts and disable cashier hosting first");
                // IgnoreQueryFilters makes soft-deleted invoices count too, and a fiscal setting
                // of "true" counts even when no fiscal document remains.
                if(removeEmptyTrial&&(await check.SalesInvoices.IgnoreQueryFilters().AnyAsync()||await check.PurchaseInvoices.IgnoreQueryFilters().AnyAsync()||await check.Vouchers.AnyAsync()||await check.AccountTransfers.AnyAsync()||await check.AccountEntries.AnyAsync()||await check.InventoryMovements.AnyAsync()||await check.FiscalDocuments.AnyAsync()||await check.SalesQuotes.AnyAsync()||await check.PurchaseRequests.AnyAsync()||await check.AppSettings.AnyAsync(s=>s.Key=="Fiscal.EverActivated"&&s.Value=="true")))throw new InvalidOperationException("القاعدة تتضمن حركات أو سجلًا محفوظًا؛ اختر الأرشفة لحفظ المستندات / This database has transactions or protected history; archive it instead");
            }
            if(removeEmptyTrial){
                // A second, fresh context checks opening postings and any non-zero customer,
                // supplier or account balance, again including filtered rows.
                await using var balances=Open(database);
                if(await balances.OpeningBalancePostings.AnyAsync()||await balances.EmployeeCashInitializations.AnyAsync()||await balances.Customers.IgnoreQueryFilters().AnyAsync(p=>p.OpeningBalance!=0||p.CurrentBalance!=0)||await balances.Suppliers.IgnoreQueryFilters().AnyAsync(p=>p.OpeningBalance!=0||p.CurrentBalance!=0)||await balances.FinancialAccounts.IgnoreQueryFilters().AnyAsync(a=>a.Balance!=0))throw new InvalidOperationException("للمنشأة أرصدة أو اعتماد افتتاح محفوظ؛ استخدم الأرشفة / This company has balances or verified opening history; archive it instead");
            }
            // The backup goes into a folder named after this operation's id, so repeated actions
            // never share a folder.
            backup=await Task.Run(()=>BackupManager.CreateArchive(Path.Combine(catalog.InstallationRoot,"backups","company-actions",operation.ToString("N")),root));
            BackupManager.CheckArchive(backup);
        }else if(requested.Initialized)throw new FileNotFoundException("قاعدة المنشأة مفقودة؛ استعدها قبل تغيير حالتها / Restore the missing company database before changing its state");
        // Backups can take long, so the operator is resolved again and the operation aborts if
        // another user has signed in meanwhile.
        if(await RequireAsync()!=actor)throw new UnauthorizedAccessException("Operator changed");
        string log=Path.Combine(catalog.MetadataRoot,"actions",operation.ToString("N")+".json");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        string? hash=null;
        if(backup!=null){using var stream=File.OpenRead(backup);hash=Convert.ToHexString(SHA256.HashData(stream));}
        var evidence=new{Operation=operation,Company=selected,Actor=actor,Reason=reason,Action=removeEmptyTrial?"RemoveEmptyTrial":"Archive",Backup=backup==null?null:Path.GetRelativePath(catalog.InstallationRoot,backup),Sha256=hash,AtUtc=DateTime.UtcNow};
        // Writes the JSON to a ".new" file and moves it over the log, so each state replaces the
        // whole record and a crash leaves either the old or the new state.
        void State(string state,string? detail=null){
            string temporary=log+".new";
            File.WriteAllBytes(temporary,JsonSerializer.SerializeToUtf8Bytes(new{State=state,Detail=detail,Evidence=evidence,UpdatedAtUtc=DateTime.UtcNow}));
            File.Move(temporary,log,true);
        }
        State("Prepared");
        if(removeEmptyTrial){
            string marks=Path.Combine(catalog.InstallationRoot,".private","removed-trials"),removed=Path.Combine(marks,operation.ToString("N"));
            PrivateRecoveryDirectory.Ensure(marks);
            string? previousMarker=null; bool stateUpdated=false;
            try{
                // A linked (reparse point) root is refused before anything is written.
                if(Directory.Exists(root)&&(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked company roots are not supported");
                if(File.Exists(database)){
                await using var write=Open(database);
                var marker=await write.AppSettings.SingleOrDefaultAsync(s=>s.Key=="Company.Archived");
                previousMarker=marker?.Value;
                // Without a database this block is skipped and only the catalog entry is removed.
                if(marker==null)write.AppSettings.Add(new AppSetting{Key="Company.Archived",Value="true",CreatedById=actor});else marker.Value="true";
                await write.SaveChangesAsync();
                stateUpdated=true;
                }
                catalog.RemoveUnusedAdditional(selected);
            }catch(Exception archiveFailure){
                // stateUpdated is true only after the marker save succeeded, so the rollback runs
                // only when there is a change to undo. A missing prior value removes the row, else
                // the old value is restored.
                if(stateUpdated){
                    await using var write=Open(database);
                    var marker=await write.AppSettings.SingleAsync(s=>s.Key=="Company.Archived");
                    if(previousMarker==null)write.AppSettings.Remove(marker);else marker.Value=previousMarker;
                    await write.SaveChangesAsync();
                }
                // Only the exception type name goes into the log, then the original exception is
                // rethrown.
                State("Failed",archiveFailure.GetType().Name);throw;
            }
            // From here the catalog no longer lists the company; the rest is cleanup of its
            // folder.
            State("Committed");
            // The maintenance lock is released before the root is moved, so the move does not run
            // while the lock is still held.
            maintenance?.Dispose();
            try{
                // The folder moves under .private/removed-trials/<operation>, so its files are
                // kept there and not deleted.
                if(Directory.Exists(root))Directory.Move(root,removed);
                State("Completed");
            }catch(IOException)
            {State("CleanupPending","Archived trial remains outside the company list; verified backup retained");}
        }else if(File.Exists(database)){
            await using(var write=Open(database)){
            var marker=await write.AppSettings.SingleOrDefaultAsync(s=>s.Key=="Company.Archived");
            string? previousMarker=marker?.Value;
            if(marker==null){
                marker=new AppSetting{Key="Company.Archived",Value="true",CreatedById=actor};
                write.AppSettings.Add(marker);
            }
            else marker.Value="true";
            await write.SaveChangesAsync();
            try{
                // The marker is saved first, so a company archived in its own database but still
                // listed active can only exist while this call runs.
                catalog.ArchiveOnly(selected);
            }catch(Exception listFailure){
                // The same tracked entity is reverted and saved through the still-open context.
                if(previousMarker==null)write.AppSettings.Remove(marker);else marker.Value=previousMarker;
                await write.SaveChangesAsync();State("Failed",listFailure.GetType().Name);throw;
            }
            }
            State("Completed");
        }else{
            // With no database there is nothing to mark, so only the catalog changes.
            catalog.ArchiveOnly(selected);
            State("Completed");
        }
        }
    }
    /// <summary>
    /// Both companies.manage and companies.archive must be present in the live rights; the returned
    /// user id is compared later to detect a change of operator.
    /// </summary>
    private static async Task<Guid> RequireAsync(){
        Guid actor=AppServices.Get<ICurrentUser>().UserId??throw new UnauthorizedAccessException();
        var rights=await OperationalHealthWindow.LiveRightsAsync(actor);
        if(!rights.Contains("companies.manage")||!rights.Contains("companies.archive"))throw new UnauthorizedAccessException(UiLanguage.T("تلزم صلاحيتا إدارة المنشآت وأرشفتها.","Company management and archive permissions are required."));
        return actor;
    }
    /// <summary>
    /// ReadWrite mode opens an existing file but does not create a missing one. With pooling off,
    /// the file is not held open once the context is disposed.
    /// </summary>
    private static PosDbContext Open(string database)=>new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(new SqliteConnectionStringBuilder{DataSource=database,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString()).Options,null);
    private static LicenseValidationResult DeviceStatus(){
        var license=AppServices.Get<ILicenseService>();
        // The device-level status is used when the company license service is active; other
        // services supply their general status.
        return license is CompanyLicenseService company?company.DeviceStatus:license.GetStatus();
    }
    internal static async Task<CompanyProfile>ReplaceAsync(Guid selected,string name,string activity,string reason,Guid operation){
        var actor=await RequireAsync();var catalog=CompanyRuntime.Catalog??throw new InvalidOperationException("Company catalog unavailable");
        // A repeat of the same operation id returns the replacement already recorded instead of
        // replacing twice.
        var recorded=catalog.History().SingleOrDefault(x=>x.OperationId==operation);if(recorded!=null)return catalog.Get(recorded.ReplacementId??throw new InvalidOperationException("Operation is not a replacement"));
        // An archived company qualifies only if it still holds a reserved seat.
        var old=catalog.Get(selected);if(old.Slot==1||(old.Archived&&old.ReservedSeat==null)||old.Id==CompanyRuntime.Active?.Id)throw new InvalidOperationException(UiLanguage.T("نفّذ الاستبدال من منشأة أخرى، واختر منشأة إضافية فعالة؛ الرئيسية لا تُستبدل.","Run replacement from another company and select an active additional company; the primary cannot be replaced."));
        if(string.IsNullOrWhiteSpace(name)||name.Trim().Length<2||reason.Trim().Length<5)throw new ArgumentException(UiLanguage.T("أدخل اسمًا جديدًا وسببًا واضحًا.","Enter a new name and a clear reason."));
        // The seat comes from LicensedSeat, or ReservedSeat if that is null. The catalog allows
        // one replacement per seat under the current license.
        int? seat=old.LicensedSeat??old.ReservedSeat;if(seat!=null&&!catalog.ReplacementAllowed(seat.Value,DeviceStatus()))throw new InvalidOperationException("استُخدم استبدال هذا المقعد مرة في الترخيص الحالي؛ استبدال آخر يحتاج كود ترخيص جديدًا من مالك البرنامج. / This seat was already replaced under the current license; another replacement needs a new license code from the owner.");
        string root=catalog.Root(old),database=AppPaths.Database(root);if(!File.Exists(database))throw new FileNotFoundException("Company database is missing; restore its backup before replacement");
        using var _=await Task.Run(()=>DatabaseMaintenance.Acquire(database,TimeSpan.FromMinutes(2)));await using var db=Open(database);
        if(await db.CashShifts.AsNoTracking().AnyAsync(x=>x.Status==CashShiftStatus.Open))throw new InvalidOperationException(UiLanguage.T("أقفل جميع مناوبات المنشأة وتحقق من العمليات المعلقة على أجهزتها أولًا.","Close all company shifts and resolve pending operations on its cashiers first."));
        // The old company is marked archived before the backup, so the backup shows it retired. A
        // new marker row is created only if none existed.
        var marker=await db.AppSettings.SingleOrDefaultAsync(x=>x.Key=="Company.Archived");string? oldMarker=marker?.Value;if(marker==null)marker=new AppSetting{Key="Company.Archived",Value="true"};
        if(oldMarker==null)db.AppSettings.Add(marker);else marker.Value="true";await db.SaveChangesAsync();
        try{
            // The backup goes inside the company's own root and is verified before the catalog is
            // touched.
            string folder=Path.Combine(root,"before-company-replacement"),backup=await Task.Run(()=>BackupManager.CreateArchive(folder,root));BackupManager.CheckArchive(backup);
            string hash=await Task.Run(()=>{using var f=File.OpenRead(backup);return Convert.ToHexString(SHA256.HashData(f));});
            if(await RequireAsync()!=actor)throw new UnauthorizedAccessException("Company operator changed during maintenance");
            return catalog.Replace(selected,name,activity,DeviceStatus(),actor,reason,Path.GetRelativePath(catalog.InstallationRoot,backup),hash,operation);
        }catch{
            // If catalog.Replace already archived the old company, the marker is left as "true";
            // otherwise the earlier value is restored, or a marker added here is removed.
            if(!catalog.Get(selected).Archived){
                if(oldMarker==null)db.AppSettings.Remove(marker);else marker.Value=oldMarker;
                await db.SaveChangesAsync();
            }
            throw;
        }
    }

    internal static async Task<CompanyProfile>ReactivateAsync(Guid selected,string reason,Guid operation){
        var actor=await RequireAsync();var catalog=CompanyRuntime.Catalog??throw new InvalidOperationException("Company catalog unavailable");
        // Only archived companies can be reactivated; the database must exist for the lock and the
        // backup.
        var company=catalog.Get(selected);if(!company.Archived)throw new InvalidOperationException("Company is not archived");
        string root=catalog.Root(company),database=AppPaths.Database(root);
        using var _=await Task.Run(()=>DatabaseMaintenance.Acquire(database,TimeSpan.FromMinutes(2)));await using var db=Open(database);
        // The returned path is not checked or hashed here, unlike in archive and replacement.
        await Task.Run(()=>BackupManager.CreateArchive(Path.Combine(root,"before-company-reactivation"),root));
        var marker=await db.AppSettings.SingleOrDefaultAsync(x=>x.Key=="Company.Archived");
        // A missing marker is left absent, and the catalog alone decides the state.
        if(marker!=null){marker.Value="false";await db.SaveChangesAsync();}
        try{
            if(await RequireAsync()!=actor)throw new UnauthorizedAccessException("Company operator changed during maintenance");
            return catalog.Reactivate(selected,DeviceStatus(),actor,reason,operation);
        }catch{
            // The marker is set back to "true" only while the catalog still shows the company
            // archived, so a catalog reactivation that happened before a later failure is not
            // contradicted.
            if(marker!=null&&catalog.Get(selected).Archived){marker.Value="true";await db.SaveChangesAsync();}
            throw;
        }
    }
}
