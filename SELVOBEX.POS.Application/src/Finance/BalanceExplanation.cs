/*
 * Builds Arabic or English display text for customer, supplier and ledger account balances. All
 * methods share one sign rule: positive means a customer owes us or we owe a supplier, and
 * negative means credit the other way. PartyText and AccountMeaning reuse PartyMeaning, so the
 * zero-balance wording stays the same everywhere.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Finance;

public static class BalanceExplanation
{
    /// <summary>
    /// Checks zero first, then party kind, then sign. A balance of 0 gives the no-balance text for
    /// either party, while -20 for a customer gives the customer-credit text.
    /// </summary>
    public static string PartyMeaning(decimal balance, bool supplier, bool english = false) =>
        balance == 0m ? english ? "No outstanding balance" : "لا يوجد رصيد مستحق" :
        !supplier ? balance > 0 ? english ? "Owed by customer" : "مطلوب من العميل" : english ? "Customer credit" : "رصيد لصالح العميل" :
        balance > 0 ? english ? "Owed to supplier" : "مستحق للمورد" : english ? "Our credit with supplier" : "رصيد لنا لدى المورد";

    /// <summary>
    /// Prints only the magnitude, because the meaning text already gives the direction. For
    /// example, -150.5 for a supplier in English gives "Our credit with supplier: 150.50 SAR"; N2
    /// takes its separators from the current culture.
    /// </summary>
    public static string PartyText(decimal balance, bool supplier, bool english = false) =>
        $"{PartyMeaning(balance, supplier, english)}: {Math.Abs(balance):N2}{(english ? " SAR" : " ريال")}";

    public static string PartyLegend(bool supplier, bool english = false) => supplier
        ? english ? "Positive: owed to supplier. Negative: our credit with supplier. A supplier statement's debit increases the amount owed; credit reduces it."
            : "الموجب: مستحق للمورد. السالب: رصيد لنا لدى المورد. في كشف المورد، المدين يزيد المستحق والدائن يخفضه."
        : english ? "Positive: owed by customer. Negative: customer credit. A customer statement's debit increases the amount owed; credit reduces it."
            : "الموجب: مطلوب من العميل. السالب: رصيد لصالح العميل. في كشف العميل، المدين يزيد المطلوب والدائن يخفضه.";

    /// <summary>
    /// For the customer and supplier control accounts, a zero balance reuses the party no-balance
    /// wording. Any other account type only separates negative balances from zero or positive ones.
    /// </summary>
    public static string AccountMeaning(AccountType type, decimal balance, bool english = false) => type switch
    {
        AccountType.Customer => balance == 0m ? PartyMeaning(0m, false, english) :
            balance > 0 ? english ? "Total owed by customers" : "إجمالي المطلوب من العملاء" :
            english ? "Total customer credit" : "إجمالي أرصدة لصالح العملاء",
        AccountType.Supplier => balance == 0m ? PartyMeaning(0m, true, english) :
            balance > 0 ? english ? "Total owed to suppliers" : "إجمالي المستحق للموردين" :
            english ? "Total credit with suppliers" : "إجمالي أرصدة لنا لدى الموردين",
        _ => balance < 0 ? english ? "Negative recorded account balance" : "رصيد الحساب المسجل سالب"
            : english ? "Recorded account balance" : "رصيد الحساب المسجل"
    };
}
