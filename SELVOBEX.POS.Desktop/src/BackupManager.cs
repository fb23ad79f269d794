/*
 * Produces and restores company backups. Create copies the live SQLite file through the online
 * backup API. CreateArchive packs that copy with media, shared preferences and whitelisted device
 * preferences into a zip whose manifest records each entry's SHA-256 and size, and ValidateArchive
 * checks that manifest before any use. A restore has two phases: StageArchive or StageRestore
 * validate a backup and leave pending-restore.db plus pending-restore-* folders under Root, and
 * ApplyPendingRestore later moves them into place after archiving the current database.
 * EnsureFiscalHistoryPreserved runs in both phases, and the other members track the last backup
 * time, prune archives, decide when backups or reminders are due, and record test restores.
 */
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Root is read through AppPaths.Root on every access and never cached, so each member works under
/// whatever company folder AppPaths.Root returns at the moment it is called.
/// </summary>
internal static class BackupManager
{
    internal static string Root => AppPaths.Root;
    private static string Database => AppPaths.Database(Root);
    /// <summary>
    /// Set to true only at the very end of ApplyPendingRestore, after the database and attachments
    /// are in place; no member of this class resets it.
    /// </summary>
    internal static bool Restored { get; private set; }

    /// <summary>
    /// Reads the company id that a backup claims, without validating the backup. For a .zip it
    /// takes the string CompanyId from manifest.json, and a malformed GUID there throws. Any other
    /// file is opened as a read-only SQLite database and its Company.ProfileId setting is parsed in
    /// 32-digit "N" form. The method returns null when the value is absent or cannot be parsed, and
    /// HasBackupIdentity turns thrown errors into false.
    /// </summary>
    internal static Guid? IdentityHint(string file)
    {
        if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(file);
            var m = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("Missing backup manifest");
            // The manifest is capped at 4 MiB of uncompressed length, so an oversized manifest is
            // rejected before it is parsed into memory.
            if (m.Length > 4194304L) throw new InvalidDataException("Backup manifest exceeds limits");
            using var document = JsonDocument.Parse(m.Open());
            return document.RootElement.TryGetProperty("CompanyId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetGuid() : null;
        }
        // Pooling is off here and in every connection below, so disposing the connection really
        // closes the file and a caller can move or delete it afterwards.
        var b = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var c = new SqliteConnection(b.ToString()); c.Open();
        using var q = c.CreateCommand(); q.CommandText = "SELECT Value FROM AppSettings WHERE Key='Company.ProfileId'";
        return q.ExecuteScalar() is string t && Guid.TryParseExact(t, "N", out var i) ? i : null;
    }

    /// <summary>
    /// Returns null, taking no archive, when there is no database yet or when the recorded data
    /// version equals version and no migration is pending; otherwise it returns the new archive
    /// path. A missing marker file reads as null, which never equals version, so an existing
    /// database is always archived the first time.
    /// </summary>
    internal static string? PrepareUpgrade(string version, bool pendingMigration)
    {
        var markerPath = Path.Combine(Root, "data-version.txt");
        var marker = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : null;
        if (!File.Exists(Database) || (!pendingMigration && marker == version)) return null;
        // CreateArchive runs with recordAndPrune left true, so this also updates the last-backup
        // time and prunes the before-upgrade folder down to the configured Keep count.
        return CreateArchive(Path.Combine(Root, "before-upgrade"));
    }

    /// <summary>
    /// Only strings that System.Version accepts are stored, for example "2.1.0". The text goes to a
    /// .new file that is then moved over the marker, so the marker is replaced in one rename and
    /// never rewritten in place.
    /// </summary>
    internal static void RecordVersion(string version)
    {
        if (!System.Version.TryParse(version, out _)) throw new ArgumentException("Invalid application version");
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "data-version.txt");
        File.WriteAllText(path + ".new", version);
        File.Move(path + ".new", path, true);
    }

    internal static BackupPreferences Load()
    {
        // Any failure yields the same defaults as a null result, including a missing or unparsable
        // file. With the empty folder those defaults carry, PeriodicDue reports nothing due, and
        // CreateArchive throws if asked to use that folder.
        try { return JsonSerializer.Deserialize<BackupPreferences>(File.ReadAllText(Path.Combine(Root, "backup-settings.json"))) ?? new BackupPreferences("", false, false, 0, 10, 3); }
        catch { return new BackupPreferences("", false, false, 0, 10, 3); }
    }

    /// <summary>
    /// The revision file says "changing" while the settings file is replaced, and it gets a fresh
    /// random GUID only after the new settings are written. A reader that sees a GUID therefore
    /// sees settings at least as new as that revision. The order of these three writes is what
    /// gives this guarantee.
    /// </summary>
    internal static void Save(BackupPreferences settings)
    {
        Directory.CreateDirectory(Root);
        var revisionPath = Infrastructure.Delivery.ServiceBackgroundFiles.BackupRevisionPath(Root);
        Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(revisionPath, "changing"u8.ToArray());
        Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(Path.Combine(Root, "backup-settings.json"), JsonSerializer.SerializeToUtf8Bytes(settings));
        Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(revisionPath, System.Text.Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// Copies the database of companyRoot, or of Root, into folder under a name built from local
    /// time and a random GUID, so two backups taken in the same second do not collide. The copy
    /// uses SQLite's online backup, which reads from a read-only source connection. The copy then
    /// goes through DatabaseJournal.SingleFile and Validate before its path is returned.
    /// </summary>
    internal static string Create(string folder, string? companyRoot = null)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("حدد مجلد النسخ الاحتياطي أولًا.");
        Directory.CreateDirectory(folder);
        var name = $"SELVOBEX-{DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}.db";
        var path = Path.Combine(folder, name);
        var sourcePath = AppPaths.Database(companyRoot ?? Root);
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        source.Open();
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        target.Open();
        source.BackupDatabase(target);
        Persistence.DatabaseJournal.SingleFile(target);
        Validate(target);
        return path;
    }

    private static void Validate(SqliteConnection connection)
    {
        using var check = connection.CreateCommand(); check.CommandText = "PRAGMA integrity_check";
        if (Convert.ToString(check.ExecuteScalar()) != "ok") throw new InvalidOperationException("ملف قاعدة البيانات غير سليم.");
        // Table names are unique in sqlite_master, so the count reaches 4 only when every listed
        // table is present.
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Users','Products','SalesInvoices','__EFMigrationsHistory')";
        if (Convert.ToInt32(check.ExecuteScalar()) != 4) throw new InvalidOperationException("الملف ليس نسخة كاملة من قاعدة SELVOBEX.");
        Persistence.Services.DatabaseTrainingGuard.RequireBusinessDatabase(connection);
    }
    /// <summary>
    /// The backup's Company.ProfileId must parse as an "N" GUID equal to the identity of Root. The
    /// only exception is a backup with no profile id at all while CompanyLocation.Resolve(Root)
    /// reports 1 in its second item. A profile id that is present but malformed still fails.
    /// </summary>
    private static void EnsureCompanyIdentity(SqliteConnection source)
    {
        var identity = Licensing.Companies.CompanyLocation.Identity(Root);
        using var q = source.CreateCommand(); q.CommandText = "SELECT Value FROM AppSettings WHERE Key='Company.ProfileId'";
        var profile = q.ExecuteScalar() as string;
        if (profile is null && Licensing.Companies.CompanyLocation.Resolve(Root).Item2 == 1) return;
        if (!Guid.TryParseExact(profile, "N", out var id) || id != identity)
            throw new InvalidOperationException("قاعدة النسخة تخص منشأة أخرى / Backup database belongs to another company");
    }
    /// <summary>
    /// First phase of a restore from a bare database file. The file is opened read-only and must
    /// pass Validate, the fiscal-history check and the identity check before anything is written.
    /// It is then copied into pending-restore.db and validated again. Finally the attachment
    /// folders are emptied, so a database-only restore never carries along media or preferences
    /// from an earlier staging; ValidateArchive refills them only after this returns.
    /// </summary>
    internal static void StageRestore(string file)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var source = new SqliteConnection(builder.ToString()); source.Open(); Validate(source);
        EnsureFiscalHistoryPreserved(source);
        EnsureCompanyIdentity(source);
        var pending = Path.Combine(Root, "pending-restore.db");
        var target = new SqliteConnectionStringBuilder { DataSource = pending, Pooling = false };
        // An existing pending-restore.db is overwritten by the backup call, so staging again
        // replaces the earlier candidate.
        using var dest = new SqliteConnection(target.ToString()); dest.Open();
        source.BackupDatabase(dest);
        Persistence.DatabaseJournal.SingleFile(dest);
        Validate(dest);
        ClearRestoreAttachments();
    }

    /// <summary>
    /// Second phase; it does nothing unless pending-restore.db exists. The staging checks are run
    /// again against the live database as it is now, because records may have been issued since
    /// staging. The pending copy is then adjusted, the live database is saved to before-restore,
    /// and the live file is overwritten through the backup API. Only after that copy validates are
    /// the pending file deleted and the attachments copied in.
    /// </summary>
    internal static void ApplyPendingRestore()
    {
        var pending = Path.Combine(Root, "pending-restore.db");
        if (!File.Exists(pending)) return;
        // Read before anything is overwritten: the larger of the live CommercialTrialSales counter
        // and the live invoice count. For example, a counter of 40 with 55 invoices gives 55.
        var usedInHistoricalBackup = ReadTrialUsage(Database);
        // Opened read-write because the counter and the recovery settings are changed in the
        // pending copy itself, before it is copied over the live file.
        var source = new SqliteConnectionStringBuilder { DataSource = pending, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
        using (var conn = new SqliteConnection(source.ToString()))
        {
            conn.Open(); Validate(conn);
            EnsureFiscalHistoryPreserved(conn);
            EnsureCompanyIdentity(conn);
            using (var reserve = conn.CreateCommand())
            {
                // The upsert keeps the larger value. If the backup's counter is 30 and live usage
                // was 55, it becomes 55; if the backup had 70, it stays 70. Restoring an older
                // backup therefore never lowers this counter.
                reserve.CommandText = "INSERT INTO DocumentSequences(Name,CurrentValue) VALUES('CommercialTrialSales',$used) ON CONFLICT(Name) DO UPDATE SET CurrentValue=MAX(CurrentValue,excluded.CurrentValue)";
                reserve.Parameters.AddWithValue("$used", usedInHistoricalBackup); reserve.ExecuteNonQuery();
            }
            using (var clearRecovery = conn.CreateCommand())
            {
                // Every Recovery.Pending.* setting is removed from the copy, so none of them comes
                // back with the restored database.
                clearRecovery.CommandText = "DELETE FROM AppSettings WHERE Key LIKE 'Recovery.Pending.%'"; clearRecovery.ExecuteNonQuery();
            }
            // This uses Create rather than CreateArchive, so the copy of the current database is a
            // bare validated file in before-restore. It is written before the live file is
            // touched, and it is neither recorded as the last backup nor pruned.
            if (File.Exists(Database)) Create(Path.Combine(Root, "before-restore"));
            Directory.CreateDirectory(Path.GetDirectoryName(Database)!);
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Database, Pooling = false }.ToString());
            target.Open();
            Persistence.DatabaseJournal.TrySingleFile(target);
            conn.BackupDatabase(target);
            Validate(target);
        }
        // Reached only if the copy and its validation succeeded. An exception above leaves both
        // the pending file and the staged attachments in place.
        File.Delete(pending);
        var mediaDirectory = Path.Combine(Root, "pending-restore-media");
        // Files are copied over same-named ones. Media already present but absent from the backup
        // are kept, so the result is a merge, not a mirror.
        if (Directory.Exists(mediaDirectory))
        {
            Directory.CreateDirectory(Path.Combine(Root, "media"));
            foreach (var file in Directory.GetFiles(mediaDirectory))
                File.Copy(file, Path.Combine(Root, "media", Path.GetFileName(file)), true);
        }
        // Shared preferences go directly under Root and device preferences under Root/prefs, the
        // same places CreateArchive read them from.
        var preferenceDirectory = Path.Combine(Root, "pending-restore-prefs");
        if (Directory.Exists(preferenceDirectory))
            foreach (var file in Directory.GetFiles(preferenceDirectory))
                File.Copy(file, Path.Combine(Root, Path.GetFileName(file)), true);
        var deviceDirectory = Path.Combine(Root, "pending-restore-device");
        if (Directory.Exists(deviceDirectory))
        {
            Directory.CreateDirectory(Path.Combine(Root, "prefs"));
            foreach (var file in Directory.GetFiles(deviceDirectory))
                File.Copy(file, Path.Combine(Root, "prefs", Path.GetFileName(file)), true);
        }
        // Only the files are removed. The empty folders remain, and a later apply copies nothing
        // from them.
        ClearRestoreAttachments();
        Restored = true;
    }

    /// <summary>
    /// Returns 0 when there is no live database. Otherwise COALESCE turns a missing counter row
    /// into 0, and the two-argument scalar MAX picks the larger of that and the SalesInvoices row
    /// count.
    /// </summary>
    private static long ReadTrialUsage(string database)
    {
        if (!File.Exists(database)) return 0;
        var source = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var conn = new SqliteConnection(source.ToString()); conn.Open();
        using var statement = conn.CreateCommand();
        statement.CommandText = "SELECT MAX(COALESCE((SELECT CurrentValue FROM DocumentSequences WHERE Name='CommercialTrialSales'),0),(SELECT COUNT(*) FROM SalesInvoices))";
        return Convert.ToInt64(statement.ExecuteScalar());
    }

    /// <summary>
    /// Empties the three staging folders without removing them; folders that do not exist are
    /// skipped.
    /// </summary>
    private static void ClearRestoreAttachments()
    {
        foreach (var name in new[] { "pending-restore-media", "pending-restore-prefs", "pending-restore-device" })
        {
            var directory = Path.Combine(Root, name);
            if (Directory.Exists(directory)) foreach (var file in Directory.GetFiles(directory)) File.Delete(file);
        }
    }

    /// <summary>
    /// The table name is bound as a parameter, and any count above zero means the table exists.
    /// </summary>
    private static bool HasTable(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static bool HasColumn(SqliteConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name=$column";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$column", column);
        return Convert.ToInt32(command.ExecuteScalar()) != 0;
    }
    /// <summary>
    /// Passes only when every protected row in the live database has an identical counterpart in
    /// the backup, matched by key. Extra rows in the backup are allowed. The check returns at once
    /// when there is no live database, and it skips a table the live database lacks. A live table
    /// with rows that the backup lacks, or holds differently, throws.
    /// </summary>
    private static void EnsureFiscalHistoryPreserved(SqliteConnection backup)
    {
        if (!File.Exists(Database)) return;
        var source = new SqliteConnectionStringBuilder { DataSource = Database, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var current = new SqliteConnection(source.ToString()); current.Open();
        foreach (var table in new[] { "FiscalDocuments", "SalesCreditNotes", "SalesDebitNotes" })
        {
            if (!HasTable(current, table)) continue;
            // Fiscal documents are compared by their stored snapshot hash, and credit and debit
            // notes by their full receipt JSON.
            using var issued = current.CreateCommand(); issued.CommandText = table == "FiscalDocuments" ? "SELECT Id,SnapshotSha256 FROM FiscalDocuments" : $"SELECT Id,ReceiptJson FROM {table}";
            using var rows = issued.ExecuteReader();
            while (rows.Read())
            {
                // Checked inside the row loop, so an empty live table never requires the backup to
                // have that table.
                if (!HasTable(backup, table)) throw new InvalidOperationException("النسخة لا تحتوي السجل الضريبي الحالي / Backup would lose issued fiscal history");
                using var match = backup.CreateCommand(); match.CommandText = table == "FiscalDocuments" ? $"SELECT SnapshotSha256 FROM {table} WHERE Id=$id" : $"SELECT ReceiptJson FROM {table} WHERE Id=$id";
                match.Parameters.AddWithValue("$id", rows.GetString(0));
                // When no backup row matches, ExecuteScalar gives null and Convert.ToString gives
                // an empty string, which fails against any non-empty live value.
                if (Convert.ToString(match.ExecuteScalar()) != rows.GetString(1))
                    throw new InvalidOperationException("النسخة أقدم أو تختلف عن الفواتير الصادرة. استعدها في بيئة منفصلة للمراجعة / Backup would lose or change issued fiscal history; restore to an isolated recovery environment");
            }
        }

        // Each projection flattens a row into one string, so a single scalar comparison covers
        // every listed column. COALESCE maps NULL to '' before the '|' join; for example, Points
        // 5, BalanceAfter 20 and a NULL ReferenceId become "5|20|". The installment tables use
        // json_array instead, which keeps NULL and empty text distinct.
        foreach (var (table, projection) in new[] {
            ("AccountingPeriodEvents", "COALESCE(Action,'') || '|' || COALESCE(ReopensId,'') || '|' || COALESCE(StartUtc,'') || '|' || COALESCE(EndUtc,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(SnapshotJson,'') || '|' || COALESCE(SnapshotSha256,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("InvoiceDueTerms", "COALESCE(Purchase,'') || '|' || COALESCE(InvoiceId,'') || '|' || COALESCE(DueAtUtc,'') || '|' || COALESCE(Sequence,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("SettlementAllocations", "COALESCE(Purchase,'') || '|' || COALESCE(InvoiceId,'') || '|' || COALESCE(VoucherId,'') || '|' || COALESCE(Amount,'') || '|' || COALESCE(ReversesId,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("BankStatements", "COALESCE(AccountId,'') || '|' || COALESCE(StartUtc,'') || '|' || COALESCE(EndUtc,'') || '|' || COALESCE(OpeningBalance,'') || '|' || COALESCE(ClosingBalance,'') || '|' || COALESCE(ImportSha256,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("BankStatementLines", "COALESCE(StatementId,'') || '|' || COALESCE(Ordinal,'') || '|' || COALESCE(DateUtc,'') || '|' || COALESCE(Amount,'') || '|' || COALESCE(Description,'') || '|' || COALESCE(Reference,'')"),
            ("BankReconciliationEvents", "COALESCE(StatementId,'') || '|' || COALESCE(StatementLineId,'') || '|' || COALESCE(ReversesId,'') || '|' || COALESCE(Action,'') || '|' || COALESCE(EntryIdsJson,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(SnapshotJson,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("AccountEntries", "COALESCE(AccountId,'') || '|' || COALESCE(Type,'') || '|' || COALESCE(Amount,'') || '|' || COALESCE(BalanceBefore,'') || '|' || COALESCE(BalanceAfter,'') || '|' || COALESCE(ReferenceType,'') || '|' || COALESCE(ReferenceId,'') || '|' || COALESCE(Description,'') || '|' || COALESCE(EntryDateUtc,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("Vouchers", "COALESCE(Number,'') || '|' || COALESCE(Type,'') || '|' || COALESCE(AccountId,'') || '|' || COALESCE(CounterAccountId,'') || '|' || COALESCE(CustomerId,'') || '|' || COALESCE(SupplierId,'') || '|' || COALESCE(Amount,'') || '|' || COALESCE(PartyName,'') || '|' || COALESCE(PaymentMethod,'') || '|' || COALESCE(Description,'') || '|' || COALESCE(ExternalReference,'') || '|' || COALESCE(VoucherDateUtc,'') || '|' || COALESCE(IsVoided,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("DocumentRevisions", "COALESCE(BeforeJson,'') || '|' || COALESCE(AfterJson,'') || '|' || COALESCE(TotalChange,'')"),
            ("PurchaseReturnRecords", "COALESCE(PurchaseInvoiceId,'') || '|' || COALESCE(Number,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(LinesJson,'') || '|' || COALESCE(ReceiptJson,'') || '|' || COALESCE(NetTotal,'') || '|' || COALESCE(TaxTotal,'') || '|' || COALESCE(RecoverableTaxTotal,'') || '|' || COALESCE(InventoryCostTotal,'') || '|' || COALESCE(GrandTotal,'') || '|' || COALESCE(RefundTotal,'') || '|' || COALESCE(DueReduction,'') || '|' || COALESCE(RefundAccountId,'') || '|' || COALESCE(CreatedAtUtc,'') || '|' || COALESCE(CreatedById,'')"),
            ("InventoryCostEvents", "COALESCE(ProductId,'') || '|' || COALESCE(Sequence,'') || '|' || COALESCE(Kind,'') || '|' || COALESCE(QuantityBefore,'') || '|' || COALESCE(QuantityAfter,'') || '|' || COALESCE(CostBefore,'') || '|' || COALESCE(CostAfter,'') || '|' || COALESCE(ValueBefore,'') || '|' || COALESCE(ValueAfter,'') || '|' || COALESCE(InventoryValueChange,'') || '|' || COALESCE(RealizedCostVariance,'') || '|' || COALESCE(ProvisionalOpening,'') || '|' || COALESCE(ReviewsOpening,'') || '|' || COALESCE(ReferenceType,'') || '|' || COALESCE(ReferenceId,'') || '|' || COALESCE(Reason,'') || '|' || COALESCE(PostedAtUtc,'')"),
            ("InstallmentReceivables", "json_array(ProviderId,InvoiceId,ProviderReference,ProviderReferenceKey,Gross,EstimatedFee,CreatedAtUtc,CreatedById)"),
            ("InstallmentSettlements", "json_array(ProviderId,BankAccountId,StatementReference,StatementReferenceKey,Gross,Fee,Net,CreatedAtUtc,CreatedById)"),
            ("InstallmentFeeInvoices", "json_array(ProviderId,InvoiceReference,InvoiceKey,SupplierVatNumber,FeeVat,RecoverableVat,CreatedAtUtc,CreatedById)"),
            ("LoyaltyEntries", "COALESCE(Points,'') || '|' || COALESCE(BalanceAfter,'') || '|' || COALESCE(ReferenceId,'')"),
            ("FiscalSubmissionAttempts", "COALESCE(Action,'') || '|' || COALESCE(HttpStatus,'') || '|' || COALESCE(ResponseJson,'')")})
        {
            if (!HasTable(current, table)) continue;
            using var cmd = current.CreateCommand(); cmd.CommandText = $"SELECT Id,{projection} FROM {table}"; using var rows = cmd.ExecuteReader();
            while (rows.Read())
            {
                if (!HasTable(backup, table)) throw new InvalidOperationException("Backup would lose transaction history / النسخة تفقد سجلات مالية أحدث");
                using var check = backup.CreateCommand(); check.CommandText = $"SELECT {projection} FROM {table} WHERE Id=$id"; check.Parameters.AddWithValue("$id", rows.GetString(0));
                // The same projection SQL runs on the backup, so a change in any listed column, or
                // a missing row, fails the restore.
                if (Convert.ToString(check.ExecuteScalar()) != rows.GetString(1)) throw new InvalidOperationException("Backup would lose or change transaction history; restore to an isolated recovery environment / استعد النسخة القديمة في بيئة منفصلة لحفظ السجلات الحالية");
            }
        }
        // Handles optional columns. When the live table has the column, every live row where it is
        // set must be matched in the backup, and the backup must have the column too. The value
        // expression is either the column itself or a json_array over several related columns.
        foreach (var (table, column, value) in new[] { ("InstallmentReceivables", "CreditNoteId", "CreditNoteId"), ("InstallmentSettlements", "FeeInvoiceKey", "json_array(FeeInvoiceReference,FeeInvoiceKey,FeeSupplierVatNumber,FeeVat,RecoverableFeeVat)") })
        {
            if (!HasColumn(current, table, column)) continue;
            using var cmd = current.CreateCommand(); cmd.CommandText = $"SELECT Id,{value} FROM {table} WHERE {column} IS NOT NULL"; using var rows = cmd.ExecuteReader();
            while (rows.Read())
            {
                if (!HasColumn(backup, table, column)) throw new InvalidOperationException("النسخة تفقد تفاصيل التقسيط المحفوظة / Backup would lose installment details");
                using var check = backup.CreateCommand(); check.CommandText = $"SELECT {value} FROM {table} WHERE Id=$id";
                // The command is built once, and only the bound id changes for each row.
                var p = check.Parameters.AddWithValue("$id",string.Empty);
                do
                {
                    p.Value = rows.GetString(0);
                    if (Convert.ToString(check.ExecuteScalar()) != rows.GetString(1)) throw new InvalidOperationException("النسخة تغيّر تفاصيل التقسيط المحفوظة / Backup would change installment details");
                } while (rows.Read());
                // The inner do-while has already consumed every remaining row, so the outer while
                // needs to start it only once.
                break;
            }
        }
        // Links are matched by SettlementId: for each live link, the backup's FeeInvoiceId for
        // that settlement must equal the live one. A live table with no rows requires nothing from
        // the backup.
        if (HasTable(current, "InstallmentFeeInvoiceLinks"))
        {
            using var cmd = current.CreateCommand(); cmd.CommandText = "SELECT SettlementId,FeeInvoiceId FROM InstallmentFeeInvoiceLinks"; using var rows = cmd.ExecuteReader();
            if (rows.Read())
            {
                if (!HasTable(backup, "InstallmentFeeInvoiceLinks")) throw new InvalidOperationException("النسخة تفقد روابط فواتير الرسوم / Backup would lose fee invoice links");
                using var check = backup.CreateCommand(); check.CommandText = "SELECT FeeInvoiceId FROM InstallmentFeeInvoiceLinks WHERE SettlementId=$id";
                var p = check.Parameters.AddWithValue("$id", string.Empty);
                do
                {
                    p.Value = rows.GetString(0);
                    if (Convert.ToString(check.ExecuteScalar()) != rows.GetString(1)) throw new InvalidOperationException("النسخة تغيّر روابط فواتير الرسوم / Backup would change fee invoice links");
                } while (rows.Read());
            }
        }
        // Allocations are matched on the pair of SettlementId and ReceivableId, and their Amount
        // is compared as text.
        if (!HasTable(current, "InstallmentAllocations")) return;
        using var allocations = current.CreateCommand();
        allocations.CommandText = "SELECT SettlementId,ReceivableId,Amount FROM InstallmentAllocations";
        using var reader = allocations.ExecuteReader();
        // An empty live table means the backup does not need the table at all.
        if (!reader.Read()) return;
        if (!HasTable(backup, "InstallmentAllocations"))
            throw new InvalidOperationException("النسخة تفقد تخصيصات مزودي التقسيط / Backup would lose installment allocations");
        using var lookup = backup.CreateCommand();
        lookup.CommandText = "SELECT Amount FROM InstallmentAllocations WHERE SettlementId=$settlement AND ReceivableId=$receivable";
        var settlement = lookup.Parameters.AddWithValue("$settlement", string.Empty);
        var receivable = lookup.Parameters.AddWithValue("$receivable", string.Empty);
        do
        {
            settlement.Value = reader.GetString(0);
            receivable.Value = reader.GetString(1);
            if (Convert.ToString(lookup.ExecuteScalar()) != reader.GetString(2))
                throw new InvalidOperationException("النسخة تختلف عن تخصيصات التقسيط المحفوظة / Backup does not preserve installment allocations");
        } while (reader.Read());
    }
    /// <summary>
    /// Accepts a fixed set of device preference names, plus any dashboard-*.json whose middle part
    /// has only ASCII letters, digits and hyphens. For example, "dashboard-main.json" passes, while
    /// "dashboard-a/b.json" and "dashboard-x.json.bak" do not. Archiving and archive validation
    /// both use this test, so every accepted name is a plain file name without path separators.
    /// </summary>
    private static bool IsDevicePreference(string name) => name is "item-name-mode.txt" or "last-user.json" or "pos-table.json" or "updates.json"
        or "table-widths-sales.json" or "table-widths-purchases.json" or "table-widths-invoice-history.json" or "table-widths-invoice-preview.json"
        || System.Text.RegularExpressions.Regex.IsMatch(name, "^dashboard-[a-zA-Z0-9-]+\\.json$");

    /// <summary>
    /// Makes a full backup. A validated database copy is made in data/backup-work of the chosen
    /// root and zipped with media and preferences. The manifest is written last because it lists
    /// every earlier entry's hash and size. The zip is built under a .tmp name, checked with
    /// ValidateArchive and only then renamed, and the work copy and any leftover .tmp are deleted
    /// in finally.
    /// </summary>
    internal static string CreateArchive(string folder, string? companyRoot = null, bool recordAndPrune = true)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("اختر مجلد النسخ / Choose backup folder");
        Directory.CreateDirectory(folder);
        var root = companyRoot ?? Root;
        // Resolved before anything is written. The identity goes into the manifest and decides
        // which archives Prune may delete.
        var companyId = Licensing.Companies.CompanyLocation.Identity(root);
        var work = Path.Combine(root, "data", "backup-work"); Directory.CreateDirectory(work);
        var db = Create(work, root);
        var final = Path.Combine(folder, $"SELVOBEX-full-{DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}.zip");
        var temporary = final + ".tmp";
        try
        {
            var entries = new List<ArchiveFile>();
            using (var stream = File.Create(temporary)) using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The database is stored under a fixed entry name, whatever random name the work
                // file has.
                Add(db, "data/smcopos.db", entries, zip);
                var media = Path.Combine(root, "media");
                // Only top-level media files are included. This matches ValidateArchive, which
                // rejects media entries that have a further '/' after the prefix.
                if (Directory.Exists(media)) foreach (var file in Directory.GetFiles(media)) Add(file, "media/" + Path.GetFileName(file), entries, zip);
                foreach (var file in new[] { "theme.json", "ui-size.json", "ui-font.json", "screen-layout.json", "pos-display.json", "pos-zoom.txt", "pos-layout.txt", "pos-menu.json", "ui-language.txt" })
                {
                    var path = Path.Combine(root, file);
                    if (File.Exists(path)) Add(path, "prefs/" + file, entries, zip);
                }
                // Look-and-feel and navigation preferences are restored with the same company file.
                var deviceFolder = Path.Combine(root, "prefs");
                if (Directory.Exists(deviceFolder))
                    foreach (var file in Directory.GetFiles(deviceFolder).Where(x => IsDevicePreference(Path.GetFileName(x))))
                        Add(file, "device/" + Path.GetFileName(file), entries, zip);
                using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                source.Open();
                using var command = source.CreateCommand(); command.CommandText = "SELECT Value FROM AppSettings WHERE Key='Company.Archived'";
                // Archived is true when the database setting Company.Archived is exactly "true" or
                // when the catalog entry says so. The catalog lookup runs only when the setting is
                // not "true", and Single throws unless exactly one catalog entry has this id.
                var archived = Convert.ToString(command.ExecuteScalar()) == "true"
                    || new Licensing.Companies.CompanyCatalog(Licensing.Companies.CompanyLocation.Resolve(root).Item1).Read().Single(x => x.Id == companyId).Archived;
                using var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                manifest.Write(JsonSerializer.Serialize(new ArchiveManifest(2, DateTime.UtcNow, entries, companyId, archived)));
            }
            // Runs after the using blocks have disposed the zip, so the file is complete when it
            // is reopened for checking.
            ValidateArchive(temporary, false);
            File.Move(temporary, final);
            // Skipped when recordAndPrune is false. Pruning keeps Load().Keep archives of this
            // company in this folder.
            if (recordAndPrune) { RecordBackup(); Prune(folder, Load().Keep, companyId); }
            return final;
        }
        finally
        {
            if (File.Exists(db)) File.Delete(db);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Stage verifies the archive and also stages its contents as a pending restore; Check only
    /// verifies the manifest, paths, sizes and hashes.
    /// </summary>
    internal static void StageArchive(string file) => ValidateArchive(file, true);
    internal static void CheckArchive(string file) => ValidateArchive(file, false);

    /// <summary>
    /// Checks an archive's manifest, names, sizes and hashes. Then one of three things happens: a
    /// supplied drill callback receives the database entry; stage false stops after the checks;
    /// stage true extracts and stages a restore.
    /// </summary>
    private static void ValidateArchive(string file, bool stage, Action<ZipArchiveEntry, Guid?, DateTime>? drill = null)
    {
        using var zip = ZipFile.OpenRead(file);
        // Limits are read from the central directory before any entry is opened: at most 20000
        // entries and 4 GiB of total uncompressed size. Further down, each file is capped at 1 GiB
        // and the manifest at 4 MiB.
        if (zip.Entries.Count > 20000 || zip.Entries.Sum(x => x.Length) > 4_294_967_296L) throw new InvalidOperationException("النسخة تتجاوز الحدود / Archive exceeds limits");
        var manifest = zip.GetEntry("manifest.json") ?? throw new InvalidOperationException("Missing manifest");
        if (manifest.Length > 4194304L) throw new InvalidOperationException("Archive manifest exceeds limits");
        using Stream manifestStream = manifest.Open();
        var parsed = JsonSerializer.Deserialize<ArchiveManifest>(manifestStream) ?? throw new InvalidOperationException("Invalid manifest");
        // Only manifest versions 1 and 2 are accepted, and no file name may be listed twice.
        if (parsed.Version is not (1 or 2) || parsed.Files.Select(x => x.Name).Distinct().Count() != parsed.Files.Count) throw new InvalidOperationException("Invalid archive version or duplicate files");
        // The zip must hold exactly the listed files plus manifest.json, with no repeated entry
        // names. For example, a manifest listing 3 files requires exactly 4 entries.
        if (zip.Entries.Select(x => x.FullName).Distinct().Count() != zip.Entries.Count || zip.Entries.Count != parsed.Files.Count + 1) throw new InvalidOperationException("Unexpected archive entries");
        string[] dataFiles = ["prefs/theme.json", "prefs/ui-size.json", "prefs/ui-font.json", "prefs/screen-layout.json", "prefs/pos-display.json", "prefs/pos-zoom.txt", "prefs/pos-layout.txt", "prefs/pos-menu.json", "prefs/ui-language.txt"];
        var safe = new List<ArchiveFile>();
        foreach (var it in parsed.Files)
        {
            // Allowed names are either database entry, the fixed shared-preference names, or a
            // media file directly under media/ with no further '/', no backslash and no "..". For
            // example, "media/logo.png" passes but "media/a/b.png" fails.
            var allowed = it.Name is "data/smcopos.db" or "data/bayanpos.db" || dataFiles.Contains(it.Name) || (it.Name.StartsWith("media/", StringComparison.Ordinal) && !it.Name[6..].Contains('/') && !it.Name.Contains('\\') && !it.Name.Contains(':') && !it.Name.Contains(".."));
            // device/ entries are accepted only in version 2 manifests, and only for names that
            // IsDevicePreference allows.
            if (parsed.Version == 2 && it.Name.StartsWith("device/", StringComparison.Ordinal) && IsDevicePreference(it.Name[7..])) allowed = true;
            if (!allowed)
                throw new InvalidOperationException("Unsafe archive path");
            var entry = zip.GetEntry(it.Name) ?? throw new InvalidOperationException("Missing archive file");
            // The size must match the manifest exactly. The hash is then computed over the
            // decompressed stream and compared as uppercase hex, the form Add writes.
            if (entry.Length != it.Size || entry.Length > 1073741824L) throw new InvalidOperationException("Unexpected archive size");
            using var input = entry.Open();
            if (Convert.ToHexString(SHA256.HashData(input)) != it.Sha256) throw new InvalidOperationException("Archive integrity check failed / فشل التحقق من سلامة النسخة");
            safe.Add(it);
        }
        // The first accepted database entry is used. An archive without one fails even when every
        // file checked out.
        var databaseName = safe.FirstOrDefault(x => x.Name is "data/smcopos.db" or "data/bayanpos.db")?.Name ?? throw new InvalidOperationException("Missing backup database");
        // With a drill callback, the database entry, the manifest's company id and its creation
        // time are handed over, and staging never happens.
        if (drill is not null) { drill(zip.GetEntry(databaseName)!, parsed.CompanyId, parsed.CreatedUtc); return; }
        if (!stage) return;

        var current = Licensing.Companies.CompanyLocation.Identity(Root);
        // A manifest without CompanyId skips this comparison, but StageRestore still checks the
        // identity stored in the database itself.
        if (parsed.CompanyId.HasValue && parsed.CompanyId.Value != current) throw new InvalidOperationException("النسخة تخص منشأة أخرى؛ افتح المنشأة المطابقة أو اختر استعادة منشأة كقاعدة مستقلة. / Backup belongs to another company; use independent company recovery.");
        // The database is extracted to a uniquely named candidate file so that StageRestore can
        // open it like any file. The candidate is deleted in finally whether or not staging
        // succeeds.
        var candidate = Path.Combine(Root, "restore-candidate-" + Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Root);
        using (var from = zip.GetEntry(databaseName)!.Open()) using (var to = File.Create(candidate)) from.CopyTo(to);
        try
        {
            StageRestore(candidate);
            // Atomic staging: replace attachment directories only after the database is valid.
            foreach (var prefix in new[] { "media/", "prefs/", "device/" })
            {
                // Each staging folder is emptied and refilled from the entries with the matching
                // prefix, flattened to their file names.
                var destination = Path.Combine(Root, prefix == "media/" ? "pending-restore-media" : prefix == "device/" ? "pending-restore-device" : "pending-restore-prefs"); Directory.CreateDirectory(destination);
                foreach (var existing in Directory.GetFiles(destination)) File.Delete(existing);
                foreach (var it in safe.Where(x => x.Name.StartsWith(prefix, StringComparison.Ordinal)))
                    using (var from = zip.GetEntry(it.Name)!.Open()) using (var to = File.Create(Path.Combine(destination, Path.GetFileName(it.Name)))) from.CopyTo(to);
            }
        }
        catch
        {
            // On any failure, the partly staged restore is removed entirely, so
            // ApplyPendingRestore finds nothing staged.
            var pending = Path.Combine(Root, "pending-restore.db");
            if (File.Exists(pending)) File.Delete(pending);
            ClearRestoreAttachments();
            throw;
        }
        finally { File.Delete(candidate); }
    }

    /// <summary>
    /// Archives to the configured folder when the flag chosen by startup is set and a database
    /// exists. An empty configured folder makes CreateArchive throw.
    /// </summary>
    internal static void Automatic(bool startup)
    {
        var settings = Load();
        if ((startup ? settings.OnStartup : settings.OnExit) && File.Exists(Database)) CreateArchive(settings.Folder);
    }

    private static string LastBackupFile => Path.Combine(Root, "last-backup.txt");

    /// <summary>
    /// Merges the desktop's last-backup.txt with the background service status and returns the
    /// later of the two, or whichever one exists. For example, desktop 08:00 and service 09:30
    /// gives 09:30. With no desktop file, the service value is returned, which may be null.
    /// </summary>
    internal static DateTime? LastBackupUtc
    {
        get
        {
            DateTime local;
            DateTime? fromDesktop = File.Exists(LastBackupFile) && DateTime.TryParse(File.ReadAllText(LastBackupFile), null, System.Globalization.DateTimeStyles.RoundtripKind, out local) ? local : null;
            var fromService = Infrastructure.Delivery.ServiceBackgroundFiles.Status(Root)?.LastBackupUtc;
            return fromService > fromDesktop || !fromDesktop.HasValue ? fromService : fromDesktop;
        }
    }

    /// <summary>
    /// Stores UTC in the round-trip "O" format, which LastBackupUtc parses with RoundtripKind.
    /// Write failures are swallowed, so an archive that was already written is still returned to
    /// the caller.
    /// </summary>
    private static void RecordBackup() { try { File.WriteAllText(LastBackupFile, DateTime.UtcNow.ToString("O")); } catch { } }

    /// <summary>
    /// Only full archives whose manifest company id equals companyId are candidates, so archives of
    /// other companies in the same folder are never deleted here.
    /// </summary>
    internal static void Prune(string folder, int keep, Guid companyId)
        => PruneMatching(folder, keep, "SELVOBEX-full-*.zip", file => HasBackupIdentity(file, companyId));

    /// <summary>
    /// Pruned by name pattern alone. Names matching this pattern also match Prune's pattern, so
    /// Prune considers these files too when their manifest company id matches.
    /// </summary>
    internal static void PruneCompanionUpdates(string folder, int keep)
        => PruneMatching(folder, keep, "SELVOBEX-full-companion-*.zip", _ => true);

    private static bool HasBackupIdentity(string file, Guid companyId)
    {
        // Any listed read or parse failure counts as not belonging, so an unreadable archive is
        // kept rather than deleted.
        try { return IdentityHint(file) == companyId; } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException) { return false; }
    }

    private static void PruneMatching(string folder, int keep, string pattern, Func<string, bool> belongsToBackupSet)
    {
        // A keep of 0 or less disables pruning.
        if (keep <= 0 || !Directory.Exists(folder)) return;
        // Sorted newest first by write time, with ties broken by ordinal name, and everything
        // after the first keep files is deleted. For example, keep 3 with 5 matches deletes the
        // two oldest. Failures on individual deletes are ignored.
        foreach (var item in new DirectoryInfo(folder).GetFiles(pattern).Where(x => belongsToBackupSet(x.FullName))
            .OrderByDescending(x => x.LastWriteTimeUtc).ThenBy(x => x.Name, StringComparer.Ordinal).Skip(keep))
            try { item.Delete(); } catch { }
    }

    /// <summary>
    /// On Windows, when the background service handles backups for this same source and its status
    /// is less than 3 minutes old, nothing is due here. Otherwise a backup is due when an interval
    /// and a folder are set, a database exists, and either no last backup is known or IntervalHours
    /// have passed. For example, an interval of 24 with the last backup 23.5 hours ago gives false.
    /// </summary>
    internal static bool PeriodicDue(DateTime utcNow)
    {
        if (OperatingSystem.IsWindows() && Infrastructure.Delivery.ServiceBackgroundFiles.Enabled(Root, x => x.Backups && Infrastructure.Delivery.ServiceBackgroundFiles.BackupSourceMatches(Root, x)))
        {
            var serviceStatus = Infrastructure.Delivery.ServiceBackgroundFiles.Status(Root);
            if (serviceStatus is not null && utcNow - serviceStatus.At < TimeSpan.FromMinutes(3)) return false;
        }
        var backup = Load();
        if (backup.IntervalHours <= 0 || string.IsNullOrWhiteSpace(backup.Folder) || !File.Exists(Database)) return false;
        return LastBackupUtc is not DateTime last || utcNow - last >= TimeSpan.FromHours(backup.IntervalHours);
    }
    /// <summary>
    /// Returns the whole days since the last backup once they reach ReminderDays, and null before
    /// that. With no backup on record it returns int.MaxValue. For example, ReminderDays 3 and 3.9
    /// days gives 3, because the cast truncates.
    /// </summary>
    internal static int? ReminderDue(DateTime utcNow)
    {
        var backup = Load();
        if (backup.ReminderDays <= 0) return null;
        var days = LastBackupUtc is DateTime last ? (int)(utcNow - last).TotalDays : int.MaxValue;
        return days >= backup.ReminderDays ? days : null;
    }

    private static string DrillPath => Path.Combine(Root, "last-verified-restore.json");

    /// <summary>
    /// Formats the last recorded test restore for display. It returns an empty string when there is
    /// no record, when the record belongs to another company, or when the file cannot be read or
    /// parsed. A result without ArchiveUtc shows a dash for the backup date.
    /// </summary>
    internal static string LastDrillText()
    {
        if (!File.Exists(DrillPath)) return "";
        try
        {
            var result = JsonSerializer.Deserialize<DrillResult>(File.ReadAllBytes(DrillPath));
            if (result is null || result.Company != Licensing.Companies.CompanyLocation.Identity(Root)) return "";
            var utc = RiyadhTime.InRiyadh(result.Utc).ToString("yyyy-MM-dd HH:mm");
            var backup = result.ArchiveUtc is DateTime created
                ? RiyadhTime.InRiyadh(created).ToString("yyyy-MM-dd HH:mm")
                : "—";
            return UiLanguage.T(
                $"آخر استعادة تجريبية ناجحة {utc} · تاريخ النسخة {backup} · آخر فاتورة {result.Invoice} · أرصدة حسابات {result.Accounts} · عدادات {result.Sequences}",
                $"Last verified restore {utc} · Backup created {backup} · Last invoice {result.Invoice} · Account balances {result.Accounts} · Sequences {result.Sequences}");
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Test restore that leaves live data untouched. After the normal archive checks, the database
    /// entry is extracted into a private work folder, copied through the backup API, validated,
    /// checked for foreign-key violations and compared with the extracted source. A DrillResult is
    /// written only when every check passes, and the work folder is removed either way.
    /// </summary>
    internal static void VerifyRestore(string archive)
    {
        ValidateArchive(archive, false, (entry, identity, created) =>
        {
            var currentCompany = Licensing.Companies.CompanyLocation.Identity(Root);
            // The manifest's company id is checked here, and EnsureCompanyIdentity then checks the
            // id stored inside the database.
            if (identity.HasValue && identity != currentCompany)
                throw new InvalidDataException("النسخة تخص منشأة أخرى / Different company");
            var work = Path.Combine(Root, "restore-drill-" + Guid.NewGuid().ToString("N"));
            PrivateRecoveryDirectory.Ensure(work);
            var extracted = Path.Combine(work, "archive.db");
            var restored = Path.Combine(work, "restored.db");
            try
            {
                entry.ExtractToFile(extracted);
                using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = extracted, Pooling = false, Mode = SqliteOpenMode.ReadOnly }.ToString());
                using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = restored, Pooling = false }.ToString());
                source.Open(); EnsureCompanyIdentity(source); destination.Open(); source.BackupDatabase(destination); Validate(destination);
                // foreign_key_check returns one row per violation, so any row at all fails the
                // drill.
                using var integrity = destination.CreateCommand(); integrity.CommandText = "PRAGMA foreign_key_check";
                using (var broken = integrity.ExecuteReader())
                    if (broken.Read()) throw new InvalidDataException("علاقات بيانات غير سليمة / Broken database references");
                // Only the newest invoice is compared. last receives its invoice number, or "—"
                // when there are no invoices.
                Compare(source, destination, "SELECT InvoiceNumber,Id,GrandTotal FROM SalesInvoices ORDER BY CreatedAtUtc DESC,Id DESC LIMIT 1", out var last);
                // The count is the number of rows compared; for example, 12 matching accounts
                // gives 12.
                var accounts = Compare(source, destination, "SELECT Id,Balance FROM FinancialAccounts ORDER BY Id", out _);
                var sequences = Compare(source, destination, "SELECT Name,CurrentValue FROM DocumentSequences ORDER BY Name", out _);
                var result = new DrillResult(currentCompany, DateTime.UtcNow, last, accounts, sequences, created);
                Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(DrillPath, JsonSerializer.SerializeToUtf8Bytes(result));
            }
            finally { foreach (var file in Directory.EnumerateFiles(work)) File.Delete(file); Directory.Delete(work); }
        });
    }

    /// <summary>
    /// Hashes the file first, then lets the zip read it again to compress it. The recorded size is
    /// the stream length, which is the full file length after hashing. ValidateArchive checks both
    /// against the decompressed entry.
    /// </summary>
    private static void Add(string file, string name, List<ArchiveFile> list, ZipArchive zip)
    {
        using var input = File.OpenRead(file); var hash = Convert.ToHexString(SHA256.HashData(input));
        zip.CreateEntryFromFile(file, name, CompressionLevel.Optimal); list.Add(new(name, hash, input.Length));
    }

    /// <summary>
    /// Runs the same query on both connections and reads them in step. Every column must be equal
    /// by object Equals, which also requires the same .NET type, and both readers must run out
    /// together. The method returns the row count and, through last, the first column of the final
    /// row, or "—" when there are no rows.
    /// </summary>
    private static int Compare(SqliteConnection first, SqliteConnection second, string sql, out string last)
    {
        using var a = first.CreateCommand(); using var b = second.CreateCommand();
        a.CommandText = b.CommandText = sql;
        using var ra = a.ExecuteReader(); using var rb = b.ExecuteReader();
        var count = 0; last = "—";
        while (ra.Read())
        {
            if (!rb.Read()) throw new InvalidDataException("Missing restored record");
            for (var i = 0; i < ra.FieldCount; i++)
                if (!Equals(ra[i], rb[i])) throw new InvalidDataException("Restored financial data differs");
            last = ra[0].ToString()!; count++;
        }
        if (rb.Read()) throw new InvalidDataException("Unexpected restored record");
        return count;
    }

    private sealed record ArchiveFile(string Name, string Sha256, long Size);
    /// <summary>
    /// CreateArchive always writes version 2. CompanyId and CompanyArchived fall back to their
    /// defaults when a manifest omits them.
    /// </summary>
    private sealed record ArchiveManifest(int Version, DateTime CreatedUtc, IReadOnlyList<ArchiveFile> Files, Guid? CompanyId = null, bool CompanyArchived = false);
    /// <summary>
    /// Serialized to last-verified-restore.json. ArchiveUtc holds the manifest creation time of the
    /// archive that was tested.
    /// </summary>
    private sealed record DrillResult(Guid Company, DateTime Utc, string Invoice, int Accounts, int Sequences, DateTime? ArchiveUtc = null);
}
