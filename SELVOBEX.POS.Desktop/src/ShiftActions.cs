/*
 * Closes a till shift through the shift service, choosing a manager, provider-count or
 * plain-amount close, then prints or previews the closing report, queues it for delivery and
 * reports the result to the user. Whether the counted and expected figures are shown depends on
 * the user's closing-balances permission, and the close is saved before any printing or queuing,
 * so their failures never undo it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Shifts;

namespace SELVOBEX.POS.Desktop;

/// <summary>فعل إقفال المناوبة الموحّد. يتضمّن طباعة/معاينة التقرير
/// حسب اختيار الطباعة أو صلاحية المستخدم.</summary>
internal static class ShiftActions
{
    /// <summary>
    /// Formats with two decimals and group separators, then appends a fixed symbol; under a
    /// comma-grouping culture 1234.5 becomes "1,234.50" plus the symbol.
    /// </summary>
    private static string Money(decimal value) => $"{value:N2} \u20c1";

    internal static async Task<ShiftSummary> CloseAsync(
        Window owner,
        Guid shiftId,
        decimal cash,
        decimal card,
        decimal transfer,
        string notes,
        bool printChoice,
        IReadOnlyDictionary<Guid, decimal>? counted = null,
        // مدير يغلق نيابة عن الموظف (UserId = الموظف).
        Guid? manager = null,
        // مبالغ المزودين الآجلين المعدودة على الدرج.
        IReadOnlyDictionary<Guid, decimal>? providers = null)
    {
        var user = AppServices.Get<ICurrentUser>();
        // A user without this permission is blind: the report hides physical amounts and the final
        // message omits the reconciliation.
        var blind = !user.HasPermission("shifts.closingBalances");
        var shifts = AppServices.Get<IShiftService>();
        // A manager close needs the concrete ShiftService and a non-null counted map, and throws
        // otherwise. A provider close also relies on counted. In both of these paths cash, card
        // and transfer are not passed on. Exceptions here propagate before any printing or
        // message.
        var summary = manager.HasValue
            ? await (shifts as SELVOBEX.POS.Persistence.Services.ShiftService ?? throw new UnauthorizedAccessException())
                .CloseAsManagerAsync(shiftId, manager.Value, counted ?? throw new ArgumentException(nameof(counted)), notes, providers: providers)
            : providers != null
                ? await shifts.CloseCountedAsync(shiftId, counted!, providers, notes)
                : await shifts.CloseAsync(shiftId, cash, card, transfer, notes, actualAccounts: counted);

        // المسؤول: الطباعة بحسب اختياره؛ غيره: إذا لم يملك صلاحية الاختيار تُطبع تلقائياً.
        if (printChoice || !user.HasPermission("shifts.closingPrintChoice"))
        {
            // Runs when printChoice is true or when the user lacks the print-choice permission, so
            // those users always print. Errors are only shown.
            try { await ClosingReport.PreviewAsync(owner, summary.Id, summary.Number, reprint: false, showBalances: !blind); }
            catch (Exception ex) { MessageBox.Show(owner, UiLanguage.T("المناوبة مقفلة وتعذرت طباعة التقرير: ", "Shift closed; the report could not be printed: ") + ex.Message); }
        }

        // تجهيز تقرير الإغلاق للإرسال.
        try { await ReportDelivery.QueueShiftAsync(summary.Id); }
        catch (Exception ex) { MessageBox.Show(owner, UiLanguage.T("المناوبة محفوظة وتعذر تجهيز التقرير: ", "Shift saved; report queue failed: ") + ex.Message); }

        // Queuing has already been attempted, whether or not printing failed.
        if (blind)
        {
            // الموظف لا يرى الفرق — المراجعة عند المدير.
            MessageBox.Show(owner,
                UiLanguage.T("تم إقفال المناوبة وتسجيل المبالغ المعدودة. يراجع المدير المطابقة.",
                             "Shift closed and counted amounts recorded. The manager reviews the reconciliation."),
                owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            // Shows expected, counted and difference for cash, card and transfer, each formatted
            // by Money.
            MessageBox.Show(owner, UiLanguage.T(
                $"تم إقفال المناوبة.\nالنقد: متوقع {Money(summary.ExpectedCash)} — فعلي {Money(summary.ActualCash)} — فرق {Money(summary.Difference)}\nالشبكة: متوقع {Money(summary.ExpectedCard)} — فعلي {Money(summary.ActualCard)} — فرق {Money(summary.CardDifference)}\nالتحويل: متوقع {Money(summary.ExpectedTransfer)} — فعلي {Money(summary.ActualTransfer)} — فرق {Money(summary.TransferDifference)}",
                $"Shift closed.\nCash: expected {Money(summary.ExpectedCash)} — counted {Money(summary.ActualCash)} — difference {Money(summary.Difference)}\nCard: expected {Money(summary.ExpectedCard)} — counted {Money(summary.ActualCard)} — difference {Money(summary.CardDifference)}\nTransfer: expected {Money(summary.ExpectedTransfer)} — counted {Money(summary.ActualTransfer)} — difference {Money(summary.TransferDifference)}"),
                owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // The summary is returned even when printing or queuing failed.
        return summary;
    }
}
