/*
 * Checks at run time that the installed application files match a signed manifest. Verify reads
 * integrity.json and integrity.sig from the application base directory. It verifies the signature
 * over the manifest's exact bytes with an embedded RSA public key, and only then parses the
 * manifest. Each listed file is passed to VerifyFile, which confines its path to the base
 * directory, rejects duplicates through a shared set, and compares the file's size and SHA-256
 * hash. Any problem throws, so returning from Verify means all listed files matched.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeNex.Viewer.Security;

public static class AppIntegrityVerifier
{
    /// <summary>
    /// PEM public key used only to check the manifest signature. Replacing it means the manifest
    /// must be re-signed with the matching private key.
    /// </summary>
    private const string IntegrityPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA+VYeBkx8OXSalKNqvSA6
53Rbkt4ustjZ3kd0ubIQFB4CjDs48tQW9r6GhZM4flrBY5+NDj2xz/85tExnMSyF
Ogd5NqO8LuPg37BpZfixsHwgIpY3ypor6nEDx5ex8ArQ8esLR1EsJmbHSRz1GSU/
SLaxJ8Jc9z+J1c8U2Tk2/8C0ukeZ8LN1P2za6CGeC+d1cG/zCrUHdwNDybu47GIy
vTrGhbvcbhFmTKDBmmh9Wx/KrOfRSSGDpYDPtp5DTfeKoPMWO93aOmJPMfTTNdzs
dmRbaLaKJn00XOSCfAO0Rz7nxJLtlkO9cHdYZCMugDZ8rkkHUYD2eil7ZsR/pSiU
mqOOCF/gz+hL0V2eRAoYAJdC1hWSWcnMZTEwnNMFyM5e0SLmEecRC2YNpEssjPWU
VREoPztNrrTaS6Sj4tX8ytvdlSqESkshwMBA72aPJyCGMSYH2si33AH1TAiaveHd
Woj008n1ZO2ci1DJP26JtrWuXq3KQQUtqFZrJUAIU0/pAgMBAAE=
-----END PUBLIC KEY-----
""";
    /// <summary>
    /// Throws on the first failure. Files that sit in the directory but are not listed in the
    /// manifest are not examined.
    /// </summary>
    public static void Verify()
    {
        string appDirectory = AppContext.BaseDirectory;

        string manifestPath = Path.Combine( appDirectory, "integrity.json" );

        string signaturePath = Path.Combine( appDirectory, "integrity.sig" );

        if (!File.Exists( manifestPath ))
        {
            throw new InvalidOperationException( "Application integrity manifest is missing." );
        }

        if (!File.Exists( signaturePath ))
        {
            throw new InvalidOperationException( "Application integrity signature is missing." );
        }

        byte[] manifestBytes = File.ReadAllBytes( manifestPath );

        byte[] signature = File.ReadAllBytes( signaturePath );

        using RSA rsa = RSA.Create();

        rsa.ImportFromPem( IntegrityPublicKeyPem );

        // The signature must be RSA-PSS with SHA-256 over the raw file bytes, so any re-encoding
        // or whitespace change to integrity.json fails verification.
        if (!rsa.VerifyData( manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss ))
        {
            throw new CryptographicException( "Application integrity signature is invalid." );
        }

        // Parsing happens only after the signature passes, so unsigned content never reaches the
        // deserializer.
        IntegrityManifest? manifest = JsonSerializer.Deserialize<IntegrityManifest>( manifestBytes, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        } );

        // The schema version must be exactly 1. An empty file list is rejected, so a signed but
        // empty manifest cannot pass.
        if (manifest == null || manifest.SchemaVersion != 1 || manifest.Files == null || manifest.Files.Count == 0)
        {
            throw new InvalidDataException( "Application integrity manifest is invalid." );
        }

        // Keyed on full paths, case-insensitively, so entries such as lib/A.dll and ./lib/a.dll
        // count as duplicates.
        HashSet<string> verifiedPaths = new( StringComparer.OrdinalIgnoreCase );

        foreach (IntegrityFileEntry entry in manifest.Files)
        {
            VerifyFile( appDirectory, entry, verifiedPaths );
        }
    }
    private static void VerifyFile(string appDirectory, IntegrityFileEntry entry, HashSet<string> verifiedPaths)
    {
        if (string.IsNullOrWhiteSpace( entry.Path ))
        {
            throw new InvalidDataException( "Integrity manifest contains an invalid file path." );
        }

        // A hex SHA-256 digest is 64 characters; non-hex characters are caught later by
        // FromHexString.
        if (string.IsNullOrWhiteSpace( entry.Sha256 ) || entry.Sha256.Length != 64)
        {
            throw new InvalidDataException( "Invalid SHA-256 for " + entry.Path + "." );
        }

        // Manifest paths use forward slashes and are converted to the local separator.
        string relativePath = entry.Path.Replace( '/', Path.DirectorySeparatorChar );

        if (Path.IsPathRooted( relativePath ))
        {
            throw new InvalidDataException( "Absolute paths are not allowed in integrity manifest." );
        }

        // GetFullPath resolves segments such as .., so a path like ../x ends up outside the base
        // directory and fails the prefix check below.
        string filePath = Path.GetFullPath( Path.Combine( appDirectory, relativePath ) );

        string fullAppDirectory = Path.GetFullPath( appDirectory );

        if (!filePath.StartsWith( fullAppDirectory, StringComparison.OrdinalIgnoreCase ))
        {
            throw new InvalidDataException( "Invalid integrity file path." );
        }

        // The path is added before the existence check, so a duplicate is reported even when the
        // file is missing.
        if (!verifiedPaths.Add( filePath ))
        {
            throw new InvalidDataException( "Duplicate integrity entry: " + entry.Path );
        }

        if (!File.Exists( filePath ))
        {
            throw new InvalidOperationException( "Application file is missing: " + entry.Path );
        }

        FileInfo fileInfo = new( filePath );

        // Size is compared before hashing, so a file whose length changed is rejected without
        // being read.
        if (fileInfo.Length != entry.Size)
        {
            throw new InvalidOperationException( "Application file size changed: " + entry.Path );
        }

        byte[] actualHash;

        // FileShare.Read lets other readers open the file while it is being hashed.
        using (FileStream stream = new( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ))
        {
            actualHash = SHA256.HashData( stream );
        }

        byte[] expectedHash;

        try
        {
            expectedHash = Convert.FromHexString( entry.Sha256 );
        }
        catch
        {
            throw new InvalidDataException( "Invalid SHA-256 value: " + entry.Path );
        }

        // Compares the 32 bytes in time that does not depend on where they differ; both buffers
        // are then cleared.
        bool same = CryptographicOperations.FixedTimeEquals( actualHash, expectedHash );

        CryptographicOperations.ZeroMemory( actualHash );

        CryptographicOperations.ZeroMemory( expectedHash );

        if (!same)
        {
            throw new CryptographicException( "Application file was modified: " + entry.Path );
        }
    }
    /// <summary>
    /// Shape of the signed manifest; CreatedAtUtc is read but not used by the checks.
    /// </summary>
    private sealed class IntegrityManifest
    {
        public int SchemaVersion { get; set; }

        public DateTimeOffset CreatedAtUtc { get; set; }

        public List<IntegrityFileEntry> Files { get; set; } = new();
    }

    private sealed class IntegrityFileEntry
    {
        public string Path { get; set; } = string.Empty;

        public string Sha256 { get; set; } = string.Empty;

        public long Size { get; set; }
    }
}
