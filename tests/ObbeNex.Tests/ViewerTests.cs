/*
 * End-to-end viewer tests against the shared books API stub. They cover sign-in and the library
 * list, device registration, and opening a book. Opening means downloading the package, unwrapping
 * its key and reading every page with BookSessionV2. They also check that packages are refused
 * when their parameters do not match or their bytes are changed. Further tests check how the API
 * client reports refusals, how the downloader checks size and hash, and that the integrity check
 * needs a signed manifest. Most tests start from a new sign-in and a fresh device grant, so they
 * do not depend on each other.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObbeNex.Core;
using ObbeNex.Viewer.Api;
using ObbeNex.Viewer.Api.Models;
using ObbeNex.Viewer.Security;
using ObbeNex.Viewer.Storage;
using ObbeNex.Windows;
using SkiaSharp;
using Xunit;

namespace ObbeNex.Tests;

[Collection(StubCollection.Name)]
public sealed class ViewerTests(StubServer stub)
{
    [Fact]
    public async Task SignIn_ThenLibraryListsTheUsersBooks()
    {
        using var api = new ViewerApiClient();
        LoginData login = await api.LoginAsync(new LoginRequest { UserName = StubServer.UserName, Password = StubServer.Password });

        var books = await api.GetUserBooksAsync();

        Assert.Equal(StubServer.UserName, login.UserName);
        // Book 2 has no owners in the fixture's data, so only book 1 is listed.
        Assert.Equal([StubServer.OwnedBookId], books.Select(b => b.BookId));
    }

    [Fact]
    public async Task RegisterDevice_WithDeviceIdentityKey()
    {
        using var api = await StubServer.SignInAsync();
        using var device = new DeviceIdentity(RSA.Create(2048));

        var result = await api.RegisterDeviceAsync(new RegisterDeviceRequest { PublicKeySpki = device.PublicKeySpki, DeviceName = device.DeviceName, Platform = device.Platform });

        // The stub numbers devices from 1 upward, and the returned fingerprint must equal the one
        // the client worked out from its own key.
        Assert.True(result.DeviceId > 0);
        Assert.Equal(device.Fingerprint, result.DeviceFingerprint);
    }

    [Fact]
    public async Task OpenBook_DownloadsUnwrapsReadsEveryPageAndWatermarks()
    {
        using var api = await StubServer.SignInAsync();
        var (access, path, key) = await StubServer.GrantAsync(api);

        // The content book id, page count, key-wrap algorithm and expiry all come from the open
        // response, and the session checks the package against each of them.
        using var session = BookSessionV2.Open(path, key, access.ContentBookId, access.PageCount, access.KeyWrapAlgorithm, access.ExpiresAtUtc, DateTimeOffset.UtcNow);
        RenderedPage[] pages = Enumerable.Range(0, session.PageCount).Select(i => session.ReadPage(i, DateTimeOffset.UtcNow)).ToArray();
        RenderedPage marked = new PageWatermarkRenderer().Apply(pages[0], new WatermarkPayload { UserName = StubServer.UserName, BookId = access.BookId, PageNumber = 1, Token = "T" });

        // Decryption must give back exactly the PNG files the fixture wrote, in page order.
        Assert.Equal(stub.OwnedPages, pages.Select(p => p.Png));
        using SKBitmap before = SKBitmap.Decode(pages[0].Png), after = SKBitmap.Decode(marked.Png);
        // The watermark keeps the page size, both as reported and as decoded, but must change at
        // least one pixel.
        Assert.Equal((before.Width, before.Height), (marked.Width, marked.Height));
        Assert.Equal((before.Width, before.Height), (after.Width, after.Height));
        Assert.NotEqual(before.Pixels, after.Pixels);
    }

    [Fact]
    public async Task Odrsbk02_RejectsMismatchTamperingExpiryAndDisposedReads()
    {
        using var api = await StubServer.SignInAsync();
        var (access, path, key) = await StubServer.GrantAsync(api);
        var now = DateTimeOffset.UtcNow;
        // Each argument defaults to the granted value, with expiry one hour from now, so each
        // check below changes exactly one input.
        BookSessionV2 Open(string file, byte[]? bookKey = null, Guid? id = null, int? pages = null, string? wrap = null) =>
            BookSessionV2.Open(file, bookKey ?? key, id ?? access.ContentBookId, pages ?? access.PageCount, wrap ?? access.KeyWrapAlgorithm, now.AddHours(1), now);

        // A different content book id fails as a crypto error, while a page count one too high is
        // a format error.
        Assert.Throws<CryptographicException>(() => Open(path, id: Guid.NewGuid()));
        Assert.Throws<InvalidDataException>(() => Open(path, pages: access.PageCount + 1));
        // Only the granted name, RSA-OAEP-256, is accepted; a plain RSA-OAEP label is refused.
        Assert.Throws<CryptographicException>(() => Open(path, wrap: "RSA-OAEP"));
        // A random key still opens the package, but decrypting a page then fails authentication.
        using (var wrongKey = Open(path, RandomNumberGenerator.GetBytes(32)))
            Assert.ThrowsAny<CryptographicException>(() => wrongKey.ReadPage(0, now));

        string swapped = path + ".swapped";
        // After the swap, slot 0 holds a record that Pack sealed for index 1. Its nonce and
        // associated data both carry that index. Reading it as page 0 therefore fails, even though
        // the manifest hashes still match.
        File.WriteAllBytes(swapped, SwapFirstTwoPages(File.ReadAllBytes(path)));
        using (var session = Open(swapped))
            Assert.Throws<CryptographicException>(() => session.ReadPage(0, now));

        string trailing = path + ".trailing";
        // A single extra byte after the last record makes the length wrong, and the whole package
        // is refused.
        File.WriteAllBytes(trailing, [.. File.ReadAllBytes(path), 0]);
        Assert.Throws<InvalidDataException>(() => Open(trailing));

        var valid = Open(path);
        // Two hours is past the one-hour expiry, and three minutes before the open time is also
        // refused.
        Assert.Throws<InvalidDataException>(() => valid.EnsureValid(now.AddHours(2)));
        Assert.Throws<InvalidDataException>(() => valid.EnsureValid(now.AddMinutes(-3)));
        valid.Dispose();
        // After Dispose, reading a page throws ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => valid.ReadPage(0, now));
    }

    /// <summary>
    /// Swaps the first two pages' manifest entries and payloads, so each page's hash still matches
    /// the payload in its slot.
    /// </summary>
    private static byte[] SwapFirstTwoPages(byte[] package)
    {
        // Pack writes the magic, then the manifest and wrapped-key lengths at offsets 8 and 12,
        // and the manifest from offset 16.
        int manifestLength = BitConverter.ToInt32(package, 8), wrapLength = BitConverter.ToInt32(package, 12);
        string manifest = Encoding.UTF8.GetString(package, 16, manifestLength);
        var pages = JsonSerializer.Deserialize<BookManifestV2>(manifest, BookLimits.Json)!.Pages;
        // Entries are serialised again with the same options and are expected to match the
        // manifest text exactly. The NUL placeholder lets the two be swapped in three
        // replacements.
        string first = JsonSerializer.Serialize(pages[0], BookLimits.Json), second = JsonSerializer.Serialize(pages[1], BookLimits.Json);
        manifest = manifest.Replace(first, "\0").Replace(second, first).Replace("\0", second);
        // Records start after the header, the manifest and the wrapped key; page 0 runs from start
        // to middle and page 1 from middle to end.
        int start = 16 + manifestLength + wrapLength, middle = start + pages[0].PayloadLength, end = middle + pages[1].PayloadLength;
        // Swapping two pieces of text keeps the manifest's total length, so the length fields in
        // the first 16 bytes still hold.
        return [.. package[..16], .. Encoding.UTF8.GetBytes(manifest), .. package[(16 + manifestLength)..start], .. package[middle..end], .. package[start..middle], .. package[end..]];
    }

    [Fact]
    public async Task ApiClient_ReportsRefusalsAndChecksBeforeSending()
    {
        using var anonymous = new ViewerApiClient();
        // A failed sign-in comes back as an ordinary response, and the client raises the server's
        // own message.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.LoginAsync(new LoginRequest { UserName = StubServer.UserName, Password = "wrong" }));
        Assert.Equal("Invalid user name or password.", wrong.Message);
        // Without a token, registering and opening throw InvalidOperationException, not the
        // UnauthorizedAccessException that the library call gets from the server's 401.
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.RegisterDeviceAsync(new RegisterDeviceRequest()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.OpenBookAsync(new OpenBookRequest { BookId = 1, DeviceFingerprint = "AA" }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => anonymous.GetUserBooksAsync());

        using var api = await StubServer.SignInAsync();
        using var device = new DeviceIdentity(RSA.Create(2048));
        // Only the key is sent; device name and platform stay unset.
        await api.RegisterDeviceAsync(new RegisterDeviceRequest { PublicKeySpki = device.PublicKeySpki });
        // The server's 403 refusals become UnauthorizedAccessException carrying the server's
        // message.
        var unowned = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.OpenBookAsync(new OpenBookRequest { BookId = StubServer.OtherBookId, DeviceFingerprint = device.Fingerprint }));
        Assert.Equal("This book is not in your library.", unowned.Message);
        using var unregistered = new DeviceIdentity(RSA.Create(2048));
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.OpenBookAsync(new OpenBookRequest { BookId = StubServer.OwnedBookId, DeviceFingerprint = unregistered.Fingerprint }));
        Assert.Equal("This device is not registered to your account.", refused.Message);
    }

    [Fact]
    public async Task Downloader_RejectsWrongSizeOrHashAndLeavesNoPartialFile()
    {
        using var api = await StubServer.SignInAsync();
        var (access, _, _) = await StubServer.GrantAsync(api);
        using var downloader = new ProtectedBookDownloader();

        // A size one byte too small or one byte too large is a format error, while the right size
        // with the wrong hash (64 hex zeros) is a crypto error; none of these may leave a partial
        // file.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(access.ContentUrl, access.SizeBytes - 1, access.Sha256));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(access.ContentUrl, access.SizeBytes + 1, access.Sha256));
        await Assert.ThrowsAsync<CryptographicException>(() => downloader.DownloadAsync(access.ContentUrl, access.SizeBytes, new string('0', 64)));
        Assert.Empty(Directory.GetFiles(stub.CacheDirectory, "*.partial"));
    }

    [Fact]
    public void IntegrityCheck_WithoutSignedManifest_Throws()
    {
        // With no signed manifest available to the test process, Verify throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(AppIntegrityVerifier.Verify);
    }
}
