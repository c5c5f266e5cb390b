// A stand-in for the books API server, which cannot be had here: sign-in, the user's library,
// device registration, book access and book download, served from a JSON data file.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ObbeNex.Core;

namespace ObbeNex.Stubs.BooksApi;

public sealed record StubUser(string UserName, string Password, string Phone);

public sealed record StubBook(long Id, string Name, string[] Owners, string[] Pages);

public sealed record StubData(StubUser[] Users, StubBook[] Books, double OpenHours);

public sealed record LoginRequest(string UserName, string Password);

public sealed record RegisterDeviceRequest(string PublicKeySpki, string DeviceName, string Platform);

public sealed record OpenBookRequest(long BookId, string DeviceFingerprint);

public static class BooksApiServer
{
    private const string KeyWrapAlgorithm = "RSA-OAEP-256";
    private const string LicenseKeyId = "stub-license-1";

    private sealed record Device(long Id, string Fingerprint, string PublicKeySpki, string Name, string Platform);

    private sealed record Package(Guid ContentBookId, byte[] Bytes, byte[] ContentKey, int PageCount, string Sha256);

    /// <summary>
    /// Builds the server with its routes. The data file comes from --data PATH, else books.json
    /// beside the program; page files are relative to it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string dataPath = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "books.json"));
        StubData data = JsonSerializer.Deserialize<StubData>(File.ReadAllBytes(dataPath), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Invalid data file.");
        string dataDirectory = Path.GetDirectoryName(dataPath)!;

        var app = builder.Build();
        var tokens = new ConcurrentDictionary<string, StubUser>();
        var devices = new ConcurrentDictionary<(string User, string Fingerprint), Device>();
        var packages = new ConcurrentDictionary<long, Lazy<Package>>();
        RSA license = RSA.Create(3072);
        app.Lifetime.ApplicationStopped.Register(license.Dispose);
        long nextDeviceId = 0;

        StubUser? Caller(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var user) ? user : null;
        }

        app.MapPost("api/Auth/Login", (LoginRequest body) =>
        {
            var user = data.Users.FirstOrDefault(u => u.UserName == body.UserName && u.Password == body.Password);
            if (user is null)
                return Results.Ok(new { success = false, message = "Invalid user name or password." });

            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            tokens[token] = user;
            return Results.Ok(new
            {
                success = true,
                data = new { userName = user.UserName, phone = user.Phone, accsessToken = token, refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) }
            });
        });

        app.MapGet("api/Userbooks/GetUsersBooks", (HttpRequest request) =>
        {
            if (Caller(request) is not { } user)
                return Results.Unauthorized();

            var books = data.Books.Where(b => b.Owners.Contains(user.UserName)).Select(b => new { bookId = b.Id, bookName = b.Name });
            return Results.Ok(new { success = true, data = books });
        });

        app.MapPost("api/user-devices/register", (HttpRequest request, RegisterDeviceRequest body) =>
        {
            if (Caller(request) is not { } user)
                return Results.Unauthorized();

            try
            {
                string fingerprint = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(body.PublicKeySpki)));
                new DeviceRequest(1, body.PublicKeySpki, fingerprint).OpenPublicKey().Dispose();
                var device = devices.GetOrAdd((user.UserName, fingerprint), _ => new Device(
                    Interlocked.Increment(ref nextDeviceId), fingerprint, body.PublicKeySpki, body.DeviceName, body.Platform));
                return Results.Ok(new { deviceId = device.Id, deviceFingerprint = device.Fingerprint, deviceName = device.Name, platform = device.Platform });
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or CryptographicException)
            {
                return Results.BadRequest(new { message = "Invalid device key: " + ex.Message });
            }
        });

        app.MapPost("api/student-books/open", (HttpRequest request, OpenBookRequest body) =>
        {
            if (Caller(request) is not { } user)
                return Results.Unauthorized();

            var book = data.Books.FirstOrDefault(b => b.Id == body.BookId && b.Owners.Contains(user.UserName));
            if (book is null)
                return Results.Json(new { message = "This book is not in your library." }, statusCode: StatusCodes.Status403Forbidden);

            if (!devices.TryGetValue((user.UserName, body.DeviceFingerprint ?? ""), out var device))
                return Results.Json(new { message = "This device is not registered to your account." }, statusCode: StatusCodes.Status403Forbidden);

            var package = packages.GetOrAdd(book.Id, _ => new Lazy<Package>(() => Pack(book, dataDirectory, license))).Value;
            using var deviceKey = new DeviceRequest(1, device.PublicKeySpki, device.Fingerprint).OpenPublicKey();
            return Results.Ok(new
            {
                bookId = book.Id,
                contentBookId = package.ContentBookId,
                bookName = book.Name,
                contentUrl = $"{request.Scheme}://{request.Host}/api/books/{book.Id}/content",
                deviceWrappedKey = Convert.ToBase64String(deviceKey.Encrypt(package.ContentKey, RSAEncryptionPadding.OaepSHA256)),
                keyWrapAlgorithm = KeyWrapAlgorithm,
                sha256 = package.Sha256,
                sizeBytes = package.Bytes.LongLength,
                pageCount = package.PageCount,
                format = "ODRSBK02",
                expiresAtUtc = DateTimeOffset.UtcNow.AddHours(data.OpenHours)
            });
        });

        app.MapGet("api/books/{id:long}/content", (long id) =>
            packages.TryGetValue(id, out var package) ? Results.Bytes(package.Value.Bytes, "application/octet-stream") : Results.NotFound());

        return app;
    }

    /// <summary>
    /// Packs a book as ODRSBK02 with a new content key, wrapped to the server's licence key.
    /// </summary>
    private static Package Pack(StubBook book, string dataDirectory, RSA licenseKey)
    {
        var bookId = Guid.NewGuid();
        byte[] contentKey = RandomNumberGenerator.GetBytes(32);
        var pages = new PageInfo[book.Pages.Length];
        var records = new List<byte[]>();
        using (var aes = new AesGcm(contentKey, 16))
        {
            for (int i = 0; i < book.Pages.Length; i++)
            {
                byte[] png = File.ReadAllBytes(Path.Combine(dataDirectory, book.Pages[i]));
                int width = png.Length < 24 ? 0 : BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
                int height = png.Length < 24 ? 0 : BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
                BookFormatV2.ValidatePng(png, width, height);

                // Record: 12-byte nonce (8 random bytes, then the big-endian page index), 16-byte tag, ciphertext.
                var record = new byte[png.Length + 28];
                RandomNumberGenerator.Fill(record.AsSpan(0, 8));
                BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8, 4), (uint)i);
                aes.Encrypt(record.AsSpan(0, 12), png, record.AsSpan(28), record.AsSpan(12, 16), BookFormatV2.Aad(bookId, i, width, height));
                pages[i] = new PageInfo(width, height, record.Length, Convert.ToHexString(SHA256.HashData(record)));
                records.Add(record);
            }
        }

        byte[] wrapped = licenseKey.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256);
        var manifest = new BookManifestV2(2, bookId, book.Name, DateTimeOffset.UtcNow, "AES-256-GCM", KeyWrapAlgorithm, LicenseKeyId,
            Convert.ToBase64String(wrapped), pages);
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, BookLimits.Json);

        using var output = new MemoryStream();
        output.Write(BookFormatV2.Magic);
        Span<byte> lengths = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(lengths, manifestBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(lengths[4..], wrapped.Length);
        output.Write(lengths);
        output.Write(manifestBytes);
        output.Write(wrapped);
        foreach (byte[] record in records)
            output.Write(record);

        byte[] bytes = output.ToArray();
        return new Package(bookId, bytes, contentKey, pages.Length, Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
