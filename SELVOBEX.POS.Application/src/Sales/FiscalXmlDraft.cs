
namespace SELVOBEX.POS.Application.Sales;

/// <summary>The XML half of a fiscal dispatch: signature, SRI validation, issues.</summary>
public sealed record FiscalXmlDraft(string Xml, string Number, IReadOnlyList<FiscalIssue> Issues,
    bool Signed = false, bool SdkValidated = false);
