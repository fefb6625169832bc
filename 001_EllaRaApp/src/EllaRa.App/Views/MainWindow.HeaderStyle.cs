/*
 * Defines shared timing and easing constants for the window's header animations and registers a
 * boolean attached property that any element can carry. Because these are static readonly fields,
 * every MainWindow instance shares the same values.
 */
using System;
using System.CodeDom.Compiler;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Forms;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinColor = System.Windows.Media.Color;
using WinOrientation = System.Windows.Controls.Orientation;
using WinPoint     = System.Windows.Point;
using WinRect      = System.Windows.Rect;
using WinTextBox   = System.Windows.Controls.TextBox;
using WinTimer     = System.Windows.Threading.DispatcherTimer;
using WinDragEventArgs     = System.Windows.DragEventArgs;
using WinKeyEventArgs      = System.Windows.Input.KeyEventArgs;
using WinKeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using WinMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WinMouseEventArgs   = System.Windows.Input.MouseEventArgs;
using DragDeltaEventArgs     = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using DragStartedEventArgs   = System.Windows.Controls.Primitives.DragStartedEventArgs;
using DragCompletedEventArgs = System.Windows.Controls.Primitives.DragCompletedEventArgs;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Key=System.Windows.Input.Key;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Header tint changes run for 120 ms, the shortest of the three header durations.
    /// </summary>
    static readonly Duration HeaderTintDuration = new(TimeSpan.FromMilliseconds(120));
    static readonly Duration HeaderChevronDuration = new(TimeSpan.FromMilliseconds(140));
    /// <summary>
    /// The header shift runs for 400 ms, more than three times as long as the tint or chevron
    /// animations.
    /// </summary>
    static readonly Duration HeaderShiftDuration = new(TimeSpan.FromMilliseconds(400));
    /// <summary>
    /// Each easing instance is built once and reused by every animation that references it.
    /// </summary>
    static readonly IEasingFunction HeaderChevronEase = new CubicBezierEase(0.22, 1, 0.36, 1);
    static readonly IEasingFunction HeaderShiftEase = new CubicBezierEase(0.2, 0, 0, 1);

    /// <summary>
    /// RegisterAttached lets this bool be set on any DependencyObject, not only on MainWindow; an
    /// element that never sets it reads the default, false.
    /// </summary>
    public static readonly System.Windows.DependencyProperty MenuValueAlertProperty =
        System.Windows.DependencyProperty.RegisterAttached(
            "MenuValueAlert", typeof(bool), typeof(MainWindow),
            new System.Windows.PropertyMetadata(false));
}
