/*
 * Registers class-wide handlers that reach every DataGrid and column header in the app, so Install
 * should run once, since each call adds another handler. The header handler widens the gripper
 * thumbs and lets a column shrink to 36 while it is dragged, then restores a minimum width. The
 * grid handler runs once per grid: it bolds headers, ties header and cell font sizes to the grid's
 * FontSize, makes text wrap instead of trim, and gives text and checkbox columns resource styles
 * where they have none. It re-runs whenever the columns change. Attached flags record which grips
 * and grids are done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class GridPresentation
{
    /// <summary>
    /// Marks a gripper whose drag handlers are attached, because header size changes repeat and
    /// would otherwise add handlers again.
    /// </summary>
    static readonly DependencyProperty GripInstalledProperty = DependencyProperty.RegisterAttached("GripInstalled", typeof(bool), typeof(GridPresentation));
    /// <summary>
    /// Marks a grid that has already been set up.
    /// </summary>
    static readonly DependencyProperty InstalledProperty = DependencyProperty.RegisterAttached("Installed", typeof(bool), typeof(GridPresentation));
    public static readonly DependencyProperty IsHeaderCaptionProperty = DependencyProperty.RegisterAttached("IsHeaderCaption", typeof(bool), typeof(GridPresentation), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetIsHeaderCaption(DependencyObject value) => (bool)value.GetValue(IsHeaderCaptionProperty);
    public static void SetIsHeaderCaption(DependencyObject value, bool enabled) => value.SetValue(IsHeaderCaptionProperty, enabled);
    public static readonly DependencyProperty IsCellCaptionProperty = DependencyProperty.RegisterAttached("IsCellCaption", typeof(bool), typeof(GridPresentation), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetIsCellCaption(DependencyObject value) => (bool)value.GetValue(IsCellCaptionProperty);
    public static void SetIsCellCaption(DependencyObject value, bool enabled) => value.SetValue(IsCellCaptionProperty, enabled);
    internal static void Install()
    {
        // The final true makes the handler run even for events already marked handled.
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler((sender,e) =>
        {
            if (sender is not DataGridColumnHeader header) return;
            void Apply()
            {
                // Before load the template parts may not exist, so the Loaded-priority retry below
                // handles that case.
                if (!header.IsLoaded) return;
                header.ApplyTemplate();
                foreach (string part in new[] { "PART_LeftHeaderGripper", "PART_RightHeaderGripper" })
                    if (header.Template?.FindName(part, header) is Thumb grip)
                    {
                        // The 10-pixel transparent thumb widens the grab area and is reapplied on
                        // every size change.
                        grip.Width = 10; grip.Background = System.Windows.Media.Brushes.Transparent;
                        if (!(bool)grip.GetValue(GripInstalledProperty))
                        {
                            grip.SetValue(GripInstalledProperty, true);
                            DataGridColumn? changing = null; double minimum = 0;
                            grip.DragStarted += (_, _) =>
                            {
                                changing = header.Column;
                                // The left gripper resizes the neighbouring column by display
                                // order, so dragging the left edge of the column at display index
                                // 3 resizes the one at index 2.
                                if (part == "PART_LeftHeaderGripper" && changing is not null)
                                {
                                    var grid = FindGrid(header);
                                    changing = grid?.Columns.FirstOrDefault(x => x.DisplayIndex == changing.DisplayIndex - 1);
                                }
                                // The original minimum is saved, and the minimum is lowered to at
                                // most 36 for the drag; for example, MinWidth 80 becomes 36.
                                if (changing is not null) { minimum = changing.MinWidth; changing.MinWidth = Math.Min(36, minimum); }
                            };
                            grip.DragCompleted += (_, _) =>
                            {
                                if (changing is null) return;
                                // An absolute Width gives its value, while star or auto widths
                                // fall back to the rendered width.
                                double value = changing.Width.IsAbsolute ? changing.Width.Value : changing.ActualWidth;
                                // The new minimum is the dropped width clamped between 36 and the
                                // saved minimum. With a saved minimum of 80, a drop at 50 gives
                                // 50, at 120 gives 80, and at 20 gives 36.
                                changing.MinWidth = Math.Min(minimum, Math.Max(36, value));
                                changing = null;
                            };
                        }
                    }
            }
            // Apply runs now and again at Loaded priority, so headers that load later still get
            // their grips.
            Apply(); header.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, Apply);
        }), true);
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler((sender,e) =>
        {
            // Size changes bubbling up from child elements are ignored.
            if (sender is not DataGrid grid || !ReferenceEquals(e.OriginalSource, grid)) return;
            if (!(bool)grid.GetValue(InstalledProperty))
            {
                grid.SetValue(InstalledProperty, true);
                // Preserve any explicit resizable/centered headers and add only
                // conventional legibility, avoiding clipped/truncated header text.
                var header = new Style(typeof(DataGridColumnHeader), grid.ColumnHeaderStyle ?? (grid.TryFindResource(typeof(DataGridColumnHeader)) as Style));
                header.Setters.Add(new Setter(Control.FontSizeProperty, new Binding("FontSize") { Source = grid }));
                header.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
                grid.ColumnHeaderStyle = header;
                // Normalize headers and fixed/custom cells while preserving
                // template-specific sizes.
                void ApplyColumns()
                {
                    foreach (var column in grid.Columns)
                    {
                        // TextBlock headers are adjusted in place, while plain string headers
                        // without a template get a generated TextBlock whose empty binding shows
                        // the header string itself.
                        if (column.Header is TextBlock header)
                        {
                            header.TextWrapping = TextWrapping.Wrap;
                            header.TextTrimming = TextTrimming.None;
                            header.HorizontalAlignment = HorizontalAlignment.Stretch;
                            header.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = grid });
                            header.FontWeight = FontWeights.Bold;
                        }
                        else if (column.Header is string && column.HeaderTemplate is null && column.HeaderTemplateSelector is null)
                        {
                            var text = new FrameworkElementFactory(typeof(TextBlock));
                            text.SetBinding(TextBlock.TextProperty, new Binding());
                            text.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = grid });
                            text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                            column.HeaderTemplate = new DataTemplate { VisualTree = text };
                        }
                        if (column is DataGridTextColumn textColumn)
                        {
                            // Each ReadLocalValue check keeps anything set on the column
                            // explicitly, which also keeps re-runs from replacing styles this
                            // method assigned earlier.
                            if (textColumn.ReadLocalValue(DataGridTextColumn.FontSizeProperty) == DependencyProperty.UnsetValue)
                                BindingOperations.SetBinding(textColumn, DataGridTextColumn.FontSizeProperty, new Binding("FontSize") { Source = grid });
                            if (textColumn.ReadLocalValue(DataGridBoundColumn.ElementStyleProperty) == DependencyProperty.UnsetValue)
                            {
                                // FindResource throws if Grid.DisplayText cannot be found from the
                                // grid, and the same holds for the other Grid.* keys below.
                                var display = new Style(typeof(TextBlock), (Style)grid.FindResource("Grid.DisplayText"));
                                // Cell elements bind to their nearest ancestor DataGrid instead of
                                // holding this grid instance.
                                display.Setters.Add(new Setter(TextBlock.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }));
                                display.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                                display.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.None));
                                textColumn.ElementStyle = display;
                            }
                            if (textColumn.ReadLocalValue(DataGridBoundColumn.EditingElementStyleProperty) == DependencyProperty.UnsetValue)
                            {
                                var edit = new Style(typeof(TextBox), (Style)grid.FindResource("Grid.EditText"));
                                edit.Setters.Add(new Setter(Control.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }));
                                textColumn.EditingElementStyle = edit;
                            }
                        }
                        if (column is DataGridCheckBoxColumn checkColumn)
                        {
                            if (checkColumn.ReadLocalValue(DataGridBoundColumn.ElementStyleProperty) == DependencyProperty.UnsetValue)
                                checkColumn.ElementStyle = (Style)grid.FindResource("Grid.DisplayCheck");
                            if (checkColumn.ReadLocalValue(DataGridBoundColumn.EditingElementStyleProperty) == DependencyProperty.UnsetValue)
                                checkColumn.EditingElementStyle = (Style)grid.FindResource("Grid.EditCheck");
                        }
                    }
                    // On re-runs, Track is called only after the grid has loaded; the initial call
                    // below happens unconditionally.
                    if (grid.IsLoaded) WindowLayoutSettings.Track(grid);
                }
                // Each column change reapplies settings to every column, and the guards above
                // leave columns that were already set unchanged.
                grid.Columns.CollectionChanged += (_, _) => ApplyColumns();
                ApplyColumns();
                WindowLayoutSettings.Track(grid);
            }
        }), true);
    }
    /// <summary>
    /// Walks up the visual tree from the node itself and returns the first DataGrid, or null when
    /// there is none.
    /// </summary>
    static DataGrid? FindGrid(DependencyObject node) { for (DependencyObject? x=node; x is not null; x=VisualTreeHelper.GetParent(x)) if (x is DataGrid g) return g; return null; }
}
