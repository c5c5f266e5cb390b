/*
 * Opens an ODRSBK02 package, validates its header, manifest and page layout, and keeps the open
 * file and a private copy of the 32-byte content key so pages can be decrypted one at a time. Open
 * reads a 16-byte header: 8 magic bytes, then little-endian manifest and wrap lengths. It then
 * reads both blocks, validates the manifest and records each page's absolute offset, requiring the
 * pages to end exactly at end of file. ReadPage calls EnsureValid, seeks to the stored offset,
 * verifies the hash and embedded index, then AES-GCM decrypts. Every read moves the one shared
 * FileStream position.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeNex.Core;

/// <summary>
/// Holds one unwrapped content key and exposes only bounded random page reads.
/// No temporary plaintext files are created.
/// </summary>
public sealed class BookSessionV2 : IDisposable
{
    /// <summary>
    /// Stays open for the session's lifetime and is closed only by Dispose.
    /// </summary>
    private readonly FileStream _file;
    /// <summary>
    /// Owned by the session and zeroed in Dispose.
    /// </summary>
    private readonly byte[] _bookKey;
    /// <summary>
    /// Absolute file positions of each page payload, filled by Open in manifest order.
    /// </summary>
    private readonly long[] _offsets;
    /// <summary>
    /// Monotonic timer started at construction, so changing the device clock does not affect it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _elapsed = System.Diagnostics.Stopwatch.StartNew();
    private readonly TimeSpan _remaining;
    /// <summary>
    /// Latest wall-clock time seen. It only moves forward and is used to detect the clock being set
    /// back.
    /// </summary>
    private DateTimeOffset _lastSeenUtc;
    private bool _disposed;

    public BookManifestV2 Manifest { get; }
    public int PageCount => Manifest.Pages.Length;
    public DateTimeOffset ExpiresAtUtc { get; }

    private BookSessionV2(FileStream file, byte[] bookKey, BookManifestV2 manifest,
        long[] offsets, DateTimeOffset now, DateTimeOffset expiresAtUtc)
    {
        _file = file; _bookKey = bookKey; Manifest = manifest; _offsets = offsets;
        // Fixes the session's time budget at open. For example, now 09:00 and expiry 10:00 give
        // one hour of stopwatch time, whatever the clock later says.
        _remaining = expiresAtUtc - now;
        _lastSeenUtc = now;
        ExpiresAtUtc = expiresAtUtc;
    }

    public static BookSessionV2 Open(
        string path,
        ReadOnlySpan<byte> bookKey,
        Guid expectedBookId,
        int expectedPageCount,
        string expectedKeyWrapAlgorithm,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset now)
    {
        // All arguments are checked before the file is opened, so bad input never leaves a handle
        // to clean up.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (bookKey.Length != 32)
            throw new CryptographicException("Invalid AES-256 book key.");

        if (expectedBookId == Guid.Empty)
            throw new InvalidDataException("Invalid expected book id.");

        if (expectedPageCount is <= 0 or > BookLimits.MaxPages)
            throw new InvalidDataException("Invalid expected page count.");

        if (expiresAtUtc <= now)
            throw new InvalidDataException("صلاحية فتح الكتاب منتهية.");

        var file = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);

        // kept and success drive the outer finally: on any failure the key copy is wiped and the
        // file is closed.
        byte[]? kept = null;
        var success = false;

        try
        {
            // 16 bytes is the fixed header size, so anything shorter cannot be a package.
            if (file.Length is < 16 or > BookLimits.MaxPackageBytes)
                throw new InvalidDataException("Invalid protected book size.");

            Span<byte> header = stackalloc byte[16];
            file.ReadExactly(header);

            if (!header[..8].SequenceEqual(BookFormatV2.Magic))
                throw new InvalidDataException(
                    "This is not an ODRSBK02 protected book.");

            var manifestLength = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
            var wrapLength = BinaryPrimitives.ReadInt32LittleEndian(header[12..16]);

            // 16L makes the sum long, so two large int lengths cannot overflow before they are
            // compared with the file size.
            if (manifestLength is < 2 or > BookLimits.MaxHeaderBytes ||
                wrapLength is < 384 or > 1024 ||
                16L + manifestLength + wrapLength > file.Length)
                throw new InvalidDataException("Invalid protected book header.");

            var manifestBytes = new byte[manifestLength];
            var wrapBytes = new byte[wrapLength];

            // After these two reads the position is 16 + manifestLength + wrapLength, which
            // becomes the first page's offset below.
            file.ReadExactly(manifestBytes);
            file.ReadExactly(wrapBytes);

            try
            {
                var manifest =
                    JsonSerializer.Deserialize<BookManifestV2>(
                        manifestBytes,
                        BookLimits.Json)
                    ?? throw new InvalidDataException("Missing ODRSBK02 manifest.");

                ValidateManifest(
                    manifest,
                    expectedBookId,
                    expectedPageCount,
                    expectedKeyWrapAlgorithm);

                var offsets = new long[manifest.Pages.Length];
                var current = file.Position;

                for (var i = 0; i < manifest.Pages.Length; i++)
                {
                    var page =
                        manifest.Pages[i]
                        ?? throw new InvalidDataException(
                            "Missing page descriptor.");

                    BookLimits.CheckDimensions(page.Width, page.Height);

                    // The payload is a 12-byte nonce, a 16-byte tag, then ciphertext, so 28 bytes
                    // are overhead. The plaintext is PayloadLength − 28, which here must be
                    // between 33 and MaxPageBytes.
                    if (page.PayloadLength is < 61 or > BookLimits.MaxPageBytes + 28)
                        throw new InvalidDataException(
                            "Invalid encrypted page size.");

                    // Exactly 64 hex characters encode a 32-byte SHA-256 digest. This check
                    // ensures Convert.FromHexString in ReadPage cannot fail.
                    if (string.IsNullOrWhiteSpace(page.Sha256) ||
                        page.Sha256.Length != 64 ||
                        !page.Sha256.All(Uri.IsHexDigit))
                        throw new InvalidDataException(
                            "Invalid page SHA256.");

                    offsets[i] = current;

                    // A sum that passes long.MaxValue throws OverflowException instead of wrapping
                    // to a small offset.
                    checked
                    {
                        current += page.PayloadLength;
                    }

                    if (current > file.Length)
                        throw new InvalidDataException(
                            "Truncated encrypted page data.");
                }

                // Pages must fill the file exactly, so appended or missing bytes reject the
                // package.
                if (current != file.Length)
                    throw new InvalidDataException(
                        "Unexpected trailing protected book data.");

                // The caller's span is copied so the session owns key material it can zero
                // independently.
                kept = bookKey.ToArray();

                var session = new BookSessionV2(
                    file,
                    kept,
                    manifest,
                    offsets,
                    now,
                    expiresAtUtc);

                // success is set only after the session exists. From then on the session owns the
                // file and key, and the outer finally leaves them alone.
                success = true;
                return session;
            }
            finally
            {
                // Both header blocks are wiped whether validation succeeded or threw.
                CryptographicOperations.ZeroMemory(manifestBytes);
                CryptographicOperations.ZeroMemory(wrapBytes);
            }
        }
        finally
        {
            if (!success)
            {
                if (kept != null)
                    CryptographicOperations.ZeroMemory(kept);

                file.Dispose();
            }
        }
    }

    /// <summary>
    /// A mismatched book id or key-wrap algorithm throws CryptographicException. All other
    /// malformed fields throw InvalidDataException.
    /// </summary>
    private static void ValidateManifest(
        BookManifestV2 manifest,
        Guid expectedBookId,
        int expectedPageCount,
        string expectedKeyWrapAlgorithm)
    {
        if (manifest.Version != 2)
            throw new InvalidDataException(
                "Unsupported protected book version.");

        if (manifest.BookId != expectedBookId)
            throw new CryptographicException(
                "The downloaded content does not match the authorized book.");

        if (string.IsNullOrWhiteSpace(manifest.Title) ||
            manifest.Title.Length > 200 ||
            manifest.Title.Any(char.IsControl))
            throw new InvalidDataException("Invalid book title.");

        // Rejects a missing creation date, which deserializes to default(DateTimeOffset).
        if (manifest.CreatedAtUtc == default)
            throw new InvalidDataException("Invalid book creation date.");

        // Besides matching the caller's expected count, the count is re-checked against
        // 1..MaxPages.
        if (manifest.Pages == null ||
            manifest.Pages.Length != expectedPageCount ||
            manifest.Pages.Length is < 1 or > BookLimits.MaxPages)
            throw new InvalidDataException(
                "Book page count mismatch.");

        if (string.IsNullOrWhiteSpace(manifest.ContentEncryption))
            throw new InvalidDataException(
                "Missing content encryption algorithm.");

        if (string.IsNullOrWhiteSpace(manifest.KeyWrapAlgorithm) ||
            !string.Equals(
                manifest.KeyWrapAlgorithm,
                expectedKeyWrapAlgorithm,
                StringComparison.Ordinal))
            throw new CryptographicException(
                "Book key-wrap algorithm mismatch.");

        if (string.IsNullOrWhiteSpace(manifest.LicenseKeyId) ||
            manifest.LicenseKeyId.Length > 64 ||
            !manifest.LicenseKeyId.All(c =>
                char.IsAsciiLetterOrDigit(c) ||
                c is '-' or '.' or '_'))
            throw new InvalidDataException(
                "Invalid license key identifier.");

        // The length cap is applied before decoding. 4096 base64 characters decode to at most 3072
        // bytes.
        if (string.IsNullOrWhiteSpace(manifest.ServerWrappedKey) ||
            manifest.ServerWrappedKey.Length > 4096)
            throw new InvalidDataException(
                "Invalid server wrapped key.");

        // Malformed base64 surfaces as InvalidDataException rather than FormatException. The
        // decoded bytes are zeroed once their length has been checked.
        try
        {
            var wrapped = Convert.FromBase64String(
                manifest.ServerWrappedKey);

            try
            {
                if (wrapped.Length < 384)
                    throw new InvalidDataException(
                        "Invalid server wrapped key size.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(wrapped);
            }
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                "Invalid server wrapped key.",
                exception);
        }
    }

    /// <summary>
    /// Three checks must pass: wall-clock expiry, no rollback beyond two minutes, and the stopwatch
    /// budget. With last seen at 10:00, a time of 09:59 passes and 09:57 is rejected as a clock
    /// change.
    /// </summary>
    public void EnsureValid(DateTimeOffset now)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (now >= ExpiresAtUtc)
            throw new InvalidDataException(
                "صلاحية فتح الكتاب انتهت.");

        if (now < _lastSeenUtc.AddMinutes(-2))
            throw new InvalidDataException(
                "تم اكتشاف تغيير غير صالح في ساعة الجهاز.");

        // Catches a clock that was set back to stretch the session, because elapsed real time is
        // measured independently of now.
        if (_elapsed.Elapsed >= _remaining)
            throw new InvalidDataException(
                "صلاحية فتح الكتاب انتهت.");

        // Only moves forward, so the two-minute tolerance never accumulates into a steady backward
        // drift.
        if (now > _lastSeenUtc)
            _lastSeenUtc = now;
    }

    public RenderedPage ReadPage(int index, DateTimeOffset now)
    {
        EnsureValid(now);

        // The uint cast also rejects negative indexes in a single comparison.
        if ((uint)index >= (uint)Manifest.Pages.Length)
            throw new ArgumentOutOfRangeException(nameof(index));

        var page = Manifest.Pages[index];
        _file.Position = _offsets[index];

        var payload = new byte[page.PayloadLength];
        byte[]? plain = null;

        try
        {
            _file.ReadExactly(payload);

            // The hash covers the whole payload, including nonce and tag, and is compared in fixed
            // time.
            var hash = SHA256.HashData(payload);
            var expectedHash = Convert.FromHexString(page.Sha256);

            try
            {
                if (!CryptographicOperations.FixedTimeEquals(hash, expectedHash))
                    throw new CryptographicException(
                        "Page integrity validation failed.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
                CryptographicOperations.ZeroMemory(expectedHash);
            }

            // Bytes 8–11, the last four bytes of the nonce, hold the page index in big-endian. For
            // page 5 they read 00 00 00 05. A payload moved to another slot is rejected here.
            var embeddedIndex = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8, 4));

            if (embeddedIndex != index)
                throw new CryptographicException(
                    "Encrypted page index mismatch.");

            plain = new byte[page.PayloadLength - 28];

            // Tag size 16 matches the 12..28 tag slice below.
            using var aes = new AesGcm(_bookKey, AesGcm.TagByteSizes.MaxSize);

            // The associated data binds book id, index, width and height. Changing any of them
            // makes Decrypt throw a CryptographicException on tag mismatch.
            aes.Decrypt(
                payload.AsSpan(0, 12),
                payload.AsSpan(28),
                payload.AsSpan(12, 16),
                plain,
                BookFormatV2.Aad(
                    Manifest.BookId,
                    index,
                    page.Width,
                    page.Height));

            // The decrypted bytes are checked by BookFormatV2.ValidatePng against the declared
            // width and height before they are returned.
            BookFormatV2.ValidatePng(
                plain,
                page.Width,
                page.Height);

            // Clearing plain passes the buffer to the caller, so the finally zeroes it only when
            // something failed.
            var result = plain;
            plain = null;

            return new RenderedPage(
                result,
                page.Width,
                page.Height);
        }
        finally
        {
            // The ciphertext buffer is wiped on every path, both success and failure.
            CryptographicOperations.ZeroMemory(payload);

            if (plain != null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, EnsureValid and so ReadPage throw
        // ObjectDisposedException.
        if (_disposed)
            return;

        _disposed = true;
        CryptographicOperations.ZeroMemory(_bookKey);
        _file.Dispose();
    }
}
