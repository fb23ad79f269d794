/*
 * Holds the text of a SQLite common table expression named events that merges every kind of
 * recorded activity into one twelve-column timeline. It covers sales and purchase documents with
 * their notes and returns, vouchers and their reversals, account and warehouse transfers, and cash
 * shift openings, closings and variance settlements. It also covers document revisions, selected
 * stock movements and audit-log activity. The text stops right after the CTE's closing
 * parenthesis, so a caller must append its own SELECT over events. Every branch must give its
 * values in the header's column order, and the caller must bind the $balances parameter.
 */
namespace SELVOBEX.POS.Persistence.Services;
/// <summary>
/// Each UNION ALL branch emits one row per source record, with a fixed SourceType and a Kind code.
/// Changes is filled only for sales and purchase invoices, as their revisions' TotalChange values
/// joined with '|' and matched on DocumentId and the Purchase flag. Transfers that are themselves
/// reversals are left out and appear instead as TRANSFER_CANCEL rows naming the original's number.
/// A shift gives a SHIFT_OPEN row, plus a SHIFT_CLOSE row once ClosedAtUtc is set. Settlement times
/// have 'T' replaced by a space. When $balances is not 1, opening cash, close notes, and settlement
/// difference and reason are withheld.
/// </summary>
internal static class OperationTimelineSql
{
    // Balance fields are masked in SQL for a caller without balance authorization.
    internal const string Events = """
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
)
""";
}
