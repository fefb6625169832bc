using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using WinShell = System.Windows.Shell;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;

namespace EllaRa.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// A bitmap lifted off the Windows clipboard, copied out of its WIC reader and detached from
    /// the clipboard's memory before rendering touches it. Carries the decoded pixels in Bgra32
    /// so the worker thread has no WPF object or shared native buffer left to dispose.
    /// </summary>
    private sealed record CapturedClipboardBitmap(
        int Width, int Height,
        double DpiX, double DpiY,
        byte[] BgraPixels, int Stride,
        bool IsPremultiplied);

    /// <summary>CSS <c>cubic-bezier()</c> as a WPF easing: given the input progress t ∈ [0,1],
    /// read how far through the distance the curve has travelled. Solved by bisection — 24
    /// halvings put the answer well under a device pixel across any distance this window travels.</summary>
    private sealed class CubicBezierEase : System.Windows.Media.Animation.EasingFunctionBase
    {
        /// <summary>
        /// Plain fields rather than dependency properties, so the base Freezable copy never carries
        /// them; CopyFrom fills them on every clone.
        /// </summary>
        private double _x1;
        private double _y1;
        private double _x2;
        private double _y2;

        /// <summary>
        /// Used only by CreateInstanceCore; the control points arrive afterwards through CopyFrom.
        /// </summary>
        private CubicBezierEase()
        {
        }

        public CubicBezierEase(double x1, double y1, double x2, double y2)
        {
            _x1 = x1;
            _y1 = y1;
            _x2 = x2;
            _y2 = y2;
            // EaseIn hands EaseInCore's result through unchanged, so the curve is read exactly as
            // written rather than mirrored.
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn;
            // Frozen once built, so the control points never change afterwards.
            Freeze();
        }

        /// <summary>
        /// One axis of a cubic Bézier whose end points are fixed at 0 and 1, leaving only the two
        /// control values to pass.
        /// </summary>
        private static double Bezier(double t, double p1, double p2)
        {
            double a = 1 - t;
            return 3 * a * a * t * p1 + 3 * a * t * t * p2 + t * t * t;
        }

        protected override double EaseInCore(double normalizedTime)
        {
            // The end points are returned exactly, so an animation lands precisely on its start
            // and end values.
            if (normalizedTime <= 0) return 0;
            if (normalizedTime >= 1) return 1;

            // Bisects the curve parameter until its x matches the input time. This relies on x
            // rising steadily, which holds while x1 and x2 stay within [0,1].
            double lo = 0, hi = 1, x = normalizedTime;
            // After 24 halvings the interval is 2^-24 wide, about 6e-8; across 1000 px that is
            // under 0.0001 px.
            for (int i = 0; i < 24; i++)
            {
                x = (lo + hi) / 2;
                if (Bezier(x, _x1, _x2) < normalizedTime) lo = x;
                else hi = x;
            }
            // The output is the curve's y at the parameter found, not the input time.
            return Bezier(x, _y1, _y2);
        }

        protected override Freezable CreateInstanceCore() => new CubicBezierEase();

        // Clone the concrete curve, not merely the EasingFunctionBase shell.
        protected override void CloneCore(Freezable sourceFreezable)
        {
            base.CloneCore(sourceFreezable);
            CopyFrom((CubicBezierEase)sourceFreezable);
        }

        protected override void CloneCurrentValueCore(Freezable sourceFreezable)
        {
            base.CloneCurrentValueCore(sourceFreezable);
            CopyFrom((CubicBezierEase)sourceFreezable);
        }

        /// <summary>
        /// Frozen copies skip CreateInstanceCore's defaults too, so the curve must still be copied
        /// here.
        /// </summary>
        protected override void GetAsFrozenCore(Freezable sourceFreezable)
        {
            base.GetAsFrozenCore(sourceFreezable);
            CopyFrom((CubicBezierEase)sourceFreezable);
        }

        protected override void GetCurrentValueAsFrozenCore(Freezable sourceFreezable)
        {
            base.GetCurrentValueAsFrozenCore(sourceFreezable);
            CopyFrom((CubicBezierEase)sourceFreezable);
        }

        private void CopyFrom(CubicBezierEase source)
        {
            _x1 = source._x1; _y1 = source._y1; _x2 = source._x2; _y2 = source._y2;
        }
    }

    internal enum FooterZone
    {
        None,    // 0
        Account, // 1
        Connect, // 2
        Update,  // 3
    }

    public enum SidebarCreateAction
    {
        Agent,  // 0
        Group,  // 1
        Manage, // 2
    }

    /// <summary>The avatar chip's user menu actions.</summary>
    public enum UserMenuAction
    {
        Usage,         // 0
        LocalTools,    // 1
        Devices,       // 2
        Market,        // 3
        Exchange,      // 4
        Settings,      // 5
        About,         // 6
        Help,          // 7
        UsageHelp,     // 8
        Privacy,       // 9
        Feedback,      // 10
        Logs,          // 11
        Notifications, // 12
        SignOut,       // 13
        InstallUpdate, // 14
        ChangePassword, // 15
        CheckUpdate,    // 16
        DeleteAccount,  // 17
        SharedSpaces,   // 18
        Platform,       // 19
    }
}
