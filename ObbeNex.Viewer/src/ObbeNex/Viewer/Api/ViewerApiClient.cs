/*
 * Wraps the service's HTTP API for the viewer: logging in, registering the device, opening a book
 * and listing the user's books. A successful LoginAsync stores the access token and installs it as
 * a Bearer header on the shared HttpClient, so later calls carry it until Logout or Dispose clears
 * it. RegisterDeviceAsync and OpenBookAsync check that a token is held before sending anything.
 * Calls other than login map 401 and 403 to UnauthorizedAccessException and other failures to
 * HttpRequestException or InvalidOperationException, then validate the deserialized body before
 * returning it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObbeNex.Viewer.Api;

using ObbeNex.Viewer.Api.Models;

/// <summary>
/// Minimal book entry returned inside the envelope by GetUserBooksAsync.
/// </summary>
public sealed class UserBookDto
{
    public long BookId { get; set; }
    public string BookName { get; set; } = string.Empty;
}


public sealed class ViewerApiClient : IDisposable
{
    /// <summary>
    /// Web defaults expect camelCase names, and case-insensitive matching also accepts PascalCase
    /// keys from the server. Used by every call except GetUserBooksAsync, which builds its own
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new( JsonSerializerDefaults.Web )
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Default headers on this client hold the session token, so every request from this instance
    /// carries it once it is set.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Null until a login succeeds, and null again after Logout; EnsureAuthenticated reads only
    /// this field, not the header.
    /// </summary>
    private string? _accessToken;

    public ViewerApiClient()
    {
        // The base address comes from the OBBENEX_API_URL environment variable, with a built-in
        // fallback. Relative paths such as api/Auth/Login resolve against it, so a configured
        // value needs a trailing slash to keep its last path segment.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("OBBENEX_API_URL") ?? "https://books-api.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Sends the credentials, then requires in order: a 2xx status, parseable JSON, Success true, a
    /// Data object and a non-blank access token. The token is stored only after all of these pass,
    /// so a failed login leaves any earlier token in place.
    /// </summary>
    public async Task<LoginData> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        using HttpResponseMessage response =
            await _httpClient.PostAsJsonAsync(
                "api/Auth/Login",
                request,
                cancellationToken);

        // The body is read before the status check, but on failure only the status code goes into
        // the message.
        string body =
            await response.Content.ReadAsStringAsync(
                cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"فشل تسجيل الدخول. HTTP {(int)response.StatusCode}.");
        }

        LoginResponse? result;

        try
        {
            result =
                JsonSerializer.Deserialize<LoginResponse>(
                    body,
                    JsonOptions);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is rewrapped so that callers see InvalidOperationException for every
            // bad-payload case; the parser error is kept as the inner exception.
            throw new InvalidOperationException(
                "استجابة تسجيل الدخول غير صالحة.",
                ex);
        }

        if (result == null)
        {
            throw new InvalidOperationException(
                "لم يتم استلام استجابة تسجيل الدخول.");
        }

        if (!result.Success)
        {
            // Uses the server's message when it has text, otherwise a fixed fallback.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Message)
                    ? "فشل تسجيل الدخول."
                    : result.Message);
        }

        if (result.Data == null)
        {
            throw new InvalidOperationException(
                "بيانات تسجيل الدخول غير موجودة.");
        }

        if (string.IsNullOrWhiteSpace(
            result.Data.AccessToken))
        {
            throw new InvalidOperationException(
                "لم يتم استلام Access Token.");
        }

        SetAccessToken(
            result.Data.AccessToken);

        return result.Data;
    }

    /// <summary>
    /// Keeps the field and the header in step. Setting only one would let EnsureAuthenticated pass
    /// while requests go out unauthenticated, or the reverse.
    /// </summary>
    private void SetAccessToken(string accessToken)
    {
            _accessToken = accessToken;
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }

        /// <summary>
        /// Clears both the stored token and the header; calling it when no session exists has no
        /// further effect.
        /// </summary>
        public void Logout()
        {
            _accessToken = null; _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// Guard run before authenticated calls; a whitespace-only token counts as absent.
        /// </summary>
        private void EnsureAuthenticated()
    {
        if (
            string.IsNullOrWhiteSpace(
                _accessToken))
        {
            throw new InvalidOperationException(
                "يجب تسجيل الدخول أولاً.");
        }
    }

    /// <summary>
    /// Posts the registration after the token check. 401 and 403 become UnauthorizedAccessException
    /// with different messages. Other non-2xx statuses put the raw response body into the
    /// HttpRequestException text.
    /// </summary>
    public async Task<RegisterDeviceResponse>
        RegisterDeviceAsync(
            RegisterDeviceRequest request,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(
            request);

        EnsureAuthenticated();

        using HttpResponseMessage response =
            await _httpClient.PostAsJsonAsync(
                "api/user-devices/register",
                request,
                cancellationToken);

        string body =
            await response.Content.ReadAsStringAsync(
                cancellationToken);

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException(
                "انتهت جلسة تسجيل الدخول أو أن التوكن غير صالح.");
        }

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية تسجيل هذا الجهاز.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"تعذر تسجيل الجهاز. " +
                $"HTTP {(int)response.StatusCode}. " +
                $"{body}");
        }

        RegisterDeviceResponse? result;

        try
        {
            result =
                JsonSerializer.Deserialize<RegisterDeviceResponse>(
                    body,
                    JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "استجابة تسجيل الجهاز غير صالحة.",
                ex);
        }

        // A body that parses but has a DeviceId of 0 or less, for example an empty JSON object, is
        // treated as if no device was returned.
        if (result == null ||
            result.DeviceId <= 0)
        {
            throw new InvalidOperationException(
                "الخادم لم يرجع بيانات جهاز صالحة.");
        }

        return result;
    }

    /// <summary>
    /// Clears the session before disposing the client, so the token is not left in the object after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        Logout();

        _httpClient.Dispose();
    }
    /// <summary>
    /// The request is validated locally (positive BookId, non-blank fingerprint) only after the
    /// token check. An unauthenticated call therefore fails with InvalidOperationException even if
    /// its request is also invalid.
    /// </summary>
    public async Task<OpenBookResponse>
        OpenBookAsync(
            OpenBookRequest request,
            CancellationToken cancellationToken =
                default)
    {
        ArgumentNullException.ThrowIfNull(request);

        EnsureAuthenticated();

        if (request.BookId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request.BookId));
        }

        if (string.IsNullOrWhiteSpace(
            request.DeviceFingerprint))
        {
            throw new ArgumentException(
                "Device fingerprint is required.");
        }

        using HttpResponseMessage response =
            await _httpClient.PostAsJsonAsync(
                "api/student-books/open",
                request,
                cancellationToken);

        string body =
            await response.Content.ReadAsStringAsync(
                cancellationToken);

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException(
                 "انتهت جلسة تسجيل الدخول.");
        }

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Forbidden)
        {
            // For 403, the server's own message is preferred when the body has one.
            throw new UnauthorizedAccessException(
                TryGetApiMessage(body) ??
                "غير مسموح لك بفتح هذا الكتاب.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // Falls back to the raw body text when no message property can be read.
            string message =
                TryGetApiMessage(body) ?? body;

            throw new HttpRequestException(
                $"تعذر فتح الكتاب. " +
                $"HTTP {(int)response.StatusCode}. " +
                $"{message}");
        }

        OpenBookResponse? result;

        try
        {
            result =
                JsonSerializer.Deserialize<OpenBookResponse>(
                    body,
                    JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "استجابة فتح الكتاب غير صالحة.",
                ex);
        }

        if (result == null)
        {
            throw new InvalidOperationException(
                "لم يتم استلام بيانات الكتاب.");
        }

        // Rejects the response unless the fields needed to fetch and check the content are
        // present; PageCount, SizeBytes and KeyWrapAlgorithm are not checked here.
        if (
            result.BookId <= 0 ||
            string.IsNullOrWhiteSpace(
                result.ContentUrl) ||
            string.IsNullOrWhiteSpace(
                result.DeviceWrappedKey) ||
            string.IsNullOrWhiteSpace(
                result.Sha256))
        {
            throw new InvalidOperationException(
                "بيانات الكتاب المستلمة ناقصة.");
        }

        // The comparison is ordinal, so a value that differs only in case, such as odrsbk02, is
        // rejected.
        if (!string.Equals(
                result.Format,
                "ODRSBK02",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "صيغة الكتاب غير مدعومة.");
        }

        return result;
    }
    /// <summary>
    /// Extracts an error message where it can, returning null for an empty body or invalid JSON. It
    /// checks message before Message because TryGetProperty matches case-sensitively.
    /// </summary>
    private static string? TryGetApiMessage(
        string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using JsonDocument document =
                JsonDocument.Parse(body);

            JsonElement root =
                document.RootElement;

            if (root.TryGetProperty(
                    "message",
                    out JsonElement lower))
            {
                return lower.GetString();
            }

            if (root.TryGetProperty(
                    "Message",
                    out JsonElement upper))
            {
                return upper.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Lists the user's books from an envelope whose Data is the list. A successful envelope with
    /// null Data yields an empty list rather than null.
    /// </summary>
    public async Task<List<UserBookDto>>
        GetUserBooksAsync(
            CancellationToken cancellationToken =
                default)
    {
        using HttpResponseMessage response =
            await _httpClient.GetAsync(
                "api/Userbooks/GetUsersBooks",
                cancellationToken);

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException(
                "انتهت جلسة تسجيل الدخول. الرجاء تسجيل الدخول مرة أخرى.");
        }

        if (response.StatusCode ==
            System.Net.HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException(
                "ليس لديك صلاحية للوصول إلى الكتب.");
        }

        string json =
            await response.Content
                .ReadAsStringAsync(
                    cancellationToken);

        // A non-2xx status other than 401 or 403 raises InvalidOperationException here, whereas
        // the other calls use HttpRequestException.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"تعذر تحميل الكتب. HTTP {(int)response.StatusCode}");
        }

        // Options built per call match names case-insensitively but, unlike JsonOptions, leave
        // other settings at the library defaults.
        var result =
            JsonSerializer.Deserialize<
                ApiResponse<
                    List<UserBookDto>>>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

        if (result == null)
        {
            throw new InvalidOperationException(
                "استجابة السيرفر غير صالحة.");
        }

        if (!result.Success)
        {
            // Message is declared non-nullable, but the fallback still applies if the JSON leaves
            // it null.
            throw new InvalidOperationException(
                result.Message ??
                "تعذر تحميل كتب المستخدم.");
        }

        return
            result.Data ??
            new List<UserBookDto>();
    }
}
