/*
 * Looks up the newest fiscal document for the invoice, rehashes its stored receipt JSON to confirm
 * it is unchanged, and returns that snapshot. When there is no such document, it assembles a
 * receipt from the invoice, its payments, any open instalment receivable and a cashier name. Both
 * paths end in SerialVisibility.ReceiptAsync.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    public async Task<SaleReceipt?> GetFiscalReceiptAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        // Credit-note and debit-note documents are excluded, and the highest InvoiceCounter wins
        // when several match.
        var document = await db.FiscalDocuments.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId && x.SalesCreditNoteId == null && x.SalesDebitNoteId == null)
            .OrderByDescending(x => x.InvoiceCounter).FirstOrDefaultAsync(cancellationToken);
        if (document is not null)
        {
            // Convert.ToHexString gives uppercase hex and the comparison is ordinal, so the stored
            // hash must be uppercase hex too.
            var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(document.ReceiptSnapshotJson)));
            if (hash != document.SnapshotSha256)
                throw new InvalidOperationException("تغيرت بيانات الفاتورة المحفوظة / Fiscal snapshot integrity failed");
            var receipt = JsonSerializer.Deserialize<SaleReceipt>(document.ReceiptSnapshotJson)
                ?? throw new InvalidOperationException("Invalid fiscal archive");
            // The instalment cashier check runs before any archived instalment receipt is
            // returned.
            if (receipt.Payments.Any(x => x.Method == PaymentMethod.Installment)) InstallmentPolicy.RequireCashierSupport(db);
            return await SerialVisibility.ReceiptAsync(db, WithClearance(receipt, document), currentUser, cancellationToken);
        }
        // SingleAsync throws when the invoice does not exist, so this path never yields null
        // itself.
        var invoice = await db.SalesInvoices.AsNoTracking().Include(x => x.Customer).Include(x => x.Lines)
            .Include(x => x.Payments).SingleAsync(x => x.Id == invoiceId, cancellationToken);
        var payments = invoice.Payments.Select(x => new SalePaymentInput(x.Method, x.Amount, x.Reference)).ToList();
        // Receivables already linked to a credit note are skipped, and more than one remaining
        // match throws.
        var installment = await db.InstallmentReceivables.AsNoTracking()
            .Where(x => x.InvoiceId == invoiceId && x.CreditNoteId == null)
            .Select(x => new { x.Gross, Name = x.Provider.Name, x.ProviderReference })
            .SingleOrDefaultAsync(cancellationToken);
        if (installment != null)
        {
            InstallmentPolicy.RequireCashierSupport(db);
            payments.Add(new SalePaymentInput(PaymentMethod.Installment, installment.Gross, InstallmentPaymentReference.Format(installment.Name, installment.ProviderReference)));
        }
        // Falls back to the creator's display name, with global query filters ignored; it throws
        // when no user matches, including when CreatedById is null.
        var cashier = invoice.SalesEmployeeName
            ?? await db.Users.IgnoreQueryFilters().Where(x => (Guid?)x.Id == invoice.CreatedById).Select(x => x.DisplayName).SingleAsync(cancellationToken);
        var receiptResult = new SaleReceipt(invoice.InvoiceNumber, invoice.InvoiceDateUtc, invoice.Customer?.Name, cashier,
            invoice.Lines.Select(InvoiceLineDisplay.Receipt).ToList(),
            invoice.Subtotal, invoice.DiscountTotal, invoice.TaxTotal, invoice.GrandTotal, payments, invoice.Notes, invoice.OrderNumber, OrderType: invoice.OrderType, DiningLabel: invoice.DiningLabel);
        return await SerialVisibility.ReceiptAsync(db, receiptResult, currentUser, cancellationToken);
    }
}
