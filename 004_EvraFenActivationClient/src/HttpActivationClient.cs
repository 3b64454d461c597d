/*
 * Posts an activation request as JSON and turns the reply into an ActivationResponse: the status
 * code, plus the token on 200, or the server's error text and Retry-After delay otherwise. The
 * JSON body is built once, and each attempt sends a fresh request, with at most two attempts. A
 * 5xx reply, transport failure or timeout on the first attempt waits a short backoff and tries
 * again. A transport failure on the last attempt yields status 0, and cancellation by the caller
 * propagates as an exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvraFen.Core.Licensing;

namespace EvraFen.ActivationClient;

/// <summary>
/// `IActivationClient` over HTTPS, resilient by construction: transport failure resolves into
/// a `HttpStatusCode == 0` response rather than an exception, a `5xx` is retried once after a
/// short backoff, and the optional `Retry-After` header is captured from the server. The endpoint
/// must be an absolute HTTPS URL; anything else is rejected at construction.
/// </summary>
public sealed class HttpActivationClient : IActivationClient, IDisposable
{
    public const string DefaultEndpoint = "https://licensing-server.example/api/public/activate";
    /// <summary>The setting that names another endpoint when the caller passes none.</summary>
    public const string EndpointSetting = "EVRAFEN_ACTIVATION_ENDPOINT";
    /// <summary>
    /// A value of 2 gives one retry after the first call.
    /// </summary>
    private const int MaxAttempts = 2; // the call itself + one backoff retry

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri _endpoint;

    public HttpActivationClient(string? endpoint = null)
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, ownsHttp: true, endpoint)
    {
    }

    /// <summary>
    /// Injectable transport, for tests: the activation endpoint is exercised without real
    /// network while keeping the same wrapping and retry code path.
    /// </summary>
    public HttpActivationClient(HttpMessageHandler handler, string? endpoint = null)
        : this(new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(10) }, ownsHttp: true, endpoint)
    {
    }

    private HttpActivationClient(HttpClient http, bool ownsHttp, string? endpoint)
    {
        // A relative or malformed string throws UriFormatException here, and the scheme check then
        // rejects plain http.
        _endpoint = new Uri(endpoint ?? Environment.GetEnvironmentVariable(EndpointSetting) ?? DefaultEndpoint, UriKind.Absolute);
        if (_endpoint.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The activation endpoint must be HTTPS.", nameof(endpoint));
        _http = http;
        _ownsHttp = ownsHttp;
    }

    public async Task<ActivationResponse> ActivateAsync(
        string key, string machineHash, string appVersion, CancellationToken cancellationToken)
    {
        // The anonymous property names become the JSON keys key, machine_hash and app_version; the
        // string is reused by every attempt.
        var body = JsonSerializer.Serialize(new { key, machine_hash = machineHash, app_version = appVersion });

        for (var attempt = 1; ; attempt++)
        {
            // The catch filter handles only HttpRequestException and TaskCanceledException raised
            // while the caller's token is not cancelled, such as the 10-second client timeout.
            // Once the token is cancelled, the exception, including one from Backoff, escapes.
            try
            {
                // A request message can be sent only once, so each attempt builds its own.
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                using var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                    .ConfigureAwait(false);

                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var status = (int)response.StatusCode;

                // Only 200 reads a token; any other 2xx falls through to the error path with its
                // own status.
                if (status == 200)
                    return new ActivationResponse(200, ReadToken(text), null, null);

                // A 4xx is never retried, and a 5xx on the second attempt is returned as is.
                if (status >= 500 && attempt < MaxAttempts)
                {
                    await Backoff(attempt, cancellationToken).ConfigureAwait(false);
                    continue; // transient → retry once
                }

                return new ActivationResponse(status, null, ReadError(text), RetryAfter(response));
            }
            catch (Exception ex) when (
                (ex is HttpRequestException || ex is TaskCanceledException)
                && !cancellationToken.IsCancellationRequested)
            {
                if (attempt < MaxAttempts)
                {
                    await Backoff(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                return new ActivationResponse(0, null, null, null); // transport failure
            }
        }
    }

    /// <summary>
    /// Attempt 1 waits 250 ms, which is the only delay while MaxAttempts is 2.
    /// </summary>
    private static Task Backoff(int attempt, CancellationToken cancellationToken)
        => Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken);

    private static string? ReadToken(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A non-JSON body throws JsonException and gives a null token, as does a missing
            // "token" property.
            return doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? ReadError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        // Delta is set only for the seconds form. For any other value the fallback parses the raw
        // header as whole non-negative seconds, so "30" gives 30 s and a date string gives null.
        if (response.Headers.RetryAfter?.Delta is { } delta) return delta;
        if (response.Headers.TryGetValues("Retry-After", out var vals)
            && int.TryParse(vals.FirstOrDefault(), out var seconds)
            && seconds >= 0)
            return TimeSpan.FromSeconds(seconds);
        return null;
    }

    public void Dispose()
    {
        // A handler passed to the handler constructor is not disposed here, since its HttpClient
        // was built with disposeHandler false.
        if (_ownsHttp) _http.Dispose();
    }
}
