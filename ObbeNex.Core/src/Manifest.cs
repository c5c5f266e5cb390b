/*
 * Records describing a book manifest: book identity, recipient, validity window, device
 * fingerprint, wrapped key, and per-page size, length and hash.
 */
using System.Text; using System.Text.Json;
namespace ObbeNex.Core;

public sealed record PageInfo(int Width,int Height,int PayloadLength,string Sha256);
public sealed record BookManifest(
    int Version,
    Guid BookId,
    string Title,
    string Recipient,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string DeviceFingerprint,
    string WrappedKey,
    PageInfo[] Pages
);
