/*
 * Turns one snapshot of the e-invoice reporting state into a list of bilingual alerts, each with a
 * key, a level and a message. Evaluate runs its checks in a fixed order: age of the oldest pending
 * invoice, unlinked unit, unreported invoices of a retired device, document problems, a run of
 * failures, refused credentials, then certificate expiry. Keys are built from document ids, counts
 * or ticks, so the same condition gives the same key on each call and a new key when it reaches
 * another step.
 */
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// Inputs for one evaluation; UnitMissing and RetiredUnreported default to raising no alert when a
/// caller omits them.
/// </summary>
public sealed record FiscalMonitorSnapshot(
    string Environment,
    FiscalQueueStatus Queue,
    FiscalPendingDocument? OldestPending,
    DateTime? LastSuccessAtUtc,
    int? LastFailureHttp,
    Guid? LastFailureId,
    int FailuresSinceSuccess,
    DateTime? CertificateNotAfterUtc,
    IReadOnlyList<FiscalProblem> Problems,
    bool UnitMissing = false,
    int RetiredUnreported = 0
);

public sealed record FiscalAlertItem(string Key, string Level, string Message);

public static class FiscalAlertRules
{
    /// <summary>
    /// Number of failures since the last success at which the failure alert starts: 2 failures
    /// raise nothing, 3 or more raise one.
    /// </summary>
    public const int FailureRun = 3;

    /// <summary>النصوص العربية المعروضة جنبًا إلى جنب مع النسخة الإنجليزية.</summary>
    private static string T(string ar, string en) => ar + " / " + en;
    public static readonly TimeSpan ReportingDeadline = TimeSpan.FromHours(24);
    /// <summary>
    /// Must stay in ascending hours, because Evaluate takes the last step the age has reached.
    /// </summary>
    public static readonly (int Hours, string Level)[] Steps = new[]
    {
        (6, "INFO"),
        (12, "WARNING"),
        (20, "CRITICAL"),
    };

    /// <summary>
    /// Days before expiry, ascending, because Evaluate takes the first step that still covers the
    /// time left.
    /// </summary>
    public static readonly int[] CertificateSteps = new[] { 1, 3, 7, 15, 30 };

    public static IReadOnlyList<FiscalAlertItem> Evaluate(FiscalMonitorSnapshot s, DateTime now)
    {
        var items = new List<FiscalAlertItem>();

        var oldest = s.OldestPending;
        if (oldest is not null)
        {
            var age = now - oldest.IssuedAtUtc;
            // From 24 hours on, only the overdue alert is raised and the smaller steps are
            // skipped.
            if (age >= ReportingDeadline)
            {
                items.Add(new FiscalAlertItem(
                    $"overdue-{oldest.DocumentId}",
                    "CRITICAL",
                    T(
                        "فاتورة لم تُبلَّغ منذ أكثر من 24 ساعة (مهلة الإبلاغ). أعد الاتصال بالإنترنت وأرسل المعلّق فورًا؛ إن تعذر الإبلاغ فأبلغ الهيئة عبر وسيلتها الرسمية واحتفظ بما يثبت المحاولات.",
                        "An invoice is unreported for over 24 hours (reporting deadline). Reconnect and send now; if reporting is impossible, notify the authority through its official channel and keep proof of the attempts.")));
            }
            else
            {
                // For an age of 13 hours the steps at 6 and 12 are reached, so (12, WARNING) is
                // taken. Under 6 hours, or with an issue time after now, no step matches and the
                // default tuple has Hours 0, which the next test drops.
                var step = Steps.LastOrDefault(x => age >= TimeSpan.FromHours(x.Hours));
                if (step.Hours > 0)
                {
                    items.Add(new FiscalAlertItem(
                        $"pending-{step.Hours}-{oldest.DocumentId}", step.Level,
                        T(
                            $"أقدم فاتورة غير مبلّغة عمرها {(int)age.TotalHours} ساعة؛ مهلة الإبلاغ 24 ساعة. تأكد من اتصال الجهاز بالإنترنت.",
                            $"The oldest unreported invoice is {(int)age.TotalHours} hours old; the deadline is 24 hours. Check the internet connection.")));
                }
            }
        }

        if (s.UnitMissing)
        {
            items.Add(new FiscalAlertItem(
                "unit-missing", "CRITICAL",
                T(
                    "وحدة الفوترة غير مربوطة أو غير صالحة على هذا الجهاز؛ لا تصدر فواتير ضريبية جديدة حتى تُعالج من ربط الفوترة الإلكترونية.",
                    "The invoicing unit is not linked or not usable on this device; no new tax invoices until it is fixed in e-invoicing linking.")));
        }

        if (s.RetiredUnreported > 0)
        {
            // The count is part of the key, so a change in the count gives a new alert key.
            items.Add(new FiscalAlertItem(
                $"retired-unreported-{s.RetiredUnreported}",
                "CRITICAL",
                T(
                    $"{s.RetiredUnreported} فاتورة من الجهاز السابق لم تُبلَّغ قبل تغيير الجهاز ولا يمكن إرسالها من هنا؛ تابعها مع الهيئة عبر وسيلتها الرسمية.",
                    $"{s.RetiredUnreported} invoices of the previous device were not reported before the change and cannot be sent from here; follow them up with the authority through its official channel.")));
        }

        // Only Unknown and Rejected problems give alerts; any other state is skipped.
        foreach (var p in s.Problems)
        {
            if (p.State == FiscalSendingStatus.Unknown)
            {
                items.Add(new FiscalAlertItem(
                    $"unknown-{p.DocumentId}", "CRITICAL",
                    T(
                        $"نتيجة إرسال مجهولة للمستند رقم {p.Icv} توقف الطابور. تحقق من بوابة فاتورة ثم سجّل المراجعة. لا تُصدر فاتورة بديلة.",
                        $"Unknown sending result for document {p.Icv} blocks the queue. Check the Fatoora portal, then record a review. Do not issue a replacement.")));
            }
            else if (p.State == FiscalSendingStatus.Rejected)
            {
                items.Add(new FiscalAlertItem(
                    $"rejected-{p.DocumentId}", "WARNING",
                    T(
                        $"رفضت الهيئة المستند رقم {p.Icv}: {FirstIssue(p.IssuesJson)}",
                        $"The authority rejected document {p.Icv}: {FirstIssue(p.IssuesJson)}")));
            }
        }

        if (s.FailuresSinceSuccess >= FailureRun)
        {
            // The key carries the ticks of the last success, or 0 if there is none, so it stays
            // the same until a new success.
            items.Add(new FiscalAlertItem(
                $"failures-{s.LastSuccessAtUtc?.Ticks ?? 0}", "CRITICAL",
                T(
                    $"تعذر الإرسال {s.FailuresSinceSuccess} مرات متتالية منذ آخر نجاح؛ راجع الاتصال وإعدادات الوحدة.",
                    $"Sending failed {s.FailuresSinceSuccess} times in a row since the last success; check the connection and the unit.")));
        }

        // Needs both a 401 or 403 status and a failure id; the id gives one key per failed
        // attempt.
        if (s.LastFailureHttp is 401 or 403 && s.LastFailureId is { } fid)
        {
            items.Add(new FiscalAlertItem(
                $"credentials-{fid}", "CRITICAL",
                T(
                    "رفضت الهيئة بيانات دخول الوحدة (شهادة أو سر)؛ راجع الدعم قبل أي إعادة ربط.",
                    "The authority refused the unit credentials; contact support before any re-linking.")));
        }

        if (s.CertificateNotAfterUtc is { } notAfter)
        {
            var left = notAfter - now;
            // Pending counts both waiting and unknown documents; the note is added to every
            // certificate alert when it is above zero.
            var pending = s.Queue.Waiting + s.Queue.Unknown;
            var pendingNote = pending > 0
                ? $" توجد {pending} فاتورة معلّقة؛ أرسلها قبل التجديد."
                : "";
            if (left <= TimeSpan.Zero)
            {
                items.Add(new FiscalAlertItem(
                    $"cert-expired-{notAfter.Ticks}", "CRITICAL",
                    T(
                        "انتهت شهادة وحدة الفوترة؛ الفواتير الضريبية الجديدة متوقفة. أعد ربط نفس الوحدة من الفوترة الإلكترونية. المعلّقة تبقى كما هي وتُرسل بعد الربط." + pendingNote,
                        "The unit certificate expired; new tax invoices stop. Re-link the same unit from e-invoicing. Pending documents stay as sealed and are sent after linking." + (pending > 0 ? $" {pending} documents are pending; send them before renewing." : ""))));
            }
            else if (left <= TimeSpan.FromDays(1))
            {
                items.Add(new FiscalAlertItem(
                    $"cert-24h-{notAfter.Ticks}", "CRITICAL",
                    T(
                        "عاجل: تنتهي شهادة وحدة الفوترة خلال أقل من 24 ساعة." + pendingNote,
                        "Urgent: the unit certificate expires within 24 hours." + (pending > 0 ? $" {pending} documents are pending; send them before renewing." : ""))));
            }
            else
            {
                // Picks the smallest step that is at least the time left: 5.5 days gives 7, 20
                // days gives 30, and more than 30 days gives 0, so no alert.
                var hit = CertificateSteps.FirstOrDefault(step => left <= TimeSpan.FromDays(step));
                if (hit > 0)
                {
                    // Steps up to 7 days are CRITICAL and larger ones WARNING; the day count
                    // rounds up, so 5.5 days shows 6.
                    items.Add(new FiscalAlertItem(
                        $"cert-{hit}-{notAfter.Ticks}",
                        hit <= 7 ? "CRITICAL" : "WARNING",
                        T(
                            $"تنتهي شهادة وحدة الفوترة خلال {(int)Math.Ceiling(left.TotalDays)} يوم." + pendingNote,
                            $"The unit certificate expires in {(int)Math.Ceiling(left.TotalDays)} days." + (pending > 0 ? $" {pending} documents are pending; send them before renewing." : ""))));
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Returns the code and message from the issue text joined by a bullet, or only the one that is
    /// found. When neither is found, including for null text, it returns an Arabic fallback.
    /// </summary>
    public static string FirstIssue(string? json)
    {
        static string? Field(string name, string? text)
        {
            // Matches the first "name": "value" pair anywhere in the text rather than parsing
            // JSON; an empty value counts as absent.
            var m = Regex.Match(text ?? "", "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
        }
        var parts = new[] { Field("code", json), Field("message", json) }.Where(x => x is not null);
        var joined = string.Join(" • ", parts);
        return joined.Length > 0 ? joined : "راجع تفاصيل الرد في تقرير الفوترة";
    }
}
