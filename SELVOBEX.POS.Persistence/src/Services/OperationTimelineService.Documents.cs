/*
 * Builds the detail view for one operation-timeline entry from its kind code and id. LoadAsync
 * first checks that the kind is known and that the caller holds one of the kind's preview rights.
 * It then runs a single SQL query that unions every event source into a common row shape and picks
 * the row matching both kind and id. Next it branches on the kind, reading the underlying entities
 * to append labelled fields and item lines, partly through the shared Document reader and the
 * local Balance helper. Whether the caller holds the closing-balance right is read once, and it
 * decides which cash, difference and balance figures appear at all.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class OperationTimelineService : IOperationTimeline, IOperationTimelineMoney
{
    /// <summary>
    /// Throws ArgumentException for an unknown kind or an empty id, and UnauthorizedAccessException
    /// when no preview right matches. Throws InvalidOperationException when the query finds no row
    /// or an archived snapshot deserializes to null. Entity reads made with SingleAsync also throw
    /// when their record is absent.
    /// </summary>
    public async Task<OperationTimelineDocument> LoadAsync(string kind, Guid id, CancellationToken ct = default)
    {
        // Runs before any validation or query; the permission checks below then read
        // session.UserId with the null-forgiving operator.
        await RequireAsync(ct);
        // The kind must be a key of OperationTimelineKinds.Names, which the Operation field below
        // also indexes for its display name.
        if (!OperationTimelineKinds.Names.ContainsKey(kind) || id == Guid.Empty) throw new ArgumentException("مستند غير صحيح / Invalid document");
        var granted = false;
        // Holding any single right from the kind's preview list is enough; the loop stops at the
        // first one held, so later rights are not queried.
        foreach (var permission in OperationTimelineAccess.PreviewPermissions(kind))
            if (await PermissionQueries.HasPermissionAsync(db, session.UserId!.Value, permission, ct))
            { granted = true; break; }
        if (!granted) throw new UnauthorizedAccessException("ليست لديك صلاحية معاينة هذا المستند / Document preview permission required");
        // Read once and reused: it is handed to CommandAsync, and it later decides whether opening
        // cash, closing figures, settlement details and pre-event balances are shown.
        var balances = await PermissionQueries.HasPermissionAsync(db, session.UserId!.Value, "shifts.closingBalances", ct);
        OperationTimelineRow row;
        // Inside the query, $balances=1 controls whether shift opening cash, settlement difference
        // and settlement reason are returned. Otherwise they come back as NULL or a fixed withheld
        // text, and shift closing notes are left out of the description.
        await using (var command = await CommandAsync(balances, ct))
        {
            // Every source yields rows with the twelve columns named in the events list. The outer
            // filter needs both Kind and Id because one id can produce several rows: a closed cash
            // shift appears as SHIFT_OPEN and SHIFT_CLOSE with the same id, and audit-log rows
            // share one source type. Transfers that are themselves reversals are left out of
            // TRANSFER rows and appear only as TRANSFER_CANCEL under the reversal's id. Id
            // comparisons use COLLATE NOCASE, so an id stored in upper case still matches the
            // lower-case text that Guid.ToString produces.
            command.CommandText = """
WITH events(At,Id,SourceType,Kind,Number,Amount,Actor,Description,Status,DocumentDate,Changes,Device) AS (
  SELECT i.CreatedAtUtc,i.Id,'SalesInvoice','SALE',i.InvoiceNumber,i.GrandTotal,i.CreatedById,COALESCE(NULLIF(trim(i.Notes),'')||' — ','')||COALESCE(c.Name,'عميل نقدي'),CASE i.Status WHEN 1 THEN 'معتمدة' WHEN 0 THEN 'معلقة' ELSE 'ملغاة' END,i.InvoiceDateUtc,
    (SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=i.Id AND r.Purchase=0),' '
  FROM SalesInvoices i LEFT JOIN Customers c ON c.Id=i.CustomerId
  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesCreditNote','SALE_RETURN',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber||' — '||n.Reason,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesCreditNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId
  UNION ALL SELECT n.CreatedAtUtc,n.Id,'SalesDebitNote','DEBIT',n.Number,n.GrandTotal,n.CreatedById,'الفاتورة الأصلية '||i.InvoiceNumber,'محفوظ',n.CreatedAtUtc,NULL,'' FROM SalesDebitNotes n JOIN SalesInvoices i ON i.Id=n.SalesInvoiceId
  UNION ALL SELECT p.CreatedAtUtc,p.Id,'PurchaseInvoice','PURCHASE',p.InvoiceNumber,p.GrandTotal,p.CreatedById,COALESCE(NULLIF(trim(p.Notes),'')||' — ','')||COALESCE(s.Name,'')||COALESCE(' — مرجع المورد: '||NULLIF(trim(p.SupplierInvoiceNumber),''),''),'معتمدة',p.InvoiceDateUtc,(SELECT group_concat(r.TotalChange,'|') FROM DocumentRevisions r WHERE r.DocumentId=p.Id AND r.Purchase=1),'' FROM PurchaseInvoices p LEFT JOIN Suppliers s ON s.Id=p.SupplierId
  UNION ALL SELECT r.CreatedAtUtc,r.Id,'PurchaseReturnRecord','PURCHASE_RETURN',r.Number,r.GrandTotal,r.CreatedById,'الفاتورة الأصلية '||p.InvoiceNumber||' — '||r.Reason,'محفوظ',r.CreatedAtUtc,NULL,'' FROM PurchaseReturnRecords r JOIN PurchaseInvoices p ON p.Id=r.PurchaseInvoiceId
  UNION ALL SELECT v.CreatedAtUtc,v.Id,'Voucher',CASE v.Type WHEN 0 THEN 'RECEIPT' WHEN 1 THEN 'PAYMENT' ELSE 'EXPENSE' END,v.Number,v.Amount,v.CreatedById,COALESCE(NULLIF(trim(v.Description),'')||' — ','')||COALESCE(a.Name,'')||COALESCE(' — '||NULLIF(trim(v.PartyName),''),'')||COALESCE(' — مرجع: '||NULLIF(trim(v.ExternalReference),''),''),CASE v.IsVoided WHEN 1 THEN 'ملغى — راجع حدث الإلغاء' ELSE 'معتمد' END,v.VoucherDateUtc,NULL,'' FROM Vouchers v LEFT JOIN FinancialAccounts a ON a.Id=v.AccountId
  UNION ALL SELECT r.CreatedAtUtc,r.Id,'VoucherReversal','VOUCHER_CANCEL',r.Number,v.Amount,r.CreatedById,'السند الأصلي '||v.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM VoucherReversals r JOIN Vouchers v ON v.Id=r.VoucherId
  UNION ALL SELECT t.CreatedAtUtc,t.Id,'AccountTransfer','TRANSFER',t.Number,t.Amount,t.CreatedById,COALESCE(NULLIF(trim(t.Notes),'')||' — ','')||'من '||COALESCE(f.Name,'')||' إلى '||COALESCE(a.Name,''),'محفوظ',t.TransferDateUtc,NULL,'' FROM AccountTransfers t LEFT JOIN FinancialAccounts f ON f.Id=t.FromAccountId LEFT JOIN FinancialAccounts a ON a.Id=t.ToAccountId WHERE NOT EXISTS(SELECT 1 FROM TransferReversals r WHERE r.ReversingTransferId=t.Id)
  UNION ALL SELECT r.CreatedAtUtc,r.Id,'TransferReversal','TRANSFER_CANCEL',t.Number,t.Amount,r.CreatedById,'إلغاء التحويل '||o.Number||' — '||r.Reason,'إلغاء مرتبط بالأصل',r.CreatedAtUtc,NULL,'' FROM TransferReversals r JOIN AccountTransfers t ON t.Id=r.ReversingTransferId JOIN AccountTransfers o ON o.Id=r.TransferId
  UNION ALL SELECT s.OpenedAtUtc,s.Id,'CashShift','SHIFT_OPEN',s.Number,CASE WHEN $balances=1 THEN s.OpeningCash ELSE NULL END,s.UserId,COALESCE(a.Name,''),'فتح',s.OpenedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId
  UNION ALL SELECT s.ClosedAtUtc,s.Id,'CashShift','SHIFT_CLOSE',s.Number,NULL,s.UserId,CASE WHEN $balances=1 THEN COALESCE(NULLIF(trim(s.Notes),'')||' — ','') ELSE '' END||COALESCE(a.Name,''),'إقفال محفوظ',s.ClosedAtUtc,NULL,'' FROM CashShifts s LEFT JOIN FinancialAccounts a ON a.Id=s.AccountId WHERE s.ClosedAtUtc IS NOT NULL
  UNION ALL SELECT r.CreatedAtUtc,r.Id,'DocumentRevision',CASE r.IsReturn WHEN 1 THEN 'LEGACY_RETURN' ELSE 'REVISION' END,COALESCE(r.ReturnNumber,r.Number),r.TotalChange,r.CreatedById,r.Reason,CASE r.Purchase WHEN 1 THEN 'مشتريات' ELSE 'مبيعات' END,r.CreatedAtUtc,NULL,'' FROM DocumentRevisions r
  UNION ALL SELECT m.CreatedAtUtc,m.Id,'InventoryMovement','STOCK_ADJUST',p.ProductNumber,NULL,m.CreatedById,p.NameAr||' — '||COALESCE(m.Notes,''),'محفوظ',m.MovementDateUtc,NULL,'' FROM InventoryMovements m JOIN Products p ON p.Id=m.ProductId WHERE m.Type IN(0,5,6,7)
  UNION ALL SELECT t.CreatedAtUtc,t.Id,'WarehouseTransfer','STOCK_TRANSFER',t.Number,NULL,t.CreatedById,'من '||COALESCE(f.NameAr,'')||' إلى '||COALESCE(a.NameAr,'')||' — '||t.Reason,'محفوظ',t.CreatedAtUtc,NULL,'' FROM WarehouseTransfers t LEFT JOIN Warehouses f ON f.Id=t.FromWarehouseId LEFT JOIN Warehouses a ON a.Id=t.ToWarehouseId
  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog','FINANCIAL_EDIT',COALESCE(json_extract(a.OldValuesJson,'$.Number'),''),NULL,a.UserId,a.EntityName,'تعديل مرتبط بإلغاء وبديل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action='FinancialDocumentEdit'
  UNION ALL SELECT a.CreatedAtUtc,a.Id,'AuditLog',CASE a.Action WHEN 'Activity.SignIn' THEN 'SIGN_IN' WHEN 'Activity.Reprint' THEN 'REPRINT' ELSE 'REPORT_OPEN' END,COALESCE(a.EntityId,''),NULL,a.UserId,'نشاط مستخدم','مسجل',a.CreatedAtUtc,NULL,a.DeviceName FROM AuditLogs a WHERE a.Action IN('Activity.SignIn','Activity.Reprint','Activity.ReportOpened')
  UNION ALL SELECT replace(s.ApprovedAtUtc,'T',' '),s.Id,'ShiftVarianceSettlement','SHIFT_SETTLE',s.ShiftNumber,CASE WHEN $balances=1 THEN s.Difference ELSE NULL END,s.ApprovedBy,CASE WHEN $balances=1 THEN s.Reason ELSE 'تفاصيل المطابقة محجوبة بالصلاحية' END,'تسوية محفوظة',s.ApprovedAtUtc,NULL,'' FROM ShiftVarianceSettlements s
) SELECT e.*,COALESCE(u.DisplayName,'غير مسجل') Employee,COALESCE(o.TerminalName,NULLIF(trim(e.Device),''),'غير مسجل') Terminal,COALESCE(o.BranchName,'غير مسجل') Branch FROM events e LEFT JOIN Users u ON u.Id=e.Actor COLLATE NOCASE LEFT JOIN OperationOrigins o ON o.EntityId=e.Id COLLATE NOCASE AND o.EntityType=e.SourceType WHERE e.Kind=$kind AND e.Id=$id COLLATE NOCASE
""";
            // Only $kind and $id are bound in this method, and the id is passed as Guid text.
            Parameter(command, "$kind", kind); Parameter(command, "$id", id.ToString());
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Only the first row is read; a missing row ends the call before any field is built.
            if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("المستند غير موجود / Document not found");
            row = Row(reader);
        }
        var fields = new List<OperationTimelineField>();
        var lines = new List<OperationTimelineLine>();
        // Null values and blank strings are skipped, so absent notes, references or names leave no
        // empty field; other values are stored as their ToString text. The label is not checked,
        // so calls with an empty label still add a field.
        void Add(string n, object? v) { if (v is not null && !(v is string s && string.IsNullOrWhiteSpace(s))) fields.Add(new(n, v.ToString()!)); }
        // Document figures, payments and archived receipts are interpreted by the shared Document
        // reader, writing into the same field and line lists in call order.
        var document = new Document(this, kind, ct, fields, lines);
        // These wrappers keep the branches below uniform; each call appends to fields and lines at
        // the moment it is made, so the order of calls sets the display order.
        void Details(DocumentDetails details) => document.Purchase(details);
        void Payments(IEnumerable<(PaymentMethod Method, decimal Amount)> payments) => document.PaymentSummary(payments);
        void Before(SaleReceipt receipt, decimal settledCredit) => document.Sale(receipt, settledCredit);
        // These header fields come from the query row and apply to every kind; the kind-specific
        // fields follow them in the order each branch adds them.
        Add("نوع العملية / Operation", OperationTimelineKinds.Names[kind]);
        // For report openings the number column holds the audit entity id, which
        // OperationTimelineLabels.Report turns into a display label.
        Add("المستند / Document", kind == "REPORT_OPEN" ? OperationTimelineLabels.Report(row.Number) : row.Number);
        Add("وقت التنفيذ / Execution time", BusinessPeriod.Stamp(row.ExecutedUtc, "yyyy-MM-dd HH:mm:ss"));
        // Shown only when it differs from the execution time; credit and debit notes fill both
        // columns from CreatedAtUtc, so they never get this field.
        if (row.DocumentUtc is { } d && d != row.ExecutedUtc) Add("تاريخ المستند / Document date", BusinessPeriod.Stamp(d, "yyyy-MM-dd HH:mm:ss"));
        // Amount is null for stock movements, audit entries, shift closes, and shift openings and
        // settlements without the balances right, so no amount field appears for them.
        Add("الموظف / Employee", row.Employee); Add("الجهاز / Device", row.Terminal); Add("الفرع / Branch", row.Branch); if (row.Amount is { } amount) Add("مبلغ العملية / Operation amount", Money(amount)); Add("الحالة / Status", row.Status); Add("البيان / Description", row.Description);
        if (kind is "SALE" or "PURCHASE")
        {
            // The first argument selects the purchase path; the header and lines go through the
            // Document reader, and for purchases the header's due is what Balance receives.
            var details = await new DocumentService(db, session, null).GetAsync(kind == "PURCHASE", id);
            Details(details);
            if (kind == "SALE")
            {
                var old = await db.SalesPayments.AsNoTracking().Where(x => x.SalesInvoiceId == id).Select(x => new { x.Method, x.Amount }).ToListAsync(ct);
                // Only an installment receivable not yet tied to a credit note counts;
                // SingleOrDefaultAsync throws if more than one such receivable exists for the
                // invoice.
                var promises = await db.InstallmentReceivables.AsNoTracking().Where(x => x.InvoiceId == id && x.CreditNoteId == null).Select(x => new { Name = x.Provider.Name, x.ProviderReference, x.Gross }).SingleOrDefaultAsync(ct);
                // The stored sales payments and the installment gross are merged into one list.
                // For example, a cash payment of 50 plus a receivable of 150 gives two entries,
                // the second with the Installment method.
                Payments(old.Select(x => (x.Method, x.Amount)).Concat(promises is null ? Array.Empty<(PaymentMethod, decimal)>() : new[] { (PaymentMethod.Installment, promises.Gross) }));
                if (promises is not null) { Add("مزود التقسيط / Installment provider", promises.Name); Add("مرجع مزود التقسيط / Installment provider reference", promises.ProviderReference); }
            }
            else await Balance(id, details.Header.Due, null);
        }
        else if (kind is "SALE_RETURN" or "DEBIT")
        {
            // Credit and debit notes keep an archived receipt as JSON, so the view comes from what
            // was saved with the note, not from the current invoice.
            var receipt = kind == "SALE_RETURN"
                ? await db.SalesCreditNotes.Where(x => x.Id == id).Select(x => x.ReceiptJson).SingleAsync(ct)
                : await db.SalesDebitNotes.Where(x => x.Id == id).Select(x => x.ReceiptJson).SingleAsync(ct);
            var old = receipt;
            // Only credit notes carry a due reduction; debit notes pass 0 to the receipt reader.
            var due = kind == "SALE_RETURN" ? await db.SalesCreditNotes.Where(x => x.Id == id).Select(x => x.DueReduction).SingleAsync(ct) : 0m;
            // A JSON archive that deserializes to null is rejected as invalid rather than shown
            // empty.
            Before(JsonSerializer.Deserialize<SaleReceipt>(old) ?? throw new InvalidOperationException("أرشيف مستند غير صالح / Invalid archive"), due);
        }
        else if (kind == "PURCHASE_RETURN")
        {
            // The return record supplies both its archived receipt and its due reduction; Balance
            // then maps the record id back to its purchase invoice.
            var record = await db.PurchaseReturnRecords.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
            Details(JsonSerializer.Deserialize<DocumentDetails>(record.ReceiptJson) ?? throw new InvalidOperationException("أرشيف مستند غير صالح / Invalid archive"));
            await Balance(id, record.DueReduction, null);
        }
        else if (kind is "REVISION" or "LEGACY_RETURN")
        {
            var revision = await db.DocumentRevisions.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
            // Revisions need a second right beyond the preview right: purchases.view for purchase
            // revisions and sales.history.view otherwise. It is awaited before any revision
            // content is added.
            await PermissionQueries.RequirePermissionAsync(db, session.UserId!.Value, revision.Purchase ? "purchases.view" : "sales.history.view", ct);
            // BeforeJson holds the invoice snapshot taken before the revision; its header gives
            // the original number and total shown next to the recorded change.
            var before = JsonSerializer.Deserialize<DocumentDetails>(revision.BeforeJson) ?? throw new InvalidOperationException("أرشيف تعديل غير صالح / Invalid revision archive");
            Add("الفاتورة الأصلية / Original invoice", before.Header.Number);
            Add("قيمة الفاتورة قبل العملية / Invoice total before event", Money(before.Header.Total));
            Add("التغير / Change", Money(revision.TotalChange));
            Add("السبب / Reason", revision.Reason);
            if (revision.IsReturn && revision.Purchase)
            {
                // Purchase returns of this kind are shown from the invoice's printable return
                // list, picking the entry whose Id equals this revision's id; Single throws if
                // none or several match.
                var print = await new DocumentService(db, session, null).GetPurchaseReturnsAsync(revision.DocumentId);
                Details(print.Single(x => x.Id == id).Receipt);
            }
            else
            {
                // Other revisions list the snapshot's lines, introduced by a marker field so the
                // lines read as the pre-event state.
                Add("الأصناف التالية قبل العملية / The following lines precede the event", "✓");
                lines.AddRange(before.Lines.Select(x => new OperationTimelineLine(x.Name, x.Quantity, x.Price, x.Discount, x.Total)));
            }
            // Due is passed as 0, so with the balances right the before-event figure equals the
            // invoice's current due, stamped with the revision's creation time.
            await Balance(revision.DocumentId, 0m, revision.CreatedAtUtc);
        }
        else if (kind is "RECEIPT" or "PAYMENT" or "EXPENSE" or "VOUCHER_CANCEL")
        {
            var voucherId = id;
            // For a cancellation the id is the reversal's, so the voucher is reached through
            // reversal.VoucherId, and every voucher field describes the original voucher.
            if (kind == "VOUCHER_CANCEL")
            {
                var reversal = await db.VoucherReversals.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
                voucherId = reversal.VoucherId;
                Add("سبب الإلغاء / Cancellation reason", reversal.Reason);
            }
            var voucher = await db.Vouchers.AsNoTracking().Include(x => x.Account).Include(x => x.CounterAccount).Where(x => x.Id == voucherId).SingleAsync(ct);
            // The cancellation's own preview right is not enough: the caller must also hold a
            // preview right for the cancelled voucher's type. Any type other than Receipt or
            // Payment is checked as EXPENSE.
            if (kind == "VOUCHER_CANCEL")
            {
                var allowed = false;
                foreach (var permission in OperationTimelineAccess.PreviewPermissions(voucher.Type switch { VoucherType.Receipt => "RECEIPT", VoucherType.Payment => "PAYMENT", _ => "EXPENSE" }))
                    if (await PermissionQueries.HasPermissionAsync(db, session.UserId!.Value, permission, ct)) { allowed = true; break; }
                if (!allowed) throw new UnauthorizedAccessException("ليست لديك صلاحية معاينة نوع هذا السند / Permission for this voucher type is required");
            }
            // The amount goes through Payments as a single entry whose method comes from the
            // voucher account's type via PaymentMethodFor. Add skips a missing counter account,
            // party or reference.
            Add("السند الأصلي / Original voucher", voucher.Number); Add("الحساب / Account", voucher.Account.Name); Add("الحساب المقابل / Counter account", voucher.CounterAccount?.Name); Payments([(PaymentMethodFor(voucher.Account.Type), voucher.Amount)]); Add("الطرف / Party", voucher.PartyName); Add("المرجع / Reference", voucher.ExternalReference); Add("البيان / Description", voucher.Description);
        }
        else if (kind is "TRANSFER" or "TRANSFER_CANCEL")
        {
            var transferId = id;
            // For TRANSFER_CANCEL the id is the reversal's. The transfer shown is the reversing
            // one, and the original transfer's number is added under an empty label.
            if (kind == "TRANSFER_CANCEL")
            {
                var reversed = await db.TransferReversals.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
                transferId = reversed.ReversingTransferId;
                Add("", await db.AccountTransfers.Where(x => x.Id == reversed.TransferId).Select(x => x.Number).SingleAsync(ct));
                Add("سبب الإلغاء / Cancellation reason", reversed.Reason);
            }
            var transfer = await db.AccountTransfers.AsNoTracking().Include(x => x.FromAccount).Include(x => x.ToAccount).Where(x => x.Id == transferId).SingleAsync(ct);
            Add("من حساب / From account", transfer.FromAccount.Name); Add("إلى حساب / To account", transfer.ToAccount.Name); Add("ملاحظات / Notes", transfer.Notes); Add("طريقة الحركة / Movement method", "تحويل بين حسابات / Account transfer");
        }
        else if (kind is "SHIFT_OPEN" or "SHIFT_CLOSE")
        {
            // Both shift kinds share this branch; the kind only decides the closing notes, the
            // closing figures and the figure-source note. The account name is added under an empty
            // label.
            var shift = await db.CashShifts.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
            Add("", await db.FinancialAccounts.Where(x => x.Id == shift.AccountId).Select(x => x.Name).SingleAsync(ct));
            Add("الفتح / Opened", BusinessPeriod.Stamp(shift.OpenedAtUtc, "yyyy-MM-dd HH:mm:ss"));
            if (shift.ClosedAtUtc is { } closedAt)
                Add("الإقفال / Closed", BusinessPeriod.Stamp(closedAt, "yyyy-MM-dd HH:mm:ss"));
            if (kind == "SHIFT_CLOSE" && balances) Add("ملاحظات الإقفال / Closing notes", shift.Notes);
            if (balances)
            {
                Add("افتتاح / Opening", Money(shift.OpeningCash));
                if (kind == "SHIFT_CLOSE")
                { Add("النقد المتوقع المحفوظ / Recorded expected cash", Money(shift.ExpectedCash)); Add("النقد المعدود المحفوظ / Recorded counted cash", Money(shift.ActualCash)); Add("فرق النقد المحفوظ / Recorded cash difference", Money(shift.Difference)); Add("الشبكة المتوقعة / Expected card", Money(shift.ExpectedCard)); Add("الشبكة المعدودة / Counted card", Money(shift.ActualCard)); Add("التحويل المتوقع / Expected bank", Money(shift.ExpectedTransfer)); Add("التحويل المعدود / Counted bank", Money(shift.ActualTransfer)); }
            }
            else Add("المطابقة / Reconciliation", "أرصدة الإقفال محجوبة بالصلاحية / Closing balances are hidden by permission");
            // For a shift still open the window ends now, so new transfers keep appearing until it
            // closes; both bounds are inclusive.
            var end = shift.ClosedAtUtc ?? DateTime.UtcNow;
            // Each transfer into or out of the shift's account inside the window becomes its own
            // field, ordered by creation time. Its amount is included whether or not the balances
            // right is held.
            var movements = await db.AccountTransfers.AsNoTracking().Include(x => x.FromAccount).Include(x => x.ToAccount).Where(x => (x.FromAccountId == shift.AccountId || x.ToAccountId == shift.AccountId) && x.CreatedAtUtc >= shift.OpenedAtUtc && x.CreatedAtUtc <= end).OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
            foreach (var x in movements)
                Add("تحويل داخل فترة المناوبة / Transfer during shift", $"{BusinessPeriod.Stamp(x.CreatedAtUtc, "yyyy-MM-dd HH:mm:ss")} • {x.Number} • {x.FromAccount.Name} ← {x.ToAccount.Name} • {Money(x.Amount)}");
            if (kind == "SHIFT_CLOSE") Add("مصدر الأرقام / Figure source", "قيم الإقفال المحفوظة، وليست أرصدة الحسابات الحالية / Saved closing figures, not current account balances");
        }
        else if (kind == "STOCK_ADJUST")
        {
            // Adds one line carrying only the quantity change, with no price, discount or total.
            var m = await db.InventoryMovements.AsNoTracking().Include(x => x.Product).Where(x => x.Id == id).SingleAsync(ct);
            Add("التغير في الكمية / Quantity change", m.QuantityChange); Add("الرصيد السابق / Previous stock", m.BalanceBefore); Add("الرصيد اللاحق / Following stock", m.BalanceAfter); lines.Add(new(m.Product.NameAr, m.QuantityChange, null, null, null));
        }
        else if (kind == "STOCK_TRANSFER")
        {
            // Ignoring query filters on products lets a line still find its product name when a
            // global filter would hide that product; lines with no product row are dropped by the
            // inner join.
            var rows = await db.WarehouseTransferLines.AsNoTracking().Where(x => x.TransferId == id).Join(db.Products.IgnoreQueryFilters(), x => x.ProductId, p => p.Id, (x, p) => new { x.Quantity, p.NameAr }).ToListAsync(ct);
            lines.AddRange(rows.Select(x => new OperationTimelineLine(x.NameAr, x.Quantity, null, null, null)));
        }
        else if (kind == "FINANCIAL_EDIT")
        {
            var log = await db.AuditLogs.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
            // The required right depends on the audited entity: transfers.create for Transfer
            // entries and vouchers.create for every other entity name.
            await PermissionQueries.RequirePermissionAsync(db, session.UserId!.Value, log.EntityName == "Transfer" ? "transfers.create" : "vouchers.create", ct);
            // Missing JSON is parsed as an empty object, so each lookup below just fails and its
            // field is skipped.
            using var old = JsonDocument.Parse(log.OldValuesJson ?? "{}");
            using var changed = JsonDocument.Parse(log.NewValuesJson ?? "{}");
            // Only the amount is taken from the old values; reason, cancellation and replacement
            // come from the new values. Each is added only when the property exists, using the
            // JsonElement text.
            foreach (var (name, root, prop) in new[]{("قبل التعديل / Before",old.RootElement,"Amount"),("بعد التعديل / After",changed.RootElement,"Amount"),("سبب التعديل / Reason",changed.RootElement,"Reason"),("الإلغاء / Cancellation",changed.RootElement,"Cancellation"),("المستند البديل / Replacement",changed.RootElement,"Replacement")})
                if (root.TryGetProperty(prop, out var v)) Add(name, v.ToString());
        }
        else if (kind == "SHIFT_SETTLE")
        {
            // The interpolated id becomes a query parameter, as SqlQuery does with an interpolated
            // string; NOCASE matches the stored id whatever its letter case.
            var x = await db.Database.SqlQuery<SettlementDetails>($"SELECT ShiftNumber,Channel,Treatment,Reason,VoucherNumber,AccountId FROM ShiftVarianceSettlements WHERE Id={id.ToString()} COLLATE NOCASE").SingleAsync(ct);
            // The shift number is shown in its short form even without the balances right; the
            // remaining settlement details require it.
            Add("المناوبة / Shift", SELVOBEX.POS.Domain.Shifts.ShiftNumberDisplay.Short(x.ShiftNumber));
            if (balances)
            {
                Add("القناة / Channel", x.Channel);
                Add("المعالجة / Treatment", x.Treatment);
                Add("السبب / Reason", x.Reason);
                Add("السند المرتبط / Linked voucher", x.VoucherNumber);
                // AccountId is read as text and used only if it parses as a Guid. The lookup
                // ignores query filters and yields null when no account matches, which Add then
                // skips.
                if (Guid.TryParse(x.AccountId, out var accountId)) Add("", await db.FinancialAccounts.IgnoreQueryFilters().Where(a => a.Id == accountId).Select(a => a.Name).SingleOrDefaultAsync(ct));
            }
            else Add("المطابقة / Reconciliation", "أرصدة الإقفال محجوبة بالصلاحية / Closing balances are hidden by permission");
        }
        else if (kind is "SIGN_IN" or "REPRINT" or "REPORT_OPEN")
        {
            var activity = await db.AuditLogs.AsNoTracking().Where(x => x.Id == id).SingleAsync(ct);
            // The activity's NewValuesJson text is shown as stored, without parsing.
            Add("تفاصيل النشاط / Activity details", activity.NewValuesJson);
            Add("المرجع المسجل / Recorded reference", kind == "REPORT_OPEN" ? OperationTimelineLabels.Report(activity.EntityId ?? "") : activity.EntityId);
            if (kind == "REPORT_OPEN") Add("توضيح / Explanation", "هذا تسجيل فتح تقرير وليس حركة دفع / This records a report opening, not a payment");
        }
        // The returned document carries the query row together with the fields and lines in the
        // order they were added.
        return new OperationTimelineDocument(row, fields, lines);

        // The balance an invoice shows beside the event: what is still due on it now, and, with the
        // closing-balance right, what was due just before the event (the event's own due change
        // added back). Without that right only the current settlement status is shown.
        async Task Balance(Guid documentId, decimal due, DateTime? recordedAfter)
        {
            // A revision counts as a purchase when its document id names a purchase invoice.
            // Because && binds tighter than ||, that lookup runs only for revision kinds.
            var purchase = kind is "PURCHASE" or "PURCHASE_RETURN" || kind is "REVISION" or "LEGACY_RETURN" && await db.PurchaseInvoices.AnyAsync(x => x.Id == documentId, ct);
            // For PURCHASE_RETURN the id belongs to the return record and is mapped to its
            // invoice; the other callers already pass an invoice id.
            var invoiceId = kind == "PURCHASE_RETURN"
                ? await db.PurchaseReturnRecords.Where(x => x.Id == documentId).Select(x => x.PurchaseInvoiceId).SingleAsync(ct)
                : documentId;
            // Query filters are ignored so an invoice hidden by a global filter still yields its
            // totals; SingleAsync throws if the invoice is absent.
            var totals = purchase
                ? await db.PurchaseInvoices.IgnoreQueryFilters().Where(x => x.Id == invoiceId).Select(x => new { x.GrandTotal, x.DueTotal }).SingleAsync(ct)
                : await db.SalesInvoices.IgnoreQueryFilters().Where(x => x.Id == invoiceId).Select(x => new { x.GrandTotal, x.DueTotal }).SingleAsync(ct);
            var current = totals.DueTotal;
            // For example, a grand total of 100 with 40 still due is partly paid, 0 or less due is
            // settled, and 100 or more due is unpaid.
            var status = current <= 0 ? "مسددة / Settled" : current < totals.GrandTotal ? "مسددة جزئيًا / Partly paid" : "غير مسددة / Unpaid";
            if (!balances) { Add("الحالة الحالية / Current status", status); return; }
            // For example, a purchase return that cut the due by 30, with 50 still due now, shows
            // 80. For SALE only the passed due is used, and SALE_RETURN skips this field.
            if (kind != "SALE_RETURN") Add("المتبقي قبل العملية / Balance before event", Money(due + (kind == "SALE" ? 0m : current)));
            // Only revisions pass a time, so only their earlier state is labelled with the
            // revision's creation time.
            if (recordedAfter is { } after) Add("وقت الحالة السابقة / Earlier state at", BusinessPeriod.Stamp(after, "yyyy-MM-dd HH:mm:ss"));
            Add("حالة المعاملة الحالية / Current transaction status", status);
        }
    }

    /// <summary>Amounts in the document view: two decimals with group separators, invariant culture.</summary>
    private static string Money(decimal value) => Number(value);
}
