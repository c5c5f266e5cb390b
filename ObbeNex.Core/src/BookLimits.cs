/*
 * Holds the shared size caps and strict JSON settings for reading book packages. CheckDimensions
 * rejects page sizes outside the limits. ReadJsonFile checks the file length before allocating,
 * reads the whole file and deserializes it with options that reject unknown properties.
 */
using System.Buffers.Binary; using System.Text; using System.Text.Json; using System.Security.Cryptography;
namespace ObbeNex.Core;

public static class BookLimits
{
    public const int MaxPages=2000;
    public const int MaxHeaderBytes=1048576;
    public const int MaxPageBytes=67108864;
    public const int MaxPixels=16000000;
    public const int MaxDimension=8192;
    public const long MaxPackageBytes=17179869184;
    public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=12};
    /// <summary>
    /// The product is computed as long so that 8192 × 8192 cannot overflow int. For example, 4000 ×
    /// 4000 = 16,000,000 passes, while 4001 × 4000 fails even though each side is within 8192.
    /// </summary>
    public static void CheckDimensions(int width,int height){ if(width<1||height<1||width>MaxDimension||height>MaxDimension||(long)width*height>MaxPixels)throw new InvalidDataException("Page dimensions exceed the supported limits."); }
    /// <summary>
    /// The length is checked before the buffer is allocated, so memory never exceeds the caller's
    /// limit. Files under 2 bytes are too short to hold even "{}". A null result is turned into
    /// InvalidDataException.
    /// </summary>
    public static T ReadJsonFile<T>(string path,int limit) where T:class { using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(input.Length<2||input.Length>limit)throw new InvalidDataException("Invalid file size."); var content=new byte[checked((int)input.Length)]; input.ReadExactly(content); return JsonSerializer.Deserialize<T>(content,Json) ?? throw new InvalidDataException("Invalid file."); }
}
