/*
 * Generates SQLite trigger statements from fixed table lists and either installs them or drops
 * them again. Guards yields (Name, Sql) pairs. InstallGuards runs every statement. RemoveGuards
 * first aborts if any control table holds rows, then drops triggers under the same names. Triggers
 * that apply a period lock share one predicate from Closed, so every lock reads the same
 * AccountingPeriodEvents rows.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261026043945_OptionalFinancialControls")]
public partial class OptionalFinancialControls : Migration
{
    /// <summary>
    /// These tables get UPDATE and DELETE triggers that always abort, so rows can only be inserted;
    /// RemoveGuards also tests them for existing rows.
    /// </summary>
    private static readonly string[] ControlTables = { "AccountingPeriodEvents", "InvoiceDueTerms", "SettlementAllocations", "BankStatements", "BankStatementLines", "BankReconciliationEvents" };
    /// <summary>
    /// Each table's own date column decides which accounting period a row belongs to.
    /// </summary>
    private static readonly (string Table, string Date)[] DirectDates = {
        ("SalesInvoices","InvoiceDateUtc"),("PurchaseInvoices","InvoiceDateUtc"),("AccountEntries","EntryDateUtc"),("Vouchers","VoucherDateUtc"),("AccountTransfers","TransferDateUtc"),("InventoryMovements","MovementDateUtc"),("InventoryCostEvents","PostedAtUtc"),("SalesCreditNotes","CreatedAtUtc"),("SalesDebitNotes","CreatedAtUtc"),("PurchaseReturnRecords","CreatedAtUtc"),("WarehouseTransfers","CreatedAtUtc"),("WarehouseMovements","CreatedAtUtc"),("ProductSerialEvents","CreatedAtUtc"),("DocumentRevisions","CreatedAtUtc"),("LoyaltyEntries","CreatedAtUtc")
    };
    /// <summary>
    /// Child rows have no date of their own; they take the parent row's date through the foreign
    /// key column.
    /// </summary>
    private static readonly (string Table, string Foreign, string Parent, string Date)[] ParentDates = {
        ("SalesInvoiceLines","SalesInvoiceId","SalesInvoices","InvoiceDateUtc"),("SalesPayments","SalesInvoiceId","SalesInvoices","InvoiceDateUtc"),("PurchaseInvoiceLines","PurchaseInvoiceId","PurchaseInvoices","InvoiceDateUtc"),("SalesCreditNoteLines","CreditNoteId","SalesCreditNotes","CreatedAtUtc"),("WarehouseTransferLines","TransferId","WarehouseTransfers","CreatedAtUtc")
    };
    /// <summary>
    /// True when the date lies in the half-open window [StartUtc, EndUtc) of a Close event that no
    /// Reopen event points at through ReopensId. A date equal to StartUtc is locked; one equal to
    /// EndUtc is not. julianday compares instants, not text.
    /// </summary>
    private static string Closed(string date) => $"EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Action='Close' AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents r WHERE r.ReopensId=c.Id) AND julianday({date})>=julianday(c.StartUtc) AND julianday({date})<julianday(c.EndUtc))";
    /// <summary>
    /// The trigger names built here are the ones RemoveGuards drops, so the name and the CREATE
    /// TRIGGER name must stay identical.
    /// </summary>
    private static IEnumerable<(string Name,string Sql)> Guards()
    {
        foreach(var table in ControlTables)foreach(var op in new[]{"UPDATE","DELETE"})yield return($"Finance_{table}_{op}",$"CREATE TRIGGER Finance_{table}_{op} BEFORE {op} ON {table} BEGIN SELECT RAISE(ABORT,'Financial control history is immutable'); END;");
        // INSERT tests only NEW, DELETE only OLD, and UPDATE both, so a row can't be moved out of
        // a closed period or into one.
        foreach(var d in DirectDates)foreach(var op in new[]{"INSERT","UPDATE","DELETE"}){var condition=new List<string>();if(op!="INSERT")condition.Add(Closed("OLD."+d.Date));if(op!="DELETE")condition.Add(Closed("NEW."+d.Date));yield return($"Finance_Period_{d.Table}_{op}",$"CREATE TRIGGER Finance_Period_{d.Table}_{op} BEFORE {op} ON {d.Table} WHEN {string.Join(" OR ",condition)} BEGIN SELECT RAISE(ABORT,'Accounting period is closed'); END;");}
        // If no parent row matches, the subquery yields NULL, julianday(NULL) compares as NULL,
        // and the insert or change is not blocked.
        foreach(var d in ParentDates)foreach(var op in new[]{"INSERT","UPDATE","DELETE"}){var condition=new List<string>();if(op!="INSERT")condition.Add(Closed($"(SELECT {d.Date} FROM {d.Parent} WHERE Id=OLD.{d.Foreign})"));if(op!="DELETE")condition.Add(Closed($"(SELECT {d.Date} FROM {d.Parent} WHERE Id=NEW.{d.Foreign})"));yield return($"Finance_Period_{d.Table}_{op}",$"CREATE TRIGGER Finance_Period_{d.Table}_{op} BEFORE {op} ON {d.Table} WHEN {string.Join(" OR ",condition)} BEGIN SELECT RAISE(ABORT,'Parent accounting period is closed'); END;");}
        // A shift is locked when either its open or close time falls in a closed period. For
        // UPDATE, the trigger also requires a change to a listed column, so edits to other columns
        // pass. IS NOT treats a change from NULL to a value as a change.
        foreach(var op in new[]{"INSERT","UPDATE","DELETE"}){var condition=new List<string>();if(op!="INSERT"){condition.Add(Closed("OLD.OpenedAtUtc"));condition.Add(Closed("OLD.ClosedAtUtc"));}if(op!="DELETE"){condition.Add(Closed("NEW.OpenedAtUtc"));condition.Add(Closed("NEW.ClosedAtUtc"));}var shiftChanged=string.Join(" OR ",new[]{"OpenedAtUtc","ClosedAtUtc","Status","OpeningCash","CashSales","CardSales","TransferSales","Receipts","Payments","Expenses","CashPurchases","ExpectedCash","ActualCash","Difference","ExpectedCard","ActualCard","CardDifference","ExpectedTransfer","ActualTransfer","TransferDifference"}.Select(x=>"OLD."+x+" IS NOT NEW."+x));yield return($"Finance_Period_CashShifts_{op}",$"CREATE TRIGGER Finance_Period_CashShifts_{op} BEFORE {op} ON CashShifts WHEN ({string.Join(" OR ",condition)})"+(op=="UPDATE"?" AND ("+shiftChanged+")":"")+" BEGIN SELECT RAISE(ABORT,'Shift accounting period is closed'); END;");}
        // Once the company profile row exists, it can't be changed or removed.
        yield return("Finance_CompanyIdentity_UPDATE","CREATE TRIGGER Finance_CompanyIdentity_UPDATE BEFORE UPDATE ON AppSettings WHEN OLD.Key='Company.ProfileId' BEGIN SELECT RAISE(ABORT,'Company identity is immutable'); END;");
        yield return("Finance_CompanyIdentity_DELETE","CREATE TRIGGER Finance_CompanyIdentity_DELETE BEFORE DELETE ON AppSettings WHEN OLD.Key='Company.ProfileId' BEGIN SELECT RAISE(ABORT,'Company identity is immutable'); END;");
        // Requires exactly 32 characters of 0-9 or a-f. GLOB is case-sensitive, so uppercase hex
        // is rejected.
        yield return("Finance_CompanyIdentity_INSERT","CREATE TRIGGER Finance_CompanyIdentity_INSERT BEFORE INSERT ON AppSettings WHEN NEW.Key='Company.ProfileId' AND (length(NEW.Value)<>32 OR NEW.Value GLOB '*[^0-9a-f]*') BEGIN SELECT RAISE(ABORT,'Invalid company identity'); END;");
        // A Close event may not carry ReopensId, needs a 64-character snapshot hash, and may not
        // overlap an active Close. Windows overlap when each starts before the other ends, so
        // adjacent windows are allowed. A Reopen event must name a Close event with the same
        // window and hash.
        yield return("Finance_PeriodEvent_INSERT","CREATE TRIGGER Finance_PeriodEvent_INSERT BEFORE INSERT ON AccountingPeriodEvents\nWHEN length(trim(NEW.Reason))<3 OR NEW.Action NOT IN ('Close','Reopen') OR julianday(NEW.EndUtc)<=julianday(NEW.StartUtc)\n  OR (NEW.Action='Close' AND (NEW.ReopensId IS NOT NULL OR length(NEW.SnapshotSha256)<>64 OR EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Action='Close' AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents r WHERE r.ReopensId=c.Id) AND julianday(c.StartUtc)<julianday(NEW.EndUtc) AND julianday(c.EndUtc)>julianday(NEW.StartUtc))))\n  OR (NEW.Action='Reopen' AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Id=NEW.ReopensId AND c.Action='Close' AND c.StartUtc=NEW.StartUtc AND c.EndUtc=NEW.EndUtc AND c.SnapshotSha256=NEW.SnapshotSha256))\nBEGIN SELECT RAISE(ABORT,'Invalid accounting period event'); END;");
        foreach(var op in new[]{"INSERT","UPDATE","DELETE"}){
            var side=new List<string>();
            // UPDATE checks both the old and the new row. An entry is locked when its account has
            // a finalized, unreversed statement whose EndUtc is later than the entry date. There
            // is no lower bound, so every earlier entry is covered as well.
            foreach(var value in op=="UPDATE"? new[]{"OLD","NEW"} : new[]{op=="INSERT"?"NEW":"OLD"})side.Add($"EXISTS(SELECT 1 FROM BankStatements s JOIN BankReconciliationEvents e ON e.StatementId=s.Id WHERE s.AccountId={value}.AccountId AND julianday({value}.EntryDateUtc)<julianday(s.EndUtc) AND e.Action='Finalize' AND NOT EXISTS(SELECT 1 FROM BankReconciliationEvents r WHERE r.ReversesId=e.Id))");
            // An existing entry is also locked if its Id appears in a Match, Opening or Finalize
            // event's JSON id list. The comparison ignores case.
            if(op!="INSERT")side.Add("EXISTS(SELECT 1 FROM BankReconciliationEvents e,json_each(e.EntryIdsJson) j WHERE e.Action IN ('Match','Opening','Finalize') AND lower(j.value)=lower(OLD.Id))");
            yield return($"Finance_BankLedger_{op}",$"CREATE TRIGGER Finance_BankLedger_{op} BEFORE {op} ON AccountEntries WHEN {string.Join(" OR ",side)} BEGIN SELECT RAISE(ABORT,'Reconciled ledger history is protected'); END;");
        }
        foreach(var table in new[]{"SalesInvoices","PurchaseInvoices"})foreach(var op in new[]{"DELETE","UPDATE"}){
            // An UPDATE aborts only when it sets IsDeleted to 1; other edits are left to the
            // period triggers.
            var restore=op=="UPDATE"?"NEW.IsDeleted<>OLD.IsDeleted AND NEW.IsDeleted=1 AND ":"";
            // The Purchase flag separates sales and purchase invoice ids in the shared allocation
            // and due-term tables.
            var purchase=table=="PurchaseInvoices"?1:0;
            yield return($"Finance_Allocated_{table}_{op}",$"CREATE TRIGGER Finance_Allocated_{table}_{op} BEFORE {op} ON {table} WHEN {restore}(EXISTS(SELECT 1 FROM SettlementAllocations WHERE InvoiceId=OLD.Id AND Purchase={purchase}) OR EXISTS(SELECT 1 FROM InvoiceDueTerms WHERE InvoiceId=OLD.Id AND Purchase={purchase})) BEGIN SELECT RAISE(ABORT,'Invoice has financial control history; use a correction document'); END;");
        }
    }
    /// <summary>
    /// Passing false keeps each statement inside the migration's transaction.
    /// </summary>
    private static void InstallGuards(MigrationBuilder migration){foreach(var guard in Guards())migration.Sql(guard.Sql,false);}
    private static void RemoveGuards(MigrationBuilder migration)
    {
        // The CHECK accepts only 0, so inserting a 1 for any control table that has rows aborts
        // the rollback before any trigger is dropped.
        migration.Sql("CREATE TABLE __FinanceRollbackGuard(Value INTEGER NOT NULL CHECK(Value=0));",false);
        foreach(var table in ControlTables)migration.Sql("INSERT INTO __FinanceRollbackGuard SELECT CASE WHEN EXISTS(SELECT 1 FROM "+table+") THEN 1 ELSE 0 END;",false);
        migration.Sql("DROP TABLE __FinanceRollbackGuard;",false);
        foreach(var guard in Guards())migration.Sql("DROP TRIGGER "+guard.Name+";",false);
    }
}
