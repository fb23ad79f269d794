/*
 * Turns a chat command into a validated report request. The first token names the report, any
 * trailing yyyy-MM-dd tokens give an optional range, and the remaining tokens become the search
 * text. Recognizes checks only the command name. Parse repeats that check and then applies
 * per-report rules, throwing ArgumentException with a user-facing message on any violation.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELVOBEX.POS.Application.Reports;

public sealed record TelegramReportCommand(string Code, DateTime From, DateTime To, string? Search)
{
    private static readonly HashSet<string> Codes = new() { "employees", "employeeprofit", "productprofit", "item", "losses", "variance", "cashiers", "branches", "cashier", "branch", "cashierbalances", "branchbalances" };

    public static bool Recognizes(string input) => Codes.Contains(Name(input));

    /// <summary>
    /// Takes the first whitespace-separated token, drops any @ suffix and leading slashes, and
    /// lowercases it, so "/Item@Bot 42" gives "item". Empty input gives an empty name.
    /// </summary>
    private static string Name(string input) => (input.Split(default(char[])!, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Split('@')[0].TrimStart('/').ToLowerInvariant();

    public static TelegramReportCommand Parse(string input, DateTime today)
    {
        if (input.Length > 200 || !Recognizes(input)) throw new System.ArgumentException("أمر التقرير غير صالح. /help");
        var parts = input.Split(default(char[])!, System.StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
        var dates = new List<DateTime>();
        // Takes valid dates off the end and inserts each at the front, so two trailing dates keep
        // their order. Only a trailing run of dates counts.
        while (parts.Count > 0 && DateTime.TryParseExact(parts[^1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var extra)) { dates.Insert(0, extra); parts.RemoveAt(parts.Count - 1); }
        // A leftover token shaped like a date (digit first, dash at index 4) is a malformed or
        // misplaced date, so it is rejected rather than searched for.
        if (dates.Count > 2 || parts.Any(x => x.Length >= 5 && char.IsDigit(x[0]) && x[4] == '-')) throw new System.ArgumentException("اكتب التاريخ بصيغة yyyy-MM-dd، ثم تاريخ النهاية اختياريًا.");
        var from = dates.Count > 0 ? dates[0] : today.Date;
        var to = dates.Count > 1 ? dates[1] : from;
        // One date gives a single-day range. The span may not exceed 366 days, and the end may not
        // come before the start.
        if (from.Year < 1900 || to.Year >= 9999 || to < from || (to - from).TotalDays > 366) throw new System.ArgumentException("فترة التقرير غير صالحة أو تتجاوز سنة.");
        var report = Name(input);
        var search = string.Join(' ', parts);
        if ((report == "cashier" || report == "branch" || report == "cashierbalances" || report == "branchbalances") && string.IsNullOrWhiteSpace(search)) throw new System.ArgumentException("اكتب اسم الفرع أو الكاشير أو مرجعه بعد الأمر. /cashiers /branches");
        if ((report == "cashierbalances" || report == "branchbalances") && dates.Count > 0) throw new System.ArgumentException("الأرصدة الحالية لا تقبل فترة تاريخية؛ استخدم تقرير الحركة للفترات.");
        if ((report == "cashiers" || report == "branches") && dates.Count > 0) throw new System.ArgumentException("قائمة الفروع والكاشيرات لا تحتاج فترة.");
        if (report == "item" && string.IsNullOrWhiteSpace(search)) throw new System.ArgumentException("اكتب /item ثم رقم الصنف أو اسمه، والتاريخين اختياريًا.");
        // Only the listed reports accept search text, and it is capped at 100 characters.
        if (search.Length > 100 || (search.Length > 0 && report is not ("item" or "employees" or "employeeprofit" or "branchbalances" or "cashier" or "branch" or "cashierbalances"))) throw new System.ArgumentException("معاملات التقرير غير صالحة. /help");
        return new(report, from, to, search.Length == 0 ? null : search);
    }
}
