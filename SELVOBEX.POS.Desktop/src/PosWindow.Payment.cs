/*
 * Drives the sales screen from checkout to receipt and also handles the surrounding toolbar and
 * cart-line actions. PayCoreAsync checks the cart, permissions and shift, and asks for the tender
 * through one of several dialogs. It then records the draft, saves the sale, runs the post-sale
 * steps, waits once for tax clearance and prints. The shift button, reprint and history buttons,
 * keyboard shortcuts and the quantity, note and delete buttons on each cart line all share the
 * same state. That state is _currentUser, _settings, _cart and _lastReceipt, which the payment
 * path replaces after each sale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Completes the current sale for one requested tender, or for the mixed-payment dialog when
    /// the method falls through to the last branch. Every early return leaves the cart untouched.
    /// The signed-in user is captured once, and after each await the code checks that the same user
    /// is still signed in before continuing.
    /// </summary>
    private async Task PayCoreAsync(PaymentMethod? requestedMethod)
    {
        Guid? currentUserId;
        // A cart that was already submitted is not paid again. Its outstanding payment is resolved
        // instead, so a second click cannot create a second sale.
        if (_submittedCart != null)
        {
            currentUserId = _currentUser.UserId;
            if (currentUserId.HasValue)
            {
                await ResolveCartPaymentAsync(currentUserId.GetValueOrDefault(), true);
                return;
            }
        }
        if (_cart.Count == 0)
        {
            MessageBox.Show("أضف صنفًا واحدًا على الأقل.");
            return;
        }
        // Any line at zero or below blocks the sale; for example one row at 0 among rows at 2 and
        // 1 still stops payment.
        if (_cart.Any((CartRow x) => x.Quantity <= 0m))
        {
            MessageBox.Show("الكمية يجب أن تكون أكبر من صفر.");
            return;
        }
        // The earlier-date choice is read once so the same value is used for the validity check
        // here and for the confirmation before saving.
        EarlierSaleChoice earlier = _earlierSale;
        if (earlier != null && !CanUseEarlierCart())
        {
            return;
        }
        // A discounted line without the discount permission needs a supervisor. The approval
        // dialog opens only when both of the earlier conditions hold.
        if (!_currentUser.HasPermission("sales.discount") && _cart.Any((CartRow x) => x.Discount > 0m) && !SupervisorApprovalWindow.Request(this, CurrentSaleLines(), UiLanguage.T("ليست لديك صلاحية الخصم؛ يستطيع المشرف اعتماده لهذه البيعة.", "You have no discount permission; a supervisor can approve it for this sale.")))
        {
            if (CentralClientRuntime.IsRemote)
            {
                MessageBox.Show("ليست لديك صلاحية الخصم.");
            }
            return;
        }
        currentUserId = _currentUser.UserId;
        if (!currentUserId.HasValue)
        {
            return;
        }
        Guid userId = currentUserId.GetValueOrDefault();
        ShiftSummary shift = await _shifts.GetCurrentAsync(userId);
        EmployeeAccountUiState employeeAccount = await EmployeeAccountUiState.ReadAsync();
        // The two awaits above give the UI thread back, so a logout or user switch may have
        // happened; the payment is abandoned rather than made under another user.
        if (_currentUser.UserId != userId)
        {
            return;
        }
        if (shift == null && employeeAccount.RequiresShift)
        {
            MessageBox.Show("يجب فتح مناوبة قبل إتمام أي عملية بيع. استخدم زر «فتح مناوبة» أعلى الشاشة.", "المناوبة غير مفتوحة", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        SalePaymentAccess access = SalePaymentAccessForShift(employeeAccount, shift != null);
        // Installments skip the policy check here; their availability is decided by the provider
        // choices read below.
        if (requestedMethod != PaymentMethod.Installment && !SalePaymentPolicy.Allows(access, requestedMethod))
        {
            MessageBox.Show(this, UiLanguage.T("طريقة الدفع غير متاحة لهذا المستخدم أو لهذه المناوبة.", "This payment method is unavailable for this user or shift."));
            return;
        }
        // The total is calculated once, and that same GrandTotal feeds the review, every tender
        // dialog and every payment input.
        InvoiceCalculation total = Recalculate();
        if (!ReviewInvoiceAmountBeforePayment(total.GrandTotal))
        {
            return;
        }
        PartnerListItem selectedCustomer = CustomerBox.SelectedItem as PartnerListItem;
        bool quickWithoutConfirm = false;
        InstallmentTender installment = null;
        IReadOnlyList<SalePaymentInput> payments;
        bool printAfter;
        // Installment sales carry no payment inputs; the chosen provider tender travels on the
        // draft instead.
        if (requestedMethod == PaymentMethod.Installment)
        {
            try
            {
                IReadOnlyList<InstallmentProviderChoice> choices = await ReadInstallmentChoicesAsync();
                if (choices.Count == 0)
                {
                    MessageBox.Show(this, UiLanguage.T("التقسيط غير متاح لهذه الفاتورة.", "Installments are unavailable for this invoice."));
                    return;
                }
                InstallmentProviderChoiceWindow offer = new InstallmentProviderChoiceWindow(choices, total.GrandTotal, CentralClientRuntime.Supports("installments-optional-sale-reference"))
                {
                    Owner = this
                };
                if (!offer.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                installment = offer.Tender;
            }
            catch (Exception ex)
            {
                // A failure while reading providers or showing the offer is logged and reported,
                // and nothing is saved.
                App.Log(ex);
                MessageBox.Show(this, UiLanguage.Pick(ex.Message));
                return;
            }
            payments = Array.Empty<SalePaymentInput>();
            printAfter = await UiSettings.Flag(_settings, "POS.PrintAfterPayment", true);
        }
        else
        {
            // Enum values ordered before Credit take the single-tender quick path.
            if (requestedMethod < PaymentMethod.Credit)
            {
                // Confirmation is needed unless the cash calculator already confirmed the amount.
                // It is needed when the setting asks for it or the user lacks quick pay. The
                // setting is read only when the calculator has not confirmed.
                if (!_cashCalculatorConfirmed && (await UiSettings.Flag(_settings, "POS.ConfirmQuickPayment", false) || !_currentUser.HasPermission("sales.quickPay")))
                {
                    QuickPaymentWindow confirmation = new QuickPaymentWindow(requestedMethod.Value, total.GrandTotal)
                    {
                        Owner = this
                    };
                    if (!confirmation.ShowDialog().GetValueOrDefault())
                    {
                        return;
                    }
                }
                else
                {
                    // Marks a sale paid with no dialog at all; true only when neither the
                    // calculator nor the confirmation window was used.
                    quickWithoutConfirm = !_cashCalculatorConfirmed;
                }
                payments = new SalePaymentInput[1]
                {
                    new SalePaymentInput(requestedMethod.Value, total.GrandTotal)
                };
                printAfter = await UiSettings.Flag(_settings, "POS.PrintAfterPayment", true);
            }
            else if (requestedMethod == PaymentMethod.Credit)
            {
                if (!ConfirmCreditPayment(selectedCustomer, total.GrandTotal))
                {
                    return;
                }
                payments = new SalePaymentInput[1]
                {
                    new SalePaymentInput(PaymentMethod.Credit, total.GrandTotal)
                };
                printAfter = await UiSettings.Flag(_settings, "POS.PrintAfterPayment", true);
            }
            else
            {
                // The mixed-payment dialog gets the access rules, the customer and the credit
                // permission. The print flag it ends with may differ from the setting it started
                // with.
                PaymentWindow payment = _services.GetRequiredService<PaymentWindow>();
                payment.Owner = this;
                payment.PrintAfterPayment = await UiSettings.Flag(_settings, "POS.PrintAfterPayment", true);
                payment.PaymentAccess = access;
                payment.SetTotal(total.GrandTotal, selectedCustomer, _currentUser.HasPermission("sales.credit"));
                payment.AutoBalanceCash = await UiSettings.Flag(_settings, "POS.AutoBalanceMixed", true);
                if (!payment.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                payments = payment.Payments;
                printAfter = payment.PrintAfterPayment;
            }
        }
        // A credit tender, including one inside a mixed payment, needs a customer whose selected
        // value is a Guid.
        if (payments.Any((SalePaymentInput x) => x.Method == PaymentMethod.Credit) && !(CustomerBox.SelectedValue is Guid))
        {
            MessageBox.Show(UiLanguage.T("اختر العميل عند البيع الآجل", "Credit payment requires a customer"));
            return;
        }
        // Checked again after the dialogs: if the user changed or the window was unloaded while
        // they were open, nothing is saved.
        if (_currentUser.UserId != userId || !IsLoaded)
        {
            return;
        }
        // An earlier-dated invoice needs an explicit Yes; the default button is No, so Enter or
        // closing the box cancels.
        if (earlier != null && MessageBox.Show(this, UiLanguage.T($"تأكيد إصدار الفاتورة بتاريخ {earlier.Date:yyyy-MM-dd} وترحيل حركتها اليوم؟", $"Issue the invoice with sale date {earlier.Date:yyyy-MM-dd} and post its movements today?"), EarlierSaleBannerText.Text, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // Set only after the sale is saved. The catch block uses it to tell a lost sale from a
        // saved one whose display or printing failed.
        bool saved = false;
        try
        {
            List<WarrantySaleChoice> warrantyChoices = WarrantyChoices();
            string paidTable = await PrepareTablePaymentAsync();
            CompleteSaleInput input = CaptureSale(payments, quickWithoutConfirm);
            // The draft is flagged as submitted and carries the installment tender, so the state
            // recorded below matches what is being paid.
            CartDraft attempt = CaptureDraft(input, paidTable) with
            {
                Submitted = true,
                Installment = installment
            };
            // The attempt is recorded before the remote call, and again before the retry after
            // supervisor approval.
            RecordCartPayment(attempt);
            CompletedSale result;
            try
            {
                result = await PayRemoteAsync(PaymentMethod.Cash);
            }
            catch (Exception approvalRefusal) when (SupervisorApprovalSignal.Kind(approvalRefusal) == "SalesDiscount" && !CentralClientRuntime.IsRemote && !App.IsVisualCheck)
            {
                if (!SupervisorApprovalWindow.Request(this, input.Lines, UiLanguage.Pick(approvalRefusal.InnerException?.Message ?? approvalRefusal.Message)))
                {
                    // A declined approval clears the recorded attempt so the cart can be edited
                    // and paid again.
                    ResetRejectedCartPayment();
                    return;
                }
                RecordCartPayment(attempt);
                result = await PayRemoteAsync(PaymentMethod.Cash);
            }
            // Background fiscal sending is triggered only for sales issued today, not for
            // earlier-dated invoices.
            if (earlier == null)
            {
                FiscalBackgroundSender.Kick(AppServices.Get<SELVOBEX.POS.Licensing.Services.ILicenseService>());
            }
            saved = true;
            // Warranties, table closing and repair delivery are keyed to the saved sale's Id, and
            // the completed cart is forgotten only after all three have run.
            await ApplyWarrantyChoicesAsync(result.Id, warrantyChoices);
            await CloseTableAfterSaleAsync(paidTable, result.Id);
            await DeliverRepairAfterSaleAsync(result.Id);
            ForgetCompletedCart(result.Id);
            if (_currentUser.UserId != userId || !IsLoaded)
            {
                return;
            }
            NewInvoice();
            // Cleared before the fetch so that if the fetch throws, a later print cannot reuse the
            // previous sale's receipt.
            _lastReceipt = null;
            _lastReceipt = await _sales.GetReceiptAsync(result.Id);
            // While clearance is pending, one immediate send is tried and the receipt is re-read.
            // If it is still pending, automatic printing is turned off and the cashier is told to
            // print it later from history.
            if (_lastReceipt.Fiscal?.AwaitingClearance ?? false)
            {
                await FiscalBackgroundSender.SendNowAsync(AppServices.Get<SELVOBEX.POS.Licensing.Services.ILicenseService>());
                _lastReceipt = await _sales.GetReceiptAsync(result.Id);
                if (_lastReceipt.Fiscal?.AwaitingClearance ?? false)
                {
                    printAfter = false;
                    MessageBox.Show(this, UiLanguage.T("حُفظت الفاتورة " + result.InvoiceNumber + " وأُرسلت للاعتماد، ولم يصل اعتماد الهيئة بعد. لا تُسلّم للمشتري الآن؛ اطبعها من الفواتير السابقة بعد اعتمادها.", "Invoice " + result.InvoiceNumber + " is saved and sent for clearance, but the authority has not cleared it yet. Do not hand it over; print it from the invoice history once cleared."), UiLanguage.T("بانتظار اعتماد الهيئة", "Awaiting clearance"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            // Kept locally so the completion window shows this sale's receipt whatever later code
            // does to _lastReceipt.
            SaleReceipt savedReceipt = _lastReceipt;
            if (printAfter && _currentUser.HasPermission("sales.print"))
            {
                await PrintReceiptAsync(automatic: true, initialSale: true);
            }
            if (await UiSettings.Flag(_settings, "POS.ShowPaymentSuccess", true) && _currentUser.HasPermission("sales.paymentResult"))
            {
                // The completion window's reprint option follows the same AllowReprint setting,
                // and its callback lets the cashier end work from there.
                new SaleCompletionWindow(savedReceipt, await UiSettings.Flag(_settings, "POS.AllowReprint", true), (bool finishWork) => AfterSaleCompletedAsync(finishWork))
                {
                    Owner = this
                }.ShowDialog();
            }
            // Customer and product lists are reloaded so the next sale starts from data that
            // already includes this one.
            await RefreshCustomersAsync();
            await LoadProductsAsync();
        }
        catch (Exception ex)
        {
            // Visual checks rethrow so failures surface instead of being shown in a message box.
            if (App.IsVisualCheck)
            {
                throw;
            }
            // An installment request still pending under this screen's request id is not an error.
            // The pending view is queued on the dispatcher and shown only if the window is still
            // visible.
            if (!saved && installment != null)
            {
                CentralRpcRequest pending = CentralClientRuntime.Client?.Pending?.Request;
                if (pending != null && pending.Service == "installmentSales" && pending.RequestId == _requestId)
                {
                    base.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (IsVisible)
                        {
                            CentralPendingUi.Show(this);
                        }
                    });
                    return;
                }
            }
            // The title tells the cashier whether the invoice exists: saved true means only
            // display or printing failed after saving.
            MessageBox.Show(ex.InnerException?.Message ?? ex.Message, saved ? UiLanguage.T("الفاتورة محفوظة؛ تعذر إكمال العرض أو الطباعة", "Invoice saved; display or printing failed") : UiLanguage.T("تعذر إتمام البيع", "Sale could not be completed"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    /// <summary>
    /// Reprints the last receipt. Both the reprint permission and the AllowReprint setting must
    /// allow it, and the setting is read only when the permission is present.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        bool blocked = !_currentUser.HasPermission("sales.reprint");
        if (!blocked)
        {
            blocked = !(await UiSettings.Flag(_settings, "POS.AllowReprint", true));
        }
        if (blocked)
        {
            return;
        }
        // Captured before printing so the activity log names the invoice that was actually
        // reprinted; nothing is logged when there was no receipt.
        string reprinted = _lastReceipt?.InvoiceNumber;
        await PrintReceiptAsync();
        if (reprinted != null)
        {
            EmployeeActivityLog.Reprint(reprinted, UiLanguage.T("من شاشة البيع", "From the sales screen"));
        }
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("sales.history.view"))
        {
            MessageBox.Show("ليست لديك صلاحية عرض الفواتير السابقة.");
            return;
        }
        SalesHistoryWindow window = _services.GetRequiredService<SalesHistoryWindow>();
        window.Owner = this;
        window.ShowDialog();
    }

    /// <summary>
    /// Toggles the user's shift: opens one when none is active, otherwise closes the active one.
    /// Errors are shown, and the button state is refreshed and search refocused either way.
    /// </summary>
    private async void Shift_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("shifts.manage"))
        {
            MessageBox.Show("ليست لديك صلاحية إدارة المناوبات.");
            return;
        }
        Guid? currentUserId = _currentUser.UserId;
        if (currentUserId.HasValue)
        {
            Guid userId = currentUserId.GetValueOrDefault();
            try
            {
                ShiftSummary active = await _shifts.GetCurrentAsync(userId);
                if (active == null)
                {
                    await QuickShiftWindow.OpenAsync(this);
                }
                else
                {
                    await QuickShiftWindow.CloseAsync(this, active);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            await RefreshShiftStatusAsync();
            FocusProductSearch();
        }
    }

    /// <summary>
    /// Refreshes the shift button and payment access. On failure the button shows an unavailable
    /// state with the error as its tooltip.
    /// </summary>
    private async Task RefreshShiftStatusAsync()
    {
        try
        {
            await ReadShiftStatusAsync();
            ShiftButton.ToolTip = null;
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            App.Log(ex);
            ShiftButton.Content = UiLanguage.T("المناوبة غير متاحة", "Shift unavailable");
            ShiftButton.ToolTip = UiLanguage.Pick(ex.Message);
            ShiftButton.Background = new SolidColorBrush(Color.FromRgb(246, 205, 205));
            // The refusal box appears only on the first failure; once the flag is set, later
            // failures only restyle the button.
            if (_shiftRefusalShown)
            {
                return;
            }
            _shiftRefusalShown = true;
            // A message containing the exact phrase "assigned to another cashier" gets extra
            // guidance appended on how to change the employee-account assignment.
            string message = UiLanguage.Pick(ex.Message) + (ex.Message.Contains("assigned to another cashier", StringComparison.Ordinal) ? UiLanguage.T("\n\nهذا المستخدم مخصص لكاشير آخر في «حسابات الموظفين». للبيع به من هذا الجهاز عدّل ربطه من الجهاز الرئيسي: الحسابات ← أخرى ← حسابات الموظفين.", "\n\nThis user is assigned to another cashier in «Employee accounts». To sell with it on this device, change the assignment on the main device: Accounts → More → Employee accounts.") : "");
            // Shown at ApplicationIdle so the box appears after the current work finishes, and
            // skipped if the window has been unloaded by then.
            base.Dispatcher.BeginInvoke((Action)delegate
            {
                if (IsLoaded)
                {
                    MessageBox.Show(this, message, UiLanguage.T("المناوبة", "Shift"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }, DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Reads the active shift and employee account, then recomputes _salePaymentAccess before the
    /// credit options that depend on it are updated. Exceptions propagate to
    /// RefreshShiftStatusAsync.
    /// </summary>
    private async Task ReadShiftStatusAsync()
    {
        Guid? currentUserId = _currentUser.UserId;
        if (currentUserId.HasValue)
        {
            Guid userId = currentUserId.GetValueOrDefault();
            ShiftSummary active = await _shifts.GetCurrentAsync(userId);
            EmployeeAccountUiState account = await EmployeeAccountUiState.ReadAsync();
            _salePaymentAccess = SalePaymentAccessForShift(account, active != null);
            UpdateCreditPayOptions();
            // Three labels: close shift when one is active; open shift when none is active and the
            // account is missing, disabled or requires a shift; otherwise the user works without a
            // shift.
            ShiftButton.Content = active == null ? ((account == null || !account.Enabled || account.RequiresShift) ? UiLanguage.T("فتح مناوبة", "Open shift") : UiLanguage.T("العمل دون وردية", "Working without shift")) : UiLanguage.T("إقفال المناوبة", "Close shift");
            ShiftButton.Background = ThemeBrushes.Fill((active == null) ? Color.FromRgb(233, 185, 73) : Color.FromRgb(211, 239, 228));
        }
    }

    private void ClosePos_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Prints _lastReceipt through the printer routes. With no receipt the user is told to pay
    /// first, and without the print permission it returns silently.
    /// </summary>
    private async Task PrintReceiptAsync(bool automatic = false, bool initialSale = false)
    {
        if (_lastReceipt == null)
        {
            MessageBox.Show(UiLanguage.T("لا توجد فاتورة محفوظة للطباعة. أكمل الدفع أولًا.", "No saved invoice; complete payment first."));
            return;
        }
        if (!_currentUser.HasPermission("sales.print"))
        {
            return;
        }
        // Automatic post-sale printing always allows preview printing; a manual print needs the
        // reprint permission and the AllowReprint setting.
        bool allowPreviewPrint = automatic;
        if (!allowPreviewPrint)
        {
            bool canReprint = _currentUser.HasPermission("sales.reprint");
            if (canReprint)
            {
                canReprint = await UiSettings.Flag(_settings, "POS.AllowReprint", true);
            }
            allowPreviewPrint = canReprint;
        }
        SaleReceipt receipt = _lastReceipt;
        ReceiptPrintOptions options = await ReceiptPrintOptions.LoadAsync(_settings);

        // After a table payment, routes with the kitchen role are filtered out; otherwise no
        // filter is passed.
        await PrinterRoutes.PrintAsync(receipt, options, _settings, automatic, allowPreviewPrint, initialSale, _tablePaid ? ((PrinterRoute x) => x.Role != "kitchen") : null);
    }

    /// <summary>
    /// Builds a key binding and command binding for each enabled POS shortcut. The payment-menu
    /// gesture is reset first so a removed shortcut leaves it null.
    /// </summary>
    private async Task LoadShortcutsAsync()
    {
        _paymentMenuGesture = null;
        foreach (ShortcutItem item in DeviceShortcuts.Apply(await _shortcuts.GetAllAsync()).Where((ShortcutItem x) => x.IsEnabled && x.Scope == "POS"))
        {
            KeyGesture gesture;
            try
            {
                // Gesture text that does not parse, or parses to something that is not a
                // KeyGesture, is skipped without an error.
                gesture = new KeyGestureConverter().ConvertFromInvariantString(item.Gesture) as KeyGesture;
            }
            catch
            {
                continue;
            }
            if (gesture == null)
            {
                continue;
            }
            if (item.ActionCode == "POS.PaymentMenu")
            {
                // The payment-menu gesture is kept as text in addition to getting a binding.
                _paymentMenuGesture = item.Gesture;
            }
            if (item.ActionCode == "POS.EditPrice" || item.ActionCode == "POS.EditQuantity")
            {
                RoutedCommand command = new RoutedCommand(item.ActionCode, typeof(PosWindow));
                base.InputBindings.Add(new KeyBinding(command, gesture));
                // Each lambda captures its own loop item, so every binding dispatches on its own
                // action code. The key is marked handled even when no cart row is current.
                base.CommandBindings.Add(new CommandBinding(command, delegate (object sender, ExecutedRoutedEventArgs args)
                {
                    string actionCode = item.ActionCode;
                    if (!(actionCode == "POS.EditPrice"))
                    {
                        if (actionCode == "POS.EditQuantity")
                        {
                            if (CartGrid.CurrentItem is CartRow currentQuantity)
                            {
                                StartQuantityEdit(currentQuantity);
                            }
                            args.Handled = true;
                        }
                    }
                    else
                    {
                        if (CartGrid.CurrentItem is CartRow currentPrice)
                        {
                            StartPriceEdit(currentPrice);
                        }
                        args.Handled = true;
                    }
                }));
            }
            else
            {
                RoutedCommand command = new RoutedCommand(item.ActionCode, typeof(PosWindow));
                base.InputBindings.Add(new KeyBinding(command, gesture));
                // Only Search and NewInvoice act here; other codes get a binding whose handler
                // does nothing and leaves the key unhandled.
                base.CommandBindings.Add(new CommandBinding(command, delegate (object sender, ExecutedRoutedEventArgs args)
                {
                    string actionCode = item.ActionCode;
                    if (!(actionCode == "POS.Search"))
                    {
                        if (actionCode == "POS.NewInvoice")
                        {
                            NewInvoice();
                            args.Handled = true;
                        }
                    }
                    else
                    {
                        FocusProductSearch();
                        args.Handled = true;
                    }
                }));
            }
        }
        ApplySalesFooter();
    }

    /// <summary>
    /// Edits the note of the clicked cart row in a dialog built in code. The row comes from the
    /// button's Tag, and a missing row does nothing.
    /// </summary>
    private void EditLineNote_Click(object sender, RoutedEventArgs e)
    {
        CartRow row = ((sender as Button)?.Tag as CartRow);
        if (row == null)
        {
            return;
        }
        try
        {
            Window dialog = new Window
            {
                Owner = this,
                Title = UiLanguage.T("ملاحظة الصنف", "Item note"),
                Width = 450.0,
                Height = 370.0,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(24.0)
            };
            dialog.Content = panel;
            panel.Children.Add(new TextBlock
            {
                Text = row.ProductName,
                FontSize = 21.0,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // Notes are capped at 500 characters and may span several lines.
            TextBox note = new TextBox
            {
                Text = row.LineNote ?? "",
                Height = 140.0,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MaxLength = 500,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            panel.Children.Add(note);
            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
            };
            panel.Children.Add(actions);
            Button save = new Button
            {
                Name = "SaveLineNoteButton",
                Content = UiLanguage.T("حفظ الملاحظة", "Save note"),
                MinWidth = 140.0,
                Margin = new Thickness(4.0)
            };
            actions.Children.Add(save);
            Button cancel = new Button
            {
                Content = UiLanguage.T("إلغاء", "Cancel"),
                IsCancel = true,
                MinWidth = 100.0,
                Margin = new Thickness(4.0)
            };
            actions.Children.Add(cancel);
            // Focus and the caret are set on Loaded, when the box can take focus, placing the
            // caret after any existing note.
            dialog.Loaded += delegate
            {
                note.Focus();
                note.CaretIndex = note.Text.Length;
            };
            // Blank or whitespace-only text clears the note to null, and other text is trimmed.
            // Cancel or closing the window leaves the note unchanged.
            save.Click += delegate
            {
                row.LineNote = (string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim());
                dialog.Close();
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // Failures are appended with a UTC round-trip timestamp to logs/ui-errors.log under
            // the backup root, and the folder is created first if absent.
            Directory.CreateDirectory(Path.Combine(BackupManager.Root, "logs"));
            File.AppendAllText(Path.Combine(BackupManager.Root, "logs", "ui-errors.log"), $"{DateTime.UtcNow:O} item-note: {ex}\n");
            MessageBox.Show(UiLanguage.T("تعذر فتح ملاحظة الصنف. تم تسجيل التفاصيل.", "Unable to open item note. Details were logged."));
        }
    }

    private async void IncreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is CartRow row)
        {
            // Serial-tracked rows change quantity only through the serial picker for the new
            // count; the cart is recalculated and refreshed only if the picker succeeds.
            if (row.TracksSerialNumbers)
            {
                try
                {
                    if (await PickSerialsForRowAsync(row, row.Quantity + 1m))
                    {
                        Recalculate();
                        RefreshCart();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, UiLanguage.Pick(ex.Message));
                }
            }
            else if (row.ScaleBarcode != null)
            {
                MessageBox.Show(UiLanguage.T("امسح ملصقًا جديدًا لإضافة وزن آخر.", "Scan a new label to add another weight."));
            }
            else
            {
                row.Quantity++;
                Recalculate();
            }
        }
    }

    private async void DecreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is CartRow row)
        {
            // Serial-tracked rows above 1 go through the picker. A serial row at 1 or less falls
            // through to the plain branch unless it has a scale barcode, and is then removed.
            if (row.TracksSerialNumbers && row.Quantity > 1m)
            {
                try
                {
                    if (await PickSerialsForRowAsync(row, row.Quantity - 1m))
                    {
                        Recalculate();
                        RefreshCart();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, UiLanguage.Pick(ex.Message));
                }
            }
            else if (row.ScaleBarcode != null)
            {
                MessageBox.Show(UiLanguage.T("احذف السطر وأعد مسح الملصق لتغيير الوزن.", "Remove the line and scan the label again to change the weight."));
            }
            else
            {
                // Plain rows lose one unit only above 1; otherwise the row is removed. For example
                // 2.5 becomes 1.5, while 1 or 0.5 removes the line.
                if (row.Quantity > 1m)
                {
                    row.Quantity--;
                }
                else
                {
                    _cart.Remove(row);
                }
                Recalculate();
            }
        }
    }

    /// <summary>
    /// Removes the clicked row whatever its quantity, serials or weight, and recalculates the
    /// totals.
    /// </summary>
    private void DeleteCartLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is CartRow row)
        {
            _cart.Remove(row);
            Recalculate();
        }
    }
}
