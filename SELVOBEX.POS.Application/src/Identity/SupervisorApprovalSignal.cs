/*
 * Tags an exception's Data with an approval kind for another layer to read. Kind looks at the
 * inner exception first, then the outer one, and yields null if neither has it.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>علامة موافقة المدير تُحمل في Exception.Data بين الطبقات.</summary>
public static class SupervisorApprovalSignal
{
    public const string Key = "SupervisorApproval";

    public static T Mark<T>(T exception, string kind) where T : Exception
    {
        exception.Data[Key] = kind;
        return exception;
    }

    public static string? Kind(Exception exception)
    {
        var current = exception.InnerException ?? exception;
        return current.Data[Key] as string ?? exception.Data[Key] as string;
    }
}
