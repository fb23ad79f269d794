/*
 * Fiscal unit source for when none is configured: opening any environment throws, and production
 * issuing is always refused.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Persistence.Services;

internal sealed class NoUnits : IFiscalUnitSource
{
    public static readonly NoUnits Instance = new();
    public IFiscalUnitSigner Open(string environment) => throw new InvalidOperationException(environment + " fiscal unit is absent");
    public bool ProductionIssuingAllowed() => false;
}
