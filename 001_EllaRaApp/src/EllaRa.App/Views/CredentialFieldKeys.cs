/*
 * An attached property that, when set true on a Control, hooks its PreviewKeyDown and Loaded
 * events. Enter with no modifiers either runs the CapabilityCardField's submit command or moves
 * focus to the next control. On load, a field whose TakeFocusRequest returns true gets focus with
 * the caret placed after any existing text.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EllaRa.App.ViewModels;

namespace EllaRa.App.Views;

/// <summary>
/// 凭证卡字段框的键盘附加行为。不带修饰键按回车时：字段有可用的提交命令就提交，
/// 否则把焦点移到下一个框；带修饰键的回车不拦截。字段要焦点时，加载后把焦点给它，
/// 光标放到已有内容末尾。
/// </summary>
public static class CredentialFieldKeys
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(CredentialFieldKeys),
            new PropertyMetadata(false, OnEnabledChanged));

    // PasswordBox 的 Select 不公开，只能反射拿
    private static readonly MethodInfo PasswordSelect = typeof(PasswordBox).GetMethod(
        "Select", BindingFlags.Instance | BindingFlags.NonPublic,
        new[] { typeof(int), typeof(int) });

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control) return;
        // Unhooking always comes first, so setting true twice never subscribes twice, and setting
        // false leaves the control unhooked.
        control.PreviewKeyDown -= OnPreviewKeyDown;
        control.Loaded -= OnLoaded;
        if (e.NewValue is true)
        {
            control.PreviewKeyDown += OnPreviewKeyDown;
            control.Loaded += OnLoaded;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so handling Enter here keeps the control itself from acting on
        // it; Shift+Enter or Ctrl+Enter pass through untouched.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None
            || sender is not Control control) return;
        e.Handled = true;
        // Submit runs only when the field has a SubmitCommand that CanExecute; otherwise Enter
        // moves focus forward instead.
        if (control.DataContext is CapabilityCardField { SubmitCommand: { } submit } && submit.CanExecute(null))
            submit.Execute(null);
        else
            control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: CapabilityCardField field } control
            || !field.TakeFocusRequest()) return;
        control.Focus();
        if (control is TextBox box) { box.CaretIndex = box.Text.Length; return; }
        // Select(start, length) with start at the password length and a length of zero puts the
        // caret at the end, e.g. Select(3, 0) for three characters; if the reflected method was
        // not found, ?. skips the call.
        if (control is PasswordBox passwordBox) PasswordSelect?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
    }
}
