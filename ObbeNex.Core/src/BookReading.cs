/*
 * Opens a book written by BookFormat.WriteAsync and serves decrypted pages while the license
 * holds. Open checks the structure and verifies the publisher signature over the raw header. It
 * then checks the manifest fields, dates, device fingerprint, key envelope and exact page layout,
 * and only then unwraps the book key. The returned BookSession owns the file and key. Each
 * ReadPage calls EnsureValid, checks the page hash, decrypts and rechecks the PNG.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeNex.Core;

public sealed record BookManifestV2(int Version, Guid BookId, string Title, DateTimeOffset CreatedAtUtc,
    string ContentEncryption, string KeyWrapAlgorithm, string LicenseKeyId, string ServerWrappedKey, PageInfo[] Pages);

public sealed class BookSession : IDisposable
{
    private readonly FileStream _file;
    private readonly byte[] _key;
    /// <summary>
    /// Starts at construction; monotonic, so clock changes do not affect it.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly long[] _offsets;
    /// <summary>
    /// License time left at open, compared against _elapsed.
    /// </summary>
    private readonly TimeSpan _remaining;
    /// <summary>
    /// Latest wall-clock time seen; only moves forward.
    /// </summary>
    private DateTimeOffset _lastSeenUtc;
    private bool _disposed;
    public BookManifest Manifest { get; }

    private BookSession(FileStream file, byte[] key, BookManifest manifest, long[] offsets, DateTimeOffset now)
    {
        _file = file; _key = key; Manifest = manifest; _offsets = offsets;
        _remaining = manifest.ExpiresAtUtc - now; _lastSeenUtc = now;
    }

    /// <summary>
    /// The caller must dispose the result; on failure the file is closed and any unwrapped key
    /// wiped before rethrowing.
    /// </summary>
    public static BookSession Open(string path, RSA publisherPublicKey, RSA devicePrivateKey, DateTimeOffset now)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[]? bookKey = null;
        try
        {
            if (publisherPublicKey.KeySize < 3072 || file.Length < 16 || file.Length > BookLimits.MaxPackageBytes)
                throw new InvalidDataException("Invalid book or publisher identity.");
            Span<byte> prefix = stackalloc byte[16];
            file.ReadExactly(prefix);
            if (!prefix[..8].SequenceEqual(BookFormat.Magic)) throw new InvalidDataException("This is not an Jalmevan protected book.");
            int headerLength = BinaryPrimitives.ReadInt32LittleEndian(prefix[8..12]), sigLength = BinaryPrimitives.ReadInt32LittleEndian(prefix[12..16]);
            // The signature must be exactly one publisher modulus long, e.g. 384 bytes for
            // RSA-3072.
            if (headerLength is < 2 or > BookLimits.MaxHeaderBytes || sigLength != publisherPublicKey.KeySize / 8 || sigLength > 1024 ||
                16L + headerLength + sigLength > file.Length) throw new InvalidDataException("Invalid book header length.");
            var header = new byte[headerLength]; var sig = new byte[sigLength];
            file.ReadExactly(header); file.ReadExactly(sig);
            // Verified before deserializing, so unsigned JSON is never parsed.
            if (!publisherPublicKey.VerifyData(header, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new CryptographicException("The book signature is invalid or belongs to another publisher.");
            var manifest = JsonSerializer.Deserialize<BookManifest>(header, BookLimits.Json) ?? throw new InvalidDataException("Missing book header.");
            BookFormat.ValidateDetails(new(manifest.BookId, manifest.Title, manifest.Recipient, manifest.IssuedAtUtc, manifest.ExpiresAtUtc));
            if (manifest.Version != 1 || manifest.Pages == null || manifest.Pages.Length is < 1 or > BookLimits.MaxPages) throw new InvalidDataException("Unsupported book format.");
            CheckDates(manifest, now);
            // The fingerprint is derived from the private key and must equal the one stored at
            // issue.
            if (manifest.DeviceFingerprint != DeviceRequest.Create(devicePrivateKey).Fingerprint)
                throw new CryptographicException("This copy was issued to a different device.");
            // Caps the Base64 text before decoding; the decoded envelope must be one device
            // modulus long.
            if (manifest.WrappedKey == null || manifest.WrappedKey.Length > 1400) throw new InvalidDataException("Invalid key envelope.");
            byte[] wrapped = Convert.FromBase64String(manifest.WrappedKey);
            if (wrapped.Length != devicePrivateKey.KeySize / 8) throw new InvalidDataException("Invalid key envelope size.");
            var offsets = new long[manifest.Pages.Length];
            // Records follow the signature in manifest order; the last must end exactly at end of
            // file.
            long expected = file.Position;
            for (int i = 0; i < manifest.Pages.Length; i++)
            {
                var page = manifest.Pages[i] ?? throw new InvalidDataException("Missing page.");
                BookLimits.CheckDimensions(page.Width, page.Height);
                // 61 is the smallest record: 28 bytes of nonce and tag plus a 33-byte PNG.
                if (page.PayloadLength is < 61 or > (BookLimits.MaxPageBytes + 28) || page.Sha256 == null || page.Sha256.Length != 64 || !page.Sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Invalid page descriptor.");
                offsets[i] = expected; expected = checked(expected + page.PayloadLength);
                if (expected > file.Length) throw new InvalidDataException("Truncated page data.");
            }
            if (expected != file.Length) throw new InvalidDataException("Unexpected trailing book data.");
            // Runs only after every structural check has passed.
            bookKey = devicePrivateKey.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            if (bookKey.Length != 32) throw new CryptographicException("Invalid book key.");
            return new BookSession(file, bookKey, manifest, offsets, now);
        }
        catch { if (bookKey != null) CryptographicOperations.ZeroMemory(bookKey); file.Dispose(); throw; }
    }

    public void EnsureValid(DateTimeOffset now)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        CheckDates(Manifest, now);
        // Fails if the clock reads over two minutes before the latest time seen, or if elapsed
        // time reaches the time left at open. Example: opened with 10 days left, it fails after 10
        // elapsed days even if the clock was set back.
        if (now < _lastSeenUtc.AddMinutes(-2) || _elapsed.Elapsed >= _remaining)
            throw new InvalidDataException("The license expired or the local clock changed.");
        if (now > _lastSeenUtc) _lastSeenUtc = now;
    }

    private static void CheckDates(BookManifest manifest, DateTimeOffset now)
    {
        // Two minutes of skew allowed before issue; the expiry instant itself is invalid.
        if (now < manifest.IssuedAtUtc.AddMinutes(-2) || now >= manifest.ExpiresAtUtc)
            throw new InvalidDataException("The book license is expired or the system date is incorrect.");
    }

    public RenderedPage ReadPage(int index, DateTimeOffset now)
    {
        EnsureValid(now);
        // The unsigned cast makes a negative index large, so one comparison rejects both ends.
        if ((uint)index >= Manifest.Pages.Length) throw new ArgumentOutOfRangeException(nameof(index));
        PageInfo page = Manifest.Pages[index];
        _file.Position = _offsets[index];
        var record = new byte[page.PayloadLength];
        _file.ReadExactly(record);
        // Constant-time hash check before any decryption.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(record), Convert.FromHexString(page.Sha256)))
            throw new CryptographicException("Page integrity validation failed.");
        var png = new byte[page.PayloadLength - 28];
        try
        {
            using var aes = new AesGcm(_key, 16);
            // Uses the v1 AAD, as WriteAsync did; on a tag mismatch the buffer is wiped.
            aes.Decrypt(record.AsSpan(0,12), record.AsSpan(28), record.AsSpan(12,16), png, BookFormat.Aad(Manifest.BookId, index, page.Width, page.Height));
            BookFormat.ValidatePng(png, page.Width, page.Height);
            return new RenderedPage(png, page.Width, page.Height);
        }
        catch { CryptographicOperations.ZeroMemory(png); throw; }
    }

    public void Dispose()
    {
        // A second call returns at once; later EnsureValid and ReadPage throw
        // ObjectDisposedException.
        if (_disposed) return; _disposed = true;
        CryptographicOperations.ZeroMemory(_key); _file.Dispose();
    }
}
