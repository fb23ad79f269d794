/*
 * Finance constants and enums: setting keys and markers for employee cash accounts and for the
 * additional cash account, plus numbered account, entry and voucher kinds. Each member has an
 * explicit number, so new members take unused numbers and existing ones keep theirs.
 */
namespace SELVOBEX.POS.Domain.Finance;

/// <summary>
/// Setting keys and identifiers for employee-owned cash accounts.
/// </summary>
public static class EmployeeAccountPolicy
{
	public const string EnabledKey = "Finance.EmployeeAccounts.Enabled";
	public const string Capability = "employee-accounts-v1";
	public const string MinimumClientVersion = "0.10.59";
	public const string CashOpeningReference = "EmployeeCashOpening";
}

/// <summary>The kind of an account: cash, bank, card, customer, supplier, expense, other, equity, asset or wallet.</summary>
public enum AccountType
{
	Cash = 0,
	Bank = 1,
	Card = 2,
	Customer = 3,
	Supplier = 4,
	Expense = 5,
	Other = 6,
	/// <summary>Owner's equity: opening-balance equity, capital and owner drawings.</summary>
	Equity = 7,
	/// <summary>Other assets, such as installment-provider receivables.</summary>
	Asset = 8,
	/// <summary>An e-wallet account that receives and pays money like a bank.</summary>
	Wallet = 9,
}

/// <summary>
/// Account kinds by the names some services use; each is an AccountType value (installment
/// receivables are Asset accounts).
/// </summary>
public static class FinancialAccountType
{
	public const AccountType Cash = AccountType.Cash;
	public const AccountType Bank = AccountType.Bank;
	public const AccountType Card = AccountType.Card;
	public const AccountType Wallet = AccountType.Wallet;
	public const AccountType InstallmentsReceivable = AccountType.Asset;
}

/// <summary>The nature of a financial entry: opening balances, vouchers, and transfers.</summary>
public enum FinancialEntryType
{
	/// <summary>
	/// Entry types share names with voucher kinds but not numbers: Receipt is 1 here and 0 in
	/// VoucherType, so one cannot be cast into the other.
	/// </summary>
	OpeningBalance = 0,
	Receipt = 1,
	Payment = 2,
	Expense = 3,
	TransferOut = 4,
	TransferIn = 5,
	PurchasePayment = 6,
	SalePayment = 7,
	Adjustment = 8,
	CreditSale = 9,
	SalesRevenue = 10,
}

/// <summary>The three voucher kinds.</summary>
public enum VoucherType
{
	Receipt = 0,
	Payment = 1,
	Expense = 2,
}

/// <summary>
/// Setting keys and default name for the additional cash account (خزنة).
/// </summary>
public static class AdditionalCashAccount
{
	public const string IdSetting = "Finance.AdditionalCashAccountId";
	/// <summary>
	/// Setting key holding the account's display name.
	/// </summary>
	public const string NameSetting = "Finance.AdditionalCashAccountName";
	public const string DefaultName = "خزنة";
}
