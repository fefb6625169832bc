namespace EllaRa.Core.Ui;

public static class BloubPalette
{
    /// <summary>Twelve authored fills from Blou's palette.</summary>
    public static readonly uint[] Colors =
    [
        0x0A0B0C, 0x8B5E3C, 0xE8483F, 0xF08A24, 0xF0B429,
        0x3ECF8E, 0x2FBFA0, 0x3B93F0, 0x8B5CF6, 0xE152B0,
        0xA3A3A3, 0xF1EFE9,
    ];

    public const uint BrandBlue = 0x3B93F0;
    public const uint NotifyRed = 0xE8483F;
    public const uint Ink = 0x0A0B0C;
    public const uint White = 0xFFFFFF;

    /// <summary>Readable pupils: ink on light bodies, white on dark ones.</summary>
    public static uint EyeColorFor(uint body)
    {
        // Channels are scaled to 0..1 so the 0.52 threshold compares against a normalised
        // brightness.
        var r = ((body >> 16) & 0xFF) / 255.0;
        var g = ((body >> 8) & 0xFF) / 255.0;
        var b = (body & 0xFF) / 255.0;
        // Rec. 601 luma weights. BrandBlue 0x3B93F0 gives 0.299·0.231 + 0.587·0.576 + 0.114·0.941
        // ≈ 0.515, which is not above 0.52, so it gets White pupils.
        var perceived = 0.299 * r + 0.587 * g + 0.114 * b;
        return perceived > 0.52 ? Ink : White;
    }
}

/// <summary>
/// HAIA-stable look for an agent: the same `agent:id` always gets the same body
/// (8 shapes × 12 colours) and the same 0..1 life phase, so operators recognise
/// their blouby without a settings screen. FNV-1a, independent of platform
/// hash randomisation.
/// </summary>
public readonly record struct BloubLook(BloubShape Shape, int ColorIndex, double Phase)
{
    /// <summary>Deterministic collaboration marker colour: Blou blue.</summary>
    public static readonly BloubLook Brand = new(BloubShape.Cercle, 7, 0);

    public uint Color => BloubPalette.Colors[ColorIndex];
    public uint EyeColor => BloubPalette.EyeColorFor(Color);

    public static uint Fnv1a(string text)
    {
        unchecked
        {
            // FNV-1a 32-bit offset basis and prime. unchecked lets the multiply wrap instead of
            // throwing. A null id hashes like the empty string.
            var hash = 2166136261u;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            return hash;
        }
    }

    public static BloubLook For(string agentId)
    {
        var h = Fnv1a(agentId);
        // Shape, colour and phase read different bits of the hash, so they vary separately. The
        // cast gives a declared shape only if BloubShape values run 0..n-1.
        var shape = (BloubShape)((h >> 8) % (uint)Enum.GetValues<BloubShape>().Length);
        var color = (int)(h % (uint)BloubPalette.Colors.Length);
        var phase = ((h >> 24) & 0xFF) / 255.0;
        return new BloubLook(shape, color, phase);
    }
}
