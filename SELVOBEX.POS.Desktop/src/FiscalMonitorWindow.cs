/*
 * Builds a WPF window, entirely in code, that monitors e-invoice submission and lets admins act on
 * problem documents. The constructor lays out a footer of actions, a message line and four tabs.
 * LoadAsync then fills the alert list, queue tiles, summary lines and reconciliation grid from a
 * FiscalMonitorService snapshot, and finishes by reloading the paged rejected list. Each load and
 * each action opens its own database context through ReportDelivery.OpenDatabase and disposes it
 * afterwards. Across calls, only the controls and the rejected-page index carry state. Sending,
 * reviewing and replacing report through the single _message line and then reload, and background
 * sender changes trigger the same reload on the UI thread.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// المرحلة الثانية — متابعة التشغيل والتنبيهات: حالة الطابور، آخر نجاح إرسال، انتهاء
/// الشهادة، تنبيهات المهلة والمرفوضات والنتائج المجهولة، تصديرٌ كامل للدعم، وإعادة
/// المحاولة اليدوية تحت ضوابطها.
/// </summary>
internal sealed class FiscalMonitorWindow : Window
{
    /// <summary>
    /// Resolved once per window and passed to FiscalBackgroundSender and FiscalCorrectionService;
    /// this class never calls it directly.
    /// </summary>
    private readonly ILicenseService _licenses = AppServices.Get<ILicenseService>();
    /// <summary>
    /// Rebuilt from scratch on every load: LoadAsync clears it before adding rows, so alerts from
    /// earlier loads never accumulate.
    /// </summary>
    private readonly StackPanel _alerts = new();
    private readonly StackPanel _summary = new();
    /// <summary>
    /// Three columns, so the six queue counts added in LoadAsync form two rows of tiles.
    /// </summary>
    private readonly UniformGrid _queue = new() { Columns = 3 };
    /// <summary>
    /// All three grids share the read-only, single-selection setup from Grid(); their columns are
    /// added in the constructor.
    /// </summary>
    private readonly DataGrid _days = Grid();
    private readonly DataGrid _rejected = Grid();
    private readonly DataGrid _unknown = Grid();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Page caption that sits between the Previous and Next buttons and is rewritten by
    /// LoadRejectedAsync.
    /// </summary>
    private readonly TextBlock _rejectedPage = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 8, 0)
    };
    /// <summary>
    /// A field because two methods toggle it: LoadAsync enables it only when a snapshot exists, and
    /// SendNowAsync disables it while a run is in progress.
    /// </summary>
    private readonly Button _send = new();
    /// <summary>
    /// Zero-based index of the rejected page on show. Next raises it without an upper check, and
    /// LoadRejectedAsync steps it back when the new page comes back empty.
    /// </summary>
    private int _page;

    /// <summary>
    /// Returns the Arabic or the English text for the current UI language; every caption in the
    /// window goes through it.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal FiscalMonitorWindow()
    {
        // The permission check runs before any control exists, so a user without reports.view gets
        // UnauthorizedAccessException from the constructor and no window is shown.
        if (!AppServices.Get<ICurrentUser>().HasPermission("reports.view"))
        {
            throw new UnauthorizedAccessException();
        }

        Title = T("متابعة الفوترة الإلكترونية", "E-invoicing follow-up");
        Width = 1100;
        Height = 820;
        MinWidth = 620;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The Arabic UI lays out right to left; the review and replace dialogs copy this
        // FlowDirection from the window.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        // The root holds three children in this order: the footer docked top, the message line
        // docked bottom, and the tab control last so it fills the rest.
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var footer = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(footer, Dock.Top);
        root.Children.Add(footer);

        var close = new Button
        {
            Content = T("إغلاق", "Close"),
            IsCancel = true,
            MinWidth = 100
        };
        UiStyle.SetIcon(close, "close");
        close.Click += (_, _) => Close();
        // Right-docked children stack inward in the order they are added. Close therefore sits at
        // the outer edge, then export, then send, and the heading, added last without a dock,
        // takes the leftover space.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);

        var export = new Button
        {
            Content = T("تصدير تقرير الفوترة للدعم", "Export report for support"),
            Margin = new Thickness(8, 0, 8, 0)
        };
        UiStyle.SetIcon(export, "download");
        // Export does not reload the screen; it only writes a file and reports through the message
        // line.
        export.Click += async (_, _) => await ExportAsync();
        DockPanel.SetDock(export, Dock.Right);
        footer.Children.Add(export);

        _send.Content = T("توقيع وإرسال المعلّق الآن", "Sign and send pending now");
        UiStyle.SetIcon(_send, "send");
        _send.Click += async (_, _) => await SendNowAsync();
        DockPanel.SetDock(_send, Dock.Right);
        footer.Children.Add(_send);

        footer.Children.Add(new TextBlock
        {
            Text = Title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The message line is docked before the tab control is added, keeping the tabs as the
        // root's last child. ActionFor casts that last child to TabControl when it switches tabs.
        DockPanel.SetDock(_message, Dock.Bottom);
        root.Children.Add(_message);
        var tabs = new TabControl();
        root.Children.Add(tabs);

        var statusPage = new StackPanel();
        tabs.Items.Add(new TabItem
        {
            Header = T("الحالة والتنبيهات", "Status and alerts"),
            Content = new ScrollViewer
            {
                Content = statusPage,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                PanningMode = PanningMode.VerticalOnly
            }
        });
        // Card returns the stack beneath each title, so each control added here sits inside its
        // own bordered card, in this order.
        Card(statusPage, T("التنبيهات المفتوحة", "Open alerts")).Children.Add(_alerts);
        Card(statusPage, T("طابور الإرسال", "Sending queue")).Children.Add(_queue);
        Card(statusPage, T("المهلة والشهادة", "Deadline and certificate")).Children.Add(_summary);
        Card(statusPage, T("المصالحة اليومية — آخر 7 أيام", "Daily reconciliation — last 7 days")).Children.Add(_days);
        // These bindings use literal paths that must match the DayRow property names. After a
        // rename, the column just shows nothing, because WPF binding errors do not throw.
        _days.Columns.Add(Column(T("اليوم", "Day"), "Day"));
        _days.Columns.Add(Column(T("الصادر", "Issued"), "Issued"));
        _days.Columns.Add(Column(T("المقبول", "Accepted"), "Accepted"));
        _days.Columns.Add(Column(T("المرفوض", "Rejected"), "Rejected"));
        _days.Columns.Add(Column(T("بانتظار الإبلاغ", "Open"), "Open"));

        var rejectedPage = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        tabs.Items.Add(new TabItem
        {
            Header = T("المرفوضات", "Rejected"),
            Content = rejectedPage
        });
        var rejectedPages = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The pager is docked to the bottom, the instruction text further down is docked to the
        // top, and the grid added last fills the space between them.
        DockPanel.SetDock(rejectedPages, Dock.Bottom);
        rejectedPage.Children.Add(rejectedPages);
        var previous = new Button { Content = T("السابق", "Previous") };
        previous.Click += async (_, _) =>
        {
            // Previous stops at page zero. Next has no upper limit because LoadRejectedAsync
            // undoes a step that lands on an empty page.
            if (_page > 0)
            {
                _page--;
                try
                {
                    await LoadRejectedAsync();
                }
                catch (Exception error)
                {
                    _page++;
                    _message.Foreground = ThemeBrushes.Error;
                    _message.Text = error.Message;
                }
            }
        };
        var next = new Button { Content = T("التالي", "Next") };
        next.Click += async (_, _) =>
        {
            _page++;
            try
            {
                await LoadRejectedAsync();
            }
            catch (Exception error)
            {
                _page--;
                _message.Foreground = ThemeBrushes.Error;
                _message.Text = error.Message;
            }
        };
        rejectedPages.Children.Add(previous);
        rejectedPages.Children.Add(_rejectedPage);
        rejectedPages.Children.Add(next);
        var replace = new Button
        {
            Content = T("إصدار مستند بديل للمحدد", "Issue a replacement for the selected"),
            Margin = new Thickness(16, 0, 0, 0)
        };
        UiStyle.SetIcon(replace, "refresh");
        replace.Click += async (_, _) => await ReplaceAsync();
        rejectedPages.Children.Add(replace);
        rejectedPage.Children.Add(new TextBlock
        {
            Text = T(
                "المستند المرفوض نهائي ويبقى في السلسلة. صحّح السبب ثم أصدر مستندًا جديدًا "
                + "(إشعار أو فاتورة) يكمل التسلسل؛ لا يعاد إرسال المرفوض.",
                "A rejected document is final and stays in the chain. Correct the cause, then issue a new "
                + "document that continues the sequence; the rejected one is never resent."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // [^1] is the instruction text just added, docked to the top so the rejected grid added
        // next fills the remaining space.
        DockPanel.SetDock(rejectedPage.Children[^1], Dock.Top);
        rejectedPage.Children.Add(_rejected);
        // nameof keeps these binding paths in step with the Row record, unlike the literal paths
        // used for DayRow.
        foreach (var (header, path) in new[]
                 {
                     (T("رقم المستند", "Document"), nameof(Row.Number)),
                     (T("التسلسل", "ICV"), nameof(Row.Icv)),
                     (T("تاريخ الإصدار", "Issued"), nameof(Row.Issued)),
                     (T("سبب الرفض", "Reason"), nameof(Row.Reason))
                 })
        {
            _rejected.Columns.Add(Column(header, path));
        }

        var unknownPage = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        tabs.Items.Add(new TabItem
        {
            Header = T("نتائج مجهولة", "Unknown results"),
            Content = unknownPage
        });
        var review = new Button
        {
            Content = T("سجّل المراجعة وأعد الإرسال", "Record review and resend"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        UiStyle.SetIcon(review, "check");
        review.Click += async (_, _) => await ReviewAsync();
        DockPanel.SetDock(review, Dock.Bottom);
        unknownPage.Children.Add(review);
        unknownPage.Children.Add(new TextBlock
        {
            Text = T(
                "لا تُصدر فاتورة بديلة لنتيجة مجهولة. تحقق من بوابة فاتورة: إن لم يصل المستند فسجّل "
                + "ما تحققت منه ليعاد إرسال نفس المستند كما هو.",
                "Never issue a replacement for an unknown result. Check the Fatoora portal: if the "
                + "document did not arrive, record what you checked so the same document is resent unchanged."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Same arrangement as the rejected tab: review button at the bottom, instruction text at
        // the top, grid filling the middle.
        DockPanel.SetDock(unknownPage.Children[^1], Dock.Top);
        unknownPage.Children.Add(_unknown);
        foreach (var (header, path) in new[]
                 {
                     (T("رقم المستند", "Document"), nameof(Row.Number)),
                     (T("التسلسل", "ICV"), nameof(Row.Icv)),
                     (T("تاريخ الإصدار", "Issued"), nameof(Row.Issued))
                 })
        {
            _unknown.Columns.Add(Column(header, path));
        }

        // Both problem grids end with the same two columns, after their own specific ones, so the
        // kind and last-attempt columns come last in each.
        foreach (var grid in new[] { _rejected, _unknown })
        {
            grid.Columns.Add(Column(T("نوع المستند", "Document type"), nameof(Row.Kind)));
            grid.Columns.Add(Column(T("آخر محاولة", "Last attempt"), nameof(Row.LastAttempt)));
        }
        // Each grid's column order is tracked under its own fixed key string.
        ReportColumnOrder.Track(_days, "fiscal-monitor.days");
        ReportColumnOrder.Track(_rejected, "fiscal-monitor.rejected");
        ReportColumnOrder.Track(_unknown, "fiscal-monitor.unknown");
        tabs.Items.Add(new TabItem
        {
            Header = T("سجل الإرسال وأرقام الفواتير", "Submission log and invoice numbers"),
            Content = new FiscalSubmissionLogPane()
        });

        // Data is loaded only once the window is shown, not during construction.
        Loaded += async (_, _) => await LoadAsync();
        // Changed is a static event, so the handler is removed on Closed; otherwise the event
        // would keep the closed window alive and keep reloading it.
        FiscalBackgroundSender.Changed += Changed;
        Closed += (_, _) => FiscalBackgroundSender.Changed -= Changed;
    }

    private void Changed()
    {
        // Queues the reload on this window's dispatcher so the controls are only touched from the
        // UI thread, whatever thread raises the event. BeginInvoke does not wait, and LoadAsync
        // catches its own errors.
        Dispatcher.BeginInvoke(async () => await LoadAsync());
    }

    /// <summary>
    /// Full refresh of the status tab, the unknown-results grid and the current rejected page, all
    /// from one database context and one "now" value.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            await using var db = ReportDelivery.OpenDatabase();
            var monitor = new FiscalMonitorService(db, AppServices.Get<IFiscalUnitSource>());
            var now = DateTime.UtcNow;
            // Alerts are refreshed against this same "now" before the snapshot and the active
            // alerts are read, so the list reflects the current time.
            await monitor.RefreshAlertsAsync(now);
            var snapshot = await monitor.SnapshotAsync(now);
            // A null snapshot means phase two is not active on this device. Sending is disabled,
            // and an empty alert list then shows that notice instead of "No alerts".
            _send.IsEnabled = snapshot is not null;
            _alerts.Children.Clear();
            var alerts = await monitor.ActiveAlertsAsync();
            if (alerts.Count == 0)
            {
                _alerts.Children.Add(new TextBlock
                {
                    Text = snapshot is null
                        ? T("المرحلة الثانية غير مفعلة على هذا الجهاز.", "Phase 2 is not active on this device.")
                        : T("✓ لا توجد تنبيهات.", "✓ No alerts."),
                    Foreground = ThemeBrushes.Success
                });
            }
            // Order is CRITICAL (0), then WARNING (1), then any other level (2); within a level,
            // the oldest alert comes first.
            foreach (var alert in alerts
                         .OrderBy(a => a.Level is "CRITICAL" ? 0 : a.Level is "WARNING" ? 1 : 2)
                         .ThenBy(a => a.CreatedAtUtc))
            {
                _alerts.Children.Add(AlertRow(alert));
            }

            // These views are cleared before the null check, so a null snapshot leaves them empty
            // instead of showing data from an earlier load.
            _queue.Children.Clear();
            _summary.Children.Clear();
            _days.ItemsSource = null;
            _unknown.ItemsSource = null;
            if (snapshot is not null)
            {
                var queue = snapshot.Queue;
                // Each tuple pairs a caption with one queue count and a hex colour string that
                // Tile turns into the number's brush.
                foreach (var (label, value, color) in new[]
                         {
                             (T("الصادر", "Issued"), queue.Issued, "#1F6F5F"),
                             (T("المقبول", "Accepted"), queue.Accepted, "#2E7D32"),
                             (T("بانتظار الإرسال", "Waiting"), queue.Waiting, "#B26A00"),
                             (T("جارٍ الإرسال", "Sending"), queue.Sending, "#455A64"),
                             (T("المرفوض", "Rejected"), queue.Rejected, "#C62828"),
                             (T("نتيجة مجهولة", "Unknown"), queue.Unknown, "#6A1B9A")
                         })
                {
                    _queue.Children.Add(Tile(label, value, color));
                }

                // Only the exact value "production" is labelled Production; any other environment
                // string shows as Simulation.
                _summary.Children.Add(Line(
                    T("البيئة", "Environment"),
                    snapshot.Environment == "production"
                        ? T("الربط الفعلي", "Production")
                        : T("المحاكاة", "Simulation")));
                // The oldest pending document shows its number plus either a clearance notice or a
                // countdown or overdue time from PendingCaption.
                _summary.Children.Add(Line(
                    T("أقدم مستند ينتظر الإبلاغ", "Oldest pending"),
                    snapshot.OldestPending is { } oldest
                        ? oldest.Number + " — " + PendingCaption(oldest, now)
                        : T("لا يوجد", "None")));
                _summary.Children.Add(Line(
                    T("آخر إبلاغ ناجح", "Last success"),
                    snapshot.LastSuccessAtUtc is { } success
                        ? RiyadhTime.InRiyadh(success).ToString("yyyy-MM-dd HH:mm")
                        : "—"));
                _summary.Children.Add(Line(
                    T("انتهاء شهادة الوحدة", "Unit certificate expiry"),
                    snapshot.CertificateNotAfterUtc is { } expiry
                        ? RiyadhTime.InRiyadh(expiry).ToString("yyyy-MM-dd")
                        : "—"));
                // Seven days of reconciliation ending at "now", flattened into DayRow with the day
                // formatted as text for the grid.
                _days.ItemsSource = (await monitor.ReconcileAsync(7, now))
                    .Select(x => new DayRow(
                        x.Day.ToString("yyyy-MM-dd"), x.Issued, x.Accepted, x.Rejected, x.Open))
                    .ToList();
                // Only problems in the UNKNOWN state come from the snapshot; rejected documents
                // come from the separate paged query in LoadRejectedAsync.
                _unknown.ItemsSource = await ProblemRowsAsync(
                    db,
                    snapshot.Problems.Where(x => x.State == "UNKNOWN").ToList());
            }
            // The rejected page reloads even when the snapshot is null; a failure there is caught
            // by the handler below like any other load error.
            await LoadRejectedAsync();
        }
        catch (Exception error)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = error.Message;
        }
    }

    /// <summary>
    /// Standard documents only show that they await clearance. All others count down to IssuedAtUtc
    /// plus FiscalAlertRules.ReportingDeadline.
    /// </summary>
    private static string PendingCaption(FiscalPendingDocument document, DateTime now)
    {
        if (document.Standard)
        {
            return T("بانتظار التخليص", "Awaiting clearance");
        }

        // Minutes are rounded up, so 90.2 minutes left becomes 91 and reads "1 h 31 min". Any time
        // up to the deadline itself gives zero or less and falls into the overdue branch.
        var remaining = (int)Math.Ceiling(
            (document.IssuedAtUtc + FiscalAlertRules.ReportingDeadline - now).TotalMinutes);
        if (remaining <= 0)
        {
            // The negated remainder is split into hours and minutes: -125 becomes 125, shown as 2
            // h 5 min overdue. Half a minute past the deadline reads "0 h 0 min".
            return T($"تجاوز المهلة منذ {-remaining / 60} س و{-remaining % 60} د",
                $"Overdue by {-remaining / 60} h {-remaining % 60} min");
        }

        return T($"المتبقي {remaining / 60} س و{remaining % 60} د",
            $"{remaining / 60} h {remaining % 60} min remaining");
    }

    /// <summary>
    /// Turns problems into grid rows, fetching document kind and last timestamp for all of them in
    /// one untracked query keyed by document id.
    /// </summary>
    private static async Task<List<Row>> ProblemRowsAsync(PosDbContext db, IReadOnlyList<FiscalProblem> problems)
    {
        // Distinct ids keep the IN list short when several problems point at the same document.
        var ids = problems.Select(x => x.DocumentId).Distinct().ToArray();
        var docs = await db.FiscalDocuments
            .AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.DocumentKind, Last = x.ReportByUtc ?? x.AcceptedUtc })
            .ToDictionaryAsync(d => d.Id);

        return problems.Select(p =>
        {
            // Each problem's DocumentId is expected among the fetched documents; the dictionary
            // indexer throws for a missing key.
            var d = docs[p.DocumentId];
            // Any kind other than CreditNote or DebitNote, including an unexpected value, is
            // labelled Invoice.
            var kind = d.DocumentKind switch
            {
                "CreditNote" => T("إشعار دائن", "Credit note"),
                "DebitNote" => T("إشعار مدين", "Debit note"),
                _ => T("فاتورة", "Invoice")
            };
            return new Row(
                p.Number,
                p.Icv,
                RiyadhTime.InRiyadh(p.IssuedAtUtc).ToString("yyyy-MM-dd HH:mm"),
                FiscalAlertRules.FirstIssue(p.IssuesJson),
                p.DocumentId,
                kind,
                d.Last is { } last
                    ? RiyadhTime.InRiyadh(last).ToString("yyyy-MM-dd HH:mm")
                    : "—");
        }).ToList();
    }

    /// <summary>
    /// Loads one page of 50 rejected documents for _page and updates the page caption; the paging
    /// buttons call it directly as well as LoadAsync.
    /// </summary>
    private async Task LoadRejectedAsync()
    {
        await using var db = ReportDelivery.OpenDatabase();
        var monitor = new FiscalMonitorService(db, null);
        var (rejected, total) = await monitor.RejectedAsync(_page, 50);
        // Stepping past the last page returns no rows. _page is moved back and the grid and
        // caption keep the previous page: with 60 rejected, Next from page 2 asks for page 3, gets
        // nothing, and stays on page 2.
        if (rejected.Count == 0 && _page > 0)
        {
            _page--;
            return;
        }

        _rejected.ItemsSource = await ProblemRowsAsync(db, rejected);
        // (total + 49) / 50 rounds up: 101 documents give 3 pages. Max keeps zero documents
        // showing "Page 1 of 1".
        _rejectedPage.Text = T(
            $"صفحة {_page + 1} من {Math.Max(1, (total + 49) / 50)} — {total} مستند",
            $"Page {_page + 1} of {Math.Max(1, (total + 49) / 50)} — {total} documents");
    }

    private FrameworkElement AlertRow(FiscalAlert alert)
    {
        // Unknown levels fall back to the Info caption and colour, matching the sort order where
        // they come last.
        var (caption, color) = alert.Level switch
        {
            "CRITICAL" => (T("عاجل", "Urgent"), "#C62828"),
            "WARNING" => (T("تنبيه", "Warning"), "#B26A00"),
            _ => (T("معلومة", "Info"), "#1F6F5F")
        };
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var badge = new Border
        {
            Background = (Brush)new BrushConverter().ConvertFrom(color)!,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = caption,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold
            }
        };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);

        // إجراء مباشر حسب رمز التنبيه.
        var action = ActionFor(alert.Key);
        // Keys without a matching prefix, and settings alerts for users lacking settings.manage,
        // get no action button.
        if (action is not null)
        {
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }

        // The message stack is added last, so it fills the space between the left badge and the
        // right action button.
        var text = new StackPanel();
        // Alert messages pass through UiLanguage.Pick to get the current language's text.
        text.Children.Add(new TextBlock { Text = UiLanguage.Pick(alert.Message), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = RiyadhTime.InRiyadh(alert.CreatedAtUtc).ToString("yyyy-MM-dd HH:mm"),
            Opacity = 0.65,
            FontSize = 12
        });
        row.Children.Add(text);
        return row;
    }

    /// <summary>زر الإجراء المناسب لكل نوع تنبيه، أو لاشيء حين لا يوجد إجراء مباشر.</summary>
    private Button? ActionFor(string key)
    {
        // Local factory for a top-aligned action button whose click awaits the given task.
        Button? Make(string ar, string en, string icon, Func<Task> run)
        {
            var button = new Button { Content = T(ar, en), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            UiStyle.SetIcon(button, icon);
            button.Click += async (_, _) => await run();
            return button;
        }

        // Pending, overdue and failure alerts all get the same manual send that the footer button
        // triggers.
        if (key.StartsWith("pending-", StringComparison.Ordinal)
            || key.StartsWith("overdue-", StringComparison.Ordinal)
            || key.StartsWith("failures-", StringComparison.Ordinal))
        {
            return Make("إرسال الآن", "Send now", "send", SendNowAsync);
        }

        if (key.StartsWith("unknown-", StringComparison.Ordinal))
        {
            // Selects tab index 2, Unknown results, by reaching the tab control as the root
            // DockPanel's last child. Reordering the tabs or the root's children breaks this cast
            // or the index.
            return Make("مراجعة", "Review", "check", () =>
            {
                ((TabControl)((DockPanel)Content).Children[^1]).SelectedIndex = 2;
                return Task.CompletedTask;
            });
        }

        if (key.StartsWith("rejected-", StringComparison.Ordinal))
        {
            // Selects tab index 1, Rejected, through the same last-child cast used for the
            // unknown-results action.
            return Make("مراجعة المرفوضات", "Review rejected", "warning", () =>
            {
                ((TabControl)((DockPanel)Content).Children[^1]).SelectedIndex = 1;
                return Task.CompletedTask;
            });
        }

        // تنبيهات الشهادة والوحدة: فتح شاشة الربط.
        if ((key.StartsWith("cert-", StringComparison.Ordinal)
             || key.StartsWith("unit-", StringComparison.Ordinal)
             || key.StartsWith("credentials-", StringComparison.Ordinal))
            && AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
        {
            // The settings dialog is modal. Returning LoadAsync makes the click await a full
            // reload once it closes, so the screen reflects any change made there.
            return Make("إعدادات الفوترة", "Invoicing settings", "settings", () =>
            {
                new ZatcaLinkWindow { Owner = this }.ShowDialog();
                return LoadAsync();
            });
        }

        // No direct action exists for this alert key.
        return null;
    }

    /// <summary>
    /// Runs one pass of the background sender on demand, reporting the count processed or the
    /// error, and always reloads afterwards.
    /// </summary>
    private async Task SendNowAsync()
    {
        _send.IsEnabled = false;
        _message.Foreground = (Brush)FindResource("TextBrush");
        _message.Text = T("جارٍ الإرسال…", "Sending…");
        try
        {
            // When offline, nothing is attempted; the thrown message tells the user documents are
            // kept, and the catch below displays it.
            if (!WindowsFiscal.Online())
            {
                throw new InvalidOperationException(T(
                    "لا يوجد اتصال بالإنترنت؛ المستندات محفوظة وتُرسل تلقائيًا عند عودة الاتصال.",
                    "No internet connection; documents are kept and sent automatically when it returns."));
            }

            // No cancellation token is passed, so the pass runs to completion even if the window
            // closes meanwhile.
            var processed = await FiscalBackgroundSender.RunOnceAsync(_licenses, CancellationToken.None);
            _message.Foreground = ThemeBrushes.Success;
            _message.Text = T($"تمت معالجة {processed} مستند.", $"{processed} documents processed.");
        }
        catch (Exception error)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = error.Message;
        }
        finally
        {
            // The button is re-enabled first, but the reload that follows disables it again if the
            // snapshot is null.
            _send.IsEnabled = true;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Records an admin's check of an unknown-result document and authorises the same document to
    /// be sent again, then wakes the background sender.
    /// </summary>
    private async Task ReviewAsync()
    {
        if (_unknown.SelectedItem is not Row row)
        {
            _message.Text = T("حدد المستند أولًا.", "Select a document first.");
            return;
        }

        // Viewing only needs reports.view, but recording a review also needs settings.manage.
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
        {
            _message.Text = T("المراجعة للمدير فقط.", "Admins only.");
            return;
        }

        var notes = new TextBox
        {
            MinHeight = 70,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Margin = new Thickness(0, 8, 0, 8)
        };
        var send = new Button
        {
            Content = T("تسجيل المراجعة", "Record review"),
            IsDefault = true
        };
        var dialog = new Window
        {
            Owner = this,
            Title = T("مراجعة نتيجة مجهولة", "Review unknown result"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Children =
                {
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = T(
                            "المستند " + row.Number + ". تحقق من بوابة فاتورة أن المستند لم يصل، ثم اكتب ما تحققت منه:",
                            "Document " + row.Number + ". Confirm in the Fatoora portal that it did not arrive, then write what you checked:")
                    },
                    notes,
                    send
                }
            }
        };
        // Only the Record review button sets DialogResult; closing the dialog any other way leaves
        // it unset, so nothing is recorded.
        send.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await using var db = ReportDelivery.OpenDatabase();
            // Online is passed as a method group, so the dispatcher can check connectivity itself
            // when it needs to.
            var dispatcher = new FiscalDispatcher(db, AppServices.Get<IFiscalUnitSource>(), new WindowsReportingTransport(), WindowsFiscal.Online, null);
            // UserId!.Value assumes the current user has an id; the notes text is passed as typed,
            // even when empty.
            await dispatcher.AuthorizeRetryAsync(
                row.Id,
                notes.Text,
                AppServices.Get<ICurrentUser>().UserId!.Value);
            // Kick only wakes the sender; the message below reports that the review was recorded,
            // not that the document was sent.
            FiscalBackgroundSender.Kick(_licenses);
            _message.Foreground = ThemeBrushes.Success;
            _message.Text = T("سُجّلت المراجعة؛ سيُعاد إرسال نفس المستند.", "Review recorded; the same document will be resent.");
        }
        catch (Exception error)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = error.Message;
        }
        // Reloads whether the review succeeded or failed, so the unknown grid reflects the current
        // state.
        await LoadAsync();
    }

    /// <summary>
    /// Issues a new document replacing the selected rejected one after an admin describes the fix;
    /// the rejected document itself is left untouched.
    /// </summary>
    private async Task ReplaceAsync()
    {
        if (_rejected.SelectedItem is not Row row)
        {
            _message.Text = T("حدد المستند المرفوض أولًا.", "Select a rejected document first.");
            return;
        }

        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
        {
            _message.Text = T("التصحيح للمدير فقط.", "Admins only.");
            return;
        }

        // Technical is preselected and the seller option is disabled, so the correction always
        // goes through as "TECHNICAL" whichever radio is shown.
        var technical = new RadioButton
        {
            Content = T(
                "خلل تقني صُحح (تحديث البرنامج أو بيانات صنف)",
                "Technical fault that was fixed (update or item data)"),
            IsChecked = true,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var seller = new RadioButton
        {
            Content = T(
                "بيانات المنشأة — لا تُصحح بمستند بديل؛ تواصل مع الدعم",
                "Seller data — not corrected by a replacement; contact support"),
            IsEnabled = false,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var notes = new TextBox
        {
            MinHeight = 70,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Margin = new Thickness(0, 8, 0, 8)
        };
        var send = new Button
        {
            Content = T("إصدار البديل", "Issue replacement"),
            IsDefault = true
        };
        var dialog = new Window
        {
            Owner = this,
            Title = T("تصحيح مستند مرفوض", "Correct a rejected document"),
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Children =
                {
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = T(
                            $"المستند {row.Number} — سبب الرفض: {row.Reason}\n"
                            + "يصدر مستند بديل بنفس الأسطر والمبالغ وتاريخ العملية الأصلية، برقم وتسلسل "
                            + "جديدين، دون أثر على المخزون أو الحسابات. المرفوض يبقى كما هو.",
                            $"Document {row.Number} — reason: {row.Reason}\n"
                            + "A replacement with the same lines, amounts and original transaction date is "
                            + "issued with a new number and sequence, without stock or accounting effect. "
                            + "The rejected one stays as is.")
                    },
                    technical,
                    seller,
                    new TextBlock
                    {
                        Text = T("ما الذي راجعته وصححته؟", "What did you review and fix?"),
                        Margin = new Thickness(0, 10, 0, 0)
                    },
                    notes,
                    send
                }
            }
        };
        send.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await using var db = ReportDelivery.OpenDatabase();
            var service = new FiscalCorrectionService(
                db,
                _licenses,
                AppServices.Get<IFiscalUnitSource>());
            // The reason code is the constant "TECHNICAL"; the radio buttons' state is never read.
            await service.ReplaceAsync(
                row.Id,
                "TECHNICAL",
                notes.Text,
                AppServices.Get<ICurrentUser>().UserId!.Value);
            // The sender is woken so the replacement goes out without waiting for its next
            // scheduled pass.
            FiscalBackgroundSender.Kick(_licenses);
            _message.Foreground = ThemeBrushes.Success;
            _message.Text = T("صدر المستند البديل وسيُرسل تلقائيًا.", "Replacement issued; it is sent automatically.");
        }
        catch (Exception error)
        {
            _message.Foreground = ThemeBrushes.Error;
            // Unlike the other handlers, this error message goes through UiLanguage.Pick before
            // being shown.
            _message.Text = UiLanguage.Pick(error.Message);
        }
        await LoadAsync();
    }

    /// <summary>
    /// Writes a JSON support report: snapshot, active alerts, seven-day reconciliation and up to
    /// 500 of the current unit's documents.
    /// </summary>
    private async Task ExportAsync()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "JSON (*.json)|*.json",
            FileName = $"selvobex-einvoicing-{RiyadhTime.Now:yyyyMMdd-HHmm}.json"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            await using PosDbContext db = ReportDelivery.OpenDatabase();
            IFiscalUnitSource unitSource = AppServices.Get<IFiscalUnitSource>();
            FiscalMonitorService monitor = new(db, unitSource);
            DateTime now = DateTime.UtcNow;
            // The unit id is read from the Fiscal.UnitId setting, and only documents whose EgsId
            // equals it are exported.
            string? unitId = await db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "Fiscal.UnitId")
                .Select(x => x.Value)
                .SingleOrDefaultAsync();
            // Only the 500 highest invoice counters are included, newest first, with the state
            // enum written as its name.
            var documents = await db.FiscalDocuments
                .AsNoTracking()
                .Where(x => x.EgsId == unitId)
                .OrderByDescending(x => x.InvoiceCounter)
                .Take(500)
                .Select(x => new
                {
                    x.DocumentNumber,
                    x.DocumentKind,
                    x.InvoiceCounter,
                    State = x.State.ToString(),
                    x.ReportByUtc,
                    x.AcceptedUtc,
                    x.Attempts,
                    Issues = x.AuthorityResponseJson
                })
                .ToListAsync();
            // ToString(3) keeps major.minor.build; version stays null when the assembly has none.
            string? version = typeof(App).Assembly.GetName().Version?.ToString(3);
            var report = new
            {
                generatedAtUtc = now,
                version,
                snapshot = await monitor.SnapshotAsync(now),
                alerts = await monitor.ActiveAlertsAsync(),
                days = await monitor.ReconcileAsync(7, now),
                documents,
                containsSecrets = false
            };
            // UnsafeRelaxedJsonEscaping leaves non-ASCII text such as Arabic unescaped, and
            // indentation keeps the file readable by hand.
            await File.WriteAllTextAsync(dialog.FileName, JsonSerializer.Serialize(report, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            _message.Foreground = ThemeBrushes.Success;
            _message.Text = T("تم تصدير التقرير.", "Report exported.");
        }
        catch (Exception error)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = error.Message;
        }
    }

    /// <summary>
    /// Shared grid setup: read-only, columns defined by hand, single selection so review and
    /// replace act on one row.
    /// </summary>
    private static DataGrid Grid() => new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        MinHeight = 140,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };

    /// <summary>
    /// Number and Reason share the spare width equally; every other column sizes to its content.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path) => new()
    {
        Header = header,
        Binding = new System.Windows.Data.Binding(path),
        Width = path is nameof(Row.Reason) or nameof(Row.Number)
            ? new DataGridLength(1, DataGridLengthUnitType.Star)
            : DataGridLength.Auto
    };

    /// <summary>
    /// A bold "label: " run followed by the plain value, wrapping on narrow windows.
    /// </summary>
    private static FrameworkElement Line(string label, string value)
    {
        var line = new TextBlock { Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        line.Inlines.Add(new Run(label + ": ") { FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new Run(value));
        return line;
    }

    /// <summary>
    /// Parses the hex colour for the number and takes border and surface brushes from resources;
    /// FindResource throws if LineBrush or SurfaceBrush are missing.
    /// </summary>
    private FrameworkElement Tile(string label, int value, string color)
    {
        var brush = (Brush)new BrushConverter().ConvertFrom(color)!;
        return new Border
        {
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("LineBrush"),
            Background = (Brush)FindResource("SurfaceBrush"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, Opacity = 0.75 },
                    new TextBlock
                    {
                        Text = value.ToString(),
                        FontSize = 24,
                        FontWeight = FontWeights.Bold,
                        Foreground = brush
                    }
                }
            }
        };
    }

    /// <summary>
    /// Wraps a titled stack in a bordered card appended to parent and returns the stack so callers
    /// can add content under the title.
    /// </summary>
    private StackPanel Card(Panel parent, string title)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        parent.Children.Add(new Border
        {
            Child = stack,
            Padding = new Thickness(16),
            Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("LineBrush"),
            Background = (Brush)FindResource("SurfaceBrush")
        });
        return stack;
    }

    /// <summary>
    /// One problem row shared by both problem grids. Id carries the document id used by review and
    /// replace, and the remaining fields are preformatted display text.
    /// </summary>
    private sealed record Row(
        string Number,
        long Icv,
        string Issued,
        string Reason,
        Guid Id,
        string Kind,
        string LastAttempt);

    /// <summary>
    /// Binding target for the reconciliation grid; its property names must match the literal column
    /// paths in the constructor.
    /// </summary>
    private sealed record DayRow(string Day, int Issued, int Accepted, int Rejected, int Open);
}
