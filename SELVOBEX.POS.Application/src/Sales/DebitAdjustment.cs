/*
 * Pairs a source line and its tax rate with a net increase amount.
 */
namespace SELVOBEX.POS.Application.Sales;

public sealed record DebitSourceLine(Guid Id, string Name, decimal TaxRate);

public sealed record DebitAdjustment(Guid SourceLineId, decimal NetIncrease);
