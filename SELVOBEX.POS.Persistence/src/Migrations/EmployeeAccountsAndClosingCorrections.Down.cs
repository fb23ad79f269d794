/*
 * Reverses the employee-account upgrade on SQLite. Down first proves the rollback would lose
 * nothing, then drops the added triggers and tables, and finally rebuilds SalesDebitNotes so
 * CashShiftId is NOT NULL again. The checks must run before any drop, because dropped tables can
 * no longer be inspected.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace SELVOBEX.POS.Persistence.Migrations;
public partial class EmployeeAccountsAndClosingCorrections:Migration{
protected override void Down(MigrationBuilder migrationBuilder){
// The guard table accepts only 0. Each check inserts 1 when a table still has rows, which fails
// the CHECK constraint and stops the migration before anything is dropped.
migrationBuilder.Sql(@"CREATE TABLE __EmployeeAccountRollback(Value INTEGER CHECK(Value=0));",false);foreach(var table in new[]{"EmployeeAccountBindings","EmployeeCashInitializations","FinancialAccountParents","ShiftAccountPolicies","ShiftCardSweeps","VoucherClosingCorrections"})migrationBuilder.Sql("INSERT INTO __EmployeeAccountRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM "+table+") THEN 1 ELSE 0 END;");
// A debit note with no shift would make the NOT NULL copy fail later, so it is rejected here too.
// The guard table is dropped only after every insert has passed.
migrationBuilder.Sql("INSERT INTO __EmployeeAccountRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM SalesDebitNotes WHERE CashShiftId IS NULL) THEN 1 ELSE 0 END; DROP TABLE __EmployeeAccountRollback;");
foreach(var operation in new[]{"UPDATE","DELETE"})migrationBuilder.Sql($"DROP TRIGGER EmployeeAccounts_Ledger_{operation}; DROP TRIGGER EmployeeAccounts_Transfer_{operation};");foreach(var table in new[]{"EmployeeAccountBindings","EmployeeCashInitializations","FinancialAccountParents","ShiftAccountPolicies","ShiftCardSweeps","VoucherClosingCorrections"})migrationBuilder.DropTable(table);RebuildDebitShift(migrationBuilder,false);}
static void RebuildDebitShift(MigrationBuilder migration,bool nullable){
// A moment counts as closed when a Close event with no reopening event covers it in the half-open
// window from StartUtc up to EndUtc. julianday compares the text timestamps as numbers.
string Closed(string value)=>$"EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Action='Close' AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents r WHERE r.ReopensId=c.Id) AND julianday({value})>=julianday(c.StartUtc) AND julianday({value})<julianday(c.EndUtc))";
// SQLite cannot change a column's nullability in place, so the table is copied, dropped and
// renamed. Dropping it also removes its indexes and triggers, so they are recreated afterwards.
migration.Sql($@"CREATE TABLE __EmployeeDebitNotes (
  Id TEXT NOT NULL PRIMARY KEY, SalesInvoiceId TEXT NOT NULL, CashShiftId TEXT {(nullable?"":"NOT NULL")},
  Number TEXT NOT NULL, Reason TEXT NOT NULL, RequestHash TEXT NOT NULL, AdjustmentsJson TEXT NOT NULL,
  NetTotal TEXT NOT NULL, TaxTotal TEXT NOT NULL, GrandTotal TEXT NOT NULL, PaidTotal TEXT NOT NULL, DueTotal TEXT NOT NULL,
  PaymentsJson TEXT NOT NULL, ReceiptJson TEXT NOT NULL, ReceiptSha256 TEXT NOT NULL,
  CreatedAtUtc TEXT NOT NULL, UpdatedAtUtc TEXT, CreatedById TEXT, UpdatedById TEXT,
  CONSTRAINT FK_SalesDebitNotes_SalesInvoices_SalesInvoiceId FOREIGN KEY (SalesInvoiceId) REFERENCES SalesInvoices (Id) ON DELETE RESTRICT
);
INSERT INTO __EmployeeDebitNotes SELECT Id,SalesInvoiceId,CashShiftId,Number,Reason,RequestHash,AdjustmentsJson,NetTotal,TaxTotal,GrandTotal,PaidTotal,DueTotal,PaymentsJson,ReceiptJson,ReceiptSha256,CreatedAtUtc,UpdatedAtUtc,CreatedById,UpdatedById FROM SalesDebitNotes;
DROP TABLE SalesDebitNotes;
ALTER TABLE __EmployeeDebitNotes RENAME TO SalesDebitNotes;
CREATE UNIQUE INDEX IX_SalesDebitNotes_Number ON SalesDebitNotes (Number);
CREATE INDEX IX_SalesDebitNotes_SalesInvoiceId ON SalesDebitNotes (SalesInvoiceId);
CREATE TRIGGER Protect_SalesDebitNotes_UPDATE BEFORE UPDATE ON SalesDebitNotes BEGIN SELECT RAISE(ABORT, 'Issued debit notes are immutable'); END;
CREATE TRIGGER Protect_SalesDebitNotes_DELETE BEFORE DELETE ON SalesDebitNotes BEGIN SELECT RAISE(ABORT, 'Issued debit notes are immutable'); END;");
// INSERT checks only the new row, DELETE only the old one, and UPDATE both, so a row cannot be
// moved into or out of a closed period.
foreach(var op in new[]{"INSERT","UPDATE","DELETE"}){var terms=new System.Collections.Generic.List<string>();
if(op!="INSERT")terms.Add(Closed("OLD.CreatedAtUtc"));
if(op!="DELETE")terms.Add(Closed("NEW.CreatedAtUtc"));
migration.Sql($"CREATE TRIGGER Finance_Period_SalesDebitNotes_{op} BEFORE {op} ON SalesDebitNotes WHEN {string.Join(" OR ",terms)} BEGIN SELECT RAISE(ABORT,'Accounting period is closed'); END;");}
}}
