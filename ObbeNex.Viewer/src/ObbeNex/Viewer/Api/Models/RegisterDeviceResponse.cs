/*
 * Server's description of a registered device; RegisterDeviceAsync treats a DeviceId of zero or
 * less as a failed registration.
 */
namespace ObbeNex.Viewer.Api.Models;

public sealed class RegisterDeviceResponse
{
    public long DeviceId { get; set; }

    public string DeviceFingerprint { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;
}
