/*
 * Builds a read-only ledger window from rows that are already computed: a heading, a balance note,
 * a grid with a document button on each row, and a bottom toolbar whose button reprints the same
 * rows as a table report. The nullable supplier flag selects the mode throughout. Null is a
 * general account ledger, true a supplier ledger and false a customer ledger. The flag switches
 * the summary wording, adds a balance-meaning column for parties, and picks the key that remembers
 * column order.
 */
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Finance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

internal sealed class LedgerWindow : Window
{
    internal LedgerWindow(
        string title,
        IReadOnlyList<LedgerRow> rows,
        bool? supplier = null)
    {
        Title = title;
        Width = 1080;
        Height = 700;
        FlowDirection = System.Windows.FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var layout = new DockPanel { Margin = new Thickness(16) };
        Content = layout;
        var heading = new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.Bold,
        };
        DockPanel.SetDock(heading, Dock.Top);
        layout.Children.Add(heading);
        var toolbar = new WrapPanel();
        DockPanel.SetDock(toolbar, Dock.Bottom);
        layout.Children.Add(toolbar);
        var reportButton = new Button { Content = UiLanguage.T("معاينة / طباعة / PDF", "Preview / print / PDF") };
        toolbar.Children.Add(reportButton);
        // The closing balance is read from the last row, so rows must arrive in running order; an
        // empty list shows 0.00.
        var balance = rows.LastOrDefault()?.Balance ?? 0m;

        // Party ledgers get their wording from BalanceExplanation with the supplier flag, while
        // account ledgers show only the formatted figure.
        string summary = supplier is { } supplierLedger
            ? BalanceExplanation.PartyText(balance, supplierLedger, UiLanguage.English)
            : UiLanguage.T(
                "رصيد الحساب المسجل: ", "Recorded account balance: ") +
              $"{balance:N2}";

        toolbar.Children.Add(new TextBlock
        {
            Text = summary,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
        });

        var explanation = supplier is { } partyLedger
            ? BalanceExplanation.PartyLegend(
                partyLedger, UiLanguage.English)
            : UiLanguage.T(
                "زيادة الرصيد ونقصه يصفان حركة الحساب المسجلة؛ معنى الرصيد يعتمد على نوع الحساب، ولا يعني المدين أو الدائن وحده أن المبلغ لك أو عليك.",
                "Increase and decrease describe recorded account movements. The balance meaning depends on account type; debit or credit alone does not say who owes whom.");

        var explanationText = new TextBlock
        {
            Text = "ⓘ " + explanation,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 12),
        };
        // It is docked to the top after the heading, so it sits under it. The grid is added last
        // and fills whatever space is left between this and the bottom toolbar.
        DockPanel.SetDock(explanationText, Dock.Top);
        layout.Children.Add(explanationText);

        var debitLabel = UiLanguage.T(
            "مدين — زيادة الرصيد", "Debit — balance increase");
        var creditLabel = UiLanguage.T(
            "دائن — نقص الرصيد", "Credit — balance decrease");

        // The report reads the same rows as strings. A DateTime.MinValue date prints as a dash and
        // amounts use N2. The meaning cell is blank for account ledgers, so every row keeps eight
        // cells to match the eight headers. The summary and legend are passed as the report's
        // trailing text.
        reportButton.Click += (_, _) =>
            DocumentOutput.ShowTable(
                this,
                title,
                rows.Select(x => new[]
                {
                    x.Date == DateTime.MinValue ? "—" : x.Date.ToString("g"),
                    x.Number, x.Type, x.Description,
                    x.Debit.ToString("N2"), x.Credit.ToString("N2"),
                    x.Balance.ToString("N2"),
                    supplier is { } stored
                        ? BalanceExplanation.PartyMeaning(
                            x.Balance, stored, UiLanguage.English)
                        : ""
                }),
                new[]
                {
                    UiLanguage.T("التاريخ", "Date"),
                    UiLanguage.T("الرقم", "Number"),
                    UiLanguage.T("النوع", "Type"),
                    UiLanguage.T("البيان", "Description"),
                    debitLabel, creditLabel,
                    UiLanguage.T("الرصيد", "Balance"),
                    UiLanguage.T("توضيح الرصيد", "Balance meaning")
                },
                summary + "\n" + explanation);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            ItemsSource = rows
        };
        // Headers start in Arabic, and the tuple order fixes the column indexes that the
        // relabelling below relies on.
        foreach (var (header, binding) in new[]
        {
            ("التاريخ", nameof(LedgerRow.Date)),
            ("الرقم", nameof(LedgerRow.Number)),
            ("النوع", nameof(LedgerRow.Type)),
            ("البيان", nameof(LedgerRow.Description)),
            ("مدين", nameof(LedgerRow.Debit)),
            ("دائن", nameof(LedgerRow.Credit)),
            ("الرصيد", nameof(LedgerRow.Balance))
        })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(binding),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        layout.Children.Add(grid);
        // Indexes 4 and 5 are Debit and Credit in the list above; reordering that list would
        // relabel the wrong columns.
        grid.Columns[4].Header = debitLabel;
        grid.Columns[5].Header = creditLabel;
        // Party ledgers add a column that runs each row's balance through
        // PartyBalanceMeaningConverter with the same flag.
        if (supplier is { } ledger)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = UiLanguage.T("توضيح الرصيد", "Balance meaning"),
                Binding = new Binding(nameof(LedgerRow.Balance))
                {
                    Converter = new PartyBalanceMeaningConverter(ledger)
                },
                Width = 190
            });

        // The button is built as a template factory so that every grid row gets its own instance.
        var docAction = new FrameworkElementFactory(typeof(Button));
        docAction.SetValue(FrameworkElement.MinHeightProperty, 28d);
        docAction.SetValue(FrameworkElement.HeightProperty, 30d);
        docAction.SetValue(Control.FontSizeProperty, 12d);
        docAction.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        docAction.SetValue(Control.PaddingProperty, new Thickness(4, 2, 4, 2));
        // A binding with no path hands the whole LedgerRow to LedgerActionConverter. It is used
        // once for the caption and once, with the "visibility" parameter, to decide whether the
        // button shows.
        docAction.SetBinding(ContentControl.ContentProperty,
            new Binding { Converter = new LedgerActionConverter() });
        docAction.SetBinding(VisibilityProperty, new Binding
        {
            Converter = new LedgerActionConverter(),
            ConverterParameter = "visibility"
        });
        docAction.AddHandler(Button.ClickEvent, new RoutedEventHandler(
            async (sender, _) =>
            {
                var button = (Button)sender;
                // Cell buttons inherit their row as DataContext; any other context is ignored.
                if (button.DataContext is not LedgerRow row) return;
                // The button stays disabled while the document opens, so a second click cannot
                // start another open. The finally block re-enables it even when opening fails, and
                // the failure text is shown through UiLanguage.Pick.
                button.IsEnabled = false;
                try
                {
                    await LedgerDocumentView.OpenAsync(this, row);
                }
                catch (Exception exception)
                {
                    System.Windows.MessageBox.Show(this,
                        UiLanguage.Pick(exception.Message));
                }
                finally
                {
                    button.IsEnabled = true;
                }
            }));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = UiLanguage.T("المستند", "Document"),
            CellTemplate = new DataTemplate { VisualTree = docAction },
            Width = 135
        });
        // Column order is tracked under one key per mode, so supplier, customer and account
        // ledgers each keep their own arrangement.
        ReportColumnOrder.Track(grid, supplier == true
            ? "ledger.supplier"
            : supplier == false ? "ledger.customer" : "ledger.account");
    }
}
