/*
 * Downloads book content from a URL into a local cache file and accepts it only if its length and
 * SHA-256 match the expected values. Data is streamed into a uniquely named .partial file while
 * being hashed. The file is renamed to .odbook only after both checks pass. On any failure,
 * including cancellation, the partial file is deleted and the exception rethrown, so a returned
 * path names a complete, verified file.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ObbeNex.Viewer.Storage;

public sealed class ProtectedBookDownloader : IDisposable
{
    /// <summary>
    /// A separate client with no base address, so contentUrl must be absolute.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };
    public async Task<string> DownloadAsync(string contentUrl, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(contentUrl))
        {
            throw new ArgumentException("Content URL is required.", nameof(contentUrl));
        }

        if (expectedSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize));
        }

        // The expected hash must be 64 hex characters in either case. It is compared
        // case-insensitively with the uppercase hex produced below.
        if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Invalid expected SHA256.", nameof(expectedSha256));
        }

        // The cache lives in a fixed folder under the user's local application data and is created
        // if absent.
        string cacheDirectory = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "JalmevanProtectedBooks", "Cache" );

        Directory.CreateDirectory( cacheDirectory );

        // A fresh GUID per call means repeated downloads of the same book produce separate files
        // and never collide with an earlier partial file.
        string fileId = Guid.NewGuid().ToString( "N" );

        string finalFile = Path.Combine( cacheDirectory, fileId + ".odbook" );

        string tempFile = Path.Combine( cacheDirectory, fileId + ".partial" );

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync( contentUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken );

            // Completing on headers lets the body be streamed instead of buffered. A non-2xx
            // status throws here, before any file is created.
            response.EnsureSuccessStatusCode();

            long totalBytes = 0;

            string actualSha256;

            Stream network = await response.Content.ReadAsStreamAsync( cancellationToken );
            try
            {
                // CreateNew fails rather than overwriting if the name already exists;
                // FileShare.None keeps other processes out while writing.
                FileStream file = new( tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan );
                try
                {
                    using IncrementalHash hash = IncrementalHash.CreateHash( HashAlgorithmName.SHA256 );

                    byte[] buffer = new byte[ 65536 ];
                    try
                    {
                        while (true)
                        {
                            int read = await network.ReadAsync( buffer.AsMemory(), cancellationToken );

                            if (read == 0)
                            {
                                break;
                            }

                            // Checked addition and the early size test stop a server that sends
                            // too much. For example, with 1000 expected, a running total of 1001
                            // throws before that chunk is hashed or written.
                            totalBytes = checked(totalBytes + read);

                            if (totalBytes > expectedSize)
                            {
                                throw new InvalidDataException( "حجم الكتاب الذي تم تنزيله أكبر من الحجم المتوقع." );
                            }

                            // Each chunk is hashed and written from the same buffer, so the hash
                            // covers exactly the bytes on disk.
                            hash.AppendData( buffer, 0, read );

                            await file.WriteAsync( buffer.AsMemory( 0, read ), cancellationToken );
                        }

                        await file.FlushAsync( cancellationToken );

                        actualSha256 = Convert.ToHexString( hash.GetHashAndReset() );
                    }
                    finally
                    {
                        // The buffer is cleared whether the loop finishes or throws.
                        CryptographicOperations.ZeroMemory( buffer );
                    }
                }
                finally
                {
                    // The file is closed before the size check and the rename below, which
                    // requires it to be released.
                    await file.DisposeAsync();
                }
            }
            finally
            {
                await network.DisposeAsync();
            }

            // A short download, for example 900 of 1000 bytes, is caught only here, after the
            // stream ends.
            if (totalBytes != expectedSize)
            {
                throw new InvalidDataException( "حجم الكتاب لا يطابق الحجم المتوقع. " + $"Expected: {expectedSize}, " + $"Actual: {totalBytes}" );
            }

            if (!string.Equals( actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase ))
            {
                throw new CryptographicException( "بصمة الكتاب SHA256 لا تطابق النسخة الموثوقة." );
            }

            // The rename happens only after both checks, so a .odbook name is given only to fully
            // verified content.
            File.Move( tempFile, finalFile );

            return finalFile;
        }
        catch
        {
            // Cleanup errors are swallowed so that the caller sees the original exception.
            try
            {
                if (File.Exists( tempFile ))
                {
                    File.Delete( tempFile );
                }
            }
            catch
            {
            }

            throw;
        }
    }

        public void Dispose() => _httpClient.Dispose();
}
