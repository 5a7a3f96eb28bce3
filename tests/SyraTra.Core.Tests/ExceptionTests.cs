/*
 * Checks how OnvifException classifies itself as transient or as an authentication failure, what
 * its ToString report contains, and that creating one sends a tagged event to Sentry. The Sentry
 * test plugs in an in-memory transport so the captured envelopes can be read back as text instead
 * of going over the network.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol.Envelopes;
using SyraTra.Core.Exceptions;

namespace SyraTra.Core.Tests;

/// <summary>
/// SentrySdk keeps process-wide state, so tests in this collection are kept from running in
/// parallel.
/// </summary>
[CollectionDefinition("Sentry", DisableParallelization = true)]
public class SentryCollection
{
}

public class ExceptionTests
{
    [Fact]
    public void Transient_and_authentication_errors_are_told_from_message_code_service_and_inner_exception()
    {
        // The transient flag can come from the message text, from the error code, or from a socket
        // error as the inner exception.
        Assert.True(new OnvifException("Connection reset by camera").IsTransient);
        Assert.True(new OnvifException("Profile busy", "Media", "RetryLater").IsTransient);
        Assert.True(new OnvifException("Profile busy", new SocketException()).IsTransient);
        // The authentication flag can come from a denial in the message or code, from the
        // Authentication service name, or from an inner HTTP 401.
        Assert.True(new OnvifException("Login refused", "Media", "Denied").IsAuthenticationError);
        Assert.True(new OnvifException("Denied", "Authentication", "Code").IsAuthenticationError);
        Assert.True(new OnvifException("Denied", "Media", "Code", new HttpRequestException("x", null, HttpStatusCode.Unauthorized)).IsAuthenticationError);

        // An invalid token error is neither transient nor an authentication failure, so both
        // checks stay false.
        var plain = new OnvifException("No such profile", "Media", "InvalidToken");
        Assert.False(plain.IsTransient || plain.IsAuthenticationError);
    }

    [Fact]
    public void ToString_lists_the_details()
    {
        var error = new OnvifException("No such profile", "Media", "InvalidToken", new InvalidOperationException("bad token"))
        {
            StatusCode = HttpStatusCode.BadRequest,
            RetryAttempts = 2,
            RawResponse = "<Fault/>"
        };

        var text = error.ToString();

        // Each label must appear in the report, including the status name with its number, the raw
        // response and the inner exception's message and type.
        foreach (var line in new[] { "ONVIF Error: No such profile", "Service: Media", "Error Code: InvalidToken", "Transient: False", "Status Code: BadRequest (400)",
                     "Retry Attempts: 2", "<Fault/>", "Inner Exception: bad token", "Inner Exception Type: InvalidOperationException" })
        {
            Assert.Contains(line, text);
        }
    }
}

[Collection("Sentry")]
public class SentryCaptureTests
{
    /// <summary>
    /// Serializes each envelope to UTF-8 text so the test can search it for tags; the list is
    /// locked because sending can run on another thread.
    /// </summary>
    private sealed class InMemoryTransport : ITransport
    {
        public List<string> Envelopes { get; } = new();

        public async Task SendEnvelopeAsync(Envelope envelope, CancellationToken cancellationToken = default)
        {
            using var stream = new MemoryStream();
            await envelope.SerializeAsync(stream, null, cancellationToken);
            lock (Envelopes)
            {
                Envelopes.Add(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }

    [Fact]
    public async Task Onvif_exception_is_captured_with_its_tags_when_sentry_is_enabled()
    {
        var transport = new InMemoryTransport();
        using (SentrySdk.Init(options =>
               {
                   // The DSN only has to be valid for the SDK to turn on; events go to the
                   // in-memory transport, and session tracking is off so no session envelopes are
                   // added.
                   options.Dsn = "http://public@127.0.0.1:9/1";
                   options.Transport = transport;
                   options.AutoSessionTracking = false;
               }))
        {
            // The exception is only constructed, never thrown, yet it is still captured.
            _ = new OnvifException("Stream timeout", "Media", "StreamLost");
            // Flushing before the SDK is disposed ensures the queued envelope has reached the
            // transport before the asserts run.
            await SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));
        }

        // Exactly one envelope mentions the message, and it carries the service, error code and
        // transient tags.
        var captured = Assert.Single(transport.Envelopes, e => e.Contains("Stream timeout"));
        Assert.Contains("\"onvif.service_type\":\"Media\"", captured);
        Assert.Contains("\"onvif.error_code\":\"StreamLost\"", captured);
        Assert.Contains("\"error.transient\":\"True\"", captured);
    }
}
