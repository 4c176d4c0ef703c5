/*
 * Shows a modal panel inside the current window rather than as a separate top-level dialog.
 * ShowAsync builds a dimmed overlay holding a bordered surface with a title, scrollable content
 * and up to three buttons, adds it to the window's root panel, and disables the controls beneath
 * it. It then awaits a task that only Finish completes. The buttons, Escape, Enter and Hide all
 * end in Finish, which marks the dialog closing, raises Closing and completes the task through the
 * overlay's dispatcher. The finally block in ShowAsync then removes the overlay, re-enables the
 * underlay, detaches caller content and restores focus, leaving the instance ready to show again.
 */
using System.Collections;
using Kiln.App.Pages;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Kiln.App;

/// <summary>
/// An in-window modal surface with ContentDialog's async result shape. WinUI's ContentDialog blocks
/// focus and clicks for the whole app; this keeps exactly the window above it active.
/// </summary>
public sealed class KilnDialog
{
    public XamlRoot? XamlRoot { get; set; }
    public object? Title { get; set; }
    public object? Content { get; set; }
    private string _primaryText = "";
    /// <summary>
    /// While the dialog is shown, the setter also updates the live button; outside ShowAsync the
    /// button fields are null and only the stored value changes. A button whose text was empty at
    /// show time is never created, so setting text while open adds no button.
    /// </summary>
    public string PrimaryButtonText
    {
        get => _primaryText;
        set { _primaryText = value; if (_primaryButton is not null) _primaryButton.Content = value; }
    }
    private string _secondaryText = "";
    public string SecondaryButtonText
    {
        get => _secondaryText;
        set { _secondaryText = value; if (_secondaryButton is not null) _secondaryButton.Content = value; }
    }
    private string _closeText = "";
    public string CloseButtonText
    {
        get => _closeText;
        set { _closeText = value; if (_closeButton is not null) _closeButton.Content = value; }
    }
    /// <summary>
    /// Only consulted by the Enter key handler, and only the Primary value has an effect.
    /// </summary>
    public ContentDialogButton DefaultButton { get; set; }
    private bool _primaryEnabled = true;
    public bool IsPrimaryButtonEnabled
    {
        get => _primaryEnabled;
        set { _primaryEnabled = value; if (_primaryButton is not null) _primaryButton.IsEnabled = value; }
    }
    private bool _secondaryEnabled = true;
    public bool IsSecondaryButtonEnabled
    {
        get => _secondaryEnabled;
        set { _secondaryEnabled = value; if (_secondaryButton is not null) _secondaryButton.IsEnabled = value; }
    }
    public double PreferredWidth { get; set; }
    public UIElement? LeadingContent { get; set; }
    public bool SheetLayout { get; set; }
    public Control? InitialFocus { get; set; }

    /// <summary>
    /// Shared across instances: true while any ShowAsync is between its increment and the matching
    /// decrement in finally.
    /// </summary>
    public static bool IsOpen => _openCount > 0;
    private static int _openCount;
    public event Action? Closing;

    /// <summary>
    /// These fields are set only while ShowAsync is running and are cleared in its finally block.
    /// </summary>
    private Grid? _overlay;
    private TaskCompletionSource<ContentDialogResult>? _completion;
    private FrameworkElement? _previousFocus;
    private Border? _bodyHost;
    private Button? _primaryButton;
    private Button? _secondaryButton;
    private Button? _closeButton;
    private bool _closing;
    private ContentDialogResult _result;

    public async Task<ContentDialogResult> ShowAsync()
    {
        // A non-null completion source marks this instance as currently shown.
        if (_completion is not null)
            throw new InvalidOperationException("This dialog is already open.");
        var root = XamlRoot ?? App.MainAppWindow?.Content.XamlRoot
            ?? throw new InvalidOperationException("No active window.");
        // Prefers the main window's content when it belongs to the same root, otherwise the root's
        // own content; either way it must be a Panel so the overlay can be added as a child.
        var host = (App.MainAppWindow?.Content as Panel)?.XamlRoot == root
                 ? (App.MainAppWindow!.Content as Panel)!
                 : root.Content as Panel
                 ?? throw new InvalidOperationException("The dialog needs a panel at the window root.");
        // Continuations run asynchronously so the caller's code after the await does not run
        // inside the TrySetResult call made by Finish or its dispatcher callback.
        _completion = new TaskCompletionSource<ContentDialogResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _closing = false;
        _result = ContentDialogResult.None;
        // Remembered so the finally block can hand focus back when the dialog closes.
        _previousFocus = FocusManager.GetFocusedElement(root) as FrameworkElement;

        var overlay = new Grid()
        {
            Name = "KilnModalOverlay",
            Width = root.Size.Width,
            Height = root.Size.Height,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(82, 0, 0, 0)),
        };
        // Spanning every row and column makes the overlay cover the whole host grid; Math.Max
        // keeps the span at 1 when the grid has no definitions and reports 0.
        Grid.SetColumnSpan(overlay, Math.Max(1, (host as Grid)?.ColumnDefinitions.Count ?? 1));
        Grid.SetRowSpan(overlay, Math.Max(1, (host as Grid)?.RowDefinitions.Count ?? 1));
        // A very high z-index draws the overlay above the host's other children.
        Canvas.SetZIndex(overlay, 10000);

        // An explicit PreferredWidth wins; otherwise plain string content gets 440 and any other
        // content gets 560.
        var width = PreferredWidth > 0 ? PreferredWidth
              : Content is string ? 440 : 560;
        // The surface stays 32 px clear of each window edge, but never narrower than 280: a 400 px
        // window gives min(560, 336) = 336.
        var surface = new Grid
        {
            Name = "KilnDialogSurface",
            Width = Math.Min(width, Math.Max(280, root.Size.Width - 64)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Added first so it draws behind the panel border added later; the 6,6 translation offsets
        // it into a drop shadow.
        surface.Children.Add(new Border
        {
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(90, 0, 0, 0)),
            Translation = new System.Numerics.Vector3(6, 6, 0),
        });
        var stack = new StackPanel { Spacing = 0 };

        var titleLabel = Ui.Text(Title?.ToString(), 13, FontWeights.SemiBold);
        titleLabel.Foreground = new SolidColorBrush(Colors.White);
        titleLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        titleLabel.MaxLines = 1;
        var titleBar = new Border
        {
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 30, 30, 29)),
            MinHeight = 30,
            Padding = new Thickness(12, 6, 12, 6),
            Child = titleLabel,
        };
        // The normal layout uses a single-line dark title bar; the sheet layout instead puts a
        // larger bold heading inside the body, and only when the title is non-empty.
        if (!SheetLayout) stack.Children.Add(titleBar);
        // Content that isn't a UIElement is shown as the text of its ToString.
        UIElement content = Content as UIElement
                         ?? Ui.Text(Content?.ToString(), 13);
        _bodyHost = new Border { Child = content };
        // The body scrolls once it exceeds the window height minus 220, with a floor of 120: a 700
        // px window allows 480. Horizontal scrolling is off, so content is laid out to the surface
        // width.
        var scroll = new ScrollViewer
        {
            Content = _bodyHost,
            MaxHeight = Math.Max(120, root.Size.Height - 220),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var body = Ui.Col();
        body.Spacing = SheetLayout ? 12 : 16;
        body.Padding = new Thickness(SheetLayout ? 22 : 20);
        if (SheetLayout)
        {
            if (!string.IsNullOrEmpty(Title?.ToString()))
                body.Children.Add(Ui.Text(Title!.ToString(), 17, FontWeights.Bold));
        }
        body.Children.Add(scroll);
        var actionStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Buttons are added left to right as close, secondary and primary, each only when its text
        // is non-empty; this order also decides which button gets the fallback focus.
        if (!string.IsNullOrEmpty(CloseButtonText))
        {
            _closeButton = Ui.Button(CloseButtonText, (_, _) => Finish(ContentDialogResult.None));
            actionStack.Children.Add(_closeButton);
        }
        if (!string.IsNullOrEmpty(SecondaryButtonText))
        {
            var secondary = Ui.Button(SecondaryButtonText, (_, _) => Finish(ContentDialogResult.Secondary));
            secondary.IsEnabled = IsSecondaryButtonEnabled;
            actionStack.Children.Add(secondary);
            _secondaryButton = secondary;
        }
        if (!string.IsNullOrEmpty(PrimaryButtonText))
        {
            var primary = Ui.Button(PrimaryButtonText, (_, _) => Finish(ContentDialogResult.Primary));
            primary.IsEnabled = IsPrimaryButtonEnabled;
            primary.BorderBrush = Ui.Brush("KilnAccent");
            primary.FontWeight = FontWeights.SemiBold;
            actionStack.Children.Add(primary);
            if (SheetLayout)
            {
                primary.Background = Ui.Brush("KilnAccent");
                primary.Foreground = new SolidColorBrush(Colors.White);
            }
            _primaryButton = primary;
        }
        // The star column takes the spare width, pushing the buttons in the auto column to the
        // right, while leading content sits in column 0.
        var actions = new Grid { ColumnSpacing = 12 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (LeadingContent is not null)
            actions.Children.Add(new Border
            {
                Child = LeadingContent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            });
        Grid.SetColumn(actionStack, 1);
        actions.Children.Add(actionStack);
        body.Children.Add(actions);
        stack.Children.Add(body);
        surface.Children.Add(new Border
        {
            Background = Ui.Brush("KilnPanel"), BorderBrush = Ui.Brush("KilnEdge"),
            BorderThickness = new Thickness(1.5),
            Child = stack,
        });
        overlay.Children.Add(surface);
        // Enter triggers the primary result only when Primary is the default button and the
        // primary button is enabled and has text. All three are read when the key is pressed.
        // Handled stops either key from bubbling further.
        overlay.KeyDown += (_, args) =>
        {
            if (args.Key == global::Windows.System.VirtualKey.Escape)
            {
                args.Handled = true;
                Finish(ContentDialogResult.None);
            }
            else if (args.Key == global::Windows.System.VirtualKey.Enter
                     && DefaultButton == ContentDialogButton.Primary
                     && IsPrimaryButtonEnabled && !string.IsNullOrEmpty(PrimaryButtonText))
            {
                args.Handled = true;
                Finish(ContentDialogResult.Primary);
            }
        };
        _overlay = overlay;

        // The task is awaited through this local because the finally block clears the field.
        var completion = _completion;
        root.Changed += ResizeOverlay;
        // Reapplies the same size clamps whenever the root changes size; it is unsubscribed in
        // finally.
        void ResizeOverlay(XamlRoot sender, XamlRootChangedEventArgs args)
        {
            overlay.Width = root.Size.Width;
            overlay.Height = root.Size.Height;
            surface.Width = Math.Min(width, Math.Max(280, root.Size.Width - 64));
            scroll.MaxHeight = Math.Max(120, root.Size.Height - 220);
        }
        // These also catch UIA/IAccessible-invoke routes, not only visual clicks.
        var underlay = UnderlayControls(host).Where(c => c.IsEnabled).ToList();
        // Only controls that were enabled are collected, so the finally block re-enables just
        // these and leaves already-disabled ones alone. The overlay is not in the host yet, so its
        // own buttons are not included.
        foreach (var control in underlay) control.IsEnabled = false;
        // Incremented just before the try so the decrement in finally always pairs with it.
        _openCount++;
        try
        {
            // Mouse-only clicks on these do not move focus. Focusing directly makes accelerator promotion
            // and Enter restoration deterministic.
            var focusTarget = InitialFocus ?? actionStack.Children.OfType<Control>().FirstOrDefault();
            // Once the overlay loads, focus moves to InitialFocus or the first button, unless
            // Finish has already run.
            overlay.Loaded += (_, _) =>
            {
                if (!_closing) focusTarget?.Focus(FocusState.Programmatic);
            };
            host.Children.Add(overlay);
            // Focuses the first button immediately after the overlay is added; the Loaded handler
            // may later move focus to InitialFocus.
            foreach (UIElement child in actionStack.Children)
                if (child is Control control) { control.Focus(FocusState.Programmatic); break; }
            return await completion.Task;
        }
        finally
        {
            // Runs once Finish completes the task, undoing each setup step.
            root.Changed -= ResizeOverlay;
            overlay.Visibility = Visibility.Collapsed;
            host.Children.Remove(overlay);
            // SizeToContent can create the same bridge cache for a leading command, even though
            // this dialog did not own that command. Release only this dialog's own container.
            _bodyHost!.Child = null;
            // The leading host is the first child of the actions grid only when LeadingContent was
            // set, because it was added before the button stack.
            if (LeadingContent is not null
                && actions.Children.FirstOrDefault() is Border leadingHost)
                leadingHost.Child = null;
            foreach (var control in underlay) control.IsEnabled = true;
            _openCount--;
            // Clearing the button fields stops the property setters from touching discarded
            // buttons, and clearing the completion source allows ShowAsync to be called again.
            _primaryButton = _secondaryButton = _closeButton = null;
            _bodyHost = null;
            _overlay = null;
            _completion = null;
            // Focus goes back only to a control that is still loaded in the same root.
            if (_previousFocus is Control previous
                && previous.IsLoaded && previous.XamlRoot == root)
                previous.Focus(FocusState.Programmatic);
            _previousFocus = null;
        }
    }

    /// <summary>
    /// Closes with the same result as the close button or Escape.
    /// </summary>
    public void Hide() => Finish(ContentDialogResult.None);

    private void Finish(ContentDialogResult result)
    {
        // After the first call, further clicks, keys or Hide calls are ignored, so the first
        // result wins.
        if (_completion is null || _overlay is null || _closing) return;
        _closing = true;
        _result = result;
        // Closing is raised synchronously, before the awaiting task completes.
        Closing?.Invoke();
        var overlay = _overlay;
        var completion = _completion;
        // Collapsing the overlay and setting the result are queued on the overlay's UI thread. If
        // queuing fails, the result is set directly so the awaiter is not left waiting.
        if (!overlay.DispatcherQueue.TryEnqueue(() =>
        {
            overlay.Visibility = Visibility.Collapsed;
            completion.TrySetResult(result);
        }))
            completion.TrySetResult(result);
    }

    /// <summary>
    /// Depth-first walk that yields each Control it meets without descending into it, while
    /// recursing through non-Control elements such as panels and borders. Controls inside a yielded
    /// Control are left to that ancestor's IsEnabled.
    /// </summary>
    private static IEnumerable<Control> UnderlayControls(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Control control)
                yield return control;
            else
                foreach (var nested in UnderlayControls(child))
                    yield return nested;
        }
    }
}
