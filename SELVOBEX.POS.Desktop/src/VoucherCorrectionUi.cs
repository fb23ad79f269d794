/*
 * Reversal of a saved voucher from the desktop. AddAction puts the amount-correction button
 * FinancialEditUi offers and, for users with the reversal right, a "reverse voucher" button under
 * a voucher view, unless the voucher is already voided. ReverseAsync asks for a reason, and when a
 * closed shift already counted the voucher it shows that closing (expected, counted, remaining
 * difference) and asks how to treat it: correct the count, or move the money now. Remote tills do
 * not reverse from here.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal static class VoucherCorrectionUi
{
    internal static bool CanReverse =>
        !CentralClientRuntime.IsRemote && AppServices.Get<ICurrentUser>().HasPermission("vouchers.reverse");

    internal static void AddAction(Window window, Panel body, VoucherDetails voucher)
    {
        if (voucher.IsVoided) return;
        FinancialEditUi.Add(window, body, voucher.Id, voucher.Number, voucher.Amount, false);
        if (!CanReverse) return;
        var reverse = new Button
        {
            Content = UiLanguage.T("عكس السند", "Reverse voucher"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        body.Children.Add(reverse);
        reverse.Click += async (_, _) =>
        {
            reverse.IsEnabled = false;
            try
            {
                if (await ReverseAsync(window, voucher.Id, voucher.Number) is not null) window.Close();
            }
            catch (Exception ex) { MessageBox.Show(window, UiLanguage.Pick(ex.Message)); }
            finally { reverse.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Returns the reversal voucher's number, or null when the user cancels.
    /// </summary>
    internal static async Task<string?> ReverseAsync(Window owner, Guid voucherId, string number)
    {
        var user = AppServices.Get<ICurrentUser>();
        var actor = user.UserId ?? throw new UnauthorizedAccessException();
        var service = AppServices.Get<IVoucherCorrectionService>();
        // A closing review is only readable with the closing-correction right; without it the
        // ordinary reversal runs and the service refuses a voucher a closed shift covers.
        var review = user.HasPermission("vouchers.correctClosing") ? await service.GetClosingReviewAsync(voucherId, actor) : null;
        string? treatment = null;
        if (review is not null)
        {
            treatment = AskTreatment(owner, number, review);
            if (treatment is null) return null;
        }
        var reversalNumber = await service.GetReversalNumberAsync(voucherId);
        var reason = AskReason(owner, UiLanguage.T($"عكس السند {number} بسند جديد {reversalNumber}. اكتب السبب:",
            $"Reverse voucher {number} with new voucher {reversalNumber}. Enter the reason:"));
        if (reason is null) return null;
        var result = treatment is null
            ? await service.ReverseAsync(voucherId, reason, actor)
            : await service.ReverseClosedAsync(voucherId, treatment, reason, actor);
        MessageBox.Show(owner, UiLanguage.T("تم عكس السند برقم: ", "Voucher reversed as: ") + result);
        return result;
    }

    internal static string? AskReason(Window owner, string prompt, string? title = null)
    {
        var dialog = new Window { Owner = owner, Title = title ?? UiLanguage.T("سبب العكس", "Reversal reason"), Width = 480, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = owner.FlowDirection };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        var reason = new TextBox { Margin = new Thickness(0, 10, 0, 10), MinHeight = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
        panel.Children.Add(reason);
        var ok = new Button { Content = UiLanguage.T("تأكيد", "Confirm"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 4, 16, 4) };
        // A blank reason keeps the dialog open.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(reason.Text)) dialog.DialogResult = true; };
        panel.Children.Add(ok);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => reason.Focus();
        return dialog.ShowDialog() == true ? reason.Text.Trim() : null;
    }

    /// <summary>COUNT_CORRECTION or MONEY_NOW, or null when cancelled.</summary>
    private static string? AskTreatment(Window owner, string number, VoucherClosingReview review)
    {
        var text = UiLanguage.T(
            $"السند {number} دخل في إقفال المناوبة {review.ShiftNumber} ({review.Channel} — {review.EffectiveAccount}).\nالمتوقع {review.Expected:N2} • المعدود {review.Actual:N2} • الفرق المتبقي {review.RemainingDifference:N2}\n\n",
            $"Voucher {number} was counted in the closing of shift {review.ShiftNumber} ({review.Channel} — {review.EffectiveAccount}).\nExpected {review.Expected:N2} • counted {review.Actual:N2} • remaining difference {review.RemainingDifference:N2}\n\n");
        if (!review.CanCorrectCount)
            return MessageBox.Show(owner, text + UiLanguage.T("سيُعكس السند بحركة مالية الآن. متابعة؟", "The voucher will be reversed with a money movement now. Continue?"),
                UiLanguage.T("سند في مناوبة مقفلة", "Voucher in a closed shift"), MessageBoxButton.YesNo) == MessageBoxResult.Yes ? "MONEY_NOW" : null;
        return MessageBox.Show(owner, text + UiLanguage.T("نعم: تصحيح المعدود في الإقفال • لا: حركة مالية الآن", "Yes: correct the closing count • No: move the money now"),
            UiLanguage.T("سند في مناوبة مقفلة", "Voucher in a closed shift"), MessageBoxButton.YesNoCancel) switch
        {
            MessageBoxResult.Yes => "COUNT_CORRECTION",
            MessageBoxResult.No => "MONEY_NOW",
            _ => null
        };
    }
}
