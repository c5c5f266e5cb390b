using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using ObbeNex.Core;

// Writes an ODRSBK01 book of the given PNG pages for a new device key, then opens it and reads
// every page back. Usage: CoreExample OUT_DIR PAGE1.png [PAGE2.png ...]
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: CoreExample OUT_DIR PAGE1.png [PAGE2.png ...]");
    return 1;
}

string outDir = args[0];
string[] pagePaths = args[1..];

try
{
    Directory.CreateDirectory(outDir);
    using RSA deviceKey = RSA.Create(2048);
    string devicePath = Path.Combine(outDir, "device.json");
    File.WriteAllBytes(devicePath, JsonSerializer.SerializeToUtf8Bytes(DeviceRequest.Create(deviceKey), BookLimits.Json));
    DeviceRequest device = BookLimits.ReadJsonFile<DeviceRequest>(devicePath, BookLimits.MaxHeaderBytes);
    Console.WriteLine($"Device request: {device.Fingerprint}");

    using RSA publisherKey = RSA.Create(3072);
    DateTimeOffset now = DateTimeOffset.UtcNow;
    var details = new BookDetails(Guid.NewGuid(), "Example book", "Example reader", now, now.AddDays(1));
    string bookPath = Path.Combine(outDir, "book.odbook");
    await BookFormat.WriteAsync(bookPath, details, device, publisherKey, pagePaths.Length, async i =>
    {
        byte[] png = await File.ReadAllBytesAsync(pagePaths[i]);
        // The IHDR chunk holds the width and height, big-endian, at bytes 16 and 20.
        return png.Length < 24
            ? new RenderedPage(png, 0, 0)
            : new RenderedPage(png, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }, new ConsoleProgress());
    Console.WriteLine($"Wrote {bookPath}");

    using BookSession session = BookSession.Open(bookPath, publisherKey, deviceKey, DateTimeOffset.UtcNow);
    for (int i = 0; i < session.Manifest.Pages.Length; i++)
    {
        RenderedPage page = session.ReadPage(i, DateTimeOffset.UtcNow);
        bool equal = page.Png.AsSpan().SequenceEqual(File.ReadAllBytes(pagePaths[i]));
        Console.WriteLine($"Page {i + 1}: {page.Png.Length} bytes, {(equal ? "equal to" : "differs from")} {pagePaths[i]}");
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// Prints each report as it comes, so the lines stay in order with the rest of the output.
sealed class ConsoleProgress : IProgress<int>
{
    public void Report(int percent) => Console.WriteLine($"Progress: {percent}%");
}
