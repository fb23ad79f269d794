/*
 * Flag set of allowed sale payment types; All combines all five flags, 1+2+4+8+16 = 31.
 */
namespace SELVOBEX.POS.Application.Sales;

[Flags]
public enum SalePaymentAccess
{
    None = 0,
    Cash = 1,
    Card = 2,
    Transfer = 4,
    Mixed = 8,
    Credit = 16,
    All = Cash | Card | Transfer | Mixed | Credit,
    // Names the payment screens also use: a bank transfer, a sale on the customer's account, and
    // the full set a cashier starts with.
    Bank = Transfer,
    OnCredit = Credit,
    Cashier = All
}
