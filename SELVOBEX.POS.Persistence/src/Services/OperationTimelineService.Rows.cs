/*
 * Converts timeline query rows into OperationTimelineRow records, and builds the labelled fields
 * and item lines shown in an operation's detail view. Row reads every column by name, so the query
 * must supply columns named Amount, Changes, Kind, Number and the others it reads. A Document
 * collects fields and lines across calls in call order. Purchase or Sale adds the header figures
 * and items, and TreasuryAsync adds a payment summary built from ledger entries on cash, bank, card
 * and wallet accounts. Each label pairs Arabic and English text.
 */
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class OperationTimelineService : IOperationTimeline, IOperationTimelineMoney
{
    private static OperationTimelineRow Row(System.Data.Common.DbDataReader reader)
    {
        // Amount is read as text and parsed with the invariant culture. Changes holds
        // pipe-separated decimals that are subtracted from it: Amount 100 with Changes "5|2.5"
        // gives 92.5. A null Amount stays null and skips the subtraction.
        decimal? amount = reader.IsDBNull(reader.GetOrdinal("Amount")) ? null : decimal.Parse(Text("Amount"), CultureInfo.InvariantCulture);
        if (amount is not null && Text("Changes").Length > 0)
            amount -= Text("Changes").Split('|').Sum(x => decimal.Parse(x, CultureInfo.InvariantCulture));
        var kind = Text("Kind");
        var number = Text("Number");
        if (kind.StartsWith("SHIFT_", StringComparison.Ordinal)) number = ShiftNumberDisplay.Short(number);
        if (kind == "REPORT_OPEN") number = OperationTimelineLabels.Report(number);
        // An empty DocumentDate, whether it was null or blank in the row, becomes a null date.
        return new(Guid.Parse(Text("Id")), kind, Date(Text("At")), Text("DocumentDate").Length > 0 ? Date(Text("DocumentDate")) : null, number,
            amount, Text("Employee"), Text("Terminal"), Text("Branch"), Text("Description"), Text("Status"));
        // Text maps database nulls to an empty string, so every length check above treats missing
        // and empty values alike.
        string Text(string key) => reader.IsDBNull(reader.GetOrdinal(key)) ? "" : reader.GetValue(reader.GetOrdinal(key)).ToString() ?? "";
    }

    private sealed class SettlementDetails
    {
        public string ShiftNumber { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Treatment { get; set; } = "";
        public string Reason { get; set; } = "";
        public string? VoucherNumber { get; set; }
        public string? AccountId { get; set; }
    }

    /// <summary>
    /// Formats with the invariant culture so output does not depend on the machine's locale: 1234.5
    /// becomes "1,234.50".
    /// </summary>
    internal static string Number(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// The Arabic comma separates the Arabic list and a Latin comma separates the English one.
    /// </summary>
    private static string PaymentText(bool english, (PaymentMethod Method, decimal Amount)[] payments) =>
        string.Join(english ? ", " : "، ", payments.Select(x => PaymentLabel(english, x)));

    /// <summary>
    /// Cash maps to Cash, Bank to Transfer and Card to Card; every other account type, a wallet
    /// included, maps to Wallet.
    /// </summary>
    internal static PaymentMethod PaymentMethodFor(AccountType type) =>
        type is AccountType.Cash ? global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Cash :
        type is AccountType.Bank ? global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Transfer :
        type is AccountType.Card ? global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Card :
        global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Wallet;

    /// <summary>
    /// One payment as text in one language: the Arabic or English half of its label and the
    /// amount, for example "Cash 50.00".
    /// </summary>
    private static string PaymentLabel(bool english, (PaymentMethod Method, decimal Amount) payment)
    {
        var label = OperationTimelineLabels.Payment(payment.Method).Split(" / ");
        return (english && label.Length > 1 ? label[1] : label[0]) + " " + Number(payment.Amount);
    }

    /// <summary>
    /// kind decides whether TreasuryAsync filters entries, and owner supplies the database context.
    /// </summary>
    private sealed class Document(OperationTimelineService owner, string kind, CancellationToken ct,
        List<OperationTimelineField>? target = null, List<OperationTimelineLine>? targetLines = null)
    {
        // A caller may pass its own lists, so the fields land among the ones it adds itself.
        private readonly List<OperationTimelineField> fields = target ?? [];
        private readonly List<OperationTimelineLine> lines = targetLines ?? [];

        /// <summary>
        /// Skips null or whitespace values, so an absent party or empty notes adds no row. Totals
        /// always appear, because Number never returns an empty string, so zero shows as "0.00".
        /// </summary>
        private void Field(string label, object? value)
        { if (value is not null && !string.IsNullOrWhiteSpace(value.ToString())) fields.Add(new(label, value.ToString()!)); }

        public void Purchase(DocumentDetails document)
        {
            Field("الطرف / Party", document.Header.Party);
            Field("الإجمالي / Total", Number(document.Header.Total));
            Field("المدفوع / Paid", Number(document.Header.Paid));
            Field("المتبقي / Due", Number(document.Header.Due));
            Field("الخصم / Discount", Number(document.DiscountTotal));
            Field("الضريبة / VAT", Number(document.TaxTotal));
            Field("ملاحظات / Notes", document.Notes);
            lines.AddRange(document.Lines.Select(x => new OperationTimelineLine(x.Name, x.Quantity, x.Price, x.Discount, x.Total)));
        }

        public void Sale(SaleReceipt receipt, decimal settledCredit = 0m)
        {
            Field("مرجع الفاتورة / Original invoice", receipt.OriginalInvoiceNumber);
            Field("الإجمالي / Total", Number(receipt.GrandTotal));
            Field("الخصم / Discount", Number(receipt.DiscountTotal));
            Field("الضريبة / VAT", Number(receipt.TaxTotal));
            // settledCredit is added as a Credit payment only when it is positive and the receipt
            // has no Credit payment of its own, so credit is not counted twice. For example, Cash
            // 50 with settledCredit 30 gives Cash 50 and Credit 30.
            var payments = receipt.Payments.Select(x => (x.Method, x.Amount))
                .Concat(settledCredit > 0 && !receipt.Payments.Any(x => x.Method == global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit)
                    ? new[] { (global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit, settledCredit) }
                    : Array.Empty<(PaymentMethod, decimal)>());
            PaymentSummary(payments);
            Field("ملاحظات / Notes", receipt.Notes);
            lines.AddRange(receipt.Lines.Select(x => new OperationTimelineLine(x.ProductName, x.Quantity, x.UnitPrice, x.Discount, x.Total)));
        }

        public void PaymentSummary(IEnumerable<(PaymentMethod Method, decimal Amount)> source)
        {
            // Drops zero amounts and sums amounts with the same method, so Cash 20 and Cash 30
            // give Cash 50. If nothing remains, the no-payment label is used instead.
            var payments = source.Where(x => x.Amount != 0).GroupBy(x => x.Method)
                .Select(g => (g.Key, g.Sum(x => x.Amount))).ToArray();
            Field("طريقة الدفع / Payment method", payments.Length == 0 ? "لا توجد دفعة مسجلة / No recorded payment"
                : PaymentText(false, payments) + " / " + PaymentText(true, payments));
        }

        public async Task TreasuryAsync(Guid reference, decimal credit = 0, DateTime? posted = null)
        {
            // Ignores global query filters so those filters cannot hide entries, and reads without
            // tracking. A null posted matches any time; otherwise CreatedAtUtc must match exactly.
            var entries = await owner._db.AccountEntries.IgnoreQueryFilters().AsNoTracking()
                .Where(x => x.ReferenceId == reference && (posted == null || x.CreatedAtUtc == posted)
                            && (x.Account.Type == AccountType.Cash || x.Account.Type == AccountType.Bank || x.Account.Type == AccountType.Card || x.Account.Type == AccountType.Wallet))
                .Select(x => new { AccountType = x.Account.Type, x.Account.Name, x.Amount, EntryType = x.Type }).ToListAsync(ct);
            if (kind == "PURCHASE")
            {
                // For purchases, only PurchaseInvoice entries count towards the payment summary
                // and the account list.
                entries = [.. entries.Where(x => x.EntryType == FinancialEntryType.PurchasePayment)];
            }
            // The sign is dropped, so a -40 cash entry shows as Cash 40. A positive credit is
            // added as a Credit payment.
            PaymentSummary(entries.Select(x => (PaymentMethodFor(x.AccountType), Math.Abs(x.Amount)))
                .Concat(credit > 0 ? new[] { (global::SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit, credit) } : Array.Empty<(PaymentMethod, decimal)>()));
            // Each account name is listed once. With no entries the joined text is empty, and
            // Field adds no row.
            Field("حسابات الدفع أو الاسترداد / Payment or refund accounts", string.Join("، ", entries.Select(x => x.Name).Distinct()));
        }
    }
}
