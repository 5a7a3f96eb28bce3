/*
 * Sends GET and POST requests to ONVIF devices and turns the responses into typed JSON objects or
 * raw bytes. Each public method runs its request inside one shared Polly retry policy with
 * exponential backoff, and each attempt gets a fresh client from CreateClient. A non-success
 * status becomes an OnvifException inside the attempt; the policy does not handle it, so it is
 * rethrown unchanged. Every other failure that survives the retries is logged, reported to Sentry
 * under a per-call transaction, and wrapped in an OnvifException with a category and code, except
 * caller cancellation, which propagates as thrown.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Models.Authentication;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Sentry;

namespace SyraTra.Core.Communication;

/// <summary>
/// HTTP client for communicating with ONVIF devices with retry policies
/// </summary>
public class OnvifHttpClient
{
    private readonly ILogger<OnvifHttpClient> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Used both to serialize POST bodies and to deserialize every JSON response; case-sensitive
    /// matching is left at its default, so response property names must match the camelCase form to
    /// bind.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Built once in the constructor and shared by all three request methods, so every call follows
    /// the same retry rules.
    /// </summary>
    private readonly AsyncRetryPolicy _retryPolicy;

    /// <summary>
    /// Default timeout for HTTP requests
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum number of retry attempts for transient failures
    /// </summary>
    public static readonly int DefaultRetryCount = 3;

    /// <summary>
    /// Delay between retry attempts
    /// </summary>
    public static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Gets or sets the timeout for HTTP requests
    /// </summary>
    public TimeSpan Timeout { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of retry attempts
    /// </summary>
    public int MaxRetryAttempts { get; set; }

    /// <summary>
    /// Gets or sets the delay between retry attempts
    /// </summary>
    public TimeSpan RetryDelay { get; set; }

    /// <summary>
    /// Creates a new instance of the HTTP client
    /// </summary>
    /// <param name="logger">Logger</param>
    /// <param name="httpClientFactory">HTTP client factory</param>
    /// <param name="timeout">Request timeout (optional)</param>
    /// <param name="maxRetryAttempts">Maximum retry attempts (optional)</param>
    /// <param name="retryDelay">Retry delay (optional)</param>
    public OnvifHttpClient(
        ILogger<OnvifHttpClient> logger,
        IHttpClientFactory httpClientFactory,
        TimeSpan? timeout = null,
        int? maxRetryAttempts = null,
        TimeSpan? retryDelay = null)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        // A null argument falls back to the static default. The three properties stay publicly
        // settable and are read again at request time, so changing them after construction affects
        // later attempts.
        Timeout = timeout ?? DefaultTimeout;
        MaxRetryAttempts = maxRetryAttempts ?? DefaultRetryCount;
        RetryDelay = retryDelay ?? DefaultRetryDelay;
        
        // Only these failures are retried: HttpRequestException passing IsTransientFailure,
        // SocketException, TimeoutException, and TaskCanceledException wrapping a
        // TimeoutException, which HttpClient raises when its Timeout elapses. OnvifException,
        // JsonException and caller cancellation are not handled here, so they surface on the first
        // failure. Delays double each time: with RetryDelay 500 ms and MaxRetryAttempts 3 the
        // waits are 500, 1000 and 2000 ms, giving up to four attempts. MaxRetryAttempts 0 yields
        // no delays and therefore a single attempt.
        _retryPolicy = Policy
            .Handle<HttpRequestException>(ex => IsTransientFailure(ex))
            .Or<SocketException>()
            .Or<TimeoutException>()
            .Or<TaskCanceledException>(ex => ex.InnerException is TimeoutException)
            .WaitAndRetryAsync(
                Enumerable.Range(1, int.MaxValue).TakeWhile(retryAttempt => retryAttempt <= MaxRetryAttempts) // read on each request
                    .Select(retryAttempt => TimeSpan.FromMilliseconds(RetryDelay.TotalMilliseconds * Math.Pow(2, retryAttempt - 1))), // Exponential backoff
                (exception, timeSpan, retryCount, context) =>
                {
                    // retryCount is 1-based, so the first retry logs as attempt 1 of
                    // MaxRetryAttempts.
                    _logger.LogWarning(exception,
                        "ONVIF request attempt {RetryCount} of {MaxRetries} failed. Retrying in {RetryDelay}ms",
                        retryCount, MaxRetryAttempts, timeSpan.TotalMilliseconds);
                });
        
        // Compact output keeps POST bodies free of whitespace; the same instance is reused across
        // calls.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// Determines if an HTTP exception is transient and should be retried
    /// </summary>
    /// <param name="ex">HTTP request exception</param>
    /// <returns>True if the error is transient, otherwise false</returns>
    private bool IsTransientFailure(HttpRequestException ex)
    {
        // Connection-related errors are often transient
        if (ex.StatusCode == HttpStatusCode.RequestTimeout ||
            ex.StatusCode == HttpStatusCode.GatewayTimeout ||
            ex.StatusCode == HttpStatusCode.ServiceUnavailable ||
            ex.StatusCode == HttpStatusCode.BadGateway ||
            ex.StatusCode == null)
        {
            // A null StatusCode means the exception carries no response status, as with connection
            // failures before any response arrives, so these are treated as retryable along with
            // 408, 502, 503 and 504.
            return true;
        }
        
        // Any other status carried by the exception, such as 401 or 404, fails immediately without
        // retry.
        return false;
    }

    /// <summary>
    /// Performs an HTTP GET request and returns a typed response with retry logic
    /// </summary>
    /// <typeparam name="TResponse">Response type</typeparam>
    /// <param name="requestUri">URI for the request</param>
    /// <param name="credentials">Authentication credentials (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deserialized response</returns>
    /// <exception cref="OnvifException">Thrown when the request fails</exception>
    public async Task<TResponse> GetAsync<TResponse>(string requestUri, OnvifCredentials? credentials = null, CancellationToken cancellationToken = default)
    {
        // The transaction can be null, hence the null-conditional calls on every later use.
        var transaction = SentrySdk.StartTransaction("OnvifHttpClient.GetAsync", "http.client");
        transaction?.SetTag("http.url", requestUri);
        transaction?.SetTag("http.method", "GET");

        try
        {
            // The lambda is the unit that gets retried: each attempt creates a client, sends,
            // checks status and parses.
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                // A new client per attempt picks up the current Timeout and the given credentials
                // each time.
                var client = CreateClient(credentials);
                var response = await client.GetAsync(requestUri, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read so it can be carried in the message and RawResponse.
                    // Because OnvifException is outside the retry policy, a non-success status is
                    // never retried and lands in the OnvifException catch below.
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new OnvifException(
                        $"HTTP request failed with status {response.StatusCode}: {errorContent}",
                        "Communication",
                        response.StatusCode.ToString())
                    {
                        StatusCode = response.StatusCode,
                        RawResponse = errorContent
                    };
                }
                
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                // A JsonException thrown here is not retried and goes straight to the JSON catch.
                return JsonSerializer.Deserialize<TResponse>(content, _jsonOptions)!;
            });
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException socketEx)
        {
            // Handle socket-level connection errors with user-friendly messages
            string message = socketEx.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => $"Connection refused to {new Uri(requestUri).Host}. Camera may be offline or port incorrect.",
                SocketError.HostUnreachable => $"Host {new Uri(requestUri).Host} is unreachable. Check network connectivity.",
                SocketError.NetworkUnreachable => "Network unreachable. Check your network connection.",
                SocketError.TimedOut => $"Connection timeout to {new Uri(requestUri).Host}. Camera may be slow or network congested.",
                _ => $"Network error ({socketEx.SocketErrorCode}): {socketEx.Message}"
            };

            // Reached only after the retries are used up, because a socket-wrapped
            // HttpRequestException has no status and counts as transient. The switch above maps
            // the socket error code to a readable message, and any unlisted code falls back to the
            // raw code and message.
            _logger.LogWarning(ex, "Socket error during HTTP request: {Uri}, SocketError: {SocketError}",
                requestUri, socketEx.SocketErrorCode);

            // Only capture non-standard connection errors to Sentry (avoid spam from offline cameras)
            if (socketEx.SocketErrorCode != SocketError.ConnectionRefused)
            {
                // Reported as a warning rather than an error; connection-refused failures skip
                // reporting entirely and are only logged.
                var socketErrorEvent = new SentryEvent(ex)
                {
                    Level = SentryLevel.Warning
                };
                socketErrorEvent.SetTag("http.url", requestUri);
                socketErrorEvent.SetTag("socket.error", socketEx.SocketErrorCode.ToString());
                socketErrorEvent.SetTag("error.type", "socket_error");

                SentrySdk.CaptureEvent(socketErrorEvent);
            }

            // The transaction is closed as Unavailable for every socket error code, including
            // those reported to Sentry.
            transaction?.Finish(SpanStatus.Unavailable);
            // StatusCode is forced to ServiceUnavailable whatever the socket code was, and the
            // original exception is kept as the inner exception.
            throw new OnvifException(
                message,
                "Communication",
                socketEx.SocketErrorCode.ToString(),
                ex)
            {
                StatusCode = HttpStatusCode.ServiceUnavailable
            };
        }
        catch (HttpRequestException ex)
        {
            // Catches HttpRequestExceptions without a SocketException inner exception, whether
            // non-transient on the first try or transient after the last retry.
            _logger.LogError(ex, "HTTP request failed: {Uri}, Status: {Status}",
                requestUri, ex.StatusCode);

            // Capture non-connection HTTP errors to Sentry (error level since retries have failed)
            var httpErrorEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Error
            };
            httpErrorEvent.SetTag("http.url", requestUri);
            // "Unknown" stands in when the exception carries no status code.
            httpErrorEvent.SetTag("http.status_code", ex.StatusCode?.ToString() ?? "Unknown");
            httpErrorEvent.SetTag("error.type", "http_request");

            SentrySdk.CaptureEvent(httpErrorEvent);

            transaction?.Finish(SpanStatus.InternalError);
            // StatusCode is copied as is and may be null.
            throw new OnvifException(
                $"Network error: {ex.Message}",
                "Communication",
                "HttpRequestFailure",
                ex)
            {
                StatusCode = ex.StatusCode
            };
        }
        catch (JsonException ex)
        {
            // Only deserialization can throw JsonException in this method, since GET sends no
            // body.
            _logger.LogError(ex, "Failed to deserialize response: {Message}", ex.Message);

            var sentryEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Error
            };
            sentryEvent.SetTag("http.url", requestUri);
            sentryEvent.SetTag("error.type", "json_deserialization");

            SentrySdk.CaptureEvent(sentryEvent);

            // The parse failure is recorded as DataLoss on the transaction.
            transaction?.Finish(SpanStatus.DataLoss);
            throw new OnvifException(
                "Failed to parse camera response",
                "Media",
                "JsonDeserializationFailure",
                ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // Reached after the last attempt times out. With defaults the worst case is four
            // attempts of 30 s plus 3.5 s of waits, about 123.5 s before this runs.
            _logger.LogError(ex, "HTTP request timed out: {Uri}", requestUri);

            var sentryEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Warning
            };
            sentryEvent.SetTag("http.url", requestUri);
            sentryEvent.SetTag("error.type", "timeout");

            SentrySdk.CaptureEvent(sentryEvent);

            transaction?.Finish(SpanStatus.DeadlineExceeded);
            throw new OnvifException(
                "Camera request timed out",
                "Communication",
                "RequestTimeout",
                ex);
        }
        catch (OnvifException)
        {
            // Re-throw Onvif exceptions as-is (already tracked elsewhere)
            transaction?.Finish(SpanStatus.UnknownError);
            // Rethrows the status-based OnvifException built inside the attempt, keeping its
            // StatusCode and RawResponse, with no extra logging or Sentry event.
            throw;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter is false when the caller's token is cancelled, so a cancellation
            // exception propagates unwrapped. Other leftovers arrive here, such as a bare
            // SocketException or TimeoutException once retries are used up.
            _logger.LogError(ex, "Unexpected error during HTTP operation: {Message}", ex.Message);

            var sentryEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Error
            };
            sentryEvent.SetTag("http.url", requestUri);
            sentryEvent.SetTag("error.type", "unexpected");

            SentrySdk.CaptureEvent(sentryEvent);

            transaction?.Finish(SpanStatus.UnknownError);
            throw new OnvifException(
                $"Unexpected error: {ex.Message}",
                "System",
                "UnexpectedError",
                ex);
        }
        finally
        {
            // On success this is the only Finish call; error paths reach it after their own Finish
            // with a status.
            transaction?.Finish();
        }
    }

    /// <summary>
    /// Performs an HTTP POST request with JSON content and returns a typed response with retry logic
    /// </summary>
    /// <typeparam name="TRequest">Request type</typeparam>
    /// <typeparam name="TResponse">Response type</typeparam>
    /// <param name="requestUri">URI for the request</param>
    /// <param name="content">Content to send</param>
    /// <param name="credentials">Authentication credentials (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deserialized response</returns>
    /// <exception cref="OnvifException">Thrown when the request fails</exception>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
        string requestUri, 
        TRequest content, 
        OnvifCredentials? credentials = null, 
        CancellationToken cancellationToken = default)
    {
        // Same flow as GetAsync, but there is no separate socket-error catch.
        var transaction = SentrySdk.StartTransaction("OnvifHttpClient.PostAsync", "http.client");
        transaction?.SetTag("http.url", requestUri);
        transaction?.SetTag("http.method", "POST");

        try
        {
            // Serialization happens inside the lambda, so each retry re-serializes the request
            // object.
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                var client = CreateClient(credentials);
                // A new StringContent per attempt gives every retry its own body object.
                var jsonContent = new StringContent(
                    JsonSerializer.Serialize(content, _jsonOptions),
                    Encoding.UTF8,
                    "application/json");
                
                var response = await client.PostAsync(requestUri, jsonContent, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    // As in GetAsync, a non-success status is not retried and surfaces through the
                    // OnvifException catch.
                    throw new OnvifException(
                        $"HTTP POST request failed with status {response.StatusCode}: {errorContent}",
                        "Communication",
                        response.StatusCode.ToString())
                    {
                        StatusCode = response.StatusCode,
                        RawResponse = errorContent
                    };
                }
                
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<TResponse>(responseContent, _jsonOptions)!;
            });
        }
        catch (HttpRequestException ex)
        {
            // Socket failures also end up here, after retries, and are reported at Error level,
            // connection-refused included.
            _logger.LogError(ex, "HTTP POST request failed: {Uri}, Status: {Status}",
                requestUri, ex.StatusCode);

            var httpErrorEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Error
            };
            httpErrorEvent.SetTag("http.url", requestUri);
            httpErrorEvent.SetTag("http.status_code", ex.StatusCode?.ToString() ?? "Unknown");
            httpErrorEvent.SetTag("error.type", "http_request");
            // Attaches the request object's ToString text, which for a type without an override is
            // only its type name.
            httpErrorEvent.SetExtra("content", content?.ToString() ?? "null");

            SentrySdk.CaptureEvent(httpErrorEvent);

            transaction?.Finish(SpanStatus.InternalError);
            throw new OnvifException(
                $"Network error: {ex.Message}",
                "Communication",
                "HttpRequestFailure",
                ex)
            {
                StatusCode = ex.StatusCode
            };
        }
        catch (JsonException ex)
        {
            // The JsonException may come from serializing the request or deserializing the
            // response, and neither is retried.
            _logger.LogError(ex, "Failed to serialize request or deserialize response: {Message}", ex.Message);

            var sentryEvent = new SentryEvent(ex)
            {
                Level = SentryLevel.Error
            };
            sentryEvent.SetTag("http.url", requestUri);
            sentryEvent.SetTag("error.type", "json_serialization");
            sentryEvent.SetExtra("content", content?.ToString() ?? "null");

            SentrySdk.CaptureEvent(sentryEvent);

            transaction?.Finish(SpanStatus.DataLoss);
            throw new OnvifException(
                "Failed to process camera data",
                "Media",
                "JsonSerializationFailure",
                ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex, "HTTP POST request timed out: {Uri}", requestUri);

            // Here the transaction is finished inside the scope callback given to
            // CaptureException, not directly in the catch body.
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("http.url", requestUri);
                scope.SetTag("error.type", "timeout");
                transaction?.Finish(SpanStatus.DeadlineExceeded);
            });

            throw new OnvifException(
                "Camera request timed out",
                "Communication",
                "RequestTimeout",
                ex);
        }
        catch (OnvifException)
        {
            // Re-throw Onvif exceptions as-is (already tracked elsewhere)
            transaction?.Finish(SpanStatus.UnknownError);
            throw;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Unexpected error during HTTP POST operation: {Message}", ex.Message);

            // Same filter as GetAsync: caller cancellation bypasses this block and propagates
            // unchanged.
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("http.url", requestUri);
                scope.SetTag("error.type", "unexpected");
                transaction?.Finish(SpanStatus.UnknownError);
            });

            throw new OnvifException(
                $"Unexpected error: {ex.Message}",
                "System",
                "UnexpectedError",
                ex);
        }
        finally
        {
            transaction?.Finish();
        }
    }

    /// <summary>
    /// Performs an HTTP GET request and returns the response as a byte array with retry logic
    /// </summary>
    /// <param name="requestUri">URI for the request</param>
    /// <param name="credentials">Authentication credentials (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response as byte array</returns>
    /// <exception cref="OnvifException">Thrown when the request fails</exception>
    public async Task<byte[]> GetBytesAsync(string requestUri, OnvifCredentials? credentials = null, CancellationToken cancellationToken = default)
    {
        // Same structure as GetAsync, but the body is returned as bytes and no JSON step exists,
        // so there is no JsonException catch.
        var transaction = SentrySdk.StartTransaction("OnvifHttpClient.GetBytesAsync", "http.client");
        transaction?.SetTag("http.url", requestUri);
        transaction?.SetTag("http.method", "GET");
        // Marks the transaction so binary downloads can be told apart from JSON calls.
        transaction?.SetTag("response.type", "binary");

        try
        {
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                var client = CreateClient(credentials);
                var response = await client.GetAsync(requestUri, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    // This method uses the "HttpClient" category for status failures, where the
                    // JSON methods use "Communication".
                    throw new OnvifException(
                        $"HTTP bytes request failed with status {response.StatusCode}: {errorContent}",
                        "HttpClient",
                        response.StatusCode.ToString())
                    {
                        StatusCode = response.StatusCode,
                        RawResponse = errorContent
                    };
                }
                
                // The whole body is buffered in memory before returning.
                var result = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                // Set only on a successful attempt, so failed calls carry no size tag.
                transaction?.SetTag("image.size_bytes", result.Length.ToString());
                return result;
            });
        }
        catch (HttpRequestException ex)
        {
            // Without a socket-specific branch, connection failures here get the generic message
            // after retries are used up.
            _logger.LogError(ex, "HTTP bytes request failed: {Uri}, Status: {Status}",
                requestUri, ex.StatusCode);

            // Tags are applied through the scope callback, which also closes the transaction as
            // InternalError.
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("http.url", requestUri);
                scope.SetTag("http.status_code", ex.StatusCode?.ToString() ?? "Unknown");
                scope.SetTag("error.type", "http_request");
                transaction?.Finish(SpanStatus.InternalError);
            });

            // Uses the code "RequestFailure", unlike the "HttpRequestFailure" code the JSON
            // methods use.
            throw new OnvifException(
                $"Network error: {ex.Message}",
                "HttpClient",
                "RequestFailure",
                ex)
            {
                StatusCode = ex.StatusCode
            };
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex, "HTTP bytes request timed out: {Uri}", requestUri);

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("http.url", requestUri);
                scope.SetTag("error.type", "timeout");
                transaction?.Finish(SpanStatus.DeadlineExceeded);
            });

            throw new OnvifException(
                "Camera request timed out",
                "Communication",
                "RequestTimeout",
                ex);
        }
        catch (OnvifException)
        {
            // Re-throw Onvif exceptions as-is (already tracked elsewhere)
            transaction?.Finish(SpanStatus.UnknownError);
            // Passes the status-based OnvifException through unchanged, as the other two methods
            // do.
            throw;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Skipped when the caller cancelled, so a cancelled download throws the original
            // cancellation exception.
            _logger.LogError(ex, "Unexpected error during HTTP bytes operation: {Message}", ex.Message);

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("http.url", requestUri);
                scope.SetTag("error.type", "unexpected");
                transaction?.Finish(SpanStatus.UnknownError);
            });

            throw new OnvifException(
                $"Unexpected error: {ex.Message}",
                "System",
                "UnexpectedError",
                ex);
        }
        finally
        {
            transaction?.Finish();
        }
    }

    /// <summary>
    /// Creates an HTTP client with appropriate configuration and authentication
    /// </summary>
    /// <param name="credentials">Authentication credentials (optional)</param>
    /// <returns>Configured HTTP client</returns>
    private HttpClient CreateClient(OnvifCredentials? credentials)
    {
        // IHttpClientFactory returns a new HttpClient instance on each call, so the timeout and
        // default headers set below do not build up across attempts or requests.
        var client = _httpClientFactory.CreateClient("OnvifClient");
        
        // Use the configured timeout value
        client.Timeout = Timeout;
        // Logged at debug level on every attempt, so a retried request logs this once per try.
        _logger.LogDebug("Using HTTP client timeout: {TimeoutSeconds} seconds", Timeout.TotalSeconds);

        // Add basic authentication if credentials are provided
        if (credentials != null)
        {
            // Builds the Basic credential as Base64 of the UTF-8 bytes of "username:password";
            // every request made with this client carries it.
            var authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Password}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authInfo);
            
            // Added only when credentials are supplied, alongside the Authorization header.
            client.DefaultRequestHeaders.Add("X-ONVIF-Authenticated", "true");
        }

        // Set common headers
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"SyraTra/1.0");

        // The caller uses the client for a single request inside one retry attempt and does not
        // dispose it.
        return client;
    }
}
