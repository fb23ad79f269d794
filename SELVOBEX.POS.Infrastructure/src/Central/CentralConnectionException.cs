/*
 * An IOException for failed central calls that also carries a code string and a numeric status,
 * which is zero when none is given.
 */
namespace SELVOBEX.POS.Infrastructure.Central;

public sealed class CentralConnectionException : IOException
{
    public CentralConnectionException(string code, string message, int status = 0) : base(message)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }
    public int Status { get; }
}
