/*
 * Setting the attached Enabled property to true replaces a text or password field's context menu
 * with one built in code; other controls and a false value are ignored. A text box's menu
 * recomputes its item states each time it opens, from read-only state, selection and undo history.
 * A password box gets only Paste.
 */
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;

namespace Kiln.App;

/// <summary>
/// Gives text and password fields a localized editing menu in place of the system one.
/// </summary>
public static class FieldMenus
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(FieldMenus), new(false, Changed));
    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool enabled) => element.SetValue(EnabledProperty, enabled);

    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not true || owner is not Control control) return;
        MenuFlyout menu = new();
        if (control is TextBox text)
        {
            // Item adds each entry to the menu as it creates it, so call order is menu order:
            // Undo, Redo, separator, Cut, Copy, Paste, separator, Select all.
            MenuFlyoutItem? undo = Item("撤销", "Undo", text.Undo), redo = Item("重做", "Redo", text.Redo);
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem? cut = Item("剪切", "Cut", text.CutSelectionToClipboard),
                copy = Item("复制", "Copy", text.CopySelectionToClipboard),
                paste = Item("粘贴", "Paste", text.PasteFromClipboard);
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem select = Item("全选", "Select all", text.SelectAll);
            menu.Opening += (_, _) =>
            {
                undo.IsEnabled = !text.IsReadOnly && text.CanUndo;
                redo.IsEnabled = !text.IsReadOnly && text.CanRedo;
                cut.IsEnabled = !text.IsReadOnly && text.SelectionLength > 0;
                // Copy and Select all stay available in read-only mode because they do not change
                // the text; Copy needs a selection and Select all needs some text.
                copy.IsEnabled = text.SelectionLength > 0;
                paste.IsEnabled = !text.IsReadOnly;
                select.IsEnabled = text.Text.Length > 0;
            };
            // Clearing the selection flyout leaves this context menu as the field's only editing
            // menu.
            text.SelectionFlyout = null;
        }
        else if (control is PasswordBox passwordBox)
            Item("粘贴", "Paste", passwordBox.PasteFromClipboard);
        else return;
        control.ContextFlyout = menu;

        MenuFlyoutItem Item(string zh, string en, Action action)
        {
            MenuFlyoutItem item = new() { Text = Localization.T(zh, en) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
    }
}
