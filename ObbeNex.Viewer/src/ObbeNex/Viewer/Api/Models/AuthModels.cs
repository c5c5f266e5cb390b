/*
 * Request and response shapes for login. The request carries the credentials plus device, address
 * and platform details. A successful response wraps the user's details and a token pair.
 */
using System.Text.Json.Serialization;

namespace ObbeNex.Viewer.Api.Models;

public sealed class LoginRequest
{
    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Device { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public LoginData? Data { get; set; }
}

public sealed class LoginData
{
    public string UserName { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    /// <summary>
    /// The server's JSON key differs from the property name, so it is mapped explicitly. Without
    /// the attribute, AccessToken would stay empty and LoginAsync would reject the login.
    /// </summary>
    [JsonPropertyName("accsessToken")]
    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;
}
