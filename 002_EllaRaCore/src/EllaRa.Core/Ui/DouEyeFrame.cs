/*
 * Holds a string D, an affine transform and an alpha, and renders the transform as a matrix(...)
 * string.
 */
namespace EllaRa.Core.Ui;

public sealed record DouEyeFrame(string D, double A, double B, double C, double Dd, double E, double F, double Alpha) // matrix(a,b,c,d,e,f) + Alpha
{
    /// <summary>
    /// Each component passes through DouAvatar.N in a,b,c,d,e,f order, with Dd supplying d.
    /// </summary>
    public string Matrix => $"matrix({DouAvatar.N(A)},{DouAvatar.N(B)},{DouAvatar.N(C)},{DouAvatar.N(Dd)},{DouAvatar.N(E)},{DouAvatar.N(F)})";
}
