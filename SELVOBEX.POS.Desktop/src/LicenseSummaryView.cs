/*
 * Turns a license validation result into short localised lines about plan, expiry, company and
 * cashier limits and enabled features. It also wraps those lines in a themed bordered panel, where
 * Create only lays out what Lines returns.
 */
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

internal static class LicenseSummaryView
{
    internal static IReadOnlyList<string> Lines(
        LicenseValidationResult status, bool inherited = false)
    {
        var license = status.License;
        // Without a license, or when it was never activated, the summary is a single line.
        if (license is null || status.Status == LicenseStatus.NotActivated)
            return [Localize("لم يفعّل اشتراك مدفوع بعد", "No paid subscription activated")];
        // The tier strings PRODUCTION and SIMULATION select the two tax-integration plans, and any
        // other value shows as the plan without tax integration.
        var tier = SubscriptionTerms.Tier(license);
        // Lines that should not appear are written as null and dropped at the end, which keeps the
        // order fixed. Expiry subtracts one tick before converting to Riyadh time, so an expiry
        // stamped exactly at midnight shows the preceding date as the last covered day. A missing
        // company limit shows as 1 on the primary device but as an update prompt when inherited.
        List<string> lines =
        [
            inherited ? Localize("الصلاحيات من ترخيص الجهاز الرئيسي", "Entitlement comes from the primary cashier") : null!,
            Localize("الباقة: ", "Plan: ") + (tier == "PRODUCTION" ? Localize("مع الربط الضريبي الفعلي", "Production tax integration") : tier == "SIMULATION" ? Localize("مع الربط الضريبي — محاكاة", "Tax integration — simulation") : Localize("نقاط بيع — بدون ربط ضريبي", "POS — no tax integration")),
            Localize("الانتهاء: ", "Expiry: ") + (license.IsLifetime ? Localize("مدى الحياة", "Lifetime") : license.ExpiresAtUtc?.AddTicks(-1).InRiyadh().ToString("yyyy/MM/dd") ?? Localize("غير متاح", "Unavailable")),
            Localize("المنشآت المرخصة: ", "Licensed companies: ") + (inherited ? license.CompanyLimit?.ToString() ?? Localize("حدّث الرئيسي لعرض العدد", "Update primary to see the count") : (license.CompanyLimit ?? 1).ToString()),
            status.Has("central") ? Localize("الكاشيرات المرخصة: ", "Licensed cashiers: ") + (license.TerminalLimit is int limit ? limit + Localize(" شاملًا الرئيسي", " including the primary") : Localize("العدد غير متاح", "count unavailable")) : Localize("الكاشيرات المرتبطة: غير مفعلة", "Connected cashiers: disabled"),
            status.Has("web") ? Localize("SELVOBEX متابعة: مفعلة", "SELVOBEX Follow-up: enabled") : Localize("SELVOBEX متابعة: غير مفعلة", "SELVOBEX Follow-up: disabled"),
            status.Status == LicenseStatus.InGrace ? Localize("الاشتراك في مهلة السماح", "Subscription is in its grace period") : !status.IsValid ? UiLanguage.Pick(status.MessageAr) : null!
        ];
        // Filtering also drops the inherited line on a primary device, and drops the status line
        // when the license is valid and not in grace.
        return [.. lines.Where(value => value is not null)];
    }
    internal static Border Create(LicenseValidationResult status, bool inherited = false)
    {
        var panel = new StackPanel();
        foreach (var line in Lines(status, inherited))
            panel.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3), FontSize = 13
            });
        var border = new Border
        {
            Child = panel,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 10)
        };
        // A resource reference, rather than a fixed brush, keeps the border following PrimaryBrush
        // if that resource changes.
        border.SetResourceReference(Border.BorderBrushProperty,
            "PrimaryBrush");
        return border;
    }

    internal static string Localize(string ar, string en) => UiLanguage.T(ar, en);
}
