/*
 * Sales enums stored as integers: tax invoice kind, payment method and invoice lifecycle. Each
 * value is explicitly numbered so stored values keep their meaning.
 */
namespace SELVOBEX.POS.Domain.Sales;

/// <summary>Retail kind of a tax invoice. Stored as an integer.</summary>
public enum TaxInvoiceType
{
	/// <summary>فاتورة ضريبية مبسطة (B2C).</summary>
	Simplified = 0,
	/// <summary>فاتورة ضريبية قياسية (B2B).</summary>
	Standard = 1,
}

/// <summary>How a sale is paid; stored as the integer value.</summary>
public enum PaymentMethod
{
	Cash = 0,
	Card = 1,
	Transfer = 2,
	Credit = 3,
	Installment = 4,
	Wallet = 5,
}

/// <summary>Current state of a sales invoice's own lifecycle.</summary>
public enum SalesInvoiceStatus
{
	Held = 0,
	Completed = 1,
	Voided = 2,
}
