namespace SyraTra.Core.Exceptions;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// Exception thrown when an ONVIF operation fails
/// </summary>
public class OnvifException : Exception
{
    /// <summary>
    /// The ONVIF service type that caused the error
    /// </summary>
    public string ServiceType { get; }

    /// <summary>
    /// The ONVIF error code returned by the device (if available)
    /// </summary>
    public string ErrorCode { get; }

    /// <summary>
    /// The HTTP status code returned by the device (if available)
    /// </summary>
    public HttpStatusCode? StatusCode { get; set; }

    /// <summary>
    /// Raw response content from the device (if available)
    /// </summary>
    public string RawResponse { get; set; }

    /// <summary>
    /// Whether this is a transient error that could be retried
    /// </summary>
    public bool IsTransient { get; }

    /// <summary>
    /// Whether this is an authentication error
    /// </summary>
    public bool IsAuthenticationError { get; }

    /// <summary>
    /// Number of retry attempts made (if applicable)
    /// </summary>
    public int RetryAttempts { get; set; }

    /// <summary>
    /// Creates a new ONVIF exception
    /// </summary>
    /// <param name="message">Error message</param>
    public OnvifException(string message) : base(message)
    {
        // Unlike the other constructors, this one sends nothing to Sentry.
        IsTransient = DetectTransientError(message);
        IsAuthenticationError = DetectAuthError(message);
    }

    /// <summary>
    /// Creates a new ONVIF exception with an inner exception
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="innerException">Inner exception</param>
    public OnvifException(string message, Exception innerException) : base(message, innerException)
    {
        // Only the direct inner exception is examined; exceptions nested deeper inside it are not.
        IsTransient = DetectTransientError(message) || IsTransientInnerException(innerException);
        IsAuthenticationError = DetectAuthError(message) || IsAuthInnerException(innerException);
        
        // Capture the exception in Sentry with additional context
        CaptureInSentry();
    }

    /// <summary>
    /// Creates a new ONVIF exception with service type and error code
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="serviceType">ONVIF service type</param>
    /// <param name="errorCode">ONVIF error code</param>
    public OnvifException(string message, string serviceType, string errorCode) : base(message)
    {
        ServiceType = serviceType;
        ErrorCode = errorCode;
        // All three strings are scanned, so a service type or error code that contains a keyword
        // such as "timeout" also marks the error as transient.
        IsTransient = DetectTransientError(message) || DetectTransientError(errorCode) || 
                      DetectTransientError(serviceType);
        // A service type of "Authentication" counts in any letter case, but only as the whole
        // string.
        IsAuthenticationError = DetectAuthError(message) || DetectAuthError(errorCode) || 
                                (serviceType?.Equals("Authentication", StringComparison.OrdinalIgnoreCase) ?? false);
        
        // Capture the exception in Sentry with additional context
        CaptureInSentry();
    }

    /// <summary>
    /// Creates a new ONVIF exception with all parameters
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="serviceType">ONVIF service type</param>
    /// <param name="errorCode">ONVIF error code</param>
    /// <param name="innerException">Inner exception</param>
    public OnvifException(string message, string serviceType, string errorCode, Exception innerException)
        : base(message, innerException)
    {
        // The flags must be set before CaptureInSentry runs, because the event level and tags read
        // them.
        ServiceType = serviceType;
        ErrorCode = errorCode;
        IsTransient = DetectTransientError(message) || DetectTransientError(errorCode) || 
                      DetectTransientError(serviceType) || IsTransientInnerException(innerException);
        IsAuthenticationError = DetectAuthError(message) || DetectAuthError(errorCode) || 
                                serviceType?.Equals("Authentication", StringComparison.OrdinalIgnoreCase) == true || 
                                IsAuthInnerException(innerException);
                                
        // Capture the exception in Sentry with additional context
        CaptureInSentry();
    }

    /// <summary>
    /// Detect if an error is transient and could be retried
    /// </summary>
    private bool DetectTransientError(string text)
    {
        // Null or empty text is never treated as transient.
        if (string.IsNullOrEmpty(text))
            return false;
            
        // Matching is a case-insensitive substring test, so "Connection reset by peer" matches and
        // "Retrying" matches "retry".
        return text.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("temporary", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("unreachable", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("retry", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("reconnect", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("refused", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detect if an error is authentication-related
    /// </summary>
    private bool DetectAuthError(string text)
    {
        // Null or empty text is never treated as an authentication error.
        if (string.IsNullOrEmpty(text))
            return false;
            
        // "401" is matched anywhere in the text, so any longer number that contains those digits
        // also counts.
        return text.Contains("auth", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("credentials", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("login", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("password", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("401", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detect if an inner exception indicates a transient error
    /// </summary>
    private bool IsTransientInnerException(Exception ex)
    {
        if (ex == null)
            return false;
            
        // HttpClient reports its own timeout as TaskCanceledException, so that type is listed with
        // the socket and I/O failures.
        return ex is SocketException || 
               ex is TimeoutException || 
               ex is TaskCanceledException ||
               ex is WebException ||
               ex is IOException ||
               (ex.Message?.Contains("timeout", StringComparison.OrdinalIgnoreCase) ?? false) ||
               (ex.Message?.Contains("connection", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Detect if an inner exception indicates an authentication error
    /// </summary>
    private bool IsAuthInnerException(Exception ex)
    {
        if (ex == null)
            return false;
            
        // HttpRequestException.StatusCode is null when no response arrived, so the comparison then
        // fails and the message checks decide.
        return (ex is HttpRequestException httpEx && httpEx.StatusCode == HttpStatusCode.Unauthorized) ||
               (ex.Message?.Contains("401", StringComparison.OrdinalIgnoreCase) ?? false) ||
               (ex.Message?.Contains("auth", StringComparison.OrdinalIgnoreCase) ?? false) ||
               (ex.Message?.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Captures this exception in Sentry with additional context
    /// </summary>
    private void CaptureInSentry()
    {
        // Any failure while reporting is swallowed, so a constructor never throws because of
        // Sentry.
        try
        {
            if (Sentry.SentrySdk.IsEnabled)
            {
                // The event wraps this instance, which is not thrown yet while the constructor
                // runs.
                var sentryEvent = new Sentry.SentryEvent(this);
                
                // Set level based on transient status (warnings for transient, errors otherwise)
                sentryEvent.Level = IsTransient ? Sentry.SentryLevel.Warning : Sentry.SentryLevel.Error;
                
                // Add tags for better filtering in Sentry dashboard
                sentryEvent.SetTag("onvif.service_type", ServiceType ?? "Unknown");
                // "Unknown" replaces null so that every event carries both tags.
                sentryEvent.SetTag("onvif.error_code", ErrorCode ?? "Unknown");
                // bool.ToString yields "True" or "False".
                sentryEvent.SetTag("error.transient", IsTransient.ToString());
                sentryEvent.SetTag("error.auth", IsAuthenticationError.ToString());
                
                // Add HTTP status code if available
                if (StatusCode.HasValue)
                {
                    // The tag holds the numeric code, e.g. 401 rather than "Unauthorized".
                    sentryEvent.SetTag("http.status_code", ((int)StatusCode.Value).ToString());
                }
                
                // Add retry attempts if available
                if (RetryAttempts > 0)
                {
                    // A count of 0 is left out rather than tagged.
                    sentryEvent.SetTag("retry.attempts", RetryAttempts.ToString());
                }
                
                // Add raw response as context, if available
                if (!string.IsNullOrEmpty(RawResponse))
                {
                    sentryEvent.SetExtra("raw_response", RawResponse);
                }
                
                // Capture the event
                Sentry.SentrySdk.CaptureEvent(sentryEvent);
            }
        }
        catch
        {
            // Don't let Sentry issues affect the normal exception flow
        }
    }

    /// <summary>
    /// Returns a formatted string with detailed exception information
    /// </summary>
    public override string ToString()
    {
        // This replaces Exception.ToString, so the output has no stack trace. The inner exception
        // adds only its message and type name.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"ONVIF Error: {Message}");
        builder.AppendLine($"Service: {ServiceType ?? "Unknown"}");
        builder.AppendLine($"Error Code: {ErrorCode ?? "Unknown"}");
        builder.AppendLine($"Transient: {IsTransient}");
        builder.AppendLine($"Auth Error: {IsAuthenticationError}");
        
        if (StatusCode.HasValue)
        {
            // Shows the name and the number, e.g. "Status Code: Unauthorized (401)".
            builder.AppendLine($"Status Code: {StatusCode.Value} ({(int)StatusCode.Value})");
        }
        
        if (RetryAttempts > 0)
        {
            builder.AppendLine($"Retry Attempts: {RetryAttempts}");
        }
        
        if (!string.IsNullOrEmpty(RawResponse))
        {
            builder.AppendLine("Raw Response:");
            builder.AppendLine(RawResponse);
        }
        
        if (InnerException != null)
        {
            builder.AppendLine($"Inner Exception: {InnerException.Message}");
            builder.AppendLine($"Inner Exception Type: {InnerException.GetType().Name}");
        }
        
        return builder.ToString();
    }
}
