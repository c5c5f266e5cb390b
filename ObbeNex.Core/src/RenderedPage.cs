/*
 * Immutable record pairing PNG bytes with their dimensions; record equality compares the array by
 * reference.
 */
namespace ObbeNex.Core;

public sealed record RenderedPage(byte[] Png, int Width, int Height);
