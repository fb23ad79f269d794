/*
 * Describes the rows of a working-capital report: stock items, account balances and partner
 * balances. Each stock row works out its figures from quantity, sale price and tax rate. Its tax
 * and sale value both start from one rounded gross amount. Expected profit then subtracts the
 * rounded cost. Account and partner rows only carry stored balances.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>بند مخزون مع كميته وتكلفته وسعر بيعه.</summary>
public sealed record CapitalStockRow(
    Guid Id,
    string Code,
    string Name,
    string NameEn,
    string Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal Value,
    bool Archived,
    decimal SalePrice = 0m,
    bool IsTaxable = true,
    decimal TaxRate = 0m,
    bool PricesIncludeTax = false)
{
    /// <summary>تقريب المبلغ إلى منزلتين عشريتين.</summary>
    private static decimal Money(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Gross shelf amount, rounded to cents and zero when stock is zero or negative. For example,
    /// 10 units at 11.5 with a 15 rate and tax-inclusive prices give 115.00 here, then tax
    /// 115×15/115 = 15.00, leaving a sale value of 100.00.
    /// </summary>
    private decimal Shown =>
        Quantity <= decimal.Zero ? decimal.Zero : Money(Quantity * SalePrice);

    /// <summary>قيمة المخزون القائم بسعر البيع، دون الضريبة إن كانت الأسعار شاملة لها.</summary>
    public decimal SaleValue =>
        PricesIncludeTax && TaxRate > decimal.Zero
            ? Shown - ExpectedVat
            : Shown;

    /// <summary>ضريبة القيمة المضافة المحسوبة على رصيد المخزون القائم.</summary>
    public decimal ExpectedVat =>
        !IsTaxable || Quantity <= decimal.Zero || TaxRate <= decimal.Zero ? decimal.Zero :
        PricesIncludeTax ? Money(Shown * TaxRate / (100 + TaxRate)) :
        Money(Shown * TaxRate / 100);

    /// <summary>الربح المتوقع دون الضريبة: قيمة البيع ناقص التكلفة.</summary>
    public decimal ExpectedProfitExVat =>
        Quantity <= decimal.Zero ? decimal.Zero :
        SaleValue - Money(Quantity * UnitCost);
}

/// <summary>رصيد حساب محاسبي.</summary>
public sealed record CapitalAccountRow(
    Guid Id,
    string Code,
    string Name,
    AccountType Type,
    decimal Balance,
    bool Archived);

/// <summary>شريك مع رصيده.</summary>
public sealed record CapitalPartnerRow(
    Guid Id,
    string Code,
    string Name,
    decimal Balance,
    bool Archived);
