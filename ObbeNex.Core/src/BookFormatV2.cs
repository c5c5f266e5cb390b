/*
 * Second-version helpers: a distinct magic value, an AAD string labelled v2 so it never equals the
 * v1 AAD for the same page, and the same PNG prefix check as BookFormat.
 */
using System.Buffers.Binary;
using System.Text;

namespace ObbeNex.Core;

public static class BookFormatV2
{
    public static ReadOnlySpan<byte> Magic => "ODRSBK02"u8;

    public static byte[] Aad(Guid bookId, int pageIndex, int width, int height)
        => Encoding.UTF8.GetBytes(FormattableString.Invariant($"ObbeNex/v2/{bookId:D}/{pageIndex}/{width}/{height}"));

    /// <summary>
    /// Same rules as BookFormat.ValidatePng: 33-byte minimum, signature, 13-byte IHDR, stated width
    /// and height.
    /// </summary>
    public static void ValidatePng(ReadOnlySpan<byte> png, int width, int height)
    {
        BookLimits.CheckDimensions(width, height);
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (png.Length < 33 || png.Length > BookLimits.MaxPageBytes || !png[..8].SequenceEqual(signature) ||
            !png[12..16].SequenceEqual("IHDR"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(png[8..12]) != 13 ||
            BinaryPrimitives.ReadUInt32BigEndian(png[16..20]) != (uint)width ||
            BinaryPrimitives.ReadUInt32BigEndian(png[20..24]) != (uint)height)
            throw new InvalidDataException("Invalid PNG page.");
    }
}
