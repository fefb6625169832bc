/*
 * Mirrors a PasswordBox's password to and from an attached Password property so that it can be
 * data-bound. Changes from the box flow out through OnBoxChanged, and changes from a binding flow
 * in through OnPasswordChanged. The shared Updating flag and the detach-then-reattach of the
 * handler stop each direction from echoing back into the other. Both directions also update
 * Watermark's IsEmpty flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace EllaRa.App.Views;

/// <summary>
/// PasswordBox has no bindable <c>Password</c>; expose an attached property that mirrors
/// it both ways so view models keep a plain string and never reference controls.
/// Setting <c>Hook</c> wires the box up; an <c>Updating</c> flag guards against feedback loops.
/// </summary>
public static class PasswordBinding
{
    /// <summary>
    /// Binds two-way by default, so a binding picks up what the user types without setting Mode.
    /// </summary>
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached(
            "Password",
            typeof(string),
            typeof(PasswordBinding),
            new FrameworkPropertyMetadata(
                default(string),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordChanged));

    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached(
            "Updating",
            typeof(bool),
            typeof(PasswordBinding),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HookProperty =
        DependencyProperty.RegisterAttached(
            "Hook",
            typeof(bool),
            typeof(PasswordBinding),
            new PropertyMetadata(false, OnHookChanged));

    public static bool GetHook(DependencyObject element) => (bool)element.GetValue(HookProperty);

    public static void SetHook(DependencyObject element, bool value) => element.SetValue(HookProperty, value);

    private static void OnHookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        // Only a true value attaches the box; setting Hook back to false leaves the handler in
        // place.
        if (e.NewValue is not bool enabled || !enabled)
        {
            return;
        }

        Attach(box);
    }

    public static string GetPassword(DependencyObject element) =>
        element.GetValue(PasswordProperty) as string ?? string.Empty;

    /// <summary>
    /// Removing the handler before adding it keeps repeated calls from subscribing twice.
    /// </summary>
    public static void Attach(PasswordBox box)
    {
        box.PasswordChanged -= OnBoxChanged;
        box.PasswordChanged += OnBoxChanged;
    }

    public static void SetPassword(DependencyObject element, string? value) =>
        element.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        // The handler is detached while box.Password is written, so that write does not call back
        // into OnBoxChanged. It is reattached afterwards even if it was not attached before.
        box.PasswordChanged -= OnBoxChanged;
        // When Updating is set, the new value came from the box itself and is already in place.
        if (!(bool)box.GetValue(UpdatingProperty))
        {
            var value = e.NewValue as string ?? string.Empty;
            if (box.Password != value)
            {
                box.Password = value;
                Watermark.SetIsEmpty(box, value.Length == 0);
            }
        }

        box.PasswordChanged += OnBoxChanged;
    }

    /// <summary>
    /// Updating stays true while the attached property is set, so OnPasswordChanged does not write
    /// the same text back into the box.
    /// </summary>
    private static void OnBoxChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.SetValue(UpdatingProperty, true);
        SetPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
        Watermark.SetIsEmpty(box, box.Password.Length == 0);
    }
}
