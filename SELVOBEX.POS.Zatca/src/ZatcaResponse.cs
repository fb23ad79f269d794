/*
 * Holds an authority reply; ToString leaves out the body text.
 */
namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaResponse(int Status, string Body, DateTimeOffset? RetryAfterUtc = null)
{
    public override string ToString() => $"ZatcaResponse(status={Status},body=redacted)";
}
