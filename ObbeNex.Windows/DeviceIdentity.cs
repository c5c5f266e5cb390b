using System.Security.Cryptography;
using ObbeNex.Core;

namespace ObbeNex.Windows;

/// <summary>
/// This device's RSA-2048 key pair. The parameterless constructor opens the key persisted in the
/// TPM, whose private half cannot be exported; the public half and its fingerprint are what the
/// server registers and wraps book keys to.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private const string KeyName = "ObbeNex.Viewer.DeviceKey";
    private const string TpmProvider = "Microsoft Platform Crypto Provider";

    private readonly RSA _key;

    public DeviceIdentity()
        : this(OpenTpmKey())
    {
    }

    /// <summary>
    /// Takes a key that stands in for the TPM where there is none.
    /// </summary>
    public DeviceIdentity(RSA key)
    {
        _key = key ?? throw new ArgumentNullException(nameof(key));

        DeviceRequest request = DeviceRequest.Create(key);
        PublicKeySpki = request.PublicKeySpki;
        Fingerprint = request.Fingerprint;
    }

    public string PublicKeySpki { get; }

    public string Fingerprint { get; }

    public string DeviceName => Environment.MachineName;

    public string Platform => "windows";

    /// <summary>
    /// Unwraps a content key that the server encrypted to this device with RSA-OAEP SHA-256.
    /// </summary>
    public byte[] DecryptWrappedKey(string wrappedKeyBase64)
        => _key.Decrypt(Convert.FromBase64String(wrappedKeyBase64), RSAEncryptionPadding.OaepSHA256);

    public void Dispose() => _key.Dispose();

    private static RSA OpenTpmKey()
    {
        var provider = new CngProvider(TpmProvider);

        using CngKey key = CngKey.Exists(KeyName, provider)
            ? CngKey.Open(KeyName, provider)
            : CngKey.Create(CngAlgorithm.Rsa, KeyName, new CngKeyCreationParameters
            {
                Provider = provider,
                ExportPolicy = CngExportPolicies.None,
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) }
            });

        return new RSACng(key);
    }
}
