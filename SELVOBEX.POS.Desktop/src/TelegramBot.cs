/*
 * Answers chat report requests for the point of sale, either from typed commands
 * (ReportCommandAsync) or from inline keyboard button taps (AnswerAsync), and returns plain text
 * plus, for buttons, a new keyboard. Both entry points open a database, load the permission set of
 * the configured report user, and refuse everything without "reports.view" before choosing a
 * report by its code. Branch and cashier codes go through SourceButtonsAsync and
 * SourceReportAsync, which resolve one workstation or branch into an OperationSourceFilter.
 * Sales-style codes go through AnalyticsAnswer, and the rest query tables directly over a UTC
 * window. Money is always shown through M.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using System.Text;
using System.Text.Json.Nodes;

namespace SELVOBEX.POS.Desktop;

internal static class TelegramBot
{
    /// <summary>
    /// Handles a typed command. Parse errors are returned as the reply itself. Permissions come
    /// from the configured report user, not from whoever sent the message.
    /// </summary>
    internal static async Task<string> ReportCommandAsync(string text, CancellationToken ct)
    {
        TelegramReportCommand command;
        try { command = TelegramReportCommand.Parse(text, BusinessPeriod.Local(DateTime.UtcNow).Date); }
        catch (ArgumentException caught) { return caught.Message; }
        var db = ReportDelivery.OpenDatabase();
        await using (db)
        {
            var rights = await TelegramAccess.PermissionsAsync(db, DeliveryConfiguration.Load().ReportUserId, ct);
            if (!rights.Contains("reports.view"))
                return "ليست لديك صلاحية التقارير؛ راجع إعدادات تيليجرام.";
            if (command.Code is "profit" or "productprofit" or "employeeprofit" or "losses" && !rights.Contains("reports.profit"))
                return "ليست لديك صلاحية عرض الأرباح.";
            // Branch and cashier codes skip the employee and product lookup below, because
            // SourceReportAsync resolves its own search text against the workstation directory.
            if (command.Code is "cashiers" or "branches" or "cashier" or "branch" or "cashierbalances" or "branchbalances")
                return await SourceReportAsync(db, command, DeliveryConfiguration.Load().ReportUserId!.Value, rights, ct);
            Guid? employee = null;
            Guid? product = null;
            if (command.Search is { } search)
            {
                if (command.Code is "item")
                {
                    // Exact product number or barcode is tried first, and a name substring only
                    // when that finds nothing. Take(2) is enough to tell "none", "one" and
                    // "ambiguous" apart without loading every match.
                    var matching = await db.Products.AsNoTracking().Where(x => x.ProductNumber == search || x.Barcode == search).Select(x => x.Id).Take(2).ToListAsync(ct);
                    if (matching.Count == 0)
                        matching = await db.Products.AsNoTracking().Where(x => x.NameAr.Contains(search) || x.NameEn != null && x.NameEn.Contains(search)).Select(x => x.Id).Take(2).ToListAsync(ct);
                    // Zero or several matches end the command with a message, so the report only
                    // runs for exactly one product.
                    if (matching.Count != 1) return matching.Count == 0 ? "لم يُعثر على الصنف." : "يوجد أكثر من صنف؛ اكتب رقم الصنف أو الباركود.";
                    product = matching[0];
                }
                else
                {
                    // Employees match only on exact user name or display name, with no substring
                    // fallback. Two hits are treated as ambiguous.
                    var matching = await db.Users.AsNoTracking().Where(x => x.UserName == search || x.DisplayName == search).Select(x => x.Id).Take(2).ToListAsync(ct);
                    if (matching.Count != 1)
                        return matching.Count == 0
                            ? "لم يُعثر على الموظف؛ اكتب اسم المستخدم."
                            : "يوجد أكثر من موظف؛ اكتب اسم المستخدم الفريد.";
                    employee = matching[0];
                }
            }
            // Variance filters the UTC column ClosedAtUtc, so the local dates are converted and
            // the end is moved one day later to form a half-open range covering the whole last
            // day. Analytics receives the local dates unchanged.
            var answer = command.Code == "variance"
                ? await VarianceAnswer(db, BusinessPeriod.Utc(command.From), BusinessPeriod.Utc(command.To.AddDays(1)), rights, ct)
                : await AnalyticsAnswer(db, command.Code, command.From, command.To, employee, product, rights, ct);
            return answer;
        }
    }
    /// <summary>
    /// Runs the sales analytics service once and shapes its rows according to code. An optional
    /// source restricts it to a branch or cashier, and an optional title replaces the generated
    /// "label — from to to" heading.
    /// </summary>
    private static async Task<string> AnalyticsAnswer(PosDbContext db, string code,
        DateTime from, DateTime to, Guid? employee, Guid? product,
        IReadOnlySet<string> rights, CancellationToken ct,
        OperationSourceFilter? source = null, string? title = null)
    {
        var result = await new SalesAnalyticsService(db).RunAsync(new SalesAnalyticsFilter(
            from, to, AnalyticsGroup.ProductEmployee, AnalyticsSort.ProfitDescending,
            EmployeeId: employee, ProductId: product,
            Attribution: EmployeeAttribution.IssuingUser, Source: source), ct);
        // Payments ignores the rows and prints the per-method totals followed by any service
        // warnings.
        if (code == "payments")
            return "طرق الدفع\n" + string.Join("\n", result.Payments.Select(
                x => $"{MethodLabel(x.Method)}: تحصيل {M(x.Collected)} • مرتجع {M(x.Refunded)} • صافي {M(x.Net)}")) + "\n" + string.Join("\n", result.Warnings);
        // For losses only rows with negative gross profit are kept, before any grouping, so both
        // the employee and product totals below sum losing rows only.
        var rows = (code == "losses" ? result.Rows.Where(x => x.Metrics.GrossProfit < 0) : result.Rows).ToList();
        if (title == null)
        {
            string lead = code switch
            {
                "losses" => "الأصناف الخاسرة",
                "productprofit" => "أرباح الأصناف",
                "employees" => "مبيعات الموظفين",
                "employeeprofit" => "أرباح الموظفين",
                _ => "المبيعات"
            };
            title = $"{lead} — {from:yyyy-MM-dd} إلى {to:yyyy-MM-dd}";
        }
        // Employees lists at most 15 employees by descending net; the rows come per product and
        // employee, so they are summed per employee first.
        if (code == "employees")
            return $"{title}\n" + (rows.Count == 0 ? "لا توجد مبيعات" :
                string.Join("\n", rows.GroupBy(x => new { x.EmployeeId, x.Employee }).Select(x => new { x.Key.Employee, Net = x.Sum(y => y.Metrics.NetSales) })
                    .OrderByDescending(x => x.Net).Take(15).Select(x => $"{x.Employee}: {M(x.Net)}")));
        if (code is "employeeprofit" or "losses")
        {
            // Rows are summed per employee. For losses, negative totals are kept and the key is
            // negated so the largest loss comes first: totals −5 and −20 become keys 5 and 20, and
            // −20 is listed first.
            var segments = rows.GroupBy(x => new { x.EmployeeId, x.Employee })
                .Select(x => new { x.Key.Employee, Value = x.Sum(y => y.Metrics.GrossProfit!.Value) });
            if (code == "losses") segments = segments.Where(x => x.Value < 0);
            var sorted = segments.OrderByDescending(x => code == "employeeprofit" ? x.Value : -x.Value).Take(15).ToList();
            return $"{title}\n" + (sorted.Count == 0 ? "لا توجد بيانات" :
                string.Join("\n", sorted.Select(x => $"{x.Employee}: {M(x.Value)}")));
        }
        // All remaining codes group the rows per product, summing quantity, net and gross profit.
        var products = rows.GroupBy(x => new { x.ProductId, x.Name })
            .Select(x => new { ProductName = x.Key.Name, Quantity = x.Sum(y => y.Metrics.Quantity), Net = x.Sum(y => y.Metrics.NetSales), Profit = x.Sum(y => y.Metrics.GrossProfit!.Value) });
        // Top shows 10 products and the rest show 20. Top sorts by quantity, profit codes by
        // profit, and everything else by net.
        int takeCount = code == "top" ? 10 : 20;
        var selected = products.OrderByDescending(x => code switch { "top" => x.Quantity, "profit" or "productprofit" => x.Profit, _ => x.Net }).Take(takeCount).ToList();
        if (selected.Count == 0) return $"لا مبيعات — {title}";
        return $"{(code == "top" ? "🏆 الأكثر مبيعًا" : code is "profit" or "productprofit" ? "📈 أرباح الأصناف" : "📊 مبيعات الأصناف")} — {title}\n" +
            string.Join("\n", selected.Select((x, i) => code == "top"
                ? $"{i + 1}. {x.ProductName} — {x.Quantity:0.##} • {M(x.Net)}"
                : code is "profit" or "productprofit"
                    ? $"{x.ProductName}: {M(x.Profit)} • {(x.Quantity == 0 ? "غير محدد" : (x.Profit / x.Quantity).ToString("0.##"))}/وحدة • هامش {(x.Net == 0 ? "غير محدد" : ((x.Profit / x.Net) * 100m).ToString("0.##") + "%")}"
                    : $"{x.ProductName}: {M(x.Net)}"));
    }
    /// <summary>
    /// Runs the same analytics query as AnalyticsAnswer with no employee, product or source filter,
    /// and prints only payment-method totals and warnings.
    /// </summary>
    private static async Task<string> AnalyticsPayments(PosDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        var result = await new SalesAnalyticsService(db).RunAsync(new SalesAnalyticsFilter(from, to, AnalyticsGroup.Day, AnalyticsSort.ProfitDescending,
            EmployeeId: null, ProductId: null, Attribution: EmployeeAttribution.IssuingUser, Source: null), ct);
        return "طرق الدفع\n" + string.Join("\n", result.Payments.Select(x =>
            $"{MethodLabel(x.Method)}: تحصيل {M(x.Collected)} • مرتجع {M(x.Refunded)} • صافي {M(x.Net)}")) + "\n" + string.Join("\n", result.Warnings);
    }
    /// <summary>
    /// Lists cash, card and transfer differences of up to 30 shifts closed within [from, to),
    /// newest first. from and to must already be UTC. It requires "shifts.closingBalances".
    /// </summary>
    private static async Task<string> VarianceAnswer(PosDbContext db, DateTime from, DateTime to,
        IReadOnlySet<string> rights, CancellationToken ct)
    {
        if (!rights.Contains("shifts.closingBalances"))
            return "ليست لديك صلاحية عرض مبالغ المطابقة.";
        var rows = await db.CashShifts.AsNoTracking()
            .Where(x => x.Status == ShiftStatus.Closed && x.ClosedAtUtc >= from && x.ClosedAtUtc < to)
            .OrderByDescending(x => x.ClosedAtUtc).Take(30).ToListAsync(ct);
        return "فروقات الإقفالات المسجلة (الموجب فائض والسالب عجز)\n" + (rows.Count == 0 ? "لا توجد إقفالات في الفترة" :
            string.Join("\n", rows.Select(x => $"{x.Number}: نقد {M(x.Difference)} • شبكة {M(x.CardDifference)} • تحويل {M(x.TransferDifference)}")));
    }
    /// <summary>
    /// Each code is both the callback_data sent back by the button and the key used in AnswerAsync
    /// and Periodic. Labels are also reused as headings for the period prompt.
    /// </summary>
    private static readonly (string Code, string Label)[] Menu =
    [
        ("sales", "📊 المبيعات"), ("profit", "📈 الأرباح"), ("top", "🏆 الأكثر مبيعًا"),
        ("productprofit", "أرباح الأصناف"), ("employees", "مبيعات الموظفين"),
        ("employeeprofit", "أرباح الموظفين"), ("losses", "الأصناف الخاسرة"),
        ("item", "بحث صنف حسب الموظفين"), ("variance", "العجز والفائض"),
        ("expenses", "💸 المصاريف"), ("transfers", "↔️ التحويلات"), ("cashiers", "الكاشيرات والفروع — كاشير"), ("branches", "الفروع"),
        ("balances", "🏦 الأرصدة الحالية"), ("customers", "👥 أرصدة العملاء"), ("shift", "🕒 المناوبة الحالية"),
        ("closing", "🧾 آخر إقفال"), ("vat", "🧾 الضريبة"), ("payments", "💳 طرق الدفع"),
        ("einvoicing", "📤 الفوترة والإرسال"), ("lowstock", "📦 المخزون المنخفض")
    ];

    /// <summary>
    /// Builds the main inline keyboard two buttons per row. The 21 entries give 11 rows, and the
    /// last row holds a single button.
    /// </summary>
    internal static JsonObject MainKeyboard()
    {
        var rows = new JsonArray();
        foreach (var pair in Menu.Chunk(2))
            rows.Add(new JsonArray(pair.Select(x => (JsonNode)new JsonObject { ["text"] = x.Label, ["callback_data"] = x.Code }).ToArray()));
        return new JsonObject { ["inline_keyboard"] = rows };
    }

    /// <summary>
    /// Period choice for a code. Each button sends "code:day", "code:week" or "code:month", and the
    /// last row returns to the main menu.
    /// </summary>
    private static JsonObject PeriodKeyboard(string code) => new()
    {
        ["inline_keyboard"] = new JsonArray(
            new JsonArray((JsonNode)new JsonObject { ["text"] = "اليوم", ["callback_data"] = $"{code}:day" },
                (JsonNode)new JsonObject { ["text"] = "7 أيام", ["callback_data"] = $"{code}:week" },
                (JsonNode)new JsonObject { ["text"] = "الشهر", ["callback_data"] = $"{code}:month" }),
            new JsonArray((JsonNode)new JsonObject { ["text"] = "↩\uFE0E القائمة", ["callback_data"] = "menu" }))
    };
    /// <summary>
    /// Handles a button tap whose data is "code" or "code:scope". It always returns the reply text
    /// together with the keyboard to show next.
    /// </summary>
    internal static async Task<(string Text, JsonObject Markup)> AnswerAsync(string data, CancellationToken ct)
    {
        var db = ReportDelivery.OpenDatabase();
        await using (db)
        {
            var rights = await TelegramAccess.PermissionsAsync(db, DeliveryConfiguration.Load().ReportUserId, ct);
            if (!rights.Contains("reports.view"))
                return ("أعد حفظ إعداداتتيليجرامبحسابSMCOمخولبالتقارير،أوراجعصلاحياته.", MainKeyboard());
            var parts = data.Split(':');
            var code = parts[0];
            // Branch and cashier callbacks carry an id and their own scope rules, so they are
            // handled before the generic scope parsing.
            if (code is "cashiers" or "branches" or "cashier" or "branch" or "cashierbalances" or "branchbalances")
                return await SourceButtonsAsync(db, parts, rights, ct);
            if (code is "menu" or "/start" or "/help" or "start")
                return ("SELVOBEX — اختر التقرير:", MainKeyboard());
            // A periodic code tapped without a scope first asks for the period. Every Periodic
            // code is in Menu, so First always finds its label.
            if (Periodic.Contains(code) && parts.Length == 1)
                return (Menu.First(x => x.Code == code).Label + " — اختر الفترة:", PeriodKeyboard(code));
            // Non-periodic codes arrive without a scope and fall back to "day". Unknown scopes
            // fall back to today as well.
            var scope = parts.Length > 1 ? parts[1] : "day";
            var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
            // Week starts six days back, so it covers seven days including today. Month starts on
            // the first day of the current month.
            var from = scope switch
            {
                "week" => today.AddDays(-6),
                "month" => new DateTime(today.Year, today.Month, 1),
                _ => today
            };
            var toExclusive = today.AddDays(1);
            // The shifted bounds form a half-open window that is passed only to the queries on UTC
            // columns (variance, expenses, transfers, VAT). Analytics and payments get the local
            // from and today.
            var utcFrom = from.AddHours(-3);
            var utcToExclusive = toExclusive.AddHours(-3);
            var title = scope switch { "week" => "آخر 7 أيام", "month" => "هذا الشهر", _ => "اليوم" };
            if (code == "item")
                return ("اكتب: /item كودالصنف [من yyyy-MM-dd] [إلى yyyy-MM-dd]\nأو /employees و /employeeprofit و /productprofit مع التاريخين الاختياريين.", MainKeyboard());
            // Profit-type reports also require "reports.profit", and balances and customers
            // require "shifts.closingBalances". Sales, top and employees need only "reports.view".
            if (code is "profit" or "productprofit" or "employeeprofit" or "losses" && !rights.Contains("reports.profit"))
                return ("ليست لديك صلاحية عرض الأرباح.", MainKeyboard());
            if (code is "balances" or "customers" && !rights.Contains("shifts.closingBalances"))
                return ("ليست لديك صلاحية عرض الأرصدة.", MainKeyboard());
            var answer = code switch
            {
                "sales" or "profit" or "losses" or "top" or "productprofit" or "employees" or "employeeprofit"
                    => await AnalyticsAnswer(db, code, from, today, null, null, rights, ct),
                "variance" => await VarianceAnswer(db, utcFrom, utcToExclusive, rights, ct),
                "expenses" => await Expenses(db, utcFrom, utcToExclusive, title, ct),
                "transfers" => await Transfers(db, utcFrom, utcToExclusive, title, ct),
                "balances" => await Balances(db, ct),
                "customers" => await Customers(db, ct),
                "shift" => await CurrentShifts(db, ct),
                "closing" => await LastClosing(db, ct),
                "vat" => await Vat(db, utcFrom, utcToExclusive, title, ct),
                "payments" => await AnalyticsPayments(db, from, today, ct),
                "einvoicing" => await EInvoicing(db, ct),
                "lowstock" => await LowStock(db, ct),
                _ => "اختر من الأزرار."
            };
            return (answer, MainKeyboard());
        }
    }

    /// <summary>
    /// Formats with invariant N2 and appends the currency suffix, so 1234.5 becomes "1,234.50"
    /// followed by the suffix regardless of the machine's culture.
    /// </summary>
    private static string M(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " ر.س";

    /// <summary>
    /// Counts posted invoices and credit notes in [from, to), and reports net as the invoice total
    /// minus the credit-note total. Credit notes are filtered by creation time, not by their
    /// invoice date.
    /// </summary>
    private static async Task<string> Sales(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to && x.Status == SalesInvoiceStatus.Completed).Select(x => x.GrandTotal).ToListAsync(ct);
        var returns = await db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).Select(x => x.GrandTotal).ToListAsync(ct);
        return $"📊 المبيعات — {title}\nعدد الفواتير: {sales.Count}\nالإجمالي: {M(sales.Sum())}\nالمرتجعات: {M(returns.Sum())} ({returns.Count})\nالصافي: {M(sales.Sum() - returns.Sum())}";
    }

    /// <summary>
    /// Takes net sales from the report total and sums gross profit over the per-invoice rows, then
    /// appends the service notice.
    /// </summary>
    private static async Task<string> Profit(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var result = await new ReportService(db, null).RunAsync(new ReportFilter(ReportKind.ProfitPerInvoice, from, to, null, null, null), ct);
        return $"📈 الأرباح — {title}\nصافي المبيعات: {M(result.Total)}\nالربح الإجمالي (قبل المصروفات): {M(result.Rows.Sum(x => x.GrossProfit))}\n{result.Notice}";
    }

    /// <summary>
    /// Groups invoice lines by product name in memory and keeps the ten largest quantities. Invoice
    /// status is not part of the filter.
    /// </summary>
    private static async Task<string> Top(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var rows = await db.SalesInvoiceLines.AsNoTracking()
            .Where(x => x.SalesInvoice.InvoiceDateUtc >= from && x.SalesInvoice.InvoiceDateUtc < to)
            .Select(x => new { x.ProductName, x.Quantity, x.LineTotal }).ToListAsync(ct);
        var grouped = rows.GroupBy(x => x.ProductName).Select(g => (Name: g.Key, Quantity: g.Sum(x => x.Quantity), Amount: g.Sum(x => x.LineTotal)))
            .OrderByDescending(x => x.Quantity).Take(10).ToList();
        return grouped.Count == 0 ? $"🏆 لا مبيعات — {title}" : $"🏆 الأكثر مبيعًا — {title}\n" +
            string.Join("\n", grouped.Select((x, i) => $"{i + 1}. {x.Name} — {x.Quantity:0.##} • {M(x.Amount)}"));
    }

    /// <summary>
    /// Shows the ledger total and count over all rows but lists only the first 20.
    /// </summary>
    private static async Task<string> Expenses(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var rows = await OperatingExpenseLedger.ReadAsync(db, from, to, null, null, ct);
        return $"💸 المصاريف — {title}\nالإجمالي: {M(rows.Sum(x => x.Amount))} ({rows.Count})\n" + string.Join("\n", rows.Take(20).Select(x => $"{x.Number} • {M(x.Amount)} • {x.Description}"));
    }

    /// <summary>
    /// Projects account names through navigation properties. Only the first 20 transfers are
    /// printed.
    /// </summary>
    private static async Task<string> Transfers(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var rows = await db.AccountTransfers.AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to)
            .Select(x => new { From = x.FromAccount.Name, To = x.ToAccount.Name, x.Amount }).ToListAsync(ct);
        return $"↔️ التحويلات — {title}\n" + (rows.Count == 0 ? "لا توجد تحويلات" : string.Join("\n", rows.Take(20).Select(x => $"{x.From} ← {x.To}: {M(x.Amount)}")));
    }

    /// <summary>
    /// Current balances of active, non-deleted cash, bank and wallet accounts, with their sum as
    /// the total.
    /// </summary>
    private static async Task<string> Balances(PosDbContext db, CancellationToken ct)
    {
        var rows = await db.FinancialAccounts.AsNoTracking()
            .Where(x => x.IsActive && !x.IsDeleted && (x.Type == AccountType.Cash || x.Type == AccountType.Bank || x.Type == AccountType.Wallet))
            .Select(x => new { x.Name, x.Balance }).ToListAsync(ct);
        return $"🏦 الأرصدة الحالية\n{string.Join("\n", rows.Select(x => $"{x.Name}: {M(x.Balance)}"))}\nالإجمالي: {M(rows.Sum(x => x.Balance))}";
    }

    /// <summary>
    /// Only customers with a positive balance are counted, summed and listed, largest first, and
    /// the list stops at 20 names.
    /// </summary>
    private static async Task<string> Customers(PosDbContext db, CancellationToken ct)
    {
        var rows = await db.Customers.AsNoTracking().Where(x => !x.IsDeleted).Select(x => new { x.Name, x.CurrentBalance }).ToListAsync(ct);
        var positive = rows.Where(x => x.CurrentBalance > 0).OrderByDescending(x => x.CurrentBalance).ToList();
        return $"👥 مبالغ مطلوبة من العملاء (الآجل)\nالمستحق على العملاء: {M(positive.Sum(x => x.CurrentBalance))} ({positive.Count} عميل)\n" +
            string.Join("\n", positive.Take(20).Select(x => $"{x.Name} — مطلوب منه: {M(x.CurrentBalance)}"));
    }

    /// <summary>
    /// Each open shift is refreshed through ShiftService before it is printed. Its figures come
    /// from that refresh, and the employee name and opening time come from the stored row.
    /// </summary>
    private static async Task<string> CurrentShifts(PosDbContext db, CancellationToken ct)
    {
        var ids = await db.CashShifts.AsNoTracking().Where(x => x.Status == ShiftStatus.Open).Select(x => x.Id).ToListAsync(ct);
        if (ids.Count == 0) return "🕒 لا توجد مناوبة مفتوحة";
        var text = new StringBuilder("🕒 المناوبات المفتوحة\n");
        foreach (var id in ids)
        {
            var s = await new ShiftService(db).RefreshAsync(id, ct);
            var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == id, ct);
            var employee = await db.Users.AsNoTracking().Where(x => x.Id == shift.UserId).Select(x => x.DisplayName).SingleOrDefaultAsync(ct);
            // Returns are the credit notes created by the shift's user since the shift opened, so
            // they are not tied to a shift id.
            var credits = (await db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedById == shift.UserId && x.CreatedAtUtc >= shift.OpenedAtUtc).Select(x => x.GrandTotal).ToListAsync(ct)).Sum();
            text.AppendLine($"👤 {employee} — {s.Number}\nالبداية: {BusinessPeriod.Local(s.OpenedAtUtc):yyyy-MM-dd HH:mm}\nالمبيعات: {M(s.CashSales + s.CardSales + s.TransferSales)} • المرتجعات: {M(credits)}\nنقدي {M(s.CashSales)} • شبكة {M(s.CardSales)} • تحويل {M(s.TransferSales)}");
        }
        return text.ToString();
    }

    private static async Task<string> LastClosing(PosDbContext db, CancellationToken ct)
    {
        // Picks the most recently closed shift by ClosedAtUtc and renders it with ClosingReport.
        // No closed shift gives a short notice instead.
        var id = await db.CashShifts.AsNoTracking().Where(x => x.Status == ShiftStatus.Closed).OrderByDescending(x => x.ClosedAtUtc).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct);
        return id is null ? "🧾 لا يوجد إقفال بعد" : ClosingReport.Text(await ClosingReport.LinesAsync(id.Value, false, false));
    }

    private static async Task<string> Vat(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var result = await new ReportService(db, null).RunAsync(new ReportFilter(ReportKind.VatRegister, from, to, null, null, null), ct);
        // Only VAT register rows with positive tax are shown, at most 20.
        return $"🧾 الضريبة — {title}\n" + string.Join("\n", result.Rows.Where(x => x.Tax > 0).Take(20).Select(x => $"{x.Number} — {M(x.Tax)}"));
    }

    /// <summary>
    /// Sums payment amounts per PaymentMethod for invoices dated in [from, to) and labels each
    /// group with PaymentLabel.
    /// </summary>
    private static async Task<string> Payments(PosDbContext db, DateTime from, DateTime to, string title, CancellationToken ct)
    {
        var rows = await db.SalesPayments.AsNoTracking().Where(x => x.SalesInvoice.InvoiceDateUtc >= from && x.SalesInvoice.InvoiceDateUtc < to)
            .Select(x => new { x.Method, x.Amount }).ToListAsync(ct);
        return $"💳 طرق الدفع — {title}\n" + string.Join("\n", rows.GroupBy(x => x.Method).Select(g => $"{PaymentLabel(g.Key)}: {M(g.Sum(x => x.Amount))}"));
    }

    private static async Task<string> EInvoicing(PosDbContext db, CancellationToken ct)
    {
        // A null snapshot is answered with a not-enabled notice. Otherwise queue counts are
        // printed, plus the oldest pending item when there is one.
        var snapshot = await new FiscalMonitorService(db, null).SnapshotAsync(DateTime.UtcNow, ct);
        if (snapshot is null) return "📤 الفوترة الإلكترونية (المرحلة الثانية) غير مفعلة";
        var q = snapshot.Queue;
        var oldest = snapshot.OldestPending is { } pending
            ? $"\nأقدم معلّق: {pending.Number} منذ {(int)(DateTime.UtcNow - pending.IssuedAtUtc).TotalHours} ساعة (المهلة 24)" : "";
        return $"📤 الفوترة والإرسال\n" +
            $"الصادر: {q.Issued} • المقبول: {q.Accepted}\n" +
            $"بانتظار الإرسال: {q.Waiting} • المرفوض: {q.Rejected} • مجهول: {q.Unknown}{oldest}";
    }

    private static async Task<string> LowStock(PosDbContext db, CancellationToken ct)
    {
        // The quantity comparison runs in memory after loading every active product. Items at or
        // below their reorder level count as low, the emptiest come first, and at most 30 are
        // shown.
        var rows = await db.Products.AsNoTracking().Where(x => !x.IsDeleted && x.IsActive)
            .Select(x => new { x.NameAr, x.CurrentQuantity, x.ReorderLevel }).ToListAsync(ct);
        var low = rows.Where(x => x.CurrentQuantity <= x.ReorderLevel).OrderBy(x => x.CurrentQuantity).ToList();
        return low.Count == 0 ? "📦 لا توجد أصناف قريبة من النفاد"
            : "📦 المخزون المنخفض\n" + string.Join("\n", low.Take(30).Select(x => $"{x.NameAr}: {x.CurrentQuantity:0.##} (الحد {x.ReorderLevel:0.##})"));
    }

    /// <summary>
    /// Serves the branch and cashier commands. The list codes print up to 100 directory entries
    /// with their ids and usage hints. The other codes resolve one branch or terminal and then run
    /// either balances or sales analytics for it.
    /// </summary>
    private static async Task<string> SourceReportAsync(PosDbContext db, TelegramReportCommand command, Guid actor,
        IReadOnlySet<string> rights, CancellationToken ct)
    {
        var directory = await new WorkstationDirectoryService(db).ReadAsync(actor, ct);
        if (command.Code == "cashiers")
            return "الكاشيرات المسجلة — الاسم والمرجع\n" + string.Join("\n", directory.Terminals.Take(100).Select(x => $"{x.Name} • {x.BranchName} • {x.Id}"))
                + "\n/cashier الاسم [من] [إلى]\n/cashierbalances الاسم";
        if (command.Code == "branches")
            return "الفروع — الرمز والاسم والمرجع\n" + string.Join("\n", directory.Branches.Take(100).Select(x => $"{x.Code} • {x.Name} • {x.Id}"))
                + "\n/branch الرمز أو الاسم [من] [إلى]\n/branchbalances الرمز";
        bool branch = command.Code is "branch" or "branchbalances";
        var search = command.Search ?? "";
        // The search text may be an id. When it is not a Guid, guid stays null and the id
        // comparison never matches, so only code or name can match.
        Guid? guid = Guid.TryParse(search, out var parsed) ? parsed : null;
        Guid sourceId;
        string sourceName;
        if (branch)
        {
            // Branches match by id, or by code or name ignoring case. Terminals match by id or
            // name only, so a duplicated terminal name can only be resolved by its id.
            var matching = directory.Branches.Where(x => guid == x.Id
                || x.Code.Equals(search, StringComparison.OrdinalIgnoreCase)
                || x.Name.Equals(search, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matching.Length != 1) return matching.Length == 0 ? "لم يُعثر على الفرع. /branches" : "اسم الفرع مكرر؛ استخدم رمزه أو مرجعه. /branches";
            sourceId = matching[0].Id;
            sourceName = matching[0].Name;
        }
        else
        {
            var matching = directory.Terminals.Where(x => guid == x.Id
                || x.Name.Equals(search, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matching.Length != 1) return matching.Length == 0 ? "لم يُعثر على الكاشير. /cashiers" : "اسم الكاشير مكرر؛ استخدم مرجعه. /cashiers";
            sourceId = matching[0].Id;
            sourceName = matching[0].Name;
        }
        // The branch id goes in the first position and the terminal id in the second. The third
        // argument is false in both cases.
        OperationSourceFilter source = branch
            ? new OperationSourceFilter(sourceId, null, false)
            : new OperationSourceFilter(null, sourceId, false);
        if (command.Code is "cashierbalances" or "branchbalances")
        {
            // Balances need "dashboard.balances" or "accounts.manage". The same pair decides in
            // SourceButtonsAsync whether the balance button is offered.
            if (!rights.Contains("dashboard.balances") && !rights.Contains("accounts.manage"))
                return "ليست لديك صلاحية عرض الأرصدة.";
            var balance = await new TerminalBalanceService(db).ReadAsync(source, actor, ct);
            return $"أرصدة الصناديق الحالية — {sourceName}\n{(balance.Accounts.Count == 0 ? "لا توجد صناديق مرتبطة" : string.Join("\n", balance.Accounts.Select(x => $"{x.Name}: {M(x.Balance)}")))}\n{balance.Notice}";
        }
        // Non-balance codes always produce a sales analytics report over command.From to
        // command.To, titled with the branch or cashier name.
        return await AnalyticsAnswer(db, "sales", command.From, command.To, null, null, rights, ct, source,
            "تحليل المبيعات — " + (branch ? "الفرع: " : "الكاشير: ") + sourceName);
    }

    /// <summary>
    /// Button flow for branches and cashiers. "cashiers" or "branches" lists choices, "cashier:id"
    /// asks for a period, "cashier:id:scope" runs the report, and "cashierbalances:id" shows
    /// balances. Branch codes follow the same pattern.
    /// </summary>
    private static async Task<(string Text, JsonObject Markup)> SourceButtonsAsync(PosDbContext db, string[] parts,
        IReadOnlySet<string> rights, CancellationToken ct)
    {
        var code = parts[0];
        var actor = DeliveryConfiguration.Load().ReportUserId!.Value;
        if (code is "cashiers" or "branches")
        {
            if (parts.Length != 1) { return ("اختيار غير صالح", MainKeyboard()); }
            var directory = await new WorkstationDirectoryService(db).ReadAsync(actor, ct);
            var options = code == "cashiers" ? directory.Terminals.Select(x => (x.Id, x.Name)) : directory.Branches.Select(x => (x.Id, x.Name));
            var prefix = code == "cashiers" ? "cashier" : "branch";
            var rows = new JsonArray();
            // Ids are written in compact "N" form because the checks below parse parts[1] with
            // TryParseExact "N". Up to 50 options are offered, one per row.
            foreach (var option in options.Take(50)) rows.Add(new JsonArray((JsonNode)new JsonObject { ["text"] = option.Name, ["callback_data"] = $"{prefix}:{option.Id:N}" }));
            rows.Add(new JsonArray((JsonNode)new JsonObject { ["text"] = "القائمة", ["callback_data"] = "menu" }));
            return ((code == "cashiers" ? "اختر الكاشير:" : "اختر الفرع:"), new JsonObject { ["inline_keyboard"] = rows });
        }
        if (parts.Length is < 2 or > 3 || !Guid.TryParseExact(parts[1], "N", out var sourceId))
            return ("مرجع الفرع أو الكاشير غير صالح", MainKeyboard());
        bool balances = code is "cashierbalances" or "branchbalances";
        // With only an id, PeriodKeyboard is given "code:id", so its buttons send three parts such
        // as "cashier:id:week". The optional balance button sends two parts, such as
        // "cashierbalances:id".
        if (parts.Length == 2 && !balances)
        {
            var keyboard = PeriodKeyboard($"{code}:{parts[1]}");
            if (rights.Contains("dashboard.balances") || rights.Contains("accounts.manage"))
                ((JsonArray)keyboard["inline_keyboard"]!).Insert(0, new JsonArray((JsonNode)new JsonObject { ["text"] = "رصيد الصندوق الحالي", ["callback_data"] = $"{code}balances:{parts[1]}" }));
            return ("اختر فترة التقرير أو الرصيد الحالي:", keyboard);
        }
        // Balances must have exactly two parts. Reports must have three parts ending in day, week
        // or month. Anything else is rejected.
        if ((balances && parts.Length != 2) || (!balances && (parts.Length != 3 || parts[2] is not ("day" or "week" or "month"))))
            return ("فترة غير صالحة", MainKeyboard());
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        var from = balances ? today : parts[2] switch
        {
            "week" => today.AddDays(-6),
            "month" => new DateTime(today.Year, today.Month, 1),
            _ => today
        };
        // The id is passed back as text in the default Guid format. SourceReportAsync parses it
        // with TryParse and matches it against the directory again, which also re-applies the
        // actor's directory access. For balances the dates are not used.
        var text = await SourceReportAsync(db, new TelegramReportCommand(code, from, today, sourceId.ToString()), actor, rights, ct);
        return (text, MainKeyboard());
    }

    /// <summary>
    /// Codes that open the period keyboard when tapped without a scope. Codes missing from this
    /// list run straight away with the "day" default.
    /// </summary>
    private static readonly string[] Periodic =
        ["sales", "profit", "top", "expenses", "transfers", "vat", "payments", "productprofit", "employees", "employeeprofit", "losses", "variance"];
    /// <summary>
    /// Unknown method strings are shown up to the first " / ", so "X / Y" prints as "X".
    /// </summary>
    internal static string MethodLabel(string method) => method switch { "Cash" => "نقدي", "Card" => "شبكة", "Transfer" => "تحويل", "Credit" => "آجل", "Installment" => "تقسيط", _ => method.Split(" / ")[0] };
    /// <summary>
    /// Any enum value not listed explicitly, including future ones, is labelled with the credit
    /// label.
    /// </summary>
    internal static string PaymentLabel(PaymentMethod m) => m switch { PaymentMethod.Cash => "نقدي", PaymentMethod.Card => "شبكة", PaymentMethod.Transfer => "تحويل", PaymentMethod.Installment => "تقسيط", _ => "آجل" };
}
