/*
 * Request and response shapes for opening a book. The client sends a book id and a device
 * fingerprint. It gets back where to download the content, a key wrapped for that device, and the
 * size, hash and format needed to check what it receives.
 */
namespace ObbeNex.Viewer.Api.Models;

public sealed class OpenBookRequest
{
    public long BookId { get; set; }

    public string DeviceFingerprint { get; set; } = string.Empty;
}

public sealed class OpenBookResponse
{
    public long BookId { get; set; }

    public Guid ContentBookId { get; set; }

    public string BookName { get; set; } = string.Empty;

    public string ContentUrl { get; set; } = string.Empty;

    public string DeviceWrappedKey { get; set; } =
        string.Empty;

    public string KeyWrapAlgorithm { get; set; } =
        string.Empty;

    public string Sha256 { get; set; } =
        string.Empty;

    public long SizeBytes { get; set; }

    public int PageCount { get; set; }

    /// <summary>
    /// OpenBookAsync accepts only the exact ordinal value ODRSBK02 here.
    /// </summary>
    public string Format { get; set; } =
        string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; set; }
}
