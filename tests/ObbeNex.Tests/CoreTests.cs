/*
 * Tests the book writer and reader end to end: BookFormat.WriteAsync seals pages for one device
 * key and one publisher key, and BookSession.Open and ReadPage must give the pages back byte for
 * byte. Each test gets a fresh instance, so it gets its own temporary directory, two RSA keys and
 * its own clock value. The same fixed time is used both for writing and for opening. This makes
 * the one-day validity window exact. A second group of tests checks that DeviceRequest and
 * BookLimits.ReadJsonFile refuse mismatched keys, unknown JSON members and oversized files.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ObbeNex.Core;
using SkiaSharp;
using Xunit;

namespace ObbeNex.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// The directory is unique to this test instance, and Dispose deletes it with everything
    /// written inside.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("obbenex-core-").FullName;
    /// <summary>
    /// The two pages have different sizes, 64 by 48 and 40 by 80, and each RenderedPage states the
    /// size its PNG really has; one test breaks that match on purpose.
    /// </summary>
    private readonly RenderedPage[] _pages = [new(StubServer.MakePng(64, 48, SKColors.Teal), 64, 48), new(StubServer.MakePng(40, 80, SKColors.Orange), 40, 80)];
    private readonly RSA _device = RSA.Create(2048);
    private readonly RSA _publisher = RSA.Create(3072);
    /// <summary>
    /// Books are written valid from this moment until one day later, so opening two days on falls
    /// outside that window.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    public void Dispose()
    {
        _device.Dispose();
        _publisher.Dispose();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Collects every reported value in order; because Report runs inline, all values are present
    /// as soon as the write has been awaited.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Reports { get; } = [];
        public void Report(int value) => Reports.Add(value);
    }

    /// <summary>
    /// Writes a two-page book for the given device and publisher keys; the page callback replaces
    /// the stored pages, and it falls back to a fresh copy when no callback is given or it returns
    /// null.
    /// </summary>
    private Task WriteAsync(string path, DeviceRequest device, RSA publisher, Func<int, RenderedPage>? page = null,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => BookFormat.WriteAsync(path, new BookDetails(Guid.NewGuid(), "Title", "Reader", _now, _now.AddDays(1)), device, publisher,
            _pages.Length, i => Task.FromResult(page?.Invoke(i) ?? CopyOf(i)),
            progress, cancellationToken);

    // WriteAsync wipes each page it is given, so it gets a copy.
    private RenderedPage CopyOf(int i) => _pages[i] with { Png = (byte[])_pages[i].Png.Clone() };

    [Fact]
    public async Task Odrsbk01_WrittenForDevice_OpensAndReadsEveryPage()
    {
        // The device request goes through a JSON file and is read back with the header size limit,
        // so the book is written from a parsed request, not from the object in memory.
        string requestPath = Path.Combine(_directory, "device.json");
        File.WriteAllBytes(requestPath, JsonSerializer.SerializeToUtf8Bytes(DeviceRequest.Create(_device), BookLimits.Json));
        DeviceRequest request = BookLimits.ReadJsonFile<DeviceRequest>(requestPath, BookLimits.MaxHeaderBytes);
        string path = Path.Combine(_directory, "book.odbook");
        var progress = new Recorder();

        await WriteAsync(path, request, _publisher, progress: progress);

        // With two pages, progress is reported twice, at 50 and then at 100.
        Assert.Equal([50, 100], progress.Reports);
        using var session = BookSession.Open(path, _publisher, _device, _now);
        for (int i = 0; i < _pages.Length; i++)
            Assert.Equal(_pages[i].Png, session.ReadPage(i, _now).Png);
    }

    [Fact]
    public async Task Odrsbk01_RejectsTamperingWrongKeysDatesAndPages()
    {
        DeviceRequest request = DeviceRequest.Create(_device);
        string path = Path.Combine(_directory, "book.odbook");
        await WriteAsync(path, request, _publisher);
        byte[] book = File.ReadAllBytes(path);

        // A device key other than the one the book was written for cannot open it.
        using (var other = RSA.Create(2048))
            Assert.Throws<CryptographicException>(() => BookSession.Open(path, _publisher, other, _now));
        // Two days after the write time lies past the one-day expiry given to BookDetails.
        Assert.Throws<InvalidDataException>(() => BookSession.Open(path, _publisher, _device, _now.AddDays(2)));

        string changedRecord = Path.Combine(_directory, "record.odbook");
        File.WriteAllBytes(changedRecord, book);
        // Only the file copy is changed here, not the book array, so the later header test still
        // starts from the original bytes. Open still succeeds, and the damage shows only when page
        // 1 is read.
        using (var stream = File.OpenWrite(changedRecord)) { stream.Position = book.Length - 1; stream.WriteByte((byte)(book[^1] ^ 1)); }
        using (var session = BookSession.Open(changedRecord, _publisher, _device, _now))
            Assert.Throws<CryptographicException>(() => session.ReadPage(1, _now));

        string changedHeader = Path.Combine(_directory, "header.odbook");
        // A byte near the start of the file is flipped, and the test expects Open itself to refuse
        // the book.
        book[30] ^= 1;
        File.WriteAllBytes(changedHeader, book);
        Assert.Throws<CryptographicException>(() => BookSession.Open(changedHeader, _publisher, _device, _now));

        // The path already holds the book from above, so a second write must fail rather than
        // replace it.
        await Assert.ThrowsAsync<IOException>(() => WriteAsync(path, request, _publisher));
        string failed = Path.Combine(_directory, "failed", "book.odbook");
        // The page says it is one pixel wider than its PNG. Later in this test, that refusal, a
        // write cancelled before it starts and a weak publisher key must all leave no file in the
        // target directory.
        await Assert.ThrowsAsync<InvalidDataException>(() => WriteAsync(failed, request, _publisher, i => CopyOf(i) with { Width = _pages[i].Width + 1 }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WriteAsync(failed, request, _publisher, cancellationToken: new CancellationToken(true)));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(failed)!));
        // The publisher key here is 2048 bits, against the 3072 used elsewhere, and the writer
        // refuses it.
        using (var weak = RSA.Create(2048))
            await Assert.ThrowsAsync<CryptographicException>(() => WriteAsync(failed, request, weak));
    }

    [Fact]
    public void DeviceRequestAndJsonFiles_RejectMismatchUnknownMembersAndSize()
    {
        DeviceRequest request = DeviceRequest.Create(_device);
        // The public key stays the device's, but the fingerprint comes from another key, so
        // OpenPublicKey finds that they do not match.
        var forged = request with { Fingerprint = DeviceRequest.Create(_publisher).Fingerprint };
        Assert.Throws<InvalidDataException>(() => forged.OpenPublicKey());

        string path = Path.Combine(_directory, "device.json");
        string json = JsonSerializer.Serialize(request, BookLimits.Json);
        // Removing the closing brace and adding one more member gives JSON that is otherwise
        // valid, so the failure comes only from the unknown member.
        File.WriteAllText(path, json.TrimEnd('}') + ",\"extra\":1}");
        Assert.Throws<JsonException>(() => BookLimits.ReadJsonFile<DeviceRequest>(path, BookLimits.MaxHeaderBytes));
        File.WriteAllText(path, json);
        // The limit is one less than the length of the JSON text, so a file that is exactly at its
        // size passes and this one is refused.
        Assert.Throws<InvalidDataException>(() => BookLimits.ReadJsonFile<DeviceRequest>(path, json.Length - 1));
    }
}
