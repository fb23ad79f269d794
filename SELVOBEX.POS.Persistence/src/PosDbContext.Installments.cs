/*
 * Maps installment-plan providers, the receivables raised on sales invoices, the settlements that
 * pay them and the fee invoices charged for those settlements. ConfigureInstallments only declares
 * keys, unique indexes, decimal precisions and relationships, and it holds no state. Settlements
 * reach receivables through InstallmentAllocation rows and reach fee invoices through
 * InstallmentFeeInvoiceLink rows. Every relationship uses Restrict, so a provider, account,
 * invoice, settlement or fee invoice cannot be deleted while other rows still point to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence;

/// <summary>مخطط موردي التقسيط.</summary>
public sealed partial class PosDbContext
{
    private static void ConfigureInstallments(ModelBuilder model)
    {
        model.Entity<InstallmentProvider>(e =>
        {
            // Each provider needs its own receivable account and its own fee account, because two
            // providers cannot share either one. NameKey, not Name, is the column that must be
            // unique.
            e.HasIndex(x => x.NameKey).IsUnique();
            e.HasIndex(x => x.ReceivableAccountId).IsUnique();
            e.HasIndex(x => x.FeeAccountId).IsUnique();
            e.Property(x => x.Name).HasMaxLength(80);
            e.Property(x => x.NameKey).HasMaxLength(80);
            // FeeRate holds seven digits with four after the point, so its largest value is
            // 999.9999. The money columns keep two decimals.
            e.Property(x => x.FeeRate).HasPrecision(7, 4);
            e.Property(x => x.FixedFee).HasPrecision(18, 2);

            e.HasOne(x => x.ReceivableAccount)
                .WithMany()
                .HasForeignKey(x => x.ReceivableAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.FeeAccount)
                .WithMany()
                .HasForeignKey(x => x.FeeAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<InstallmentReceivable>(e =>
        {
            // The two filtered indexes split rows by CreditNoteId. An invoice may have only one
            // receivable without a credit note, and each credit note may back only one receivable,
            // so an invoice can still carry further rows for different credit notes. The filter
            // strings name the column directly, so renaming the property or the column means
            // updating them too.
            e.HasIndex(x => x.InvoiceId)
                .IsUnique()
                .HasFilter("CreditNoteId IS NULL");
            e.HasIndex(x => x.CreditNoteId)
                .IsUnique()
                .HasFilter("CreditNoteId IS NOT NULL");
            // A provider reference key may repeat across providers but not within one provider.
            e.HasIndex(x => new { x.ProviderId, x.ProviderReferenceKey }).IsUnique();
            e.Property(x => x.ProviderReference).HasMaxLength(100);
            e.Property(x => x.ProviderReferenceKey).HasMaxLength(100);
            e.Property(x => x.Gross).HasPrecision(18, 2);
            e.Property(x => x.EstimatedFee).HasPrecision(18, 2);

            e.HasOne(x => x.Provider)
                .WithMany()
                .HasForeignKey(x => x.ProviderId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Invoice)
                .WithMany()
                .HasForeignKey(x => x.InvoiceId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<InstallmentSettlement>(e =>
        {
            e.HasIndex(x => new { x.ProviderId, x.StatementReferenceKey }).IsUnique();
            // Rows with a null FeeInvoiceKey fall outside this index, so any number of settlements
            // may lack a fee invoice. A given supplier VAT number and invoice key can appear on
            // only one settlement.
            e.HasIndex(x => new { x.FeeSupplierVatNumber, x.FeeInvoiceKey })
                .IsUnique()
                .HasFilter("FeeInvoiceKey IS NOT NULL");
            e.Property(x => x.StatementReference).HasMaxLength(100);
            e.Property(x => x.StatementReferenceKey).HasMaxLength(100);
            e.Property(x => x.Gross).HasPrecision(18, 2);
            e.Property(x => x.Fee).HasPrecision(18, 2);
            e.Property(x => x.FeeVat).HasPrecision(18, 2);
            e.Property(x => x.RecoverableFeeVat).HasPrecision(18, 2);
            e.Property(x => x.FeeInvoiceReference).HasMaxLength(100);
            e.Property(x => x.FeeInvoiceKey).HasMaxLength(100);
            e.Property(x => x.FeeSupplierVatNumber).HasMaxLength(15);
            e.Property(x => x.Net).HasPrecision(18, 2);

            e.HasOne(x => x.Provider)
                .WithMany()
                .HasForeignKey(x => x.ProviderId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.BankAccount)
                .WithMany()
                .HasForeignKey(x => x.BankAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<InstallmentAllocation>(e =>
        {
            // The composite key lets a receivable be split across several settlements, but it can
            // appear only once within each settlement.
            e.HasKey(x => new { x.SettlementId, x.ReceivableId });
            e.Property(x => x.Amount).HasPrecision(18, 2);

            e.HasOne(x => x.Settlement)
                .WithMany(x => x.Allocations)
                .HasForeignKey(x => x.SettlementId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Receivable)
                .WithMany()
                .HasForeignKey(x => x.ReceivableId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<InstallmentFeeInvoice>(e =>
        {
            e.HasIndex(x => new { x.SupplierVatNumber, x.InvoiceKey }).IsUnique();
            e.Property(x => x.InvoiceKey).HasMaxLength(100);
            e.Property(x => x.InvoiceReference).HasMaxLength(100);
            e.Property(x => x.SupplierVatNumber).HasMaxLength(15);
            e.Property(x => x.FeeVat).HasPrecision(18, 2);
            e.Property(x => x.RecoverableVat).HasPrecision(18, 2);

            e.HasOne(x => x.Provider)
                .WithMany()
                .HasForeignKey(x => x.ProviderId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<InstallmentFeeInvoiceLink>(e =>
        {
            // Keying the link on SettlementId alone lets a settlement point to at most one fee
            // invoice, while one fee invoice can cover many settlements through its Settlements
            // collection.
            e.HasKey(x => x.SettlementId);
            e.HasOne<InstallmentSettlement>()
                .WithMany()
                .HasForeignKey(x => x.SettlementId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.FeeInvoice)
                .WithMany(x => x.Settlements)
                .HasForeignKey(x => x.FeeInvoiceId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
