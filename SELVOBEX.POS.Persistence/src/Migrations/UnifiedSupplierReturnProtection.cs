/*
 * Adds SQLite triggers that reject changes to supplier return records, and to any purchase invoice
 * or invoice line that a return record points to. Down removes the triggers only when no return
 * records exist. Both directions send one raw SQL batch, so the block applies to every writer of
 * the database. Inserting new return records is still allowed, since no trigger covers it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace SELVOBEX.POS.Persistence.Migrations;
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext)),
 Microsoft.EntityFrameworkCore.Migrations.Migration("20261025222557_UnifiedSupplierReturnProtection")]
public partial class UnifiedSupplierReturnProtection:Migration{
 /// <summary>
 /// Each trigger fires BEFORE the change and uses RAISE(ABORT) to cancel the statement. The line
 /// UPDATE trigger checks both the OLD and the NEW invoice id, so a line can't be moved off a
 /// returned invoice or onto one. INSERT checks NEW and DELETE checks OLD.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"CREATE TRIGGER Protect_PurchaseReturnRecords_UPDATE BEFORE UPDATE ON PurchaseReturnRecords
BEGIN SELECT RAISE(ABORT,'Issued supplier return is immutable'); END;
CREATE TRIGGER Protect_PurchaseReturnRecords_DELETE BEFORE DELETE ON PurchaseReturnRecords
BEGIN SELECT RAISE(ABORT,'Issued supplier return is immutable'); END;
CREATE TRIGGER Protect_PurchaseInvoices_Returned_UPDATE BEFORE UPDATE ON PurchaseInvoices
WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords WHERE PurchaseInvoiceId=OLD.Id)
BEGIN SELECT RAISE(ABORT,'Purchase with independent returns is immutable'); END;
CREATE TRIGGER Protect_PurchaseInvoices_Returned_DELETE BEFORE DELETE ON PurchaseInvoices
WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords WHERE PurchaseInvoiceId=OLD.Id)
BEGIN SELECT RAISE(ABORT,'Purchase with independent returns is immutable'); END;
CREATE TRIGGER Protect_PurchaseInvoiceLines_Returned_INSERT BEFORE INSERT ON PurchaseInvoiceLines
WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords WHERE PurchaseInvoiceId=NEW.PurchaseInvoiceId)
BEGIN SELECT RAISE(ABORT,'Purchase with independent returns is immutable'); END;
CREATE TRIGGER Protect_PurchaseInvoiceLines_Returned_UPDATE BEFORE UPDATE ON PurchaseInvoiceLines
WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords WHERE PurchaseInvoiceId=OLD.PurchaseInvoiceId OR PurchaseInvoiceId=NEW.PurchaseInvoiceId)
BEGIN SELECT RAISE(ABORT,'Purchase with independent returns is immutable'); END;
CREATE TRIGGER Protect_PurchaseInvoiceLines_Returned_DELETE BEFORE DELETE ON PurchaseInvoiceLines
WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords WHERE PurchaseInvoiceId=OLD.PurchaseInvoiceId)
BEGIN SELECT RAISE(ABORT,'Purchase with independent returns is immutable'); END;");
 /// <summary>
 /// The guard row is 1 when any return record exists, which breaks CHECK(Value=0) and fails the
 /// batch before any trigger is dropped. When there are no return records the row is 0, the check
 /// passes, and the guard table is removed.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"CREATE TABLE __ReturnProtectionRollbackGuard (Value INTEGER NOT NULL CHECK(Value=0));
INSERT INTO __ReturnProtectionRollbackGuard SELECT CASE WHEN EXISTS(SELECT 1 FROM PurchaseReturnRecords) THEN 1 ELSE 0 END;
DROP TABLE __ReturnProtectionRollbackGuard;
DROP TRIGGER Protect_PurchaseReturnRecords_UPDATE;
DROP TRIGGER Protect_PurchaseReturnRecords_DELETE;
DROP TRIGGER Protect_PurchaseInvoices_Returned_UPDATE;
DROP TRIGGER Protect_PurchaseInvoices_Returned_DELETE;
DROP TRIGGER Protect_PurchaseInvoiceLines_Returned_INSERT;
DROP TRIGGER Protect_PurchaseInvoiceLines_Returned_UPDATE;
DROP TRIGGER Protect_PurchaseInvoiceLines_Returned_DELETE;");
}
