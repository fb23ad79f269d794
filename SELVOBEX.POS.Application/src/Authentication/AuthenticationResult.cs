namespace SELVOBEX.POS.Application.Authentication;

/// <summary>Outcome of validating a credential pair against the account store.</summary>
public sealed record AuthenticationResult(bool Succeeded, string? Error, string? DisplayName = null, bool MustChangePassword = false);
