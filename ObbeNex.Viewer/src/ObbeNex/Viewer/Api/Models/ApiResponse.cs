/*
 * Generic envelope that pairs a success flag and a message with a typed payload.
 */
using System.Text.Json.Serialization;

namespace ObbeNex.Viewer.Api.Models;

public sealed class ApiResponse<T>
{
    public bool Success { get; set; }

    public string Message { get; set; }

    public T Data { get; set; }
}
