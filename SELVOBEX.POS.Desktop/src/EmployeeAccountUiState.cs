/*
 * Builds the signed-in employee's account settings for the UI from a string dictionary read for
 * that user. It returns defaults when nobody is signed in, the server lacks employee-accounts-v1,
 * or accounts are not enabled.
 */
using System.Globalization;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed record EmployeeAccountUiState(
    bool Enabled = false,
    Guid? Cash = null,
    Guid? Card = null,
    Guid? Bank = null,
    bool RequiresShift = true,
    decimal? CashBalance = null,
    SalePaymentAccess PaymentAccess = SalePaymentAccess.All)
{
    internal static async Task<EmployeeAccountUiState> ReadAsync()
    {
        // In this case every field keeps its default, including PaymentAccess All.
        if (AppServices.Get<ICurrentUser>().UserId is not { } userId ||
            !CentralClientRuntime.Supports("employee-accounts-v1"))
            return new EmployeeAccountUiState();
        var values = await AppServices.Get<IEmployeeAccountContext>().ReadAsync(userId);
        var paymentAccess = SalePaymentPolicy.Read(values.GetValueOrDefault("paymentAccess"));
        // Payment access is kept even when accounts are disabled, so it still applies.
        if (values.GetValueOrDefault("enabled") != "true")
            return new(PaymentAccess: paymentAccess);
        static Guid? Id(string key, IReadOnlyDictionary<string, string> values) =>
            Guid.TryParse(values.GetValueOrDefault(key), out var id) ? id : null;
        // With the invariant culture, "1250.50" parses the same on every machine locale; an
        // unparsable value gives null.
        var balance = decimal.TryParse(values.GetValueOrDefault("cashBalance"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var parsed)
            ? parsed : null as decimal?;
        // A shift is required unless the value is exactly "false", so a missing key keeps it
        // required.
        return new(true, Id("cash", values), Id("card", values), Id("bank", values),
            values.GetValueOrDefault("requiresShift") != "false", balance, paymentAccess);
    }
}
