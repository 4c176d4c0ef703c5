using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace Kiln.App.Pages;

// One shared language for every page: Win11-neutral tool panels in place of glass cards, settings
// rows, segmented controls and flat tabs. Palette-driven so dark/light both stay tinted-neutral.
internal static class Ui
{
    // SolidColorBrushes are cached per semantic key and re-pointed on theme switch instead of rebuilt
    // per call, so controls built earlier follow a theme switch.
    static readonly Dictionary<string, SolidColorBrush> Palette = [];
    // The theme state mirrors the Application resources: Light and Default theme dictionaries supply the source colors.
    static ElementTheme _theme = ElementTheme.Default;
    static SolidColorBrush PaletteSource(string key)
    {
        // An explicit app-level theme wins. Only ElementTheme.Default falls back to the
        // Application's RequestedTheme.
        var dark = _theme == ElementTheme.Dark
            || (_theme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark);
        // Dark looks up the "Default" theme dictionary and everything else looks up "Light", so
        // both dictionaries must define every palette key. A missing key or a non-SolidColorBrush
        // entry throws here.
        return (SolidColorBrush) ((ResourceDictionary) Application.Current.Resources.ThemeDictionaries[dark ? "Default" : "Light"])[key];
    }
    public static Brush Brush(string key)
    {
        // The first request for a key builds the brush from the current theme. Later calls return
        // that same instance, so callers must not change its Color themselves, or every user of
        // the key changes too.
        if (!Palette.TryGetValue(key, out var brush))
        {
            // Stable SolidColorBrush instances are theme-swapped in place, and ApplyTheme updates all cached brush objects to the current theme.
            Palette[key] = brush = new SolidColorBrush(PaletteSource(key).Color);
        }
        return brush;
    }
    internal static void ApplyTheme(ElementTheme theme)
    {
        // Set before the loop because PaletteSource reads _theme.
        _theme = theme;
        // Only the Color is rewritten; each brush object stays the same, so elements already
        // holding it repaint without being rebuilt. Keys never requested are not in the cache and
        // are resolved later, on first use, against the theme current then.
        foreach (var (key, brush) in Palette) brush.Color = PaletteSource(key).Color;
    }

    public static TextBlock Text(string text, double? size = null, Windows.UI.Text.FontWeight? weight = null)
    {
        var block = new TextBlock
        {
            Text = text ?? "",
            FontSize = size ?? 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("KilnText")
        };
        if (size is { } value)
        {
            block.FontSize = value;
        }

        if (weight is { } fontWeight)
        {
            block.FontWeight = fontWeight;
        }

        return block;
    }

    public static Button Button(string content, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = content,
            MinHeight = 28,
            Padding = new Thickness(12, 3, 12, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Click += onClick;
        return button;
    }

    public static FlowRow Row(params UIElement[] children)
    {
        var row = new FlowRow { Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        // Every child is vertically centred, overriding any alignment the caller set.
        foreach (var c in children)
        {
            if (c is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            row.Children.Add(c);
        }

        return row;
    }
    public static StackPanel Col(params UIElement[] children)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        foreach (var c in children)
        {
            stack.Children.Add(c);
        }

        return stack;
    }

    // Fixed-width label gutter so every control in a column lines up; the control stops stretching to the far edge.
    // An optional `tooltip` is shown as a smaller secondary line under the label, so a setting explains itself without a wall of description text.
    public static Microsoft.UI.Xaml.Controls.Grid Setting(string label, FrameworkElement control, string tooltip = null)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            Name = "SettingRow",
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(230) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
        };
        var labels = Col(Text(label, 13));
        labels.Spacing = 3;
        labels.Padding = new Thickness(0, 5, 0, 0);
        // A null, empty or whitespace tooltip adds no second line, so the label column stays a
        // single line.
        if ( ! string.IsNullOrWhiteSpace(tooltip))
        {
            var hint = Text(tooltip, 11.5);
            hint.Foreground = Brush("KilnTextSecondary");
            labels.Children.Add(hint);
        }

        Microsoft.UI.Xaml.Controls.Grid.SetColumn(labels, 0);
        // The control is moved into column 1 whatever column it had; a control that already has a
        // parent cannot be added here.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(control, 1);
        grid.Children.Add(labels);
        grid.Children.Add(control);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        control.VerticalAlignment = VerticalAlignment.Top;

        // Input controls get one fixed width so they read as part of the settings cell.
        if (control is ComboBox or TextBox or PasswordBox or NumberBox or Microsoft.UI.Xaml.Controls.Button)
        {
            control.Width = 320;
            control.MinWidth = 0;
            control.MaxWidth = 320;
        }

        grid.ColumnSpacing = 16;
        grid.Margin = new Thickness(0, 2, 0, 2);
        return grid;
    }
    public static ComboBox Combo(IEnumerable<string> items, int selected, Action<int> onChange)
    {
        var combo = new ComboBox { MinWidth = 220 };
        foreach (var i in items)
        {
            combo.Items.Add(i);
        }

        // This is set before the handler is attached, so the starting value does not call
        // onChange.
        combo.SelectedIndex = selected;
        // SelectedIndex goes to -1 when the selection is cleared or the items are reset, and that
        // is not passed on.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex >= 0)
            {
                onChange(combo.SelectedIndex);
            }
        };
        return combo;
    }
    public static ToggleSwitch Toggle(bool value, string on, string off, Action<bool> onChange)
    {
        // IsOn is set before Toggled is attached, so the starting value does not fire onChange.
        var t = new ToggleSwitch { IsOn = value, OnContent = on, OffContent = off };
        t.Toggled += (_, _) => onChange(t.IsOn);
        return t;
    }
    // Commits on focus loss rather than every keystroke to avoid kicking off churning jobs.
    public static TextBox Box(string text, string placeholder, Action<string> onChange)
    {
        var t = new TextBox { Text = text ?? "", PlaceholderText = placeholder, MinWidth = 300 };
        // It fires on every focus loss, even when the text did not change, so onChange must
        // tolerate repeated identical values.
        t.LostFocus += (_, _) => onChange(t.Text);
        return t;
    }
    // Inline spin buttons; a non-finite value (such as a cleared box) is not passed on.
    public static NumberBox Num(double value, double min, double max, double step, Action<double> onChange)
    {
        var n = new NumberBox
        {
            Value = value,
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            MinWidth = 160
        };
        n.ValueChanged += (_, _) =>
        {
            // A cleared NumberBox reports NaN. That value is dropped, so the last finite value
            // stays in effect.
            if (double.IsFinite(n.Value))
            {
                onChange(n.Value);
            }
        };
        return n;
    }
    // A themed text prompt in the project's dialog chrome. Returns (submitted, text).
    public static async Task<(bool ok, string value)> Prompt(XamlRoot root, string title, string placeholder, string initial = "")
    {
        var input = new TextBox { Text = initial, PlaceholderText = placeholder };
        var r = await new KilnDialog
        {
            XamlRoot = root,
            Title = title,
            Content = input,
            PrimaryButtonText = Localization.T("确定", "OK"),
            CloseButtonText = Localization.T("取消", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();
        // The text is returned trimmed even when the dialog was cancelled, so callers must check
        // the flag first.
        return (r == ContentDialogResult.Primary, input.Text.Trim());
    }
    // Shows a themed error dialog with a friendly message instead of the raw exception.
    public static async Task ShowError(XamlRoot root, Exception e) => await ShowError(root, e.Friendly());
    public static async Task ShowError(XamlRoot root, string message) =>
        await new KilnDialog
        {
            XamlRoot = root,
            Title = Localization.T("出错了", "Error"),
            Content = message,
            CloseButtonText = Localization.T("好", "OK")
        }.ShowAsync();

    // Flat determinate bar used in place of spinners in dialogs.
    public static ProgressBar Progress(double value = 0, double max = 1) => new() { Value = value, Maximum = max };

    // A themed tool panel rather than a Mica card; the title sits flush on the same surface. `actions` are a row of compact buttons to the title's right.
    public static FrameworkElement Card(string title, params UIElement[] children) =>
        CardWithActions(title, [], children);
    public static FrameworkElement CardWithActions(
        string title, IReadOnlyList<Button> actions, params UIElement[] children)
    {
        var body = Col(children);
        body.Spacing = 12;
        body.Padding = new Thickness(16);
        var label = Text(title, 12.5, FontWeights.SemiBold);
        label.Foreground = Brush("KilnTitleText");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var headerLayout = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        headerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerLayout.Children.Add(label);
        var actionSlot = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, RequestedTheme = ElementTheme.Dark
        };
        foreach (var a in actions)
        {
            actionSlot.Children.Add(a);
        }

        Microsoft.UI.Xaml.Controls.Grid.SetColumn(actionSlot, 1);
        headerLayout.Children.Add(actionSlot);
        var header = new Border
        {
            Background = Brush("KilnTitleBar"),
            MinHeight = 30,
            Padding = new Thickness(12, actions.Count == 0 ? 0 : 4, 6, actions.Count == 0 ? 0 : 4),
            Child = headerLayout
        };
        // With an empty title the whole header, action buttons included, is collapsed. The title
        // must not be null, or Length throws.
        if (title.Length == 0)
        {
            header.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        var surface = Col(header, body);
        surface.Spacing = 0;
        var panel = new Border
        {
            Background = Brush("KilnPanel"),
            BorderBrush = Brush("KilnEdge"),
            BorderThickness = new Thickness(1.5),
            Child = surface
        };
        // The Grid's 3px right and bottom margin leaves room for the shadow's 3px translation, so
        // the shadow is not clipped by or laid over its neighbours.
        return new Microsoft.UI.Xaml.Controls.Grid
        {
            // The 3px lower-right offset is the neo-brutal hard-shadow lift.
            // The shadow border sits behind the panel.
            Margin = new Thickness(0, 0, 3, 3),
            Children =
            {
                new Border
                {
                    // Translation moves only the rendering, not the layout, so the shadow is
                    // offset without changing the size of the panel.
                    Background = Brush("KilnHardShadow"),
                    Translation = new Vector3(3, 3, 0)
                },
                panel
            }
        };
    }

    // Long pages are split into real themed tab strips: the selected tab gets an accent underline and a heavier weight.
    // In a narrow window the row wraps.
    // Key lets a caller predecide which tab opens, so deep links like "open the log" land on the right one.
    static readonly Dictionary<string, int> TabSelections = [];
    /// <summary>
    /// Only stores the index. A Tabs grid that is already built does not react; the value is read
    /// the next time a grid with this key is built.
    /// </summary>
    public static void SelectTab(string key, int index = 0) => TabSelections[key] = index;
    public static Microsoft.UI.Xaml.Controls.Grid Tabs(
        string title, params (string, Func<UIElement>)[] tabs) => Tabs(title, title, tabs);
    /// <summary>
    /// The key and the title are separate so two tab groups with the same title can remember
    /// different selections. The two-argument overload uses the title as the key.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Grid Tabs(
        string key, string title, params (string, Func<UIElement>)[] tabs)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            RowSpacing = 14,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
            }
        };
        grid.Children.Add(Header(title));
        var strip = new FlowRow { Spacing = 22 };
        var content = new Border();
        Microsoft.UI.Xaml.Controls.Grid.SetRow(content, 2);
        grid.Children.Add(content);
        var buttons = new List<Button>();
        // Records the choice under the key, so a page rebuilt later reopens this tab. It restyles
        // every button, since only the selected one gets the 3px bottom border, drawn in the
        // accent colour set below. It then calls the tab's factory, so the tab content is rebuilt
        // on each selection rather than cached.
        void Select(int index)
        {
            TabSelections[key] = index;
            for (var i = 0; i < buttons.Count; i++)
            {
                buttons[i].BorderThickness = new Thickness(0, 0, 0, i == index ? 3 : 0);
                buttons[i].FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal;
            }

            content.Child = tabs[index].Item2();
        }

        for (var i = 0; i < tabs.Length; i++)
        {
            // A copy per iteration, so each click handler captures its own index rather than the
            // shared loop variable.
            var index = i;
            Button b = Button(tabs[index].Item1, (_, _) => Select(index));
            b.Style = (Style) Application.Current.Resources["KilnNavigationButton"];
            b.Padding = new Thickness(0, 2, 0, 9);
            b.BorderBrush = Brush("KilnAccent");
            buttons.Add(b);
            strip.Children.Add(b);
        }

        Microsoft.UI.Xaml.Controls.Grid.SetRow(strip, 1);
        grid.Children.Add(strip);
        // The remembered index is clamped because a stored selection can outlive a shorter tab
        // list. A key never seen gives 0, the first tab. At least one tab is needed: with none,
        // the upper bound is -1, below the lower bound of 0, and Math.Clamp throws.
        Select(Math.Clamp(TabSelections.GetValueOrDefault(key), 0, tabs.Length - 1));
        return grid;
    }

    // Scrolling for parts that legitimately overflow: a long floating list, and a tab body tall enough to push the footer off-screen at the fixed minimum window size.
    public static ScrollViewer Scroll(params UIElement[] children)
    {
        var body = Col(children);
        body.Spacing = 14;

        // Stretch lets the content fill the ScrollViewer's width; horizontal scrolling is off.
        return new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    // One list row inside a tool panel: content on the left, actions in a slot on the right that never reflows when the label lengthens.
    public static Microsoft.UI.Xaml.Controls.Grid RecordRow(UIElement label, params Button[] actions)
    {
        var layout = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 12, Padding = new Thickness(10, 7, 10, 7)
        };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.Children.Add(label);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var a in actions)
        {
            // Any width the caller set on these buttons is overwritten.
            a.Width = 76; // Fixed width so the actions line up from row to row.
            a.MinWidth = 0;
            buttons.Children.Add(a);
        }

        Microsoft.UI.Xaml.Controls.Grid.SetColumn(buttons, 1);
        layout.Children.Add(buttons);
        return layout;
    }

    // The account control, title-bar sized, so a page header can carry it at the top right instead of it floating alone in the content column.
    public static AccountChip AccountButton(bool onImage = false) => new(onImage, true);

    public static Microsoft.UI.Xaml.Controls.Grid Header(string title, params Button[] actions)
    {
        var root = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = Text(title, 21, FontWeights.Bold);
        text.MaxLines = 1; // One line plus ellipsis so a narrow window truncates, never balloons to two wrapped lines
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        root.Children.Add(text);
        var slot = new StackPanel
        {
            Name = "PageHeaderActions",
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        foreach (var a in actions)
        {
            slot.Children.Add(a);
        }

        // ...and then the account control.
        // Every page still passes this shared header, so the identity state stays visible regardless of the page's action buttons.
        slot.Children.Add(AccountButton());
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(slot, 1);
        root.Children.Add(slot);
        return root;
    }

    // A segmented control driven by a ComboBox: flat cells, and the selected cell is filled with the title-bar colour.
    //
    // In a fixed column, segments stretch equally: 1Star, no cap, no dead space. Pass `segmentWidth` only when the bar must end after the last segment
    // (e.g. the inside of a settings row); it's a column width, so longer labels grow naturally.
    public static FrameworkElement Segmented(ComboBox selection, double? segmentWidth = 88)
    {
        // A divider shows only when neither of its neighbours is selected.
        // ComboBox.Items indices map directly to cell indices in this row model.
        var row = new Microsoft.UI.Xaml.Controls.Grid
        {
            Padding = new Thickness(2),
            Height = 28,
            Background = Brush("KilnPanelSecondary"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var buttons = new List<Button>();
        var dividers = new List<Border>();
        // Reads SelectedIndex live. A value of -1 leaves every cell unfilled and every divider
        // shown.
        void Refresh()
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                var on = i == selection.SelectedIndex;
                buttons[i].Background = on ? Brush("KilnTitleBar") : new SolidColorBrush(Colors.Transparent);
                buttons[i].Foreground = on ? Brush("KilnTitleText") : Brush("KilnTextSecondary");
                buttons[i].FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                if (i > 0)
                {
                    // Divider i-1 sits between cells i-1 and i. It is hidden when either of them
                    // is selected, so the filled cell has no stray line against it. With the
                    // selection at 1, dividers 0 and 1 are both hidden.
                    dividers[i - 1].Opacity = i == selection.SelectedIndex || i - 1 == selection.SelectedIndex ? 0 : 1;
                }
            }
        }
        // Cells and dividers alternate in the columns. With 3 items the columns are cell0 (0),
        // divider (1), cell1 (2), divider (3), cell2 (4), so item i sits in column 2i and divider
        // i-1 in column 2i-1.
        for (var i = 0; i < selection.Items.Count; i++)
        {
            var index = i;
            if (i > 0)
            {
                // A fixed 1px column for the divider, so dividers never take a share of the star
                // space.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                var divider = new Border
                {
                    Width = 1,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brush("KilnStroke")
                };
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(divider, row.ColumnDefinitions.Count - 1);
                row.Children.Add(divider);
                dividers.Add(divider);
            }

            // A fixed segmentWidth gives every cell the same width. With null, the cells share the
            // star width equally.
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = segmentWidth is { } w ? new GridLength(w) : new GridLength(1, GridUnitType.Star)
            });
            // Clicking only sets the ComboBox index. The styling follows through SelectionChanged,
            // so a change made in code on the ComboBox shows the same way.
            var button = Button(selection.Items[index]?.ToString() ?? "", (_, _) => selection.SelectedIndex = index);
            button.Style = (Style) Application.Current.Resources["KilnNavigationButton"];
            button.Padding = new Thickness(4, 0, 4, 0);
            button.MinHeight = 0;
            button.FontSize = 12;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.BorderThickness = new Thickness(0);
            button.Margin = new Thickness(0);
            button.MinWidth = 0;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(button, row.ColumnDefinitions.Count - 1);
            row.Children.Add(button);
            buttons.Add(button);
        }

        // The items are read once here. Items added to the ComboBox afterwards get no cell.
        selection.SelectionChanged += (_, _) => Refresh();
        Refresh();

        // The outline is a separate non-hit-testable border laid over the row.
        row.HorizontalAlignment = segmentWidth is null ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        return new Microsoft.UI.Xaml.Controls.Grid
        {
            Height = 28,
            HorizontalAlignment = segmentWidth is null ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Children =
            {
                row,
                new Border
                {
                    BorderBrush = Brush("KilnStroke"), BorderThickness = new Thickness(1), IsHitTestVisible = false
                }
            }
        };
    }

    // Themed search input in the neo-brutal language.
    // Reusable filter field: custom placeholder, a search glyph and a clear button, so every directory search looks and behaves identically.
    public static Microsoft.UI.Xaml.Controls.Border SearchField(TextBox input)
    {
        // The stock placeholder is replaced by a custom hint; its text stays as the automation name.
        var hint = input.PlaceholderText;
        input.PlaceholderText = "";
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(input, hint);

        // No stock chrome: the outer border owns height, border and padding.
        // The custom template keeps only the ScrollViewer content host.
        input.Width = double.NaN;
        input.MinWidth = 0;
        input.MinHeight = 0;
        input.Height = double.NaN;
        input.Padding = new Thickness(0);
        input.BorderThickness = new Thickness(0);
        input.Background = new SolidColorBrush(Colors.Transparent);
        input.FontSize = 12.5;
        // The template keeps only a ScrollViewer named ContentElement, which is the part TextBox
        // looks for to host its text. Without it the box would not show or edit text.
        input.Template =
            (ControlTemplate) XamlReader.Load("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/x" +
                                              "aml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/20" +
                                              "06/xaml' TargetType='TextBox'><Grid Background='{TemplateBinding " +
                                              "Background}'><ScrollViewer x:Name='ContentElement' Padding='0' Ma" +
                                              "rgin='0' VerticalAlignment='Center' HorizontalScrollMode='Enabled' " +
                                              "HorizontalScrollBarVisibility='Hidden' VerticalScrollMode='Disabled' " +
                                              "VerticalScrollBarVisibility='Disabled' IsTabStop='False' ZoomMode='" +
                                              "Disabled'/></Grid></ControlTemplate>");
        input.VerticalContentAlignment = VerticalAlignment.Center;
        input.VerticalAlignment = VerticalAlignment.Stretch;

        // Glyph column, full-stretch input, and a clear button shown only when the input is non-empty.
        var inner = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 6, Padding = new Thickness(9, 0, 9, 0)
        };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(new FontIcon
        {
            Glyph = "\uE721", // Segoe MDL2 Search
            FontSize = 11.5,
            Foreground = Brush("KilnTextSecondary"),
            VerticalAlignment = VerticalAlignment.Center
        });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(input, 1);
        inner.Children.Add(input);
        // The hint sits in the same column as the input, on top of it. Because it is not
        // hit-testable, clicks still reach the input.
        var placeholder = Text(hint, 12.5);
        placeholder.Foreground = Brush("KilnTextSecondary");
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        placeholder.IsHitTestVisible = false;
        placeholder.TextWrapping = TextWrapping.NoWrap;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(placeholder, 1);
        inner.Children.Add(placeholder);
        // Setting Text to empty raises TextChanged, and that runs Sync to bring the hint back.
        var clear = Button("×", (_, _) => input.Text = "");
        clear.Style = (Style) Application.Current.Resources["KilnNavigationButton"];
        clear.Padding = new Thickness(0);
        clear.MinHeight = 0;
        clear.Width = 16;
        clear.FontSize = 12;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(clear, 2);
        inner.Children.Add(clear);
        clear.Visibility = input.Text.Length == 0
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        // The clear button and the hint are always opposites: empty text shows the hint and hides
        // the clear button; any text does the reverse.
        void Sync()
        {
            clear.Visibility = input.Text.Length == 0
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
            placeholder.Visibility = input.Text.Length == 0
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        input.TextChanged += (_, _) => Sync();
        Sync();// An initial filter value hides the custom hint at once, not at the first keystroke.
        return new Border
        {
            Child = inner,
            Background = Brush("KilnPanel"),
            BorderBrush = Brush("KilnEdge"),
            BorderThickness = new Thickness(1),
            Height = 28
        };
    }

}
