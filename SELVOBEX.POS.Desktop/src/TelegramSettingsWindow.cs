/*
 * Builds the whole settings window in code. It loads the stored delivery settings once and lays
 * out the token, chat and allowed-user fields, the feature check boxes and a summary interval
 * picker. The local Collect function copies the current control values into a copy of the loaded
 * record. Save checks that copy against the session's permissions, against permissions re-read
 * from the database and against input rules before storing it. Test sends the same copy to
 * Telegram without saving. One status line below the options shows each outcome, or the exception
 * message.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

internal sealed class TelegramSettingsWindow : Window
{
    /// <summary>
    /// Every visible label goes through this helper, which passes the Arabic and English text to
    /// UiLanguage.T.
    /// </summary>
    static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal TelegramSettingsWindow()
    {
        Title = T("تيليجرام المنشأة", "Business Telegram");
        Width = 620;
        SizeToContent = SizeToContent.Height;
        const double PreferredMaxHeight = 440;
        var workArea = SystemParameters.WorkArea;
        // The cap is the larger of 440 and the work-area height minus 70. A 1040-pixel work area
        // gives 970, and a 400-pixel one gives 440. The window grows with its content up to this
        // cap, and the ScrollViewer below handles anything taller.
        MaxHeight = Math.Max(PreferredMaxHeight, workArea.Height - 70);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        // This record is captured by Collect and the save handler. Collect starts from it with
        // `with`, so settings this window does not show are carried through unchanged.
        var value = DeliveryConfiguration.Load();
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        panel.Children.Add(new TextBlock
        {
            Text = Title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.Bold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = T(
                "1) أنشئ بوتًا من @BotFather وانسخ التوكن.  2) أرسل أي رسالة للبوت ثم اعرف رقم المحادثة (Chat ID) من @userinfobot.  التقارير تصل لمحادثتك فقط ولا يُرسل شيء إلى SELVOBEX.",
                "1) Create a bot with @BotFather and copy its token.  2) Message the bot, then get your chat ID from @userinfobot.  Reports go only to your chat; nothing is sent to SELVOBEX."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = .8,
            Margin = new Thickness(0, 6, 0, 12),
        });
        panel.Children.Add(new TextBlock { Text = T("توكن البوت", "Bot token") });
        // Left-to-right is forced on the token and ID fields so they read correctly inside the
        // right-to-left Arabic layout.
        var token = new PasswordBox { Password = value.BotToken, FlowDirection = FlowDirection.LeftToRight };
        panel.Children.Add(token);
        panel.Children.Add(new TextBlock { Text = T("رقم المحادثة (Chat ID)", "Chat ID"), Margin = new Thickness(0, 10, 0, 0) });
        var chat = new TextBox { Text = value.ChatId, FlowDirection = FlowDirection.LeftToRight };
        // A signed mode allows negative chat IDs, which the save handler treats as groups.
        NumericTouchInput.SetMode(chat, "SignedInteger");
        panel.Children.Add(chat);
        panel.Children.Add(new TextBlock { Text = T("معرفات مستخدمي تيليجرام المسموح لهم، مفصولة بفاصلة (إلزامية للمجموعات)", "Allowed Telegram user IDs, comma-separated (required for groups)"), TextWrapping = TextWrapping.Wrap });
        var allowedUsers = new TextBox { Text = value.AllowedUserIds, FlowDirection = FlowDirection.LeftToRight };
        panel.Children.Add(allowedUsers);
        var closing = new CheckBox
        {
            Content = T("إرسال تقرير إقفال المناوبة تلقائيًا", "Send the shift closing report automatically"),
            IsChecked = value.ShiftTelegram || string.IsNullOrWhiteSpace(value.BotToken),
            Margin = new Thickness(0, 14, 0, 0),
        };
        var queries = new CheckBox
        {
            Content = T("الاستعلام من تيليجرام بالأزرار (المبيعات، الأرباح، المناوبة…)", "Queries from Telegram with buttons (sales, profit, shift…)"),
            IsChecked = value.BotEnabled || string.IsNullOrWhiteSpace(value.BotToken),
            Margin = new Thickness(0, 6, 0, 0),
        };
        var alerts = new CheckBox
        {
            Content = T("نسخة من تنبيهات الفوترة الإلكترونية المهمة", "Copy important e-invoicing alerts"),
            IsChecked = value.FiscalAlertsTelegram,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // These permissions are read once, when the window opens. consistencyAllowed is fixed
        // then, and the save handler checks it again later.
        var permissions = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();
        var consistencyAllowed = permissions.HasPermission("accounts.manage")
            || permissions.HasPermission("settings.manage");
        var consistency = new CheckBox
        {
            Content = T("فحص سلامة البيانات تلقائيًا بعد كل إقفال مناوبة وإرسال نتيجته", "Run the data consistency check after every shift closing and send its result"),
            IsChecked = value.ConsistencyTelegram,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = consistencyAllowed ? Visibility.Visible : Visibility.Collapsed,
        };
        // The data check is enabled only when the token is non-empty and the chat text parses as a
        // long; otherwise it is also unchecked. For example, "-100123" enables it and "abc"
        // disables and clears it. A stored ConsistencyTelegram of true therefore loads unchecked
        // if the token or chat is missing.
        void RefreshConsistencyAvailability()
        {
            consistency.IsEnabled = token.Password.Trim().Length > 0
                && long.TryParse(chat.Text.Trim(), out _);
            if (!consistency.IsEnabled)
                consistency.IsChecked = false;
        }
        token.PasswordChanged += (_, _) => RefreshConsistencyAvailability();
        chat.TextChanged += (_, _) => RefreshConsistencyAvailability();
        // Called once here so the rule applies before the window is shown, then again on every
        // token or chat edit.
        RefreshConsistencyAvailability();
        panel.Children.Add(closing);
        panel.Children.Add(queries);
        panel.Children.Add(alerts);
        panel.Children.Add(consistency);
        panel.Children.Add(new TextBlock
        {
            Text = T("ملخص دوري للفوترة والإرسال", "Periodic e-invoicing summary"),
            Margin = new Thickness(0, 12, 0, 4),
        });
        // Without reports.view the picker is disabled, but it still shows the stored interval and
        // Collect still reads it. Save therefore checks reports.view again whenever the interval
        // is not zero.
        var summary = new ComboBox
        {
            Name = "FiscalSummaryInterval",
            MinHeight = 36,
            IsEnabled = permissions.HasPermission("reports.view"),
        };
        // Each item's Tag holds its minutes, and Collect reads the interval back from that Tag.
        // Any value other than 0, 30, 60 or 180 is labelled Daily.
        foreach (var minutes in FiscalSummaryTelegram.Intervals)
        {
            summary.Items.Add(new ComboBoxItem
            {
                Content = minutes switch
                {
                    0 => T("متوقف", "Off"),
                    30 => T("كل 30 دقيقة", "Every 30 minutes"),
                    60 => T("كل ساعة", "Hourly"),
                    180 => T("كل 3 ساعات", "Every 3 hours"),
                    _ => T("يوميًا", "Daily"),
                },
                Tag = minutes,
            });
        }
        // IndexOf returns -1 for a stored value that is not in the list, and Math.Max turns that
        // into the first item. This way an item is selected for Collect's cast.
        summary.SelectedIndex = Math.Max(0, Array.IndexOf(FiscalSummaryTelegram.Intervals, value.FiscalSummaryMinutes));
        panel.Children.Add(summary);
        panel.Children.Add(new TextBlock
        {
            Text = T(
                "حالات الإرسال وآخر قبول وأقدم معلق؛ دون ملفات الفواتير أو أسرار الربط. يصل أول ملخص بعد الحفظ أثناء تشغيل البرنامج على الرئيسي، ثم حسب الفترة المختارة.",
                "Sending status, last acceptance and oldest pending; excludes invoice files and connection secrets. The first summary follows saving while the primary app is open, then at the selected interval."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = .75,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // The status line opens with ConsistencyTelegram.LastError, or empty text when it is null.
        var status = new TextBlock
        {
            Text = ConsistencyTelegram.LastError ?? "",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(status);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(actions);
        var save = new Button
        {
            Content = T("حفظ", "Save"),
            IsDefault = true,
            MinWidth = 120,
            Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
            Foreground = System.Windows.Media.Brushes.White,
        };
        UiStyle.SetIcon(save, "save");

        // ReportUserId is taken from the signed-in user each time Collect runs, so the saved or
        // tested settings belong to whoever presses the button. Token, chat and allowed IDs are
        // trimmed.
        DeliverySettings Collect() => value with
        {
            BotToken = token.Password.Trim(),
            ChatId = chat.Text.Trim(),
            AllowedUserIds = allowedUsers.Text.Trim(),
            ReportUserId = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().UserId,
            ShiftTelegram = closing.IsChecked == true,
            BotEnabled = queries.IsChecked == true,
            FiscalAlertsTelegram = alerts.IsChecked == true,
            ConsistencyTelegram = consistency.IsChecked == true,
            FiscalSummaryMinutes = (int)(((ComboBoxItem)summary.SelectedItem).Tag),
        };
        // Permission checks run first, then input checks. Only after that is the button disabled,
        // the consistency check started and the settings stored. Any throw goes to the catch
        // block, and nothing is saved.
        save.Click += async (_, _) =>
        {
            try
            {
                // The session permission is checked first. The database check below then catches
                // permissions removed since sign-in.
                if (!AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("settings.manage"))
                    throw new UnauthorizedAccessException();
                var settings = Collect();
                var database = ReportDelivery.OpenDatabase();
                try
                {
                    // The database is disposed in the finally block even when one of these checks
                    // throws.
                    var granted = await TelegramAccess.PermissionsAsync(database, settings.ReportUserId, CancellationToken.None);
                    if (!granted.Contains("settings.manage"))
                        throw new UnauthorizedAccessException(T(
                            "تغيرت صلاحيات الحساب؛ سجّل الدخول مجددًا.",
                            "Account permissions changed; sign in again."));
                    // A non-zero interval needs reports.view according to the database, not only
                    // the session.
                    if (settings.FiscalSummaryMinutes > 0 && !granted.Contains("reports.view"))
                        throw new UnauthorizedAccessException(T(
                            "الملخص الدوري يتطلب صلاحية التقارير.",
                            "Periodic summaries require report access."));
                }
                finally { if (database is not null) await database.DisposeAsync(); }
                // Enabling queries is checked against the session's permissions rather than the
                // database list.
                if (settings.BotEnabled && !AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("reports.view"))
                    throw new UnauthorizedAccessException(T(
                        "تفعيل الاستعلامات يتطلب صلاحية التقارير.",
                        "Queries require report access."));
                // Empty entries are dropped, so "12, ,34" passes and a blank field passes. "0",
                // "-5" or "abc" fails.
                if (settings.AllowedUserIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(id => !long.TryParse(id, out var userId) || userId <= 0))
                    throw new ArgumentException(T(
                        "معرف المستخدم يجب أن يكون رقمًا موجبًا.",
                        "User IDs must be positive numbers."));
                // A negative chat ID with queries on is treated as a group and needs allowed
                // users. "-100123" with a blank list fails; "12345" passes.
                if (settings.BotEnabled && long.TryParse(settings.ChatId, out var chatId) && chatId < 0
                    && string.IsNullOrWhiteSpace(settings.AllowedUserIds))
                    throw new ArgumentException(T(
                        "حدد المستخدمين المسموح لهم داخل المجموعة.",
                        "Specify allowed users for a group."));
                // The chat ID must be numeric only when a token is given. With a blank token, any
                // chat text passes here.
                if (settings.BotToken.Length > 0 && !long.TryParse(settings.ChatId, out _))
                    throw new ArgumentException(T("رقم المحادثة أرقام فقط", "The chat ID must be a number"));
                // Whether the summary can run is left to FiscalSummaryTelegram.Enabled on the
                // collected settings.
                if (settings.FiscalSummaryMinutes > 0 && !FiscalSummaryTelegram.Enabled(settings))
                    throw new ArgumentException(T(
                        "أكمل توكن البوت ورقم المحادثة قبل تفعيل الملخص.",
                        "Set the bot token and chat ID before enabling summaries."));
                if (settings.ConsistencyTelegram && !consistencyAllowed)
                    throw new UnauthorizedAccessException(T(
                        "فحص سلامة البيانات يتطلب صلاحية إدارة الحسابات أو الإعدادات.",
                        "The data check requires accounts or settings management permission."));
                // This is true only when the data check turns on from off. StartFromNowAsync is
                // awaited before Save, so if it throws, nothing is stored.
                var consistencyChanged = settings.ConsistencyTelegram && !value.ConsistencyTelegram;
                // Disabling happens after all checks pass. The finally block re-enables the button
                // on every path.
                save.IsEnabled = false;
                if (consistencyChanged)
                    await ConsistencyTelegram.StartFromNowAsync();
                DeliveryConfiguration.Save(settings);
                // Replacing value means later saves compare against what was just stored, so
                // saving again with the check still on does not restart it.
                value = settings;
                status.Foreground = ThemeBrushes.Success;
                status.Text = T("✓ حُفظ. تعمل تقارير تيليجرام أثناء تشغيل البرنامج على الرئيسي واتصاله بالإنترنت.", "✓ Saved. Telegram reports run while the primary application is open and online.");
            }
            catch (Exception exception)
            {
                status.Foreground = ThemeBrushes.Error;
                // The UnauthorizedAccessException thrown without a message shows the framework's
                // default text here.
                status.Text = exception.Message;
            }
            finally
            {
                save.IsEnabled = true;
            }
        };
        var test = new Button { Content = T("إرسال رسالة تجربة", "Send a test message") };
        UiStyle.SetIcon(test, "send");
        // The test sends the current, unsaved control values without any of the save checks, so
        // the user can try a token and chat before saving. The main query keyboard is attached to
        // the message.
        test.Click += async (_, _) =>
        {
            try
            {
                await ReportDelivery.SendTelegramAsync(Collect(), T(
                    "✓ تم ربط SELVOBEX بتيليجرام المنشأة. اضغط الأزرار للاستعلام.",
                    "✓ SELVOBEX is linked to your Telegram. Use the buttons to query."),
                    TelegramBot.MainKeyboard(), CancellationToken.None);
                status.Foreground = ThemeBrushes.Success;
                status.Text = T("✓ وصلت رسالة التجربة؟ إن وصلت فالإعداد صحيح.", "✓ Did the test arrive? If so, the setup is correct.");
            }
            catch (Exception exception)
            {
                status.Foreground = ThemeBrushes.Error;
                // A fixed hint is placed before the exception message.
                status.Text = T("تعذر الإرسال: تأكد من التوكن ورقم المحادثة والإنترنت. ", "Sending failed: check the token, chat ID and internet. ") + exception.Message;
            }
        };
        var email = new Button { Content = T("البريد الإلكتروني (اختياري)", "E-mail (optional)") };
        // E-mail delivery is edited in a separate dialog owned by this window.
        email.Click += (_, _) => new DeliverySettingsWindow { Owner = this }.ShowDialog();
        var cancel = new Button { Content = T("إغلاق", "Close"), IsCancel = true };
        cancel.Click += (_, _) => Close();
        // The buttons are added in this order, with an 8-pixel trailing gap, and the WrapPanel
        // wraps them on narrow widths. Enter triggers Save through IsDefault, and Esc triggers
        // Close through IsCancel.
        foreach (var button in new[] { save, test, email, cancel })
        {
            button.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(button);
        }
    }
}
