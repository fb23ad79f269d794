/*
 * Maps a partial EF Core DbContext's employee account bindings, shift-close records, opening
 * balances, card fees, transfer reversals and data-import records, and refuses edits to them. The
 * two static Configure methods take the ModelBuilder and declare unique indexes, restricted
 * foreign keys without navigation properties, decimal precision and string lengths. The two
 * Enforce methods scan the change tracker and throw when any listed record is Modified or Deleted,
 * unless the instance flag Initializing is set. The thrown exception stops a save only if the
 * check runs before changes are written.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private static void ConfigureEmployeeAccounts(ModelBuilder model)
    {
        model.Entity<FinancialAccountParent>(e =>
        {
            // A unique ChildId gives each account at most one parent row, while ParentId is not
            // unique, so one parent can hold many children.
            e.HasIndex(x => x.ChildId).IsUnique();
            // Restrict makes the database refuse to delete a FinancialAccount while a link row
            // still names it as child or parent.
            e.HasOne<FinancialAccount>().WithMany().HasForeignKey(x => x.ChildId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<FinancialAccount>().WithMany().HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<EmployeeAccountBinding>(e =>
        {
            // These three unique indexes allow one binding per user and stop two bindings from
            // sharing a cash or card account. Settlement and bank accounts have no such index and
            // may be shared.
            e.HasIndex(x => x.UserId).IsUnique();
            e.HasIndex(x => x.CashAccountId).IsUnique();
            e.HasIndex(x => x.CardAccountId).IsUnique();
            e.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
            // Wires four foreign keys by property name in one loop. nameof keeps each string
            // matched to its property if the property is renamed.
            foreach (var id in new[] { nameof(EmployeeAccountBinding.CashAccountId), nameof(EmployeeAccountBinding.CardAccountId), nameof(EmployeeAccountBinding.CardSettlementAccountId), nameof(EmployeeAccountBinding.BankAccountId) })
                e.HasOne<FinancialAccount>().WithMany().HasForeignKey(id).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<CashierTerminal>().WithMany().HasForeignKey(x => x.TerminalId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<EmployeeCashInitialization>(e =>
        {
            // Allows at most one initialization record per cash account.
            e.HasIndex(x => x.CashAccountId).IsUnique();
            e.HasOne<FinancialAccount>().WithMany().HasForeignKey(x => x.CashAccountId).OnDelete(DeleteBehavior.Restrict);
            // Precision 18,4 stores 18 digits in all, 4 of them after the point, so the largest
            // value is 99,999,999,999,999.9999.
            e.Property(x => x.OriginalBalance).HasPrecision(18, 4);
            e.Property(x => x.CountedBalance).HasPrecision(18, 4);
            e.Property(x => x.Reason).HasMaxLength(500);
        });

        // Shift-close policy, card sweep, and closing correction.
        model.Entity<ShiftAccountPolicy>(e =>
        {
            // One close policy per shift. ShiftCardSweep below follows the same one-per-shift
            // rule.
            e.HasIndex(x => x.ShiftId).IsUnique();
            e.HasOne<CashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.CashOpeningBook).HasPrecision(18, 4);
        });
        model.Entity<ShiftCardSweep>(e =>
        {
            e.HasIndex(x => x.ShiftId).IsUnique();
            e.HasOne<CashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            // Each sweep points at the AccountTransfer that moved the card total, and that
            // transfer cannot be deleted while the sweep exists.
            e.HasOne<AccountTransfer>().WithMany().HasForeignKey(x => x.TransferId).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.RecordedNet).HasPrecision(18, 4);
        });
        model.Entity<VoucherClosingCorrection>(e =>
        {
            // A voucher can be corrected once, and each reversal can back only one correction.
            // ShiftId has no unique index, so one shift can hold many corrections.
            e.HasIndex(x => x.VoucherId).IsUnique();
            e.HasIndex(x => x.ReversalId).IsUnique();
            e.HasOne<Voucher>().WithMany().HasForeignKey(x => x.VoucherId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<VoucherReversal>().WithMany().HasForeignKey(x => x.ReversalId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<CashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.ExpectedCorrection).HasPrecision(18, 4);
            e.Property(x => x.Channel).HasMaxLength(8);
            e.Property(x => x.Treatment).HasMaxLength(32);
        });
    }

    private void EnforceEmployeeAccountHistory()
    {
        // With Initializing set, every change passes. Otherwise Added rows are still accepted and
        // only Modified or Deleted rows of the four history types are refused.
        if (Initializing) return;

        // Initialization/attestation, close policy, card sweep and voucher
        // correction are history: editing or deleting them is refused.
        if (ChangeTracker.Entries().Any(e => e.Entity is EmployeeCashInitialization or ShiftAccountPolicy or ShiftCardSweep or VoucherClosingCorrection
            && e.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("سجل تهيئة الحساب وسياسة الإقفال والتصحيح تراكمي / Employee account and closing history is append-only");
    }

    /// <summary>
    /// Each property returns Set&lt;T&gt;() on every access rather than holding a stored field.
    /// </summary>
    public DbSet<OpeningBalancePosting> OpeningBalancePostings => Set<OpeningBalancePosting>();
    public DbSet<OpeningBalanceCorrection> OpeningBalanceCorrections => Set<OpeningBalanceCorrection>();
    public DbSet<CardFeeCharge> CardFeeCharges => Set<CardFeeCharge>();
    public DbSet<ShiftOpeningCount> ShiftOpeningCounts => Set<ShiftOpeningCount>();
    public DbSet<TransferReversal> TransferReversals => Set<TransferReversal>();
    public DbSet<DataTransferMapping> DataTransferMappings => Set<DataTransferMapping>();
    public DbSet<DataTransferBatch> DataTransferBatches => Set<DataTransferBatch>();

    private static void ConfigureFinanceSetup(ModelBuilder model)
    {
        model.Entity<OpeningBalanceCorrection>(e =>
        {
            // A second correction carrying the same OperationId is rejected by the unique index
            // when it is inserted.
            e.HasIndex(x => x.OperationId).IsUnique();
            e.HasOne<OpeningBalancePosting>().WithMany().HasForeignKey(x => x.PostingId).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.Delta).HasPrecision(18, 4);
            e.Property(x => x.ApprovedAmount).HasPrecision(18, 4);
            e.Property(x => x.Reason).HasMaxLength(500);
        });
        model.Entity<TransferReversal>(e =>
        {
            // A transfer can be reversed once, and a reversing transfer can stand for only one
            // reversal.
            e.HasIndex(x => x.TransferId).IsUnique();
            e.HasIndex(x => x.ReversingTransferId).IsUnique();
            e.Property(x => x.Reason).HasMaxLength(500);
            e.HasOne<AccountTransfer>().WithMany().HasForeignKey(x => x.TransferId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<AccountTransfer>().WithMany().HasForeignKey(x => x.ReversingTransferId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<DataTransferMapping>(e =>
        {
            e.Property(x => x.SourceIdentity).HasMaxLength(64);
            e.Property(x => x.Kind).HasMaxLength(16);
            // The same SourceId is mapped once per source identity and kind. The same id may still
            // recur under another Kind or SourceIdentity.
            e.HasIndex(x => new { x.SourceIdentity, x.Kind, x.SourceId }).IsUnique();
        });
        model.Entity<DataTransferBatch>(e =>
        {
            // 64 characters fits a SHA-256 digest written as hex, which is 32 bytes at two
            // characters each.
            e.Property(x => x.SourceSha256).HasMaxLength(64);
            e.Property(x => x.SourceIdentity).HasMaxLength(64);
            e.Property(x => x.SelectionJson).HasMaxLength(2000);
        });
        // Static lambdas cannot capture instance state, so this configuration depends only on its
        // parameter.
        model.Entity<OpeningBalancePosting>(static e =>
        {
            e.HasIndex(static x => x.OperationId).IsUnique();
            // OperationId is capped at 64 characters here. OpeningBalanceCorrection's OperationId
            // is given no length limit.
            e.Property(static x => x.OperationId).HasMaxLength(64);
            e.Property(static x => x.Reason).HasMaxLength(500);
            e.HasOne<FinancialAccount>().WithMany().HasForeignKey(static x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<AccountTransfer>().WithMany().HasForeignKey(static x => x.TransferId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CardFeeCharge>(e =>
        {
            // Allows one fee charge per document and account, keyed by DocumentType plus
            // DocumentId.
            e.HasIndex(x => new { x.DocumentType, x.DocumentId, x.AccountId }).IsUnique();
            e.Property(x => x.DocumentType).HasMaxLength(32);
            e.Property(x => x.CardAmount).HasPrecision(18, 4);
            e.Property(x => x.Fee).HasPrecision(18, 4);
            // Precision 7,4 allows up to 999.9999, so a 2.5 percent rate is stored as 2.5000.
            e.Property(x => x.RatePercent).HasPrecision(7, 4);
            e.HasOne<FinancialAccount>().WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<CashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<ShiftOpeningCount>(e =>
        {
            // Allows one opening count per shift, recording both the book balance and the counted
            // cash.
            e.HasIndex(x => x.ShiftId).IsUnique();
            e.Property(x => x.BookBalance).HasPrecision(18, 4);
            e.Property(x => x.Counted).HasPrecision(18, 4);
            e.HasOne<CashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
        });
    }

    private void EnforceFinanceSetupHistory()
    {
        // The Initializing bypass and the state test sit in one condition. Of these seven record
        // types, only new rows pass when the system is not initializing.
        if (!Initializing && ChangeTracker.Entries().Any(e => e.Entity is OpeningBalancePosting or OpeningBalanceCorrection or CardFeeCharge or ShiftOpeningCount or TransferReversal or DataTransferMapping or DataTransferBatch
            && e.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("سجل الافتتاح ورسوم الشبكة والعدّ محفوظ؛ استخدم مستند تصحيح مستقل / Opening, fee and count history is immutable");
    }
    /// <summary>
    /// Neither history check above lists these types, so edits and deletions of them pass both
    /// guards.
    /// </summary>
    public DbSet<InvoiceDueTerm> InvoiceDueTerms => Set<InvoiceDueTerm>();
    public DbSet<VoucherReversal> VoucherReversals => Set<VoucherReversal>();
    public DbSet<SettlementAllocation> SettlementAllocations => Set<SettlementAllocation>();
    public DbSet<AccountingPeriodEvent> AccountingPeriodEvents => Set<AccountingPeriodEvent>();
    public DbSet<BankStatement> BankStatements => Set<BankStatement>();
    public DbSet<BankStatementLine> BankStatementLines => Set<BankStatementLine>();
    public DbSet<BankReconciliationEvent> BankReconciliationEvents => Set<BankReconciliationEvent>();
}
