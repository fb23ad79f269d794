/*
 * Works out the cash still due after other payments, and the change from the cash received.
 */
namespace SELVOBEX.POS.Application.Sales;

public static class CashTender
{
    public static (decimal due, decimal change) Calculate(
        decimal total, decimal received, decimal otherPayments)
    {
        // The total must be positive, no amount may be negative, other payments may not exceed the
        // total, and no amount may have more than two decimals.
        if (total <= decimal.Zero || received < decimal.Zero
            || otherPayments < decimal.Zero || otherPayments > total
            || new[] { total, received, otherPayments }.Any(x => decimal.Round(x, 2) != x))
            throw new ArgumentException("تحقق من مبالغ الدفع ودقتها / Check payment amounts and precision");
        var due = total - otherPayments;
        if (received < due)
            throw new ArgumentException(
                "المبلغ المستلم أقل من المطلوب / Received cash is below the amount due");
        // For example, a total of 100 with 30 in other payments and 80 received gives 70 due and
        // 10 change.
        return (due, received - due);
    }
}
