/*
 * Runs the books API stub inside the test process as a shared fixture for the viewer tests. It
 * writes two page images and a data file to a temporary directory, then starts the server. It then
 * points the viewer at the server through process-wide environment variables. The data directory
 * must be set before anything resolves the cache, and the API address can be set only after
 * StartAsync, once the real port is known. SignInAsync and GrantAsync repeat the client's steps in
 * order: sign in, register a device, open the book, download it and unwrap the key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ObbeNex.Viewer.Api;
using ObbeNex.Viewer.Api.Models;
using ObbeNex.Viewer.Storage;
using ObbeNex.Windows;
using SkiaSharp;
using Xunit;
using Stub = ObbeNex.Stubs.BooksApi;

namespace ObbeNex.Tests;

/// <summary>
/// Starts the books API stub in-process on a free loopback port, with a reader who owns book 1
/// (two pages) and not book 2, and points the viewer's client and cache at it.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public const string UserName = "reader";
    public const string Password = "reader-pass";
    public const long OwnedBookId = 1;
    public const long OtherBookId = 2;

    private readonly string _directory = Directory.CreateTempSubdirectory("obbenex-stub-").FullName;
    private WebApplication? _app;

    /// <summary>
    /// The decrypted pages of book 1 are compared byte for byte with these images; their different
    /// sizes also make the page order matter.
    /// </summary>
    public byte[][] OwnedPages { get; } = [MakePng(320, 240, SKColors.SteelBlue), MakePng(200, 300, SKColors.DarkRed)];

    /// <summary>
    /// The downloader's cache is expected under the data directory set in InitializeAsync; tests
    /// look here for leftover partial files.
    /// </summary>
    public string CacheDirectory => Path.Combine(_directory, "data", "JalmevanProtectedBooks", "Cache");

    /// <summary>
    /// Draws a white image with one filled rectangle at (10, 10), half the width wide and a third
    /// of the height tall; for 320 by 240 that is 160 by 80.
    /// </summary>
    public static byte[] MakePng(int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = color })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(10, 10, width / 2f, height / 3f, paint);
        }
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(_directory, "p1.png"), OwnedPages[0]);
        File.WriteAllBytes(Path.Combine(_directory, "p2.png"), OwnedPages[1]);
        string dataPath = Path.Combine(_directory, "books.json");
        // Book 2 has no owners, so the reader can list and open only book 1. Both books point to
        // p1.png, which the server reads relative to the data file.
        File.WriteAllText(dataPath, JsonSerializer.Serialize(new Stub.StubData(
            [new Stub.StubUser(UserName, Password, "+1 555 0100")],
            [new Stub.StubBook(OwnedBookId, "Owned", [UserName], ["p1.png", "p2.png"]), new Stub.StubBook(OtherBookId, "Other", [], ["p1.png"])],
            1), JsonSerializerOptions.Web));

        // The download cache lives under LocalApplicationData, which must exist to be used.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_directory, "data")).FullName);
        // Port 0 lets the system choose a free port; the server reads the data file here and reads
        // page files only when a book is first opened.
        _app = Stub.BooksApiServer.Build(["--urls", "http://127.0.0.1:0", "--data", dataPath]);
        await _app.StartAsync();
        // The chosen port is known only after start. The trailing slash keeps relative request
        // paths under the base address when URIs are resolved.
        Environment.SetEnvironmentVariable("OBBENEX_API_URL", _app.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before the directory is deleted, because it may still read page
        // files from it.
        if (_app is not null)
            await _app.DisposeAsync();
        Directory.Delete(_directory, true);
    }

    public static async Task<ViewerApiClient> SignInAsync()
    {
        var api = new ViewerApiClient();
        // Signs in as the only user in the data file, so the returned client carries that user's
        // token.
        await api.LoginAsync(new LoginRequest { UserName = UserName, Password = Password, Platform = "windows" });
        return api;
    }

    /// <summary>
    /// Registers a new in-memory device key, then opens, downloads and unwraps the owned book the
    /// way MainWindow does.
    /// </summary>
    public static async Task<(OpenBookResponse Access, string Path, byte[] Key)> GrantAsync(ViewerApiClient api)
    {
        // Each call makes a new 2048-bit device key. It is registered under its own fingerprint,
        // and opening the book needs that fingerprint to be registered first.
        using var device = new DeviceIdentity(RSA.Create(2048));
        await api.RegisterDeviceAsync(new RegisterDeviceRequest { PublicKeySpki = device.PublicKeySpki, DeviceName = device.DeviceName, Platform = device.Platform });
        var access = await api.OpenBookAsync(new OpenBookRequest { BookId = OwnedBookId, DeviceFingerprint = device.Fingerprint });
        using var downloader = new ProtectedBookDownloader();
        // The download is checked against the size and hash that the open response reports.
        string path = await downloader.DownloadAsync(access.ContentUrl, access.SizeBytes, access.Sha256);
        // Only the private half of this device key can unwrap the content key, so the unwrap is
        // done before the key is disposed.
        return (access, path, device.DecryptWrappedKey(access.DeviceWrappedKey));
    }
}

/// <summary>
/// All test classes in this collection share one server and its environment variables, and xUnit
/// runs them one after another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StubCollection : ICollectionFixture<StubServer>
{
    public const string Name = "Books API stub";
}
