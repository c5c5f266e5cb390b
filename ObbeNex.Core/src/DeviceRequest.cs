/*
 * Describes a device's RSA public key as base64 SubjectPublicKeyInfo plus an uppercase hex SHA-256
 * fingerprint of those bytes. Create builds a request from a key. OpenPublicKey reverses it,
 * checking version, fingerprint, exact encoding length and key size.
 */
using System.Buffers.Binary; using System.Text.Json; using System.Security.Cryptography;
namespace ObbeNex.Core;

public sealed record DeviceRequest(int Version,string PublicKeySpki,string Fingerprint)
{
    public static DeviceRequest Create(RSA key){ var spki=key.ExportSubjectPublicKeyInfo(); return new DeviceRequest(1,Convert.ToBase64String(spki),Convert.ToHexString(SHA256.HashData(spki))); }
    public RSA OpenPublicKey(){
        // The 2048-character cap limits how much base64 is decoded.
        if(Version!=1||PublicKeySpki==null||PublicKeySpki.Length>2048||Fingerprint==null)
            throw new InvalidDataException("Invalid device request.");

        var spki=Convert.FromBase64String(PublicKeySpki);

        // Ordinal comparison against uppercase hex means a lowercase fingerprint is rejected.
        if(!StringComparer.Ordinal.Equals(
            Fingerprint,
            Convert.ToHexString(SHA256.HashData(spki))))
            throw new InvalidDataException("Device fingerprint mismatch.");

        var key=RSA.Create();

        try
        {
            key.ImportSubjectPublicKeyInfo(
                spki,
                out var consumed);

            // consumed must equal the input length, which rejects trailing bytes. Only 2048-,
            // 3072- and 4096-bit keys are accepted.
            if(consumed!=spki.Length ||
               key.KeySize is not (2048 or 3072 or 4096))
                throw new InvalidDataException(
                    "Unsupported device key.");

            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }
}
