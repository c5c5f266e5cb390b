/// <summary>
/// Request body carrying the device's public key, name and platform.
/// </summary>
public sealed class RegisterDeviceRequest
{
    public string PublicKeySpki { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;
}
