/*
 * Fixes the status codes for an invoice's sending state, maps domain submission states onto them,
 * checks filter codes and gives bilingual labels; null, empty and ALL are treated as the no-filter
 * value.
 */
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

public static class FiscalSendingStatus
{
    public const string Accepted = "ACCEPTED";
    public const string Waiting = "WAITING";
    public const string Sending = "SENDING";
    public const string Rejected = "REJECTED";
    public const string Unknown = "UNKNOWN";
    public const string PhaseOne = "PHASE1";
    public const string None = "NONE";

    public static readonly string[] Codes =
        { Accepted, Waiting, Sending, Rejected, Unknown, PhaseOne, None };

    public static void Validate(string? code)
    {
        // Codes are compared case-sensitively, so lowercase forms throw ArgumentException.
        if (code is not (null or "" or "ALL") && !Codes.Contains(code))
            throw new ArgumentException("Invalid fiscal sending status");
    }

    /// <summary>
    /// Cleared and Reported both count as Accepted, and any state not listed becomes Waiting.
    /// </summary>
    public static string Code(FiscalSubmissionState? state) => state switch
    {
        null => None,
        FiscalSubmissionState.PhaseOneArchived => PhaseOne,
        FiscalSubmissionState.Cleared or FiscalSubmissionState.Reported => Accepted,
        FiscalSubmissionState.Sending => Sending,
        FiscalSubmissionState.Rejected => Rejected,
        FiscalSubmissionState.Unknown => Unknown,
        _ => Waiting
    };

    /// <summary>
    /// Any code not listed, including null, empty or ALL, gets the all-statuses label.
    /// </summary>
    public static string Label(string? code) => code switch
    {
        Accepted => "مرسلة ومقبولة / Sent and accepted",
        Waiting => "بانتظار الإرسال / Waiting to send",
        Sending => "جارٍ الإرسال / Sending",
        Rejected => "مرفوضة / Rejected",
        Unknown => "نتيجة الإرسال غير معروفة / Outcome unknown",
        PhaseOne => "مرحلة أولى — دون إرسال / Phase one — no submission",
        None => "بدون ربط إرسال / No submission integration",
        _ => "كل حالات الإرسال / All sending statuses"
    };
}
