/*
 * Applies one forward schema step to the SQLite store: Up creates six tables, then their indexes,
 * then raw SQL triggers. Every table keys on a Guid stored as TEXT and carries the same created
 * and updated audit columns. The unique indexes decide how many rows may point at one user,
 * account, shift, voucher or reversal. The triggers go last because their bodies read
 * ShiftCardSweeps and AccountingPeriodEvents. Once in place, they abort edits and deletes of the
 * closing records and of the ledger rows tied to them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102072049_EmployeeAccountsAndClosingCorrections")]
    public partial class EmployeeAccountsAndClosingCorrections : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            RebuildDebitShift(migrationBuilder, true);
            // UserId, CashAccountId and CardAccountId get unique indexes below, so a user has at
            // most one binding and a cash or card account serves at most one user. Settlement,
            // bank and terminal columns are nullable and not unique, so several bindings may share
            // them. Every foreign key is Restrict, so a bound user, terminal or account cannot be
            // deleted while this row points at it. Bindings get no immutability trigger and stay
            // editable.
            migrationBuilder.CreateTable("EmployeeAccountBindings", t => new { Id = t.Column<Guid>("TEXT", nullable: false), UserId = t.Column<Guid>("TEXT", nullable: false), CashAccountId = t.Column<Guid>("TEXT", nullable: false), CardAccountId = t.Column<Guid>("TEXT", nullable: false), CardSettlementAccountId = t.Column<Guid>("TEXT", nullable: true), BankAccountId = t.Column<Guid>("TEXT", nullable: true), TerminalId = t.Column<Guid>("TEXT", nullable: true), RequireShift = t.Column<bool>("INTEGER", nullable: false), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_EmployeeAccountBindings", x => x.Id); table.ForeignKey("FK_EmployeeAccountBindings_CashierTerminals_TerminalId", x => x.TerminalId, "CashierTerminals", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_EmployeeAccountBindings_FinancialAccounts_BankAccountId", x => x.BankAccountId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_EmployeeAccountBindings_FinancialAccounts_CardAccountId", x => x.CardAccountId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_EmployeeAccountBindings_FinancialAccounts_CardSettlementAccountId", x => x.CardSettlementAccountId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_EmployeeAccountBindings_FinancialAccounts_CashAccountId", x => x.CashAccountId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_EmployeeAccountBindings_Users_UserId", x => x.UserId, "Users", "Id", onDelete: ReferentialAction.Restrict); });
            // The unique index on CashAccountId allows one opening count per cash account.
            // OriginalBalance and CountedBalance keep both figures side by side. The decimals are
            // stored as TEXT with 18 digits and 4 decimals, for example 1234.5000.
            migrationBuilder.CreateTable("EmployeeCashInitializations", t => new { Id = t.Column<Guid>("TEXT", nullable: false), CashAccountId = t.Column<Guid>("TEXT", nullable: false), OriginalBalance = t.Column<decimal>("TEXT", precision: 18, scale: 4, nullable: false), CountedBalance = t.Column<decimal>("TEXT", precision: 18, scale: 4, nullable: false), Reason = t.Column<string>("TEXT", maxLength: 500, nullable: false), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_EmployeeCashInitializations", x => x.Id); table.ForeignKey("FK_EmployeeCashInitializations_FinancialAccounts_CashAccountId", x => x.CashAccountId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); });
            // ChildId is unique and ParentId is not. Each account thus has at most one parent
            // while a parent may have many children. For example, accounts A and B can both name P
            // as parent, but A cannot also name Q.
            migrationBuilder.CreateTable("FinancialAccountParents", t => new { Id = t.Column<Guid>("TEXT", nullable: false), ChildId = t.Column<Guid>("TEXT", nullable: false), ParentId = t.Column<Guid>("TEXT", nullable: false), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_FinancialAccountParents", x => x.Id); table.ForeignKey("FK_FinancialAccountParents_FinancialAccounts_ChildId", x => x.ChildId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_FinancialAccountParents_FinancialAccounts_ParentId", x => x.ParentId, "FinancialAccounts", "Id", onDelete: ReferentialAction.Restrict); });
            // The unique ShiftId index gives each shift at most one policy. CashOpeningBook holds
            // a decimal amount rather than an account reference.
            migrationBuilder.CreateTable("ShiftAccountPolicies", t => new { Id = t.Column<Guid>("TEXT", nullable: false), ShiftId = t.Column<Guid>("TEXT", nullable: false), CashOpeningBook = t.Column<decimal>("TEXT", precision: 18, scale: 4, nullable: false), CardAccountId = t.Column<Guid>("TEXT", nullable: false), CardSettlementAccountId = t.Column<Guid>("TEXT", nullable: false), BankAccountId = t.Column<Guid>("TEXT", nullable: true), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_ShiftAccountPolicies", x => x.Id); table.ForeignKey("FK_ShiftAccountPolicies_CashShifts_ShiftId", x => x.ShiftId, "CashShifts", "Id", onDelete: ReferentialAction.Restrict); });
            // The unique ShiftId index allows one sweep per shift. TransferId may start as null,
            // but the update trigger below blocks any later edit. A sweep inserted without a
            // transfer therefore never gets one.
            migrationBuilder.CreateTable("ShiftCardSweeps", t => new { Id = t.Column<Guid>("TEXT", nullable: false), ShiftId = t.Column<Guid>("TEXT", nullable: false), RecordedNet = t.Column<decimal>("TEXT", precision: 18, scale: 4, nullable: false), TransferId = t.Column<Guid>("TEXT", nullable: true), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_ShiftCardSweeps", x => x.Id); table.ForeignKey("FK_ShiftCardSweeps_AccountTransfers_TransferId", x => x.TransferId, "AccountTransfers", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_ShiftCardSweeps_CashShifts_ShiftId", x => x.ShiftId, "CashShifts", "Id", onDelete: ReferentialAction.Restrict); });
            // VoucherId and ReversalId are both unique, so a voucher is corrected at most once and
            // a reversal backs at most one correction. ShiftId is not unique, so one shift may
            // hold many corrections. Channel and Treatment are short text codes capped at 8 and 32
            // characters.
            migrationBuilder.CreateTable("VoucherClosingCorrections", t => new { Id = t.Column<Guid>("TEXT", nullable: false), VoucherId = t.Column<Guid>("TEXT", nullable: false), ReversalId = t.Column<Guid>("TEXT", nullable: false), ShiftId = t.Column<Guid>("TEXT", nullable: false), OriginalAccountId = t.Column<Guid>("TEXT", nullable: false), EffectiveAccountId = t.Column<Guid>("TEXT", nullable: false), PostedVarianceAccountId = t.Column<Guid>("TEXT", nullable: true), AppliedOpenShiftId = t.Column<Guid>("TEXT", nullable: true), Channel = t.Column<string>("TEXT", maxLength: 8, nullable: false), Treatment = t.Column<string>("TEXT", maxLength: 32, nullable: false), ExpectedCorrection = t.Column<decimal>("TEXT", precision: 18, scale: 4, nullable: false), CreatedAtUtc = t.Column<DateTime>("TEXT", nullable: false), UpdatedAtUtc = t.Column<DateTime>("TEXT", nullable: true), CreatedById = t.Column<Guid>("TEXT", nullable: true), UpdatedById = t.Column<Guid>("TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_VoucherClosingCorrections", x => x.Id); table.ForeignKey("FK_VoucherClosingCorrections_CashShifts_ShiftId", x => x.ShiftId, "CashShifts", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_VoucherClosingCorrections_VoucherReversals_ReversalId", x => x.ReversalId, "VoucherReversals", "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey("FK_VoucherClosingCorrections_Vouchers_VoucherId", x => x.VoucherId, "Vouchers", "Id", onDelete: ReferentialAction.Restrict); });
            // Indexes named IX_Table_Column cover each foreign key. Those marked unique enforce
            // the one-per-key rules stated on the tables above.
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_BankAccountId", "EmployeeAccountBindings", "BankAccountId");
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_CardAccountId", "EmployeeAccountBindings", "CardAccountId", unique: true);
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_CardSettlementAccountId", "EmployeeAccountBindings", "CardSettlementAccountId");
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_CashAccountId", "EmployeeAccountBindings", "CashAccountId", unique: true);
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_TerminalId", "EmployeeAccountBindings", "TerminalId");
            migrationBuilder.CreateIndex("IX_EmployeeAccountBindings_UserId", "EmployeeAccountBindings", "UserId", unique: true);
            migrationBuilder.CreateIndex("IX_EmployeeCashInitializations_CashAccountId", "EmployeeCashInitializations", "CashAccountId", unique: true);
            migrationBuilder.CreateIndex("IX_FinancialAccountParents_ChildId", "FinancialAccountParents", "ChildId", unique: true);
            migrationBuilder.CreateIndex("IX_FinancialAccountParents_ParentId", "FinancialAccountParents", "ParentId");
            migrationBuilder.CreateIndex("IX_ShiftAccountPolicies_ShiftId", "ShiftAccountPolicies", "ShiftId", unique: true);
            migrationBuilder.CreateIndex("IX_ShiftCardSweeps_ShiftId", "ShiftCardSweeps", "ShiftId", unique: true);
            migrationBuilder.CreateIndex("IX_ShiftCardSweeps_TransferId", "ShiftCardSweeps", "TransferId");
            migrationBuilder.CreateIndex("IX_VoucherClosingCorrections_ReversalId", "VoucherClosingCorrections", "ReversalId", unique: true);
            migrationBuilder.CreateIndex("IX_VoucherClosingCorrections_ShiftId", "VoucherClosingCorrections", "ShiftId");
            migrationBuilder.CreateIndex("IX_VoucherClosingCorrections_VoucherId", "VoucherClosingCorrections", "VoucherId", unique: true);
            // Only these four tables become write-once. EmployeeAccountBindings and
            // FinancialAccountParents are left out and can still be updated or deleted.
            foreach (string c in new[] { "EmployeeCashInitializations", "ShiftAccountPolicies", "ShiftCardSweeps", "VoucherClosingCorrections" })
            {
                foreach (string u in new[] { "UPDATE", "DELETE" })
                {
                    // Each trigger has no WHEN clause, so every UPDATE or DELETE aborts. The
                    // trigger name is built from table and operation, for example
                    // EmployeeAccounts_ShiftCardSweeps_DELETE.
                    migrationBuilder.Sql($"CREATE TRIGGER EmployeeAccounts_{c}_{u} BEFORE {u} ON {c} BEGIN SELECT RAISE(ABORT,'Employee account financial history is immutable'); END;", false);
                }
                // An insert aborts when its CreatedAtUtc lies within a Close event's StartUtc
                // (inclusive) and EndUtc (exclusive), unless some event's ReopensId names that
                // Close. julianday turns the text timestamps into numbers, so the test compares
                // real times rather than strings. A row stamped exactly at EndUtc passes. The SQL
                // alias c refers to AccountingPeriodEvents, not the interpolated table name.
                migrationBuilder.Sql($"CREATE TRIGGER EmployeeAccounts_{c}_Period BEFORE INSERT ON {c} WHEN EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Action='Close' AND julianday(NEW.CreatedAtUtc)>=julianday(c.StartUtc) AND julianday(NEW.CreatedAtUtc)<julianday(c.EndUtc) AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents r WHERE r.ReopensId=c.Id)) BEGIN SELECT RAISE(ABORT,'Accounting period is closed'); END;", false);
            }
            foreach (string u in new[] { "UPDATE", "DELETE" })
            {
                // Entries of type EmployeeCashOpening or ClosedVoucherCountCorrection are always
                // locked. AccountTransfer entries are locked only when a sweep points at their
                // ReferenceId. Entries of any other type stay editable.
                migrationBuilder.Sql($"CREATE TRIGGER EmployeeAccounts_Ledger_{u} BEFORE {u} ON AccountEntries WHEN OLD.ReferenceType IN ('EmployeeCashOpening','ClosedVoucherCountCorrection') OR (OLD.ReferenceType='AccountTransfer' AND EXISTS(SELECT 1 FROM ShiftCardSweeps s WHERE s.TransferId=OLD.ReferenceId)) BEGIN SELECT RAISE(ABORT,'Employee account financial ledger is immutable'); END;", false);
                // Sweeps cannot change, and a transfer that a sweep points at cannot change
                // either. Once the sweep is written, that transfer and its ledger entries stay
                // fixed together.
                migrationBuilder.Sql($"CREATE TRIGGER EmployeeAccounts_Transfer_{u} BEFORE {u} ON AccountTransfers WHEN EXISTS(SELECT 1 FROM ShiftCardSweeps s WHERE s.TransferId=OLD.Id) BEGIN SELECT RAISE(ABORT,'Closing sweep is immutable'); END;", false);
            }
        }
    }
}
