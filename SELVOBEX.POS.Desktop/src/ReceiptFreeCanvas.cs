/*
 * Provides the interactive millimetre-based canvas for a receipt design's free layout. Show stores
 * the design and data, and Draw rebuilds every visual from them: the grid, margins, the header and
 * footer bands around a measured items preview, the element hosts and the rulers. Mouse handlers
 * keep a drag state (_drag, _before, _group) or a rubber-band state (_bandStart), and Draw refuses
 * to run while either is active. A drag moves the host visuals directly through Place and reports
 * the final geometry once through Changed. Keyboard nudges and deletes never touch the visuals and
 * only raise events, so the owner is expected to call Show again with the updated design.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SELVOBEX.POS.Application.Sales;
namespace SELVOBEX.POS.Desktop;
/// <summary>Design surface: grid, zoom, snapping, dragging/resizing and real section boundaries.</summary>
internal sealed class ReceiptFreeCanvas : DockPanel
{
    static string T(string ar, string en) => UiLanguage.T(ar, en);
    static double Dip(double mm) => ReceiptFreeDesign.Dip(mm);
    /// <summary>
    /// "ITEMS" is a pseudo-id for the items preview and is kept in _items instead of the list.
    /// Otherwise the last entry of _selection is the primary element, which gets the resize grip.
    /// Setting the property replaces the whole selection with that one id, or with none.
    /// </summary>
    internal string? SelectedId { get => _items ? "ITEMS" : _selection.Count > 0 ? _selection[^1] : null; private set { _selection.Clear(); _items = value == "ITEMS"; if (value is not null && !_items) _selection.Add(value); } }
    /// <summary>
    /// Order matters: the final entry is the primary selection reported by SelectedId.
    /// </summary>
    internal IReadOnlyList<string> SelectedIds => _selection;
    internal event Action<string?>? Selected;
    /// <summary>
    /// Reports new geometry in millimetres, relative to the top-left of the named band, for every
    /// element a drag or nudge actually moved.
    /// </summary>
    internal event Action<IReadOnlyList<(string Id, double X, double Y, double Width, double Height, string Band)>>? Changed;
    internal event Action<string>? DeleteRequested;
    internal event Action<string>? Command;
    /// <summary>
    /// Tags are "PAGE" and "WIDTH" strings for the fit modes, or doubles such as 0.5 for fixed
    /// percentages. ApplyZoom switches on the tag type.
    /// </summary>
    readonly ComboBox _zoom = new() { Name = "FreeZoomBox", Width = 145 };
    readonly CheckBox _snap = new() { Name = "FreeSnapCheck", Content = T("التقاط 1 مم", "Snap 1 mm"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    readonly CheckBox _grid = new() { Name = "FreeGridCheck", Content = T("الشبكة", "Grid"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    readonly TextBlock _caption = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
    readonly ScrollViewer _scroll = new() { Name = "FreePageScroll", HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    readonly Grid _surface = new() { Margin = new Thickness(16), FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
    internal Canvas Page => _page;
    readonly Canvas _page = new() { Name = "FreeDesignPage", Background = Brushes.White, Focusable = true, ClipToBounds = true, FocusVisualStyle = null! };
    readonly Canvas _top = new() { Height = 22, ClipToBounds = true }, _side = new() { Width = 22, ClipToBounds = true };
    readonly ScaleTransform _scale = new(1, 1);
    /// <summary>
    /// Keyed by element id, for elements drawn in the last Draw. Origin is the band's top-left on
    /// the page in mm, and Band is the height in mm that the element is clamped against. Source is
    /// updated live during a drag.
    /// </summary>
    readonly Dictionary<string, (Border Host, ReceiptFreeElement Source, Point Origin, double Band)> _hosts = [];
    ReceiptDesign? _design;
    ReceiptFreeDesign.Data? _data;
    /// <summary>
    /// _drag is the id under the pointer while dragging, _resize says the grip was grabbed, and
    /// _changed says any group member differs from its snapshot.
    /// </summary>
    string? _drag; bool _resize, _changed;
    Point _start;
    /// <summary>
    /// Snapshot of the dragged element at drag start. All deltas are applied to it, not to the live
    /// position, so rounding does not accumulate.
    /// </summary>
    ReceiptFreeElement? _before;
    /// <summary>
    /// Start-of-drag snapshots of every element moving together: the unlocked selection, or only
    /// the resized element.
    /// </summary>
    Dictionary<string, ReceiptFreeElement> _group = [];
    readonly List<string> _selection = [];
    bool _items;
    /// <summary>
    /// Rubber-band start point in page pixels. It is non-null only while a band selection is in
    /// progress.
    /// </summary>
    Point? _bandStart;
    Rectangle? _bandRect;
    bool _bandAdd;
    readonly List<UIElement> _guides = [];
    Rectangle? _selectionFrame, _resizeGrip;
    /// <summary>
    /// The caption is pinned to its measured height during a drag so that the text rewritten by
    /// MoveDragTo cannot wrap to a different height, resize the docked scroll area and shift the
    /// page under the pointer.
    /// </summary>
    double _captionHeightBeforeDrag;

    internal ReceiptFreeCanvas()
    {
        AppThemeMode.SetKeepLight(_page, true);
        Name = "ReceiptFreeCanvas";
        Background = new SolidColorBrush(Color.FromRgb(229, 231, 235));
        var bar = new WrapPanel { Margin = new Thickness(8, 8, 8, 0) };
        bar.Children.Add(new TextBlock { Text = T("التكبير", "Zoom"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        _zoom.Items.Add(new ComboBoxItem { Content = T("ملاءمة الصفحة", "Fit page"), Tag = "PAGE" });
        _zoom.Items.Add(new ComboBoxItem { Content = T("ملاءمة العرض", "Fit width"), Tag = "WIDTH" });
        foreach (var percent in new[] { 25, 50, 75, 100, 125, 150, 200 })
            _zoom.Items.Add(new ComboBoxItem { Content = percent + "%", Tag = percent / 100.0 });
        AutomationProperties.SetName(_zoom, T("تكبير صفحة التصميم", "Design page zoom"));
        // Index 0 is "Fit page", so the canvas starts by fitting the whole page.
        _zoom.SelectedIndex = 0; _zoom.SelectionChanged += (_, _) => ApplyZoom(); bar.Children.Add(_zoom);
        bar.Children.Add(_snap); bar.Children.Add(_grid);
        // The grid is part of the page drawing, so toggling it needs a full redraw. Before any
        // design has been shown there is nothing to draw.
        _grid.Click += (_, _) => { if (_design is not null) Draw(); };
        DockPanel.SetDock(bar, Dock.Top); Children.Add(bar);
        _caption.Margin = new Thickness(8, 4, 8, 4);
        _caption.SetResourceReference(TextBlock.FontSizeProperty, "Dashboard.CaptionSize");
        DockPanel.SetDock(_caption, Dock.Top); Children.Add(_caption);

        _surface.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _surface.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(_top, 1); Grid.SetRow(_side, 1); Grid.SetColumn(_page, 1); Grid.SetRow(_page, 1);
        _surface.Children.Add(_top); _surface.Children.Add(_side); _surface.Children.Add(_page);
        _page.Effect = null;
        _surface.LayoutTransform = _scale;
        _scroll.Content = _surface; Children.Add(_scroll);
        // Fit modes depend on the viewport size, so they are recomputed whenever the scroll viewer
        // resizes.
        _scroll.SizeChanged += (_, _) => ApplyZoom();
        _page.PreviewMouseLeftButtonDown += Down; _page.MouseMove += MoveDrag; _page.MouseLeftButtonUp += Up; _page.KeyDown += KeyPressed;
        // Capture can be lost without a mouse-up, for example on focus change. Both gestures are
        // then cancelled without committing. A null end point makes FinishBand keep the selection
        // unchanged.
        _page.LostMouseCapture += (_, e) => { if (e.OriginalSource == _page) { FinishDrag(false); FinishBand(null); } };
        // Ctrl+wheel steps through the zoom list in order, fit modes included, clamped to its
        // ends. For example, one notch up from "Fit width" at index 1 selects 25%.
        _scroll.PreviewMouseWheel += (_, e) => { if (Keyboard.Modifiers != ModifierKeys.Control) return; _zoom.SelectedIndex = Math.Clamp(_zoom.SelectedIndex + (e.Delta > 0 ? 1 : -1), 0, _zoom.Items.Count - 1); e.Handled = true; };
        ApplyZoom();
    }
    internal double Zoom => _scale.ScaleX;
    internal bool Snap { get => _snap.IsChecked == true; set => _snap.IsChecked = value; }
    /// <summary>
    /// Fixed percentages apply directly. Fit modes compute a scale from the viewport and fall back
    /// to 1.0 until the page has a finite width and the viewport has been laid out.
    /// </summary>
    void ApplyZoom()
    {
        var value = _zoom.SelectedItem is ComboBoxItem item ? item.Tag : null;
        var zoom = value is double d ? d : 1.0;
        if (value is string mode && double.IsFinite(_page.Width) && _scroll.ActualWidth > 0 && _scroll.ActualHeight > 0) {
            // Subtracts the surface margin of 16 on each side and a scrollbar's thickness, so the
            // fitted page does not itself trigger a scrollbar.
            var width = Math.Max(1, _scroll.ActualWidth - 32 - SystemParameters.VerticalScrollBarWidth);
            var height = Math.Max(1, _scroll.ActualHeight - 32 - SystemParameters.HorizontalScrollBarHeight);
            // The side ruler is as wide as the top ruler is tall (22), so the same value is added
            // to the page size. With 551 available and a 300-wide page, the zoom is 551 / 322 ≈
            // 1.71, which the clamp below leaves as it is.
            zoom = width / (_page.Width + _top.Height);
            if (mode == "PAGE") zoom = Math.Min(zoom, height / (_page.Height + _top.Height));
            zoom = Math.Clamp(zoom, .1, 2);
        }
        // The tiny tolerance avoids re-assigning an equal scale, which would cause needless
        // re-layout on every redraw.
        if (Math.Abs(_scale.ScaleX - zoom) > 0.001) _scale.ScaleX = _scale.ScaleY = zoom;
    }
    internal void Show(ReceiptDesign design, ReceiptFreeDesign.Data data)
    {
        // If a drag is under way and the incoming design is a different design, or holds a
        // different version of the dragged element, the drag is cancelled because its snapshot no
        // longer matches. Record equality is used for the comparison.
        var id = _drag;
        var before = id is null ? null : design.Free.Elements.FirstOrDefault(x => x.Id == id);
        if (id is not null && (_design?.Id != design.Id || before != _before))
            FinishDrag(false);
        _design = design;
        _data = data;
        // Drops selected ids whose elements no longer exist, for example after a delete.
        _selection.RemoveAll(selected => design.Free.Elements.All(x => x.Id != selected));
        // While a drag or band is active, the redraw is skipped. The stored design is drawn by the
        // Draw that FinishDrag or a later Show performs.
        if (_drag is null && _bandStart is null) Draw();
    }
    /// <summary>
    /// Clears the state quietly, raising no Selected event and doing no redraw.
    /// </summary>
    internal void Reset() { FinishDrag(false); SelectedId = null; }
    internal void Select(string? id)
    {
        FinishDrag(false);
        // Selecting any id, including "ITEMS" or null, cancels a running drag and always reports
        // the new selection.
        SelectedId = id; if (_design is not null) Draw(); Selected?.Invoke(SelectedId);
    }
    internal void SelectMany(IEnumerable<string> ids, bool add = false)
    {
        FinishDrag(false);
        if (!add) _selection.Clear();
        _items = false;
        // Ids already selected, or not present in the current design, are skipped. With no design
        // shown, nothing can be added.
        foreach (var id in ids) if (!_selection.Contains(id) && _design?.Free.Elements.Any(x => x.Id == id) == true) _selection.Add(id);
        if (_design is not null) Draw(); Selected?.Invoke(SelectedId);
    }
    void Toggle(string id)
    {
        _items = false;
        // Removes the id if it was selected, otherwise appends it as the new primary.
        if (!_selection.Remove(id)) _selection.Add(id);
        if (_design is not null) Draw();
        Selected?.Invoke(SelectedId);
    }
    void Draw()
    {
        // Rebuilding would destroy the hosts being moved and the band rectangle, so it is
        // postponed until the gesture ends.
        if (_drag is not null || _bandStart is not null) return;
        var design = _design!;
        var layout = design.Free;
        var data = _data!;
        // Every visual and every lookup into them is recreated, so old frames, grips and guides
        // must not be reused.
        _page.Children.Clear(); _hosts.Clear(); _selectionFrame = _resizeGrip = null;
        _guides.Clear();
        _frames.Clear();
        var (sourceWidth, sourceHeight) = ReceiptFreeDesign.Paper(design);
        var width = sourceWidth; var height = sourceHeight;
        var margin = ReceiptFreeDesign.Margin(design);
        var printable = ReceiptFreeDesign.Printable(design);
        // On A4 the printable area starts at the margin. On thermal paper it is centred, so an 80
        // mm roll with 72 mm printable width starts at 4 mm.
        _originX = design.A4 ? margin : (width - printable) / 2;
        // Thermal headers start 3 mm down unless the layout was derived from a source design,
        // which supplies its own top offset.
        _headerTop = design.A4 ? margin : layout.SourceDesign is null ? 3 : layout.SourceTopMm;
        _itemsTop = _headerTop + layout.HeaderMm;
        var preview = ItemsPreview(design, data, printable);
        preview.Measure(new Size(Dip(printable), double.PositiveInfinity));
        // The items height is taken from the real measured preview, so the footer band sits just
        // below however many rows and wrapped lines it produced. Without a source, 2 mm of padding
        // is added: 1 mm above the preview (itemsY) and 1 mm below.
        _itemsHeight = ReceiptFreeDesign.Mm(preview.DesiredSize.Height) + (data.Source is null ? 2 : 0);
        _footerTop = _itemsTop + _itemsHeight;
        // The page footer is anchored to the bottom of the first A4 page, inside the margin. On
        // thermal paper it is unused.
        _pageFooterTop = design.A4 ? height - margin - layout.PageFooterMm : 0;
        // A real long A4 receipt continues on page 2. The editor therefore
        // extends the design space instead of pretending a fixed page is enough.
        _paperHeight = design.A4 ? Math.Max(height, _footerTop + layout.FooterMm + margin) : _footerTop + Math.Max(layout.FooterMm + 6, 30);
        // For thermal paper with footerTop 60 mm and FooterMm 10, the paper is 60 + max(16, 30) =
        // 90 mm tall. With FooterMm 30 it becomes 60 + 36 = 96 mm.
        _page.Width = Dip(width); _page.Height = Dip(_paperHeight);
        var border = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        if (_grid.IsChecked == true) _page.Children.Add(GridLines(width, _paperHeight));
        // Thermal paper shades the two unprintable side strips: one at x 0 and one right after the
        // printable width, each as wide as the origin offset. A4 instead outlines the printable
        // area of the first page with a dashed box.
        if (!design.A4) foreach (var x in new[] { 0, _originX + printable }) { var m = new Rectangle { Width = Dip(_originX), Height = _page.Height, Fill = new SolidColorBrush(Color.FromArgb(48, 148, 163, 184)), IsHitTestVisible = false }; Put(m, x, 0); }
        else { var box = new Rectangle { Width = Dip(printable), Height = Dip(height - 2 * margin), Stroke = border, StrokeDashArray = [4, 3], StrokeThickness = 0.8, IsHitTestVisible = false }; Put(box, margin, margin); }
        // The red line marks where the first physical page ends, and it appears only when the
        // content pushed the design space past it.
        if (design.A4 && _paperHeight > height)
        {
            var end = new Rectangle { Width = _page.Width, Height = 1.2, Fill = Brushes.IndianRed, IsHitTestVisible = false };
            Put(end, 0, height); Put(Label(T("نهاية الصفحة الأولى — الباقي في صفحة تالية", "End of page 1 — the rest continues on the next page"), Brushes.IndianRed), margin, height + .5);
        }
        Band("HEADER", _headerTop, layout.HeaderMm, Color.FromArgb(22, 29, 78, 137), T("الرأس", "Header"));
        // The preview sits 1 mm below the header when no source is used, matching the padding
        // added to _itemsHeight.
        var itemsY = _itemsTop + (data.Source is null ? 1 : 0);
        Put(preview, _originX, itemsY);
        preview.Tag = "ITEMS"; preview.Cursor = Cursors.Hand;
        // The items preview has no host entry, so its selection frame is drawn here, sized to the
        // preview's measured height.
        if (SelectedId == "ITEMS") Put(Frame(Dip(printable), preview.DesiredSize.Height), _originX, itemsY);
        Band("FOOTER", _footerTop, layout.FooterMm, Color.FromArgb(22, 23, 94, 82), T("التذييل — بعد الأصناف", "Footer — after the items"));
        if (design.A4 && layout.PageFooterMm > 0)
            Band("PAGE_FOOTER", _pageFooterTop, layout.PageFooterMm, Color.FromArgb(24, 180, 83, 9), T("تذييل الصفحة — في أسفل كل صفحة", "Page footer — at the bottom of every page"));
        Rulers(width, _paperHeight);
        _caption.Text = design.A4
            ? T($"A4 {(design.Orientation == "LANDSCAPE" ? "عرضي" : "طولي")} · {width:0} × {height:0} مم", $"A4 {(design.Orientation == "LANDSCAPE" ? "landscape" : "portrait")} · {width:0} × {height:0} mm")
            : T($"حراري {width:0} مم · عرض الطباعة {printable:0} مم", $"Thermal {width:0} mm · printed width {printable:0} mm");
        _caption.ToolTip = T("اسحب العنصر أو زاويته لتغيير موضعه وحجمه. الأسهم: 1 مم، Shift: 5 مم، Ctrl: 0.1 مم. التكبير لا يغيّر مقاس الطباعة.", "Drag an element or its corner to move or resize it. Arrows: 1 mm, Shift: 5 mm, Ctrl: 0.1 mm. Zoom does not change the printed size.");
        ApplyZoom();
    }
    /// <summary>
    /// Draws one section as a tinted strip with a bottom rule, then creates a host for each element
    /// assigned to that band. Elements are positioned in mm relative to the band's top-left, so the
    /// band's origin is stored with each host.
    /// </summary>
    void Band(string band, double top, double height, Color tint, string title)
    {
        var design = _design!;
        var printable = ReceiptFreeDesign.Printable(design);
        // A zero-height band draws nothing and registers none of its elements, so they cannot be
        // clicked, dragged or nudged until the band has height.
        if (height <= 0) return;
        var fill = new Rectangle { Width = Dip(printable), Height = Dip(height), Fill = new SolidColorBrush(tint), IsHitTestVisible = false };
        Put(fill, _originX, top);
        var line = new Rectangle { Width = Dip(printable), Height = .8, Fill = new SolidColorBrush(Color.FromArgb(96, tint.R, tint.G, tint.B)), IsHitTestVisible = false };
        Put(line, _originX, top + height);
        foreach (var element in design.Free.Elements.Where(x => x.Band == band))
        {
            // A placeholder of the right size is used when no visual is produced, so the element
            // still has a clickable area.
            var visual = ReceiptFreeDesign.Visual(element, _data) ?? new Border { Width = Dip(element.Width), Height = Dip(element.Height) };
            // Only the host carries the id in Tag. The inner visual is excluded from hit testing
            // so clicks resolve to the host, and the host's transparent background keeps empty
            // space inside it clickable.
            visual.IsHitTestVisible = false;
            var host = new Border { Width = Dip(element.Width), Height = Dip(element.Height), Background = Brushes.Transparent, Child = visual,
                Tag = element.Id, Cursor = element.Locked ? Cursors.Arrow : Cursors.SizeAll,
                ToolTip = Caption(element) };
            // Hidden elements are very faint. Elements that ReceiptFreeDesign.Shows rejects for
            // the current data are half-faded, so both stay visible and editable.
            if (element.Hidden) host.Opacity = .22;
            else if (!ReceiptFreeDesign.Shows(element, _data)) host.Opacity = .45;
            var origin = new Point(_originX, top);
            Put(host, origin.X + element.X, origin.Y + element.Y);
            _hosts[element.Id] = (host, element, origin, height);
            if (_selection.Contains(element.Id))
            {
                { var frame = Frame(host.Width, host.Height); if (element.Locked) frame.Stroke = Brushes.Gray;
                  // Only the primary selection's frame is remembered as _selectionFrame. _frames
                  // keeps all frames so Place can move them with their elements.
                  if (element.Id == SelectedId) _selectionFrame = frame;
                  _frames[element.Id] = frame; Put(frame, origin.X + element.X, origin.Y + element.Y); }
                // Resize exactly one object. The rectangle is in page coordinates, so it always touches its visible edge.
                if (element.Id == SelectedId && _selection.Count == 1 && !element.Locked)
                {
                    // The "RESIZE:" prefix lets HitId and Down tell a grip press from an element
                    // press and recover the element id.
                    var grip = new Rectangle { Width = 7, Height = 7, Fill = Brushes.DodgerBlue, Tag = "RESIZE:" + element.Id, Cursor = Cursors.SizeNWSE };
                    // The 7-pixel grip is offset by 4 so it is roughly centred on the element's
                    // bottom-right corner.
                    _resizeGrip = grip; Canvas.SetLeft(grip, Dip(origin.X + element.X + element.Width) - 4); Canvas.SetTop(grip, Dip(origin.Y + element.Y + element.Height) - 4);
                    _page.Children.Add(grip);
                }
            }
        }
    }
    /// <summary>
    /// Tooltip and live drag text. Values use at most one decimal, so an X of 12.34 shows as 12.3.
    /// </summary>
    internal static string Caption(ReceiptFreeElement element)
        => $"{ElementName(element)} — X {element.X:0.#} Y {element.Y:0.#} · {element.Width:0.#}×{element.Height:0.#} {T("مم", "mm")}";
    /// <summary>
    /// An explicit name wins. Otherwise a label is derived from the kind, and text elements show at
    /// most their first 24 characters followed by an ellipsis.
    /// </summary>
    internal static string ElementName(ReceiptFreeElement element) => element.Name.Length > 0 ? element.Name : element.Kind switch
    {
        "FIELD" => ReceiptFreeDesign.Field(element.Field)?.Name ?? element.Field,
        "IMAGE" => T("صورة", "Image"),
        "LINE" => T("خط", "Line"),
        "BOX" => T("إطار", "Box"),
        _ => T("نص: ", "Text: ") + (element.Text.Length <= 24 ? element.Text : element.Text[..24] + "…")
    };
    /// <summary>
    /// The frame is 4 pixels larger than its target, and its -2 margin is added by Put and Place,
    /// so it surrounds the target by 2 pixels on every side.
    /// </summary>
    static Rectangle Frame(double width, double height) => new()
    {
        Width = width + 4, Height = height + 4, Stroke = Brushes.DodgerBlue, StrokeThickness = 1.2, StrokeDashArray = [4, 2], IsHitTestVisible = false, Margin = new Thickness(-2)
    };
    static TextBlock Label(string text, Brush color) => new() { Text = text, FontSize = 8, Foreground = color, IsHitTestVisible = false, FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };
    private readonly Dictionary<string, Rectangle> _frames = [];
    private bool _useGuides = true;
    private double _originX, _headerTop, _itemsTop, _itemsHeight, _footerTop, _pageFooterTop, _paperHeight;
    /// <summary>
    /// Converts millimetre page coordinates to pixels. The element's own margin is added because
    /// Canvas ignores margins for positioning.
    /// </summary>
    void Put(FrameworkElement element, double xMm, double yMm)
    {
        Canvas.SetLeft(element, Dip(xMm) + element.Margin.Left); Canvas.SetTop(element, Dip(yMm) + element.Margin.Top);
        _page.Children.Add(element);
    }
    /// <summary>
    /// Builds the grid as one rectangle filled with two tiled layers, a fine 1 mm grid and a
    /// stronger 10 mm grid, instead of creating thousands of line elements.
    /// </summary>
    static Rectangle GridLines(double widthMm, double heightMm)
    {
        // Each tile draws only its top and left edges, so repeating the tile produces a continuous
        // grid.
        static Drawing Lines(double step, Brush brush, double thickness)
        {
            var pen = new Pen(brush, thickness);
            var geometry = new GeometryGroup();
            geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(Dip(step), 0)));
            geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, Dip(step))));
            return new GeometryDrawing(null, pen, geometry);
        }
        static DrawingBrush Tile(double step, Brush brush, double thickness)
            => new(Lines(step, brush, thickness)) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, Dip(step), Dip(step)), ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, Dip(step), Dip(step)), ViewboxUnits = BrushMappingMode.Absolute };
        // Clipping to the page size keeps the tiles from extending past the page.
        var clip = new RectangleGeometry(new Rect(0, 0, Dip(widthMm), Dip(heightMm)));
        var backgrounds = new DrawingGroup();
        backgrounds.Children.Add(new GeometryDrawing(Tile(1, new SolidColorBrush(Color.FromRgb(238, 241, 244)), .4), null, clip)); // small grid
        backgrounds.Children.Add(new GeometryDrawing(Tile(10, new SolidColorBrush(Color.FromRgb(213, 220, 228)), .6), null, clip)); // 1 cm grid
        return new Rectangle { Width = Dip(widthMm), Height = Dip(heightMm), IsHitTestVisible = false, Fill = new DrawingBrush(backgrounds) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top } };
    }
    void Rulers(double widthMm, double heightMm)
    {
        void Tick(Canvas ruler, bool horizontal, int mm)
        {
            // A tick is 10 long at each centimetre, 6 at each half centimetre and 3 at every other
            // millimetre, measured from the ruler's inner edge at 22.
            var length = mm % 10 == 0 ? 10 : mm % 5 == 0 ? 6 : 3;
            var line = horizontal
                ? new Line { X1 = Dip(mm), X2 = Dip(mm), Y1 = 22 - length, Y2 = 22 }
                : new Line { Y1 = Dip(mm), Y2 = Dip(mm), X1 = 22 - length, X2 = 22 };
            line.Stroke = Brushes.Gray; line.StrokeThickness = .6; ruler.Children.Add(line);
            // Only whole centimetres get a number, and zero is skipped so it does not collide with
            // the unit label placed at the corner.
            if (mm % 10 != 0 || mm == 0) return;
            var label = new TextBlock { Text = mm.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 7.5, Foreground = Brushes.DimGray };
            if (horizontal) { Canvas.SetLeft(label, Dip(mm) + 1.5); Canvas.SetTop(label, 1); } else { Canvas.SetTop(label, Dip(mm) + 1); Canvas.SetLeft(label, 1); }
            ruler.Children.Add(label);
        }
        _top.Children.Clear(); _side.Children.Clear(); _top.Width = Dip(widthMm); _side.Height = Dip(heightMm);
        // Ticks are made for whole millimetres only, so a width of 79.5 mm ends its ruler at 79.
        for (var mm = 0; mm <= widthMm; mm++) Tick(_top, true, mm);
        for (var mm = 0; mm <= heightMm; mm++) Tick(_side, false, mm);
        var unit = new TextBlock { Text = T("مم", "mm"), FontSize = 7.5, Foreground = Brushes.DimGray };
        Canvas.SetLeft(unit, 1); Canvas.SetTop(unit, 1); _side.Children.Add(unit);
    }
    /// <summary>
    /// Returns the picture used for the items section. It is a crop of the source items when the
    /// layout reuses them and a source exists, otherwise a small table built from the design's
    /// printed columns.
    /// </summary>
    internal static FrameworkElement ItemsPreview(ReceiptDesign design, ReceiptFreeDesign.Data data, double widthMm)
    {
        if (design.Free.UseSourceItems && data.Source is { } source)
            return source.Crop(source.Items);
        var layout = design.Free;
        var columns = ReceiptFreeDesign.PrintedColumns(layout, data);
        var total = columns.Sum(x => x.WidthMm);
        var grid = new Grid { Width = Dip(widthMm), FlowDirection = data.Language == "en" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, Background = Brushes.White };
        // Column widths are star-sized in proportion to each column's millimetre width, so a
        // 40/15/17 split keeps its ratio at any preview width.
        foreach (var column in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column.WidthMm / total, GridUnitType.Star) });
        var sample = data.Receipt.Lines.Take(4).ToList();
        var separator = new SolidColorBrush(Color.FromRgb(201, 206, 211));
        // The accent string is parsed as a WPF brush. Without an accent, headings use a light grey
        // background.
        var accent = design.Accent.Length > 0 ? (Brush)new BrushConverter().ConvertFromString(design.Accent)! : new SolidColorBrush(Color.FromRgb(240, 242, 244));
        // Row 0 is the heading, and rows 1 to 4 show at most the first four receipt lines.
        for (var row = 0; row <= sample.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var column = 0; column < columns.Count; column++)
            {
                var key = columns[column].Key;
                var heading = row == 0;
                // Column sizes are treated as points and converted to device-independent units, so
                // 9 pt becomes 12.
                var size = ReceiptFreeDesign.ColumnSize(layout, columns[column], heading) * 96d / 72d;
                var text = heading ? ReceiptFreeDesign.Header(key, data.Language)
                    : ReceiptFreeDesign.Cell(key, sample[row - 1], row, data.Options, data.Language, data.KeepUnit);
                var cell = new Border
                {
                    BorderBrush = separator, BorderThickness = new Thickness(0, 0, 0, .75), Background = heading && layout.ItemsHeaderShade ? accent : null,
                    Padding = new Thickness(Dip(.7), Dip(.6), Dip(.7), Dip(.6)),
                    Child = new TextBlock
                    {
                        Text = text, FontFamily = MoneyTypography.Font, FontSize = size, FontWeight = heading ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap, TextAlignment = key == "NAME" ? TextAlignment.Left : TextAlignment.Center,
                        Foreground = heading && layout.ItemsHeaderShade && design.Accent.Length > 0 ? Brushes.White : Brushes.Black
                    }
                };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, column); grid.Children.Add(cell);
            }
        }
        return grid;
    }
    /// <summary>
    /// Walks up from the clicked visual to the first ancestor tagged "ITEMS", a resize grip, or a
    /// drawn element id. For non-visual nodes it uses the logical parent. The walk is limited to 40
    /// steps.
    /// </summary>
    string? HitId(DependencyObject? node)
    {
        for (var guard = 0; node is not null && guard < 40; node = (node as Visual) is null ? (node as FrameworkElement)?.Parent : VisualTreeHelper.GetParent(node), guard++)
            if ((node as FrameworkElement)?.Tag is string id && (id == "ITEMS" || id.StartsWith("RESIZE:", StringComparison.Ordinal) || _hosts.ContainsKey(id))) return id;
        return null;
    }
    void Down(object sender, MouseButtonEventArgs e)
    {
        _page.Focus();
        // Ctrl and Shift both mean additive selection.
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var id = HitId(e.OriginalSource as DependencyObject);
        // A press on empty page starts a rubber-band selection.
        if (id is null) { BeginBand(e.GetPosition(_page), control); e.Handled = true; return; }
        if (id == "ITEMS") { Select("ITEMS"); e.Handled = true; return; }
        _resize = id.StartsWith("RESIZE:", StringComparison.Ordinal);
        var key = _resize ? id["RESIZE:".Length..] : id;
        if (control && !_resize) { Toggle(key); e.Handled = true; return; }
        // Pressing an unselected element selects only it. Pressing a selected element that is not
        // the primary makes it primary by moving it to the end of the list, so the whole selection
        // can then be dragged by it.
        if (!_selection.Contains(key)) Select(key);
        else if (key != SelectedId) { _selection.Remove(key); _selection.Add(key); Draw(); Selected?.Invoke(key); }
        // Locked elements can be selected but not dragged.
        if (!_hosts.TryGetValue(key, out var entry) || entry.Source.Locked) { e.Handled = true; return; }
        BeginDrag(key, e.GetPosition(_page), _resize);
        // Without mouse capture, the button release might never reach the page, so the drag is
        // abandoned at once.
        if (!_page.CaptureMouse()) FinishDrag(false);
        e.Handled = true;
    }
    void BeginBand(Point point, bool add)
    {
        FinishDrag(false);
        // A plain band press clears the existing selection immediately and reports it. An additive
        // band keeps the selection and adds to it later.
        if (!add && (_selection.Count > 0 || _items)) { _selection.Clear(); _items = false; Draw(); Selected?.Invoke(null); }
        _bandStart = point; _bandAdd = add;
        _bandRect = new Rectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, StrokeDashArray = [3, 2], Fill = new SolidColorBrush(Color.FromArgb(34, 30, 144, 255)), IsHitTestVisible = false };
        Canvas.SetLeft(_bandRect, point.X); Canvas.SetTop(_bandRect, point.Y); _page.Children.Add(_bandRect);
        _page.CaptureMouse();
    }
    void FinishBand(Point? end = null)
    {
        if (_bandStart is not { } start) return;
        _bandStart = null;
        if (_bandRect is not null) _page.Children.Remove(_bandRect);
        _bandRect = null;
        if (_page.IsMouseCaptured) _page.ReleaseMouseCapture();
        // Band coordinates are page pixels, as are the host positions it is tested against.
        var area = new Rect(start, end ?? start);
        // A band smaller than 3 pixels in both directions is treated as a click on empty space, so
        // nothing is selected.
        if (area.Width < 3 && area.Height < 3) return;
        SelectMany(_hosts.Where(x => area.IntersectsWith(new Rect(Canvas.GetLeft(x.Value.Host), Canvas.GetTop(x.Value.Host), x.Value.Host.Width, x.Value.Host.Height))).Select(x => x.Key).ToList(), _bandAdd);
    }
    /// <summary>
    /// Same intersection test as a rubber band, but with the area given in millimetres.
    /// </summary>
    internal void SelectArea(double xMm, double yMm, double widthMm, double heightMm, bool add = false)
    {
        var area = new Rect(Dip(xMm), Dip(yMm), Dip(widthMm), Dip(heightMm));
        SelectMany(_hosts.Where(x => area.IntersectsWith(new Rect(Canvas.GetLeft(x.Value.Host), Canvas.GetTop(x.Value.Host), x.Value.Host.Width, x.Value.Host.Height))).Select(x => x.Key).ToList(), add);
    }
    /// <summary>
    /// With snapping on, values round to whole millimetres, otherwise to 0.1 mm, so 12.46 becomes
    /// 12 or 12.5.
    /// </summary>
    double Round(double mm) => Snap ? Math.Round(mm) : Math.Round(mm, 1);
    /// <summary>
    /// Any band name other than header or footer maps to the page footer top.
    /// </summary>
    double BandTop(string band) => band switch { "HEADER" => _headerTop, "FOOTER" => _footerTop, _ => _pageFooterTop };
    /// <summary>
    /// Moves an element by a millimetre delta in page terms and picks the band its vertical centre
    /// lands in. The result is re-expressed relative to that band's top and kept inside it.
    /// </summary>
    ReceiptFreeElement MoveAcross(ReceiptFreeElement before, double dx, double dy)
    {
        var absolute = BandTop(before.Band) + before.Y + dy;
        var middle = absolute + before.Height / 2;
        // The page footer wins only on A4, when it is at least as tall as the element and the
        // centre is at or below its top. A centre inside the items area still counts as header
        // here; FinishDrag settles it when the drag is committed.
        var band = _design!.A4 && ReceiptFreeDesign.BandHeight(_design, "PAGE_FOOTER") >= before.Height && middle >= _pageFooterTop ? "PAGE_FOOTER" : middle >= _footerTop ? "FOOTER" : "HEADER";
        // For the footer, or for a centre over the items area, the limit is raised to the
        // element's bottom. For example, a 5 mm element whose top is 40 mm below the header top
        // gets a limit of 45 mm, so it can follow the pointer across the items area instead of
        // snapping back.
        var limit = ReceiptFreeDesign.BandHeight(_design!, band);
        // The exact pixel leaves the parent and the app places it in the page
        // section it visibly crosses; therefore enlarge that target instead of
        // clamping the element back into a too-small source section.
        if (band == "FOOTER" || (middle >= _itemsTop && middle < _footerTop))
            limit = Math.Max(limit, absolute - BandTop(band) + before.Height);
        var (x, y, w, h) = Bounded(before, Round(before.X + dx), Round(absolute - BandTop(band)), before.Width, before.Height, limit);
        return before with { Band = band, X = x, Y = y, Width = w, Height = h };
    }
    (double X, double Y, double Width, double Height) Bounded(ReceiptFreeElement element, double x, double y, double w, double h, double bandHeight)
    {
        var printable = ReceiptFreeDesign.Printable(_design!);
        // Width is kept between 1 mm and the printable width, height between 0.2 mm and the band
        // height. The position is then clamped so the element stays fully inside. For example,
        // with 72 mm printable, a 20 mm wide element asked for x 60 lands at 52.
        w = Math.Clamp(w, 1, printable); h = Math.Clamp(h, .2, Math.Max(.2, bandHeight));
        return (Math.Clamp(x, 0, Math.Max(0, printable - w)), Math.Clamp(y, 0, Math.Max(0, bandHeight - h)), w, h);
    }
    void MoveDrag(object sender, MouseEventArgs e)
    {
        if (_bandStart is { } band)
        {
            // If the button was released where the page did not see it, the band ends without
            // selecting anything.
            if (e.LeftButton != MouseButtonState.Pressed) { FinishBand(); return; }
            var current = e.GetPosition(_page);
            var area = new Rect(band, current);
            Canvas.SetLeft(_bandRect!, area.X); Canvas.SetTop(_bandRect!, area.Y);
            _bandRect!.Width = area.Width; _bandRect.Height = area.Height;
            e.Handled = true;
            return;
        }
        if (_drag is null) return;
        // A drag that finds the button already up is cancelled, not committed.
        if (e.LeftButton != MouseButtonState.Pressed) { FinishDrag(false); return; }
        var viewport = e.GetPosition(_scroll);
        // Within 35 pixels of the viewport's top or bottom edge, each move scrolls 18 pixels so
        // long receipts can be dragged past the visible area.
        if (viewport.Y > _scroll.ActualHeight - 35) _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + 18);
        else if (viewport.Y < 35) _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - 18);
        MoveDragTo(e.GetPosition(_page)); e.Handled = true;
    }
    void BeginDrag(string id, Point point, bool resize)
    {
        if (!_hosts.TryGetValue(id, out var entry) || entry.Source.Locked) return;
        _drag = id; _before = entry.Source; _start = point; _resize = resize; _changed = false;
        // A resize affects only the grabbed element. A move takes every unlocked selected element.
        // The grabbed element is then always added, even when it is not in the selection.
        _group = resize ? new() { [id] = entry.Source } : _selection.Where(x => _hosts.TryGetValue(x, out var item) && !item.Source.Locked).ToDictionary(x => x, x => _hosts[x].Source);
        _group[id] = entry.Source;
        // The previous Height value, usually unset, is saved so FinishDrag can restore automatic
        // sizing.
        _captionHeightBeforeDrag = _caption.Height;
        if (_caption.ActualHeight > 0) _caption.Height = _caption.ActualHeight;
    }
    void MoveDragTo(Point point)
    {
        if (_drag is null || _before is null || !_hosts.TryGetValue(_drag, out var entry)) return;
        // The delta is measured in page pixels from the press point and converted to mm once,
        // always against the snapshots. Repeated moves therefore never compound rounding.
        var dx = ReceiptFreeDesign.Mm(point.X - _start.X);
        var dy = ReceiptFreeDesign.Mm(point.Y - _start.Y);
        // Without real movement, the snapshot geometry is used as is, so a simple click never
        // rounds, clamps or re-bands an element.
        var unmoved = Math.Abs(dx) < 0.00001 && Math.Abs(dy) < 0.00001;
        ClearGuides();
        if (_resize)
        {
            // Resizing changes only width and height from the bottom-right corner, clamped against
            // the band height the host currently records.
            var (x, y, width, height) = unmoved ? (_before.X, _before.Y, _before.Width, _before.Height) : Bounded(_before, _before.X, _before.Y, Round(_before.Width + dx), Round(_before.Height + dy), entry.Band);
            Place(_drag, _before with { X = x, Y = y, Width = width, Height = height });
        }
        else
        {
            var element = unmoved ? _before : MoveAcross(_before, dx, dy);
            // The snap target uses the new band's origin and a height that grows to include the
            // element's bottom, so guides can also appear in an enlarged band.
            var target = entry with { Origin = new Point(_originX, BandTop(element.Band)), Band = Math.Max(ReceiptFreeDesign.BandHeight(_design!, element.Band), element.Y + element.Height) };
            var middle = BandTop(element.Band) + element.Y + element.Height / 2;
            // Alignment guides are offered only while the centre is inside a header or footer
            // area, not while it crosses the items preview.
            if (!unmoved && _useGuides && (middle < _itemsTop || middle >= _footerTop)) {
                var snapped = Guides(target, element.X, element.Y);
                element = element with { X = snapped.X, Y = snapped.Y };
            }
            // The group delta comes from the primary element's final snapped page position. For
            // example, a primary snapped 0.6 mm right moves every other member 0.6 mm right, each
            // re-banded on its own by MoveAcross.
            var tx = element.X - _before.X; var ty = BandTop(element.Band) + element.Y - BandTop(_before.Band) - _before.Y;
            foreach (var (id, before) in _group)
                Place(id, id == _drag ? element : MoveAcross(before, tx, ty));
        }
        // Any difference in band or geometry from the start snapshots counts as a change, which
        // decides whether FinishDrag reports anything.
        _changed = _group.Any(x => { var current = _hosts[x.Key].Source; return current.Band != x.Value.Band || current.X != x.Value.X || current.Y != x.Value.Y || current.Width != x.Value.Width || current.Height != x.Value.Height; });
        _caption.Text = Caption(_hosts[_drag].Source);
    }
    void Place(string id, ReceiptFreeElement element)
    {
        var entry = _hosts[id];
        // The stored origin and band height follow the element's new band so later snapping and
        // clamping use it.
        entry = entry with { Origin = new Point(_originX, BandTop(element.Band)), Band = ReceiptFreeDesign.BandHeight(_design!, element.Band) };
        var x = Dip(entry.Origin.X + element.X); var y = Dip(entry.Origin.Y + element.Y);
        Canvas.SetLeft(entry.Host, x); Canvas.SetTop(entry.Host, y);
        entry.Host.Width = Dip(element.Width); entry.Host.Height = Dip(element.Height);
        // The inner visual is resized too, because it was created with a fixed size.
        if (entry.Host.Child is FrameworkElement child) { child.Width = entry.Host.Width; child.Height = entry.Host.Height; }
        if (_frames.TryGetValue(id, out var frame))
        { frame.Width = entry.Host.Width + 4; frame.Height = entry.Host.Height + 4; Canvas.SetLeft(frame, x + frame.Margin.Left); Canvas.SetTop(frame, y + frame.Margin.Top); }
        // The grip follows only the primary element, which is the one that has a grip.
        if (id == SelectedId && _resizeGrip is not null) { Canvas.SetLeft(_resizeGrip, x + entry.Host.Width - 4); Canvas.SetTop(_resizeGrip, y + entry.Host.Height - 4); }
        _hosts[id] = entry with { Source = element };
    }
    (double X, double Y) Guides(
        (Border Host, ReceiptFreeElement Source, Point Origin, double Band) entry, double x, double y)
    {
        // Snaps a proposed band-relative position to nearby edges and centres of other elements
        // and of the band, and draws an orange guide for each axis that snapped. The start-of-drag
        // size is used for the element's own edges.
        var printable = ReceiptFreeDesign.Printable(_design!);
        var width = _before!.Width; var height = _before.Height;
        // A fixed 6 px on-screen distance, rather than a fixed 1 mm page offset,
        // so the snap reach feels the same at every zoom level.
        var reach = Math.Clamp(ReceiptFreeDesign.Mm(6 / Math.Max(0.1, Zoom)), .5, 3);
        // Only elements in the same band that are not moving with the drag serve as references, so
        // group members never snap to each other.
        var others = _hosts.Values.Where(o => !_group.ContainsKey(o.Source.Id) && o.Origin == entry.Origin).Select(o => o.Source).ToList();
        // Candidate vertical lines are the left, centre and right of each reference, plus the
        // printable area's left edge, centre and right edge. Rows use the band height the same
        // way.
        var columns = others.SelectMany(o => new[] { o.X, o.X + o.Width / 2, o.X + o.Width }).Concat([0, printable / 2, printable]).ToList();
        var rows = others.SelectMany(o => new[] { o.Y, o.Y + o.Height / 2, o.Y + o.Height }).Concat([0, entry.Band / 2, entry.Band]).ToList();
        // Tests the element's start, centre and end against every line and keeps the smallest
        // distance within reach. For example, x 10.4 with width 20 and a line at 31 gives an end
        // at 30.4, a delta of 0.6 and a new x of 11.0.
        static (double Delta, double Line)? Nearest(IEnumerable<double> lines, double start, double size, double reach)
        {
            (double Delta, double Line)? best = null;
            foreach (var line in lines)
                foreach (var edge in new[] { start, start + size / 2, start + size })
                    if (Math.Abs(line - edge) <= reach && (best is null || Math.Abs(line - edge) < Math.Abs(best.Value.Delta)))
                        best = (line - edge, line);
            return best;
        }
        if (Nearest(columns, x, width, reach) is { } h)
        {
            // The snapped position is clamped to the printable width and rounded to 0.1 mm.
            x = Math.Round(Math.Clamp(x + h.Delta, 0, Math.Max(0, printable - width)), 1);
            var guide = new Rectangle { Width = 1, Height = Dip(entry.Band), Fill = Brushes.OrangeRed, IsHitTestVisible = false };
            AddGuide(guide, entry.Origin.X + h.Line, entry.Origin.Y);
        }
        if (Nearest(rows, y, height, reach) is { } v)
        {
            y = Math.Round(Math.Clamp(y + v.Delta, 0, Math.Max(0, entry.Band - height)), 1);
            var guide = new Rectangle { Width = Dip(printable), Height = 1, Fill = Brushes.OrangeRed, IsHitTestVisible = false };
            AddGuide(guide, entry.Origin.X, entry.Origin.Y + v.Line);
        }
        return (x, y);
    }
    /// <summary>
    /// Guides are tracked separately so ClearGuides can remove them on the next move without a full
    /// redraw.
    /// </summary>
    void AddGuide(Rectangle line, double xMm, double yMm)
    {
        Canvas.SetLeft(line, Dip(xMm)); Canvas.SetTop(line, Dip(yMm));
        _page.Children.Add(line); _guides.Add(line);
    }
    void ClearGuides()
    {
        foreach (var line in _guides) _page.Children.Remove(line);
        _guides.Clear();
    }
    /// <summary>
    /// A mouse-up ends whichever gesture is active: it applies the band selection, or applies the
    /// final drag position and commits it.
    /// </summary>
    void Up(object sender, MouseButtonEventArgs e)
    {
        if (_bandStart is not null)
        {
            FinishBand(e.GetPosition(_page));
            e.Handled = true;
            return;
        }
        if (_drag is null) return;
        MoveDragTo(e.GetPosition(_page)); FinishDrag(true); e.Handled = true;
    }
    /// <summary>
    /// Ends a drag. A commit may re-band elements left over the items area and reports the change.
    /// A cancel or an unchanged drag redraws from the stored design, which restores the original
    /// positions.
    /// </summary>
    void FinishDrag(bool commit)
    {
        if (_drag is null) return;
        // Resizes never change band, so this step is only for moves.
        if (commit && !_resize)
        {
            // A center crossing the source boundary chooses the other real section.
            foreach (var id in _group.Keys.Where(_hosts.ContainsKey).ToArray())
            {
                var entry = _hosts[id]; var element = entry.Source;
                var pageMiddle = BandTop(element.Band) + element.Y + element.Height / 2;
                if (pageMiddle < _itemsTop || pageMiddle >= _footerTop) continue;
                // The nearer side of the items area decides. With items from 30 to 50 mm, a centre
                // at 42 mm is in the lower half, so the element goes to the top of the footer. A
                // centre at 38 mm puts it at the bottom of the header.
                var footer = pageMiddle >= (_itemsTop + _footerTop) / 2;
                Place(id, element with { Band = footer ? "FOOTER" : "HEADER",
                    Y = footer ? 0 : Math.Max(0, ReceiptFreeDesign.BandHeight(_design!, "HEADER") - element.Height) });
            }
        }
        // State is captured before clearing because the Changed handler may call back into Show,
        // which must find no drag active.
        var changed = _changed; var moved = _group;
        _drag = null; _before = null; _changed = false; _group = [];
        _caption.Height = _captionHeightBeforeDrag;
        if (_page.IsMouseCaptured) _page.ReleaseMouseCapture();
        // After a committed change the hosts stay where Place left them, and no redraw happens
        // here. The event carries the final values, including any re-banding done above.
        if (commit && changed) Changed?.Invoke(moved.Keys.Where(_hosts.ContainsKey).Select(x => _hosts[x].Source)
            .Select(x => (x.Id, x.X, x.Y, x.Width, x.Height, x.Band)).ToList());
        else if (_design is not null) Draw();
    }
    void KeyPressed(object sender, KeyEventArgs e)
    {
        // During a gesture every key is swallowed so arrows cannot nudge the elements being
        // dragged. Escape cancels the drag or band without committing.
        if (_drag is not null || _bandStart is not null) { if (e.Key == Key.Escape) { FinishDrag(false); FinishBand(); } e.Handled = true; return; }
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Selects every drawn element. The items preview is not included.
        if (control && e.Key == Key.A) { SelectMany(_hosts.Keys.ToList()); e.Handled = true; return; }
        if (control && (e.Key is Key.C or Key.V or Key.D)) { Command?.Invoke(e.Key == Key.C ? "COPY" : e.Key == Key.V ? "PASTE" : "DUPLICATE"); e.Handled = true; return; }
        if (_selection.Count == 0) return;
        // Each selected id is reported separately. The list is copied first because handlers may
        // change the selection.
        if (e.Key == Key.Delete) { foreach (var id in _selection.ToList()) DeleteRequested?.Invoke(id); e.Handled = true; return; }
        // Shift gives 5 mm and takes precedence over Ctrl, which gives 0.1 mm. Otherwise the step
        // is 1 mm.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : control ? .1 : 1;
        var (dx, dy) = e.Key switch { Key.Left => (-step, 0.0), Key.Right => (step, 0.0), Key.Up => (0.0, -step), Key.Down => (0.0, step), _ => (0.0, 0.0) };
        if (dx == 0 && dy == 0) return;
        NudgeSelection(dx, dy);
        e.Handled = true;
    }
    /// <summary>
    /// Moves one element within its own band and never changes its band. If clamping leaves it
    /// where it was, no event is raised.
    /// </summary>
    internal void Nudge(string id, double dx, double dy)
    {
        if (!_hosts.TryGetValue(id, out var entry) || entry.Source.Locked) return;
        var element = entry.Source;
        var (x, y, w, h) = Bounded(element, Math.Round(element.X + dx, 1), Math.Round(element.Y + dy, 1), element.Width, element.Height, entry.Band);
        // An element already at an edge yields the same position after clamping, so nothing is
        // reported.
        if (x == element.X && y == element.Y) return;
        Changed?.Invoke([(id, x, y, w, h, element.Band)]);
    }
    /// <summary>
    /// Applies the same nudge to every unlocked selected element and reports all that moved in a
    /// single Changed event.
    /// </summary>
    internal void NudgeSelection(double dx, double dy)
    {
        var moved = new List<(string Id, double X, double Y, double Width, double Height, string Band)>();
        foreach (var id in _selection)
        {
            if (!_hosts.TryGetValue(id, out var entry) || entry.Source.Locked) continue;
            var element = entry.Source;
            var (x, y, w, h) = Bounded(element, Math.Round(element.X + dx, 1), Math.Round(element.Y + dy, 1), element.Width, element.Height, entry.Band);
            if (x != element.X || y != element.Y) moved.Add((id, x, y, w, h, element.Band));
        }
        if (moved.Count > 0) Changed?.Invoke(moved);
    }
    /// <summary>
    /// Number of alignment guides currently drawn.
    /// </summary>
    internal int GuideCount => _guides.Count;
    /// <summary>Deterministic input-free run of the real drag state machine.</summary>
    internal void DragBy(string id, double dxMm, double dyMm, bool resize = false, bool guides = false)
    {
        // Guides are off unless requested and are always switched back on, even if the drag
        // throws.
        _useGuides = guides;
        // The drag starts at page point (0,0), so moving to the mm offset converted to pixels
        // yields exactly the requested delta before rounding.
        try { BeginDrag(id, default, resize); MoveDragTo(new Point(Dip(dxMm), Dip(dyMm))); FinishDrag(true); }
        finally { _useGuides = true; }
    }
    internal void DragStep(string id, double dxMm, double dyMm)
    {
        // Only the first call starts a drag. Each later call moves to an offset from that same
        // start, so offsets are cumulative totals, not increments.
        if (_drag is null) BeginDrag(id, default, false);
        MoveDragTo(new Point(Dip(dxMm), Dip(dyMm)));
    }
    /// <summary>
    /// Commits the drag begun by DragStep, if any.
    /// </summary>
    internal void EndDrag() => FinishDrag(true);
    /// <summary>
    /// Raises a command as if it came from a keyboard shortcut.
    /// </summary>
    internal void Run(string command) => Command?.Invoke(command);
}
