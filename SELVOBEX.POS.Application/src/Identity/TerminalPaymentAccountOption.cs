using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Identity;

/// <summary>An account offered as a payment tender for a sale.</summary>
public sealed record TerminalPaymentAccountOption(
    Guid Id,
    string Name,
    AccountType Type);
