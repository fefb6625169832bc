using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EllaRa.Core.Ui
{
    public readonly record struct BloubNotif(double X, double Y, double R, double NotchR);

    public sealed record BloubPolyline(IReadOnlyList<BloubPoint> Points);

    /// <summary>One swirl arc: front and back ribbons, stroke width and opacity, the two gradient
    /// points and its colour stops.</summary>
    public sealed record BloubArc(string Id, IReadOnlyList<BloubPolyline> Front, IReadOnlyList<BloubPolyline> Back,
        double Width, double Opacity, double X1, double Y1, double X2, double Y2, IReadOnlyList<uint> Stops)
    {
        public static string PathOf(IReadOnlyList<BloubPolyline> lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
                for (int i = 0; i < l.Points.Count; i++)
                    sb.Append(i == 0 ? 'M' : 'L').Append(BloubArcs.Num(l.Points[i].X)).Append(' ')
                      .Append(BloubArcs.Num(l.Points[i].Y));
            return sb.ToString();
        }
        public string FrontPath => PathOf(Front);
        public string BackPath => PathOf(Back);
        public string StopHex(int i) => "#" + Stops[i].ToString("x6", CultureInfo.InvariantCulture);
    }

    /// <summary>Parameterisation of one swirl curve family.</summary>
    internal sealed record ArcSeed(double A, double K, double Tilt, double Speed, double Phase,
        double Sweep, double Hue, double HueSpan, double Width, double Cx, double Cy);

    /// <summary>One swirl instance: a curve family seed plus its per‑instance animation phase and
    /// opacity.</summary>
    internal sealed record ArcRef(string Id, ArcSeed Seed, double T, double Opacity);
}
