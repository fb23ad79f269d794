/*
 * Builds one page of a combined, filterable operations timeline by running a single raw SQLite
 * command over the EF Core connection. ReadCoreAsync first checks the filter and reads the
 * caller's shift-balance permission. It then builds an events CTE that maps every source table
 * onto the same twelve columns. Filters, paging and a windowed row count are applied on top of
 * that CTE. CommandAsync supplies the connection, the ambient transaction and the $balances flag,
 * and Parameter binds every other value by name. When a later page comes back empty, the same
 * WHERE clause is run again as a plain count so that the caller still gets the true total.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class OperationTimelineService(PosDbContext db, ICurrentUser session) : IOperationTimeline, IOperationTimelineMoney
{
    /// <summary>
    /// Shared by the timeline interfaces: account and payment narrow rows to those present in the
    /// money_scope CTE, and when both are null that CTE and its EXISTS clause are left out of the
    /// SQL entirely.
    /// </summary>
    private async Task<OperationTimelinePage> ReadCoreAsync(OperationTimelineFilter filter, Guid? account, PaymentMethod? payment, CancellationToken ct)
    {
        // RequireAsync is awaited before the null check, so it runs even when filter is null.
        await RequireAsync(ct); ArgumentNullException.ThrowIfNull(filter);
        // Only the calendar dates count, and both ends are inclusive. A From of day 1 and a To of
        // day 31 differ by 30 days and pass. A To of day 32, or a To earlier than From, throws.
        if (filter.From.Date > filter.To.Date || (filter.To.Date - filter.From.Date).TotalDays > 30) throw new ArgumentException("اختر فترة من يوم إلى31 يومًا / Choose a period of one to 31 days");
        // These bounds also cap the offset: (100000 − 1) × 500 = 49,999,500, which fits in an int,
        // so the checked multiplication below cannot overflow.
        if (filter.Page < 1 || filter.Page > 100_000 || filter.PageSize is < 1 or > 500) throw new ArgumentException("صفحة غير صحيحة / Invalid page");
        // Null EmployeeId or TerminalId means no filter, while Guid.Empty is rejected outright. A
        // non-empty Kind must be a key of OperationTimelineKinds.Names. A null Search passes,
        // because the lifted comparison null > 200 is false.
        if (filter.EmployeeId == Guid.Empty || filter.TerminalId == Guid.Empty ||
            (!string.IsNullOrEmpty(filter.Kind) && !OperationTimelineKinds.Names.ContainsKey(filter.Kind)) || filter.Search?.Length > 200) throw new ArgumentException("تصفية غير صحيحة / Invalid filter");
        // Throws if the session has no UserId. The result becomes $balances, which the SQL uses to
        // blank opening cash, the settlement difference and reason, and closing notes.
        var balances = await PermissionQueries.HasPermissionAsync(db, session.UserId!.Value, "shifts.closingBalances", ct);
        await using var command = await CommandAsync(balances, ct);
        // Also decides whether the $account and $payment placeholders exist in the SQL, so it must
        // agree with the parameter binding below.
        var financial = account is not null || payment is not null;
        // Each UNION arm yields At, Id, SourceType, Kind, Number, Amount, Actor, Description,
        // Status, DocumentDate, Changes and Device. Changes holds pipe-joined revision totals for
        // invoices only. Transfers that are themselves reversals are excluded from TRANSFER and
        // appear only as TRANSFER_CANCEL. Settlement times have 'T' replaced by a space so they
        // compare with the $from/$to text format. count(*) OVER() is computed before LIMIT, so
        // every row carries the full match count. AND binds tighter than OR, which scopes the
        // REPORT_OPEN test. The Kind and Id tie-breakers keep page boundaries stable when times
        // are equal.
        command.CommandText = "WITH events(At,Id,SourceType,Kind,Number,Amount,Actor,Description,Status,DocumentDate,Changes,Device) AS (\n" +
 "  SELECT i.CreatedAtUtc,i.Id,'SalesInvoice','SALE',i.InvoiceNumber,i.GrandTotal,i.CreatedById,COALESCE(NULLIF(trim(i.Notes),'')||' — ','')||COALESCE(c.Name,'عميل نقدي'),CASE i.Status WHEN 1 THEN 'معتمدة' WHEN 0 THEN 'معلقة' ELSE 'ملغاة' END,i.InvoiceDateUtc,\n    (SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=i.Id AND r.Purchase=0),' '\n  FROM SalesInvoices i LEFT JOIN Customers c ON c.Id=i.CustomerId\n  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesCreditNote','SALE_RETURN',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber||' — '||n.Reason,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesCreditNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId\n  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesDebitNote','DEBIT',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesDebitNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId\n" +
 "  UNION ALL SELECT p.CreatedAtUtc,p.Id,'PurchaseInvoice','PURCHASE',p.InvoiceNumber,p.GrandTotal,p.CreatedById,COALESCE(NULLIF(trim(p.Notes),'')||' — ','')||COALESCE(s.Name,'')||COALESCE(' — مرجع المورد: '||NULLIF(trim(p.SupplierInvoiceNumber),''),''),'معتمدة',p.InvoiceDateUtc,(SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=p.Id AND r.Purchase=1),'' FROM PurchaseInvoices p LEFT JOIN Suppliers s ON s.Id=p.SupplierId\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'PurchaseReturnRecord','PURCHASE_RETURN',r.Number,r.GrandTotal,r.CreatedById,'الفاتورة الأصلية '||p.InvoiceNumber||' — '||r.Reason,'محفوظ',r.CreatedAtUtc,NULL,'' FROM PurchaseReturnRecords r JOIN PurchaseInvoices p ON p.Id=r.PurchaseInvoiceId\n" +
 "  UNION ALL SELECT v.CreatedAtUtc,v.Id,'Voucher',CASE v.Type WHEN 0 THEN 'RECEIPT' WHEN 1 THEN 'PAYMENT' ELSE 'EXPENSE' END,v.Number,v.Amount,v.CreatedById,COALESCE(NULLIF(trim(v.Description),'')||' — ','')||COALESCE(a.Name,'')||COALESCE(' — '||NULLIF(trim(v.PartyName),''),'')||COALESCE(' — مرجع: '||NULLIF(trim(v.ExternalReference),''),''),CASE v.IsVoided WHEN 1 THEN 'ملغى — راجع حدث الإلغاء' ELSE 'معتمد' END,v.VoucherDateUtc,NULL,'' FROM Vouchers v LEFT JOIN FinancialAccounts a ON a.Id=v.AccountId\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'VoucherReversal','VOUCHER_CANCEL',r.Number,v.Amount,r.CreatedById,'السند الأصلي '||v.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM VoucherReversals r JOIN Vouchers v ON v.Id=r.VoucherId\n" +
 "  UNION ALL SELECT t.CreatedAtUtc,t.Id,'AccountTransfer','TRANSFER',t.Number,t.Amount,t.CreatedById,COALESCE(NULLIF(trim(t.Notes),'')||' — ','')||'من '||COALESCE(f.Name,'')||' إلى '||COALESCE(a.Name,''),'محفوظ',t.TransferDateUtc,NULL,'' FROM AccountTransfers t LEFT JOIN FinancialAccounts f ON f.Id=t.FromAccountId LEFT JOIN FinancialAccounts a ON a.Id=t.ToAccountId WHERE NOT EXISTS(SELECT 1 FROM TransferReversals r WHERE r.ReversingTransferId=t.Id)\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'TransferReversal','TRANSFER_CANCEL',t.Number,t.Amount,r.CreatedById,'إلغاء التحويل '||o.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM TransferReversals r JOIN AccountTransfers t ON t.Id=r.ReversingTransferId JOIN AccountTransfers o ON o.Id=r.TransferId\n" +
 "  UNION ALL SELECT s.OpenedAtUtc,s.Id,'CashShift','SHIFT_OPEN',s.Number,CASE WHEN $balances=1 THEN s.OpeningCash ELSE NULL END,s.UserId,COALESCE(a.Name,''),'فتح',s.OpenedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId\n  UNION ALL SELECT s.ClosedAtUtc,s.Id,'CashShift','SHIFT_CLOSE',s.Number,NULL,s.UserId,CASE WHEN $balances=1 THEN COALESCE(NULLIF(trim(s.Notes),'')||' — ','') ELSE '' END||COALESCE(a.Name,''),'إقفال محفوظ',s.ClosedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId WHERE s.ClosedAtUtc IS NOT NULL\n" +
 "  UNION ALL SELECT r.CreatedAtUtc,r.Id,'DocumentRevision',CASE r.IsReturn WHEN 1 THEN 'LEGACY_RETURN' ELSE 'REVISION' END,COALESCE(r.ReturnNumber,r.Number),r.TotalChange,r.CreatedById,r.Reason,CASE r.Purchase WHEN 1 THEN 'مشتريات' ELSE 'مبيعات' END,r.CreatedAtUtc,NULL,'' FROM DocumentRevisions r\n  UNION ALL SELECT m.CreatedAtUtc,m.Id,'InventoryMovement','STOCK_ADJUST',p.ProductNumber,NULL,m.CreatedById,p.NameAr||' — '||COALESCE(m.Notes,''),'محفوظ',m.MovementDateUtc,NULL,'' FROM InventoryMovements m JOIN Products p ON p.Id=m.ProductId WHERE m.Type IN(0,5,6,7)\n  UNION ALL SELECT t.CreatedAtUtc,t.Id,'WarehouseTransfer','STOCK_TRANSFER',t.Number,NULL,t.CreatedById,'من '||COALESCE(f.NameAr,'')||' إلى '||COALESCE(a.NameAr,'')||' — '||t.Reason,'محفوظ',t.CreatedAtUtc,NULL,'' FROM WarehouseTransfers t LEFT JOIN Warehouses f ON f.Id=t.FromWarehouseId LEFT JOIN Warehouses a ON a.Id=t.ToWarehouseId\n  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog','FINANCIAL_EDIT',COALESCE(json_extract(a.OldValuesJson,'$.Number'),''),NULL,a.UserId,a.EntityName,'تعديل مرتبط بإلغاء وبديل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action='FinancialDocumentEdit'\n  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog',CASE a.Action WHEN 'Activity.SignIn' THEN 'SIGN_IN' WHEN 'Activity.Reprint' THEN 'REPRINT' ELSE 'REPORT_OPEN' END,COALESCE(a.EntityId,''),NULL,a.UserId,'نشاط مستخدم','مسجل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action IN('Activity.SignIn','Activity.Reprint','Activity.ReportOpened')\n" +
 "  UNION ALL SELECT replace(s.ApprovedAtUtc,'T',' '),s.Id,'ShiftVarianceSettlement','SHIFT_SETTLE',s.ShiftNumber,CASE WHEN $balances=1 THEN s.Difference ELSE NULL END,s.ApprovedBy,CASE WHEN $balances=1 THEN s.Reason ELSE 'تفاصيل المطابقة محجوبة بالصلاحية' END,'تسوية محفوظة',s.ApprovedAtUtc,NULL,'' FROM ShiftVarianceSettlements s\n)" +
 (financial ? MoneyScopeSql : "") + "SELECT e.*,COALESCE(u.DisplayName,'غير مسجل') Employee,COALESCE(o.TerminalName,NULLIF(trim(e.Device),''),'غير مسجل') Terminal,COALESCE(o.BranchName,'غير مسجل') Branch,count(*) OVER() Total\n" +
 "FROM events e LEFT JOIN Users u ON u.Id=e.Actor COLLATE NOCASE\nLEFT JOIN OperationOrigins o ON o.EntityId=e.Id COLLATE NOCASE AND o.EntityType=e.SourceType\n" +
 "WHERE e.At >= $from AND e.At < $to AND ($employee IS NULL OR e.Actor=$employee COLLATE NOCASE)\n" +
 "AND ($terminal IS NULL OR o.TerminalId=$terminal COLLATE NOCASE) AND ($kind IS NULL OR e.Kind=$kind)\n" +
 "AND ($search='' OR instr(lower(e.Number||' '||COALESCE(e.Description,'')||' '||COALESCE(u.DisplayName,'')||' '||COALESCE(o.TerminalName,NULLIF(trim(e.Device),''),'')||' '||COALESCE(o.BranchName,'')||' '||COALESCE(e.Status,'')),lower($search))>0 OR ($search<>'' AND e.Kind='SALE' AND EXISTS(SELECT 1 FROM SalesPayments p WHERE p.SalesInvoiceId=e.Id AND p.Reference=$search COLLATE NOCASE))\n" +
 "OR ($search<>'' AND e.Kind IN ('SALE','SALE_RETURN') AND EXISTS(SELECT 1 FROM InstallmentReceivables r WHERE (CASE WHEN e.Kind='SALE' AND r.CreditNoteId IS NULL THEN r.InvoiceId ELSE r.CreditNoteId END)=e.Id AND r.ProviderReference=$search COLLATE NOCASE))\n" +
 "OR instr($eventKinds,'|'||e.Kind||'|')>0 OR e.Kind='REPORT_OPEN' AND instr($reportKinds,'|'||e.Number||'|')>0)" +
 (financial ? " AND EXISTS(SELECT 1 FROM money_scope m WHERE m.Kind=e.Kind AND m.Id=e.Id COLLATE NOCASE AND ($account IS NULL OR m.AccountId=$account COLLATE NOCASE) AND ($payment IS NULL OR m.Method=$payment))" : "") + (filter.NewestFirst ? " ORDER BY e.At DESC,e.Kind DESC,e.Id DESC" : " ORDER BY e.At,e.Kind,e.Id") + " LIMIT $limit OFFSET $offset";
        // Bound only when financial, since only then does the SQL reference them. payment is cast
        // to int to be compared with m.Method.
        if (financial) { Parameter(command, "$account", account?.ToString()); Parameter(command, "$payment", payment is null ? null : (int)payment); }
        // This is a half-open range: rows from the start of From's day up to, but not including,
        // the start of the day after To. Both bounds go through BusinessPeriod.Utc and are then
        // formatted as text. This is why At must be compared as text in the same layout.
        Parameter(command, "$from", Stamp(BusinessPeriod.Utc(filter.From.Date))); Parameter(command, "$to", Stamp(BusinessPeriod.Utc(filter.To.Date.AddDays(1))));
        // A null value reaches SQL as NULL, which makes the matching "$x IS NULL" test true and
        // switches that filter off. An empty Kind is turned into null for the same reason.
        Parameter(command, "$employee", filter.EmployeeId?.ToString()); Parameter(command, "$terminal", filter.TerminalId?.ToString()); Parameter(command, "$kind", string.IsNullOrEmpty(filter.Kind) ? null : filter.Kind);
        // A missing search becomes '', which the SQL treats as no text filter. For example, page 3
        // with size 50 gives an offset of 100.
        Parameter(command, "$search", filter.Search?.Trim() ?? ""); Parameter(command, "$limit", filter.PageSize); Parameter(command, "$offset", checked((filter.Page - 1) * filter.PageSize));
        // Finds report kinds whose display label contains the search text. It matches labels
        // rather than raw enum names, so typing a report's visible title finds REPORT_OPEN rows,
        // whose Number holds the report identifier.
        var reportKinds = string.IsNullOrWhiteSpace(filter.Search) ? Array.Empty<string>() : Enum.GetValues<ReportKind>().Where(x => OperationTimelineLabels.Report(x.ToString()).Contains(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.ToString()).ToArray();
        // Pipe-wrapping the list and searching for '|'||e.Number||'|' matches whole names only.
        // For example, "|A|B|" matches A but not a bare substring of A. An empty string never
        // matches, because the probe always contains pipes.
        Parameter(command, "$reportKinds", reportKinds.Length == 0 ? "" : "|" + string.Join('|', reportKinds) + "|");
        // Same idea for event kinds: Names maps a kind key to its label, and any kind whose label
        // contains the search text matches all of its rows.
        var eventKinds = string.IsNullOrWhiteSpace(filter.Search) ? Array.Empty<string>() : OperationTimelineKinds.Names.Where(x => x.Value.Contains(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToArray();
        Parameter(command, "$eventKinds", eventKinds.Length == 0 ? "" : "|" + string.Join('|', eventKinds) + "|");
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<OperationTimelineRow>(); var total = 0;
        // Every row carries the same windowed Total, so keeping the last one read is enough. With
        // no rows, total stays 0.
        while (await reader.ReadAsync(ct)) { rows.Add(Row(reader)); total = reader.GetInt32(reader.GetOrdinal("Total")); }
        // Closes the reader explicitly so that the same command, with its bound parameters, can be
        // executed again below. The later await using dispose then runs on an already-closed
        // reader.
        await reader.DisposeAsync();
        // An empty first page really does mean zero matches. An empty later page only means the
        // offset went past the end, and since no rows came back, no Total value was read.
        if (rows.Count == 0 && filter.Page > 1)
        {
            var text = command.CommandText;
            // Takes the joins and the full WHERE clause, and stops before ORDER BY, LIMIT and
            // OFFSET. The count therefore applies exactly the same filters, and the already-bound
            // $limit and $offset are simply left unused.
            var start = text.LastIndexOf("FROM events e LEFT JOIN", StringComparison.Ordinal);
            var end = text.LastIndexOf(" ORDER BY", StringComparison.Ordinal);
            // Repeats the events CTE and the optional money scope ahead of the copied WHERE
            // clause. It must stay identical to the definition above, or the count will disagree
            // with the paged rows.
            command.CommandText = "WITH events(At,Id,SourceType,Kind,Number,Amount,Actor,Description,Status,DocumentDate,Changes,Device) AS (\n  SELECT i.CreatedAtUtc,i.Id,'SalesInvoice','SALE',i.InvoiceNumber,i.GrandTotal,i.CreatedById,COALESCE(NULLIF(trim(i.Notes),'')||' — ','')||COALESCE(c.Name,'عميل نقدي'),CASE i.Status WHEN 1 THEN 'معتمدة' WHEN 0 THEN 'معلقة' ELSE 'ملغاة' END,i.InvoiceDateUtc,\n    (SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=i.Id AND r.Purchase=0),' '\n  FROM SalesInvoices i LEFT JOIN Customers c ON c.Id=i.CustomerId\n  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesCreditNote','SALE_RETURN',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber||' — '||n.Reason,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesCreditNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId\n  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesDebitNote','DEBIT',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesDebitNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId\n  UNION ALL SELECT p.CreatedAtUtc,p.Id,'PurchaseInvoice','PURCHASE',p.InvoiceNumber,p.GrandTotal,p.CreatedById,COALESCE(NULLIF(trim(p.Notes),'')||' — ','')||COALESCE(s.Name,'')||COALESCE(' — مرجع المورد: '||NULLIF(trim(p.SupplierInvoiceNumber),''),''),'معتمدة',p.InvoiceDateUtc,(SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=p.Id AND r.Purchase=1),'' FROM PurchaseInvoices p LEFT JOIN Suppliers s ON s.Id=p.SupplierId\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'PurchaseReturnRecord','PURCHASE_RETURN',r.Number,r.GrandTotal,r.CreatedById,'الفاتورة الأصلية '||p.InvoiceNumber||' — '||r.Reason,'محفوظ',r.CreatedAtUtc,NULL,'' FROM PurchaseReturnRecords r JOIN PurchaseInvoices p ON p.Id=r.PurchaseInvoiceId\n  UNION ALL SELECT v.CreatedAtUtc,v.Id,'Voucher',CASE v.Type WHEN 0 THEN 'RECEIPT' WHEN 1 THEN 'PAYMENT' ELSE 'EXPENSE' END,v.Number,v.Amount,v.CreatedById,COALESCE(NULLIF(trim(v.Description),'')||' — ','')||COALESCE(a.Name,'')||COALESCE(' — '||NULLIF(trim(v.PartyName),''),'')||COALESCE(' — مرجع: '||NULLIF(trim(v.ExternalReference),''),''),CASE v.IsVoided WHEN 1 THEN 'ملغى — راجع حدث الإلغاء' ELSE 'معتمد' END,v.VoucherDateUtc,NULL,'' FROM Vouchers v LEFT JOIN FinancialAccounts a ON a.Id=v.AccountId\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'VoucherReversal','VOUCHER_CANCEL',r.Number,v.Amount,r.CreatedById,'السند الأصلي '||v.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM VoucherReversals r JOIN Vouchers v ON v.Id=r.VoucherId\n  UNION ALL SELECT t.CreatedAtUtc,t.Id,'AccountTransfer','TRANSFER',t.Number,t.Amount,t.CreatedById,COALESCE(NULLIF(trim(t.Notes),'')||' — ','')||'من '||COALESCE(f.Name,'')||' إلى '||COALESCE(a.Name,''),'محفوظ',t.TransferDateUtc,NULL,'' FROM AccountTransfers t LEFT JOIN FinancialAccounts f ON f.Id=t.FromAccountId LEFT JOIN FinancialAccounts a ON a.Id=t.ToAccountId WHERE NOT EXISTS(SELECT 1 FROM TransferReversals r WHERE r.ReversingTransferId=t.Id)\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'TransferReversal','TRANSFER_CANCEL',t.Number,t.Amount,r.CreatedById,'إلغاء التحويل '||o.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM TransferReversals r JOIN AccountTransfers t ON t.Id=r.ReversingTransferId JOIN AccountTransfers o ON o.Id=r.TransferId\n  UNION ALL SELECT s.OpenedAtUtc,s.Id,'CashShift','SHIFT_OPEN',s.Number,CASE WHEN $balances=1 THEN s.OpeningCash ELSE NULL END,s.UserId,COALESCE(a.Name,''),'فتح',s.OpenedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId\n  UNION ALL SELECT s.ClosedAtUtc,s.Id,'CashShift','SHIFT_CLOSE',s.Number,NULL,s.UserId,CASE WHEN $balances=1 THEN COALESCE(NULLIF(trim(s.Notes),'')||' — ','') ELSE '' END||COALESCE(a.Name,''),'إقفال محفوظ',s.ClosedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId WHERE s.ClosedAtUtc IS NOT NULL\n  UNION ALL SELECT r.CreatedAtUtc,r.Id,'DocumentRevision',CASE r.IsReturn WHEN 1 THEN 'LEGACY_RETURN' ELSE 'REVISION' END,COALESCE(r.ReturnNumber,r.Number),r.TotalChange,r.CreatedById,r.Reason,CASE r.Purchase WHEN 1 THEN 'مشتريات' ELSE 'مبيعات' END,r.CreatedAtUtc,NULL,'' FROM DocumentRevisions r\n  UNION ALL SELECT m.CreatedAtUtc,m.Id,'InventoryMovement','STOCK_ADJUST',p.ProductNumber,NULL,m.CreatedById,p.NameAr||' — '||COALESCE(m.Notes,''),'محفوظ',m.MovementDateUtc,NULL,'' FROM InventoryMovements m JOIN Products p ON p.Id=m.ProductId WHERE m.Type IN(0,5,6,7)\n  UNION ALL SELECT t.CreatedAtUtc,t.Id,'WarehouseTransfer','STOCK_TRANSFER',t.Number,NULL,t.CreatedById,'من '||COALESCE(f.NameAr,'')||' إلى '||COALESCE(a.NameAr,'')||' — '||t.Reason,'محفوظ',t.CreatedAtUtc,NULL,'' FROM WarehouseTransfers t LEFT JOIN Warehouses f ON f.Id=t.FromWarehouseId LEFT JOIN Warehouses a ON a.Id=t.ToWarehouseId\n  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog','FINANCIAL_EDIT',COALESCE(json_extract(a.OldValuesJson,'$.Number'),''),NULL,a.UserId,a.EntityName,'تعديل مرتبط بإلغاء وبديل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action='FinancialDocumentEdit'\n  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog',CASE a.Action WHEN 'Activity.SignIn' THEN 'SIGN_IN' WHEN 'Activity.Reprint' THEN 'REPRINT' ELSE 'REPORT_OPEN' END,COALESCE(a.EntityId,''),NULL,a.UserId,'نشاط مستخدم','مسجل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action IN('Activity.SignIn','Activity.Reprint','Activity.ReportOpened')\n  UNION ALL SELECT replace(s.ApprovedAtUtc,'T',' '),s.Id,'ShiftVarianceSettlement','SHIFT_SETTLE',s.ShiftNumber,CASE WHEN $balances=1 THEN s.Difference ELSE NULL END,s.ApprovedBy,CASE WHEN $balances=1 THEN s.Reason ELSE 'تفاصيل المطابقة محجوبة بالصلاحية' END,'تسوية محفوظة',s.ApprovedAtUtc,NULL,'' FROM ShiftVarianceSettlements s\n)" + (financial ? MoneyScopeSql : "") + " SELECT count(*) " + text[start..end];
            // SQLite returns count(*) as a 64-bit integer, and it is narrowed here to the page's
            // int total.
            total = Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }
        // Page and PageSize are echoed back from the filter as given, so together with total the
        // caller can compute the page count.
        return new(rows, total, filter.Page, filter.PageSize);
    }
    /// <summary>
    /// Uses the DbContext's own connection and opens it if needed, without closing it afterwards,
    /// so the context keeps ownership. Joining the current EF transaction lets the query run inside
    /// it and see that transaction's uncommitted writes.
    /// </summary>
    private async Task<DbCommand> CommandAsync(bool balances, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync(ct);
        // $balances is bound here, once per command, because every SQL text built above refers to
        // it.
        var value = connection.CreateCommand(); value.Transaction = db.Database.CurrentTransaction?.GetDbTransaction(); Parameter(value, "$balances", balances ? 1 : 0); return value;
    }
    /// <summary>
    /// A null is mapped to DBNull.Value because ADO.NET parameters carry SQL NULL that way. The SQL
    /// filters rely on NULL to mean "no filter".
    /// </summary>
    private static void Parameter(DbCommand command, string key, object? value) { var p = command.CreateParameter(); p.ParameterName = key; p.Value = value ?? DBNull.Value; command.Parameters.Add(p); }
    /// <summary>
    /// Produces the same sortable text layout the SQL compares against, for example "yyyy-MM-dd
    /// 00:00:00" at a day start, with invariant digits and separators.
    /// </summary>
    private static string Stamp(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Text without an offset is read as UTC and returned with DateTimeKind.Utc. Text with an
    /// offset is converted to UTC.
    /// </summary>
    private static DateTime Date(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
