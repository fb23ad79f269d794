/*
 * Builds a slide-in overlay inside a window's root Grid: a dimming scrim plus a right-aligned
 * panel with a header, a strip of figures, a body and an action bar. Show reuses the drawer cached
 * in the window's resources or constructs one. Constructing one wraps non-Grid window content in a
 * Grid, adds the layer across all cells, and wires the Escape, scrim-click, resize and
 * window-closed handlers. Each Show starts a new cancellation source, and Close or window teardown
 * cancels it, so ContentToken and ReadAsync tie background reads to the content on display.
 * ReadAsync runs reads on the thread pool one at a time, each in its own service scope.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Right detail drawer: a lazily created host inside a window's single root
/// Grid, cached per window in its resources. The caller configures it and
/// calls Show.
/// </summary>
internal sealed class DetailDrawer
{
    /// <summary>
    /// Key for storing the drawer in the owner's Resources; Current and the constructor share it,
    /// giving at most one drawer per window.
    /// </summary>
    private const string HostName = "DetailDrawerHost";

    private readonly Window _owner;
    private readonly Grid _layer;
    private readonly Border _panel;
    private readonly TextBlock _title = new()
    {
        FontSize = 18,
        FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock _subtitle = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x67, 0x64)),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0),
    };
    private readonly WrapPanel _summary = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly ContentControl _body = new() { Focusable = false };
    private readonly WrapPanel _actions = new() { Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// One-slot gate shared by every ReadAsync call on this drawer, across successive contents, so
    /// only one read delegate runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    /// <summary>
    /// Element that had keyboard focus before the drawer opened; Close refocuses it.
    /// </summary>
    private IInputElement _returnFocus;
    /// <summary>
    /// Replaced by each Show and nulled by CancelContent; while null, ContentToken is already
    /// cancelled.
    /// </summary>
    private CancellationTokenSource _contentLifetime;

    /// <summary>Cancelled on close or window teardown.</summary>
    internal CancellationToken ContentToken =>
        _contentLifetime?.Token ?? new CancellationToken(canceled: true);

    /// <summary>The drawer already attached to <paramref name="owner"/>, if any.</summary>
    internal static DetailDrawer Current(Window owner) =>
        owner.Resources[HostName] as DetailDrawer;

    /// <summary>
    /// Creates the host on first use, resets it (including any figures or body
    /// left from a previous content), and opens it.
    /// </summary>
    internal static DetailDrawer Show(Window owner, string title, string? subtitle = null)
    {
        var drawer = Current(owner) ?? new DetailDrawer(owner);
        // Cancelling before replacing the source stops reads started for the previous content, so
        // their results never reach the new content.
        drawer.CancelContent();
        drawer._contentLifetime = new();
        drawer._title.Text = title;
        drawer._subtitle.Text = subtitle ?? "";
        // A whitespace-only subtitle is kept as text but hidden.
        drawer._subtitle.Visibility = string.IsNullOrWhiteSpace(subtitle)
            ? Visibility.Collapsed : Visibility.Visible;
        drawer._summary.Children.Clear();
        drawer._actions.Children.Clear();
        drawer._body.Content = null;
        // Open records the return focus only when the layer was hidden, so a second Show on an
        // open drawer keeps the first focus target.
        drawer.Open();
        return drawer;
    }

    private DetailDrawer(Window owner)
    {
        _owner = owner;
        var host = HostGrid(owner);
        var scrim = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0x10, 0x18, 0x20)),
        };
        // The scrim fills the layer behind the panel, so only clicks outside the panel close it;
        // marking the event handled stops it reaching the window content below.
        scrim.MouseLeftButtonDown += (_, e) =>
        {
            Close();
            e.Handled = true;
        };
        var close = new Button
        {
            Name = "DetailDrawerClose",
            ToolTip = UiLanguage.T("إغلاق (Esc)", "Close (Esc)"),
            Width = 34,
            Height = 34,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = new VisualIcon { Kind = "close", Width = 16, Height = 16 },
        };
        // The button shows only an icon, so screen readers get their name from here.
        AutomationProperties.SetName(close, UiLanguage.T("إغلاق", "Close"));
        close.Click += (_, _) => Close();
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new StackPanel { Children = { _title, _subtitle } });
        var top = new StackPanel { Children = { header, _summary } };
        // With LastChildFill, _body must be added last so it fills the space between the top block
        // and the bottom action bar.
        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(top, Dock.Top);
        content.Children.Add(top);
        DockPanel.SetDock(_actions, Dock.Bottom);
        content.Children.Add(_actions);
        _body.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(_body);
        _panel = new Border
        {
            Name = "DetailDrawerPanel",
            Background = Brushes.White,
            Padding = new Thickness(18, 16, 18, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD9, 0xDE, 0xD8)),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = content,
        };
        _layer = new Grid
        {
            Name = "DetailDrawerLayer",
            Visibility = Visibility.Collapsed,
            Children = { scrim, _panel },
        };
        // A Grid without definitions reports a count of 0, so Math.Max keeps the span at 1;
        // otherwise the layer covers every row and column.
        Grid.SetRowSpan(_layer, Math.Max(1, host.RowDefinitions.Count));
        Grid.SetColumnSpan(_layer, Math.Max(1, host.ColumnDefinitions.Count));
        // Z-index 900 draws the layer above host children with a lower index.
        Panel.SetZIndex(_layer, 900);
        host.Children.Add(_layer);
        // PreviewKeyDown tunnels, so Escape is caught before focused controls inside the layer see
        // it; it fires only while focus is inside the layer.
        _layer.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        owner.SizeChanged += (_, _) => Fit();
        // Window teardown cancels any in-flight reads; these handlers live as long as the window.
        owner.Closed += (_, _) => CancelContent();
        owner.Resources[HostName] = this;
    }

    /// <summary>
    /// The window's single root Grid for overlays. Converts a non-Grid content
    /// root in place by wrapping it in a Grid.
    /// </summary>
    internal static Grid HostGrid(Window owner)
    {
        if (owner.Content is Grid grid) return grid;
        // Content must be a UIElement, or this cast throws.
        var existing = (UIElement)owner.Content;
        // An element can have only one logical parent, so it is detached from the window before
        // the wrapper adopts it.
        owner.Content = null;
        var wrapper = new Grid { Name = "DetailDrawerRoot" };
        wrapper.Children.Add(existing);
        owner.Content = wrapper;
        return wrapper;
    }

    internal bool IsOpen => _layer.Visibility == Visibility.Visible;
    internal Window Owner => _owner;

    private void Fit()
    {
        // Width is 52% of the window, but at least 560 and at most 760, and never more than the
        // window width minus 24. Width 1000 gives min(560, 760) = 560. Width 1600 gives min(832,
        // 760) = 760. Width 500 gives min(560, 476) = 476. Width 10 gives -14, clamped to 0.
        _panel.Width = Math.Max(0, Math.Min(
            Math.Max(_owner.ActualWidth * 0.52, 560),
            Math.Min(760, _owner.ActualWidth - 24)));
    }

    private void Open()
    {
        if (!IsOpen) _returnFocus = Keyboard.FocusedElement;
        Fit();
        _layer.Visibility = Visibility.Visible;
        // Deferred to Input priority so the layer is visible and laid out before focus moves to
        // the body's first focusable element; skipped if focus is already inside the body.
        _panel.Dispatcher.BeginInvoke(() =>
        {
            if (_body.Content is UIElement element && !element.IsKeyboardFocusWithin)
            {
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void Close()
    {
        // Calling Close again while already closed does nothing.
        if (!IsOpen) return;
        CancelContent();
        _layer.Visibility = Visibility.Collapsed;
        _body.Content = null;
        _summary.Children.Clear();
        _actions.Children.Clear();
        // Focus goes back only if the earlier element is still visible.
        if (_returnFocus is UIElement element && element.IsVisible) element.Focus();
        _returnFocus = null;
    }

    private void CancelContent()
    {
        // Tokens already handed out stay cancelled after Dispose.
        _contentLifetime?.Cancel();
        _contentLifetime?.Dispose();
        _contentLifetime = null;
    }

    /// <summary>
    /// Reads under the concurrency gate in a fresh scope, with the provider
    /// captured before the detached task starts.
    /// </summary>
    internal Task<T> ReadAsync<T>(
        Func<IServiceProvider, CancellationToken, Task<T>> read,
        CancellationToken cancellationToken = default)
    {
        // Token and provider are read on the calling thread before Task.Run. A later Show or Close
        // cannot change which content this read belongs to. A read started while closed fails with
        // OperationCanceledException.
        var lifetime = ContentToken;
        var provider = AppServices.Provider;
        return Task.Run(async () =>
        {
            // Either closing the content or the caller's token cancels the read.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime, cancellationToken);
            var token = linked.Token;
            // The wait is outside the try, so a read cancelled while queued gives up without
            // releasing a slot it never took.
            await _readGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                using var scope = provider.CreateScope();
                var value = await read(scope.ServiceProvider, token).ConfigureAwait(false);
                // A result that arrives after cancellation is discarded as an
                // OperationCanceledException even if the delegate ignored the token.
                token.ThrowIfCancellationRequested();
                return value;
            }
            finally
            {
                _readGate.Release();
            }
        });
    }

    /// <summary>
    /// Unlike Show, this does not move focus into the new content.
    /// </summary>
    internal void SetBody(UIElement content) => _body.Content = content;

    internal void SetTitle(string text) => _title.Text = text;

    internal void SetSubtitle(string text)
    {
        _subtitle.Text = text ?? "";
        _subtitle.Visibility = string.IsNullOrWhiteSpace(text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void ClearFigures() => _summary.Children.Clear();

    /// <summary>Adds a labelled figure; the returned value can be updated later.</summary>
    internal TextBlock AddFigure(string label, string value, Brush valueBrush = null)
    {
        // Forcing left-to-right keeps digits and signs in order inside a right-to-left window;
        // FindResource throws if PrimaryBrush is not found.
        var valueText = new TextBlock
        {
            Text = value,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = valueBrush ?? (Brush)_owner.FindResource("PrimaryBrush"),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var figure = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xF4)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 8, 6),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x67, 0x64)),
                    },
                    valueText,
                },
            },
        };
        // Figures accumulate until ClearFigures, Show or Close removes them.
        _summary.Children.Add(figure);
        return valueText;
    }

    internal Button AddAction(string text, string icon, Action onClick, bool primary = false)
    {
        var action = new Button
        {
            Content = text,
            MinWidth = 0,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 8, 0),
        };
        UiStyle.SetIcon(action, icon);
        if (primary)
        {
            action.Background = (Brush)_owner.FindResource("PrimaryBrush");
            action.Foreground = Brushes.White;
        }
        // The callback runs on the UI thread, and the drawer stays open unless it calls Close.
        action.Click += (_, _) => onClick();
        _actions.Children.Add(action);
        return action;
    }
}
