/*
 * Packages rendered page images into a device-bound, publisher-signed book file. WriteAsync asks
 * renderPage for each page in order and checks it with ValidatePng. It encrypts each page with
 * AES-GCM under a fresh book key, binds it with Aad, and spools the records to a temporary file.
 * It then wraps the book key for the device's RSA key and signs the JSON manifest. Prefix,
 * manifest, signature and records are assembled in a second temporary file, which is moved onto
 * the destination only at the end.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObbeNex.Core;

public static class BookFormat
{
    /// <summary>
    /// Eight bytes that open every book written here.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "ODRSBK01"u8;

    /// <summary>
    /// Authenticated but not stored: a record read under another book id, index or dimensions fails
    /// decryption.
    /// </summary>
    public static byte[] Aad(Guid bookId, int index, int width, int height)
        => Encoding.UTF8.GetBytes(FormattableString.Invariant($"ObbeNex/v1/{bookId:D}/{index}/{width}/{height}"));

    /// <summary>
    /// Checks only the fixed prefix: at least 33 bytes (8 signature, 4 length, 4 type, 13 IHDR
    /// data, 4 CRC), at most MaxPageBytes, a 13-byte IHDR first, and big-endian width and height
    /// equal to the stated ones.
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

    /// <summary>
    /// Title 1–200 and recipient 1–120 characters, neither blank nor holding control characters;
    /// expiry after issue and at most five years later.
    /// </summary>
    public static void ValidateDetails(BookDetails info)
    {
        if (info.BookId == Guid.Empty ||
            string.IsNullOrWhiteSpace(info.Title) || info.Title.Length > 200 ||
            string.IsNullOrWhiteSpace(info.Recipient) || info.Recipient.Length > 120 ||
            info.Title.Any(char.IsControl) || info.Recipient.Any(char.IsControl) ||
            info.ExpiresAtUtc <= info.IssuedAtUtc || info.ExpiresAtUtc > info.IssuedAtUtc.AddYears(5))
            throw new InvalidDataException("Invalid book title, recipient, or validity dates.");
    }

    public static async Task WriteAsync(string destination, BookDetails details, DeviceRequest device,
        RSA publisherSigningKey, int pageCount, Func<int, Task<RenderedPage>> renderPage, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateDetails(details);
        if (pageCount is < 1 or > BookLimits.MaxPages) throw new InvalidDataException("Unsupported page count.");
        if (publisherSigningKey.KeySize < 3072)
            throw new CryptographicException("Publisher key must be at least RSA-3072.");
        using var deviceKey = device.OpenPublicKey();
        string output = Path.GetFullPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        if (File.Exists(output)) throw new IOException("The destination already exists. Choose a new filename.");
        // Random sibling names in the destination directory, so the final move is a rename.
        string spoolPath = output + "." + Guid.NewGuid().ToString("N") + ".partial";
        string finalPath = output + "." + Guid.NewGuid().ToString("N") + ".partial";
        // The index fills the last four of twelve nonce bytes, so each page of a book gets a
        // distinct nonce.
        byte[] bookKey = RandomNumberGenerator.GetBytes(32);
        byte[] noncePrefix = RandomNumberGenerator.GetBytes(8);
        try
        {
            var pages = new PageInfo[pageCount];
            using (var aes = new AesGcm(bookKey, 16))
            {
                // DeleteOnClose removes the spool on dispose, so the final file is written while
                // it is still open.
                await using (var spool = new FileStream(spoolPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                    64 * 1024, FileOptions.Asynchronous | FileOptions.DeleteOnClose))
                {
                    for (int i = 0; i < pageCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        RenderedPage page = await renderPage(i);
                        try
                        {
                            ValidatePng(page.Png, page.Width, page.Height);
                            // Layout: nonce 0–11, tag 12–27, ciphertext from 28; a 1,000-byte page
                            // becomes a 1,028-byte record.
                            var record = new byte[checked(page.Png.Length + 28)];
                            noncePrefix.CopyTo(record, 0);
                            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8, 4), checked((uint)i));
                            aes.Encrypt(record.AsSpan(0, 12), page.Png, record.AsSpan(28), record.AsSpan(12, 16), Aad(details.BookId, i, page.Width, page.Height));
                            // Hashes the whole record, so readers can reject damage before
                            // decrypting.
                            pages[i] = new(page.Width, page.Height, record.Length, Convert.ToHexString(SHA256.HashData(record)));
                            // Leaves room for the 16-byte prefix, the largest header and 1024
                            // signature bytes.
                            if (spool.Length + record.Length > BookLimits.MaxPackageBytes - 16 - BookLimits.MaxHeaderBytes - 1024) throw new InvalidDataException("The protected book is too large.");
                            await spool.WriteAsync(record, cancellationToken);
                        }
                        finally
                        {
                            // Wipes the plaintext whether encryption succeeded or threw.
                            CryptographicOperations.ZeroMemory(page.Png);
                        }
                        // With 3 pages this reports 33, 66, 100.
                        progress?.Report((i + 1) * 100 / pageCount);
                    }

                    var header = new BookManifest(1, details.BookId, details.Title, details.Recipient, details.IssuedAtUtc, details.ExpiresAtUtc, device.Fingerprint,
                        Convert.ToBase64String(deviceKey.Encrypt(bookKey, RSAEncryptionPadding.OaepSHA256)), pages);
                    byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, BookLimits.Json);
                    if (headerBytes.Length > BookLimits.MaxHeaderBytes) throw new InvalidDataException("Header too large.");
                    // The signature covers the exact serialized bytes that are written next.
                    byte[] signature = publisherSigningKey.SignData(headerBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    await using (var result = new FileStream(finalPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                    {
                        var prefix = new byte[16];
                        Magic.CopyTo(prefix);
                        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(8, 4), headerBytes.Length);
                        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(12, 4), signature.Length);
                        await result.WriteAsync(prefix, cancellationToken);
                        await result.WriteAsync(headerBytes, cancellationToken);
                        await result.WriteAsync(signature, cancellationToken);
                        spool.Position = 0;
                        await spool.CopyToAsync(result, cancellationToken);
                        // Flush(true) also asks the OS to write through to disk before the rename.
                        await result.FlushAsync(cancellationToken); result.Flush(true);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(finalPath, output);
            }
        }
        finally
        {
            // After a successful move finalPath no longer exists, so only leftovers are removed.
            CryptographicOperations.ZeroMemory(bookKey);
            TryDelete(finalPath);
            TryDelete(spoolPath);
        }
    }

    /// <summary>
    /// Swallows file system errors so they cannot replace an exception already propagating.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
