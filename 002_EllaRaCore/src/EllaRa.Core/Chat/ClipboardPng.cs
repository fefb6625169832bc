using System.Buffers.Binary;

namespace EllaRa.Core.Chat;

/// <summary>Pure, allocation-light validation over bytes delivered by the
/// platform clipboard. It avoids Avalonia-only codec/thread types and
/// inspects only the PNG container structure.</summary>
public static class ClipboardPng
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Returns the one valid PNG stream at byte zero, up to and
    /// including IEND; bytes after IEND (such as a pasteboard's NUL padding)
    /// are dropped. Prepended data, truncated chunks, IEND before any image
    /// data, or invalid IHDR color/depth combinations are all rejected without
    /// interpreting any platform-owned type/UTI text.</summary>
    public static bool TryExtractValidPng(ReadOnlySpan<byte> raw, out byte[] png)
    {
        png = [];
        // Shorter input cannot hold the signature, a full IHDR chunk and an empty IEND chunk.
        if (raw.Length < 8 + 25 + 13 + 12 || !raw[..8].SequenceEqual(Signature)) return false;
        // IHDR must be the first chunk, with exactly 13 data bytes.
        if (BinaryPrimitives.ReadUInt32BigEndian(raw.Slice(8, 4)) != 13 || !raw.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        var width = BinaryPrimitives.ReadInt32BigEndian(raw.Slice(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(raw.Slice(20, 4));
        var depth = raw[24];
        var color = raw[25];
        // Width and height are read signed, so values with the top bit set turn negative and fail
        // here. Compression and filter method must be 0; interlace may be 0 or 1.
        if (width <= 0 || height <= 0 || !IsValidColorAndDepth(color, depth) || raw[26] != 0 || raw[27] != 0 || raw[28] > 1) return false;

        var sawData = false;
        // The walk starts at IHDR itself so its declared length is checked the same way as every
        // later chunk's.
        var offset = 8;
        while (offset <= raw.Length - 12)
        {
            var declaredLength = BinaryPrimitives.ReadUInt32BigEndian(raw.Slice(offset, 4));
            // Keeps chunkEnd within int range so the casts below cannot overflow; chunkEnd itself
            // is a long for the same reason.
            if (declaredLength > int.MaxValue - 12) return false;
            var chunkEnd = offset + 12L + declaredLength;
            if (chunkEnd > raw.Length) return false;
            var type = raw.Slice(offset + 4, 4);
            if (!IsAsciiChunkType(type)) return false;
            // A zero-length IDAT does not count as image data.
            if (type.SequenceEqual("IDAT"u8) && declaredLength > 0) sawData = true;
            else if (type.SequenceEqual("IEND"u8))
            {
                if (declaredLength != 0 || !sawData) return false;
                // Everything after IEND is dropped.
                png = raw[..(int)chunkEnd].ToArray();
                return true;
            }
            offset = (int)chunkEnd;
        }
        // Running out of bytes without reaching IEND means truncated or padded-only data.
        return false;
    }

    /// <summary>True when a PNG's IHDR says it can carry transparency: an
    /// alpha color type, or a tRNS chunk — the cheap path that avoids a
    /// BGRA conversion pass on the far-common opaque clipboard PNG. Anything
    /// unparseable answers false.</summary>
    public static bool MayHaveAlphaChannel(ReadOnlySpan<byte> png)
    {
        // Only the signature and the IHDR header are checked; full validation is
        // TryExtractValidPng's job.
        if (png.Length < 8 + 25 || !png[..8].SequenceEqual(Signature)
            || BinaryPrimitives.ReadUInt32BigEndian(png.Slice(8, 4)) != 13
            || !png.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        var color = png[25];
        // Color types 4 and 6 carry an alpha channel.
        if (color is 4 or 6) return true;
        var offset = 8 + 25;
        while (offset <= png.Length - 12)
        {
            var declaredLength = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(offset, 4));
            if (declaredLength > int.MaxValue - 12) return false;
            var chunkEnd = offset + 12L + declaredLength;
            if (chunkEnd > png.Length) return false;
            var type = png.Slice(offset + 4, 4);
            if (type.SequenceEqual("tRNS"u8) && declaredLength > 0) return true;
            // tRNS must come before the first IDAT, so reaching image data or IEND ends the
            // search.
            if (type.SequenceEqual("IDAT"u8) || type.SequenceEqual("IEND"u8)) return false;
            offset = (int)chunkEnd;
        }
        return false;
    }

    /// <summary>Some platform clipboard decoders hand back BGRA bytes whose
    /// alpha channel is ALL zero even though the PNG declared alpha: opaque
    /// pixels are then indistinguishable from an originally fully-transparent
    /// image, which would silently upload a blank screenshot. When and only
    /// when EVERY alpha byte is zero — any nonzero alpha anywhere in the image
    /// disproves the misdecode and leaves the pixels untouched — make the
    /// alpha channel fully opaque; the caller must log that it normalized.
    /// Returns whether normalization was applied.</summary>
    public static bool PromoteAllZeroAlphaToOpaque(Span<byte> bgraPixels)
    {
        // Empty input or a length that is not whole 4-byte pixels is left untouched.
        if (bgraPixels.Length < 4 || (bgraPixels.Length & 3) != 0) return false;
        // Single scan first (the overwhelmingly common case is real alpha and
        // must pay ~nothing), then a write pass only in the suspicious case.
        for (var alpha = 3; alpha < bgraPixels.Length; alpha += 4)
            if (bgraPixels[alpha] != 0) return false;
        // Reached only when every alpha byte was zero.
        for (var alpha = 3; alpha < bgraPixels.Length; alpha += 4)
            bgraPixels[alpha] = 0xFF;
        return true;
    }

    private static bool IsValidColorAndDepth(byte colorType, byte bitDepth) => colorType switch
    {
        0 => bitDepth is 1 or 2 or 4 or 8 or 16,
        2 => bitDepth is 8 or 16,
        3 => bitDepth is 1 or 2 or 4 or 8,
        4 => bitDepth is 8 or 16,
        6 => bitDepth is 8 or 16,
        _ => false,
    };

    /// <summary>PNG's 4-byte type code is ASCII letters (critical chunks by
    /// convention uppercase first letter; here only byte-class validity).
    /// Any non-letter byte is malformed.</summary>
    private static bool IsAsciiChunkType(ReadOnlySpan<byte> type)
    {
        for (var i = 0; i < type.Length; i++)
        {
            var c = type[i];
            // Rejects anything below 'A', between 'Z' and 'a', or above 'z'.
            if (c is < 0x41 or > 0x5A and < 0x61 or > 0x7A) return false;
        }
        return true;
    }
}
