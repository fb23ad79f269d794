/*
 * Records for a company's registered addresses and one entry in a company choice.
 */
namespace SELVOBEX.WebManager;

public sealed record WebCompanyRegistration(Guid Id, int Slot, string Name,
    string LocalUrl, string? RemoteUrl);
public sealed record WebCompanyChoice(Guid Id, string Name, string Url, bool Current);
