/*
 * Picks the active account that receives a sale payment. An employee binding for the actor takes
 * precedence. Without one, card and bank payments use the terminal tied to the current database
 * connection, and cash uses the passed account. When nothing is selected, the lowest-numbered
 * active account of the matching type is used.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

internal static class SalesPaymentAccount
{
    internal static async Task<FinancialAccount> ResolveAsync(
        PosDbContext db,
        PaymentMethod method,
        Guid cashAccountId,
        CancellationToken ct = default,
        Guid? actor = null)
    {
        // The final query also checks this type, so a bound account of another type is rejected.
        var type = method switch
        {
            PaymentMethod.Cash => AccountType.Cash,
            PaymentMethod.Transfer => AccountType.Bank,
            PaymentMethod.Card => AccountType.Card,
            _ => throw new ArgumentException("Invalid payment method")
        };
        Guid? selected = method == PaymentMethod.Cash ? cashAccountId : null;
        EmployeeAccountBinding? binding = actor.HasValue
            ? await EmployeeAccountAccess.ForActorAsync(db, actor.Value, ct)
            : null;
        if (binding is not null)
        {
            selected = method == PaymentMethod.Cash ? binding.CashAccountId
                : method == PaymentMethod.Transfer ? binding.BankAccountId : binding.CardAccountId;
            // A binding that lacks an account for this method is an error; it does not fall back
            // to the default account.
            if (selected is null)
            {
                throw new InvalidOperationException(
                    "اربط حساب التحويل للمستخدم من تهيئة الحسابات / Assign a transfer account for this user");
            }
        }
        else if (method is PaymentMethod.Card or PaymentMethod.Transfer)
        {
            var source = Application.Identity.OperationSourceScope.ForDatabase(
                db.Database.GetDbConnection().DataSource);
            if (source is not null)
            {
                // SingleAsync throws when the terminal is missing or inactive.
                var terminal = await db.CashierTerminals.AsNoTracking()
                    .SingleAsync(x => x.Id == source.TerminalId && x.IsActive, ct);
                selected = method == PaymentMethod.Card ? terminal.CardAccountId : terminal.BankAccountId;
            }
        }

        var account = selected is Guid id
            ? await db.FinancialAccounts.SingleOrDefaultAsync(x =>
                x.Id == id && x.Type == type && x.IsActive && !x.IsDeleted, ct)
            : await db.FinancialAccounts.OrderBy(x => x.Number)
                .FirstOrDefaultAsync(x => x.Type == type && x.IsActive && !x.IsDeleted, ct);
        // Null results when the selected id is inactive, deleted or of the wrong type, or when no
        // account of the type exists.
        return account ?? throw new InvalidOperationException(
            "حساب طريقة الدفع غير فعال أو غير مطابق؛ راجع إعداد حسابات الكاشير / " +
            "Payment account is inactive or mismatched; review the cashier's account settings");
    }
}
