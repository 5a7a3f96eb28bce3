using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Authentication;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Models.Authentication;
using Polly;
using Polly.Retry;
using Sentry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace SyraTra.Core.Communication;

/// <summary>
/// Client for handling SOAP communications with ONVIF devices
/// </summary>
public class OnvifSoapClient
{
    private readonly ILogger<OnvifSoapClient> _logger;
    private readonly IAuthenticator _authenticator;
    /// <summary>
    /// This policy retries CommunicationExceptions only when IsTransientFailure matches. It also
    /// retries any SocketException or TimeoutException, and WebExceptions with a transient status.
    /// Everything else fails on the first attempt. A SOAP fault from the device is a
    /// CommunicationException, so it is retried only if its message contains one of the keywords.
    /// </summary>
    private readonly AsyncRetryPolicy _retryPolicy;
    
    public TimeSpan Timeout { get; set; }
    public TimeSpan SendTimeout { get; set; }
    public TimeSpan ReceiveTimeout { get; set; }
    /// <summary>
    /// The retry count is read once, when the constructor builds the policy. Changing this property
    /// later only changes the number shown in the log.
    /// </summary>
    public int MaxRetryAttempts { get; set; }
    /// <summary>
    /// This is read on every backoff computation, so a change takes effect on the next retry.
    /// </summary>
    public TimeSpan RetryDelay { get; set; }
    
    // Default timeout and retry values
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Three retries mean up to four attempts. With the default delay, the waits are 500, 1000 and
    /// 2000 ms.
    /// </summary>
    public static readonly int DefaultRetryCount = 3;
    public static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(500);
    
    /// <summary>
    /// Creates a new instance of the SoapClient
    /// </summary>
    public OnvifSoapClient(
        ILogger<OnvifSoapClient> logger, 
        IAuthenticator authenticator, 
        TimeSpan? timeout = null,
        int? maxRetryAttempts = null,
        TimeSpan? retryDelay = null)
    {
        _logger = logger;
        _authenticator = authenticator;
        
        // Configure timeouts
        Timeout = timeout ?? DefaultTimeout;
        // These are copied once; setting Timeout later does not update SendTimeout or
        // ReceiveTimeout.
        SendTimeout = Timeout;
        ReceiveTimeout = Timeout;
        
        MaxRetryAttempts = maxRetryAttempts ?? DefaultRetryCount;
        RetryDelay = retryDelay ?? DefaultRetryDelay;
        
        // Configure retry policy using Polly
        _retryPolicy = Policy
            .Handle<CommunicationException>(ex => IsTransientFailure(ex))
            .Or<System.Net.Sockets.SocketException>()
            .Or<TimeoutException>()
            .Or<System.Net.WebException>(ex => IsTransientWebException(ex))
            .WaitAndRetryAsync(
                MaxRetryAttempts,
                attempt => TimeSpan.FromMilliseconds(RetryDelay.TotalMilliseconds * Math.Pow(2, attempt - 1)), // Exponential backoff
                (ex, timeSpan, retryCount, context) =>
                {
                    // retryCount starts at 1. The endpoint and operation values come from the
                    // context that ExecuteAsync builds.
                    _logger.LogWarning(ex, 
                        "ONVIF SOAP operation attempt {RetryCount} of {MaxRetries} failed. Retrying in {RetryDelay}ms", 
                        retryCount, 
                        MaxRetryAttempts,
                        timeSpan.TotalMilliseconds);
                        
                    // Add breadcrumb to Sentry
                    SentrySdk.AddBreadcrumb(
                        $"SOAP retry {retryCount}/{MaxRetryAttempts}",
                        "soap.retry",
                        data: new Dictionary<string, string>
                        {
                            ["exception"] = ex.GetType().Name,
                            ["message"] = ex.Message,
                            ["endpoint"] = context?["endpoint"]?.ToString() ?? "unknown",
                            ["operation"] = context?["operation"]?.ToString() ?? "unknown"
                        },
                        level: BreadcrumbLevel.Warning);
                });
    }
    
    /// <summary>
    /// Determines if a communication exception is transient and should be retried
    /// </summary>
    private bool IsTransientFailure(CommunicationException ex)
    {
        // Check for common transient network issues
        return ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("unreachable", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("refused", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
               ex.InnerException is System.Net.Sockets.SocketException ||
               ex.InnerException is TimeoutException;
    }
    
    /// <summary>
    /// Determines if a web exception is transient and should be retried
    /// </summary>
    private bool IsTransientWebException(System.Net.WebException ex)
    {
        // Check specific WebExceptionStatus values that indicate transient failures
        return ex.Status == System.Net.WebExceptionStatus.Timeout ||
               ex.Status == System.Net.WebExceptionStatus.ConnectFailure ||
               ex.Status == System.Net.WebExceptionStatus.ConnectionClosed ||
               ex.Status == System.Net.WebExceptionStatus.RequestCanceled ||
               ex.Status == System.Net.WebExceptionStatus.ReceiveFailure ||
               ex.Status == System.Net.WebExceptionStatus.SendFailure ||
               ex.Status == System.Net.WebExceptionStatus.PipelineFailure ||
               ex.Status == System.Net.WebExceptionStatus.NameResolutionFailure;
    }
    
    /// <summary>
    /// Creates a new SOAP client for a specific ONVIF service
    /// </summary>
    public TClient CreateClient<TClient, TContract>(
        string endpointUrl, 
        OnvifCredentials credentials) 
        where TClient : ClientBase<TContract> 
        where TContract : class
    {
        _logger.LogDebug("Creating SOAP client for endpoint: {EndpointUrl} with timeout: {Timeout}ms", 
            endpointUrl, Timeout.TotalMilliseconds);
        
        // Add Sentry breadcrumb for client creation
        SentrySdk.AddBreadcrumb(
            $"Creating SOAP client",
            "soap.client",
            data: new Dictionary<string, string>
            {
                ["endpoint"] = endpointUrl,
                ["contract"] = typeof(TContract).Name,
                ["timeout_ms"] = Timeout.TotalMilliseconds.ToString()
            });
            
        // Create the appropriate binding based on SOAP version
        Binding binding = CreateBinding(credentials?.SoapVersion ?? OnvifSoapVersion.Soap12);
        
        // Create the endpoint address
        EndpointAddress endpoint = new EndpointAddress(new Uri(endpointUrl));
        
        // Create the client
        try
        {
            // TClient needs a public constructor taking a Binding and an EndpointAddress. If it
            // has none, the failure is wrapped below as ClientCreationFailure.
            TClient client = (TClient)Activator.CreateInstance(typeof(TClient), binding, endpoint);
            
            // Apply authentication based on credentials
            if (credentials != null)
            {
                // This runs before any channel exists, so binding changes made by an
                // authenticator, such as BasicAuthenticator's switch to Basic, still take effect.
                ApplyAuthentication<TClient, TContract>(client, credentials);
            }
            
            // Configure timeouts - crucial for preventing deadlocks
            client.Endpoint.Binding.SendTimeout = SendTimeout;
            // client.Endpoint.Binding is the same instance passed to the constructor. These values
            // must be set before the first channel is created in order to apply.
            client.Endpoint.Binding.ReceiveTimeout = ReceiveTimeout;
            client.Endpoint.Binding.OpenTimeout = Timeout;
            client.Endpoint.Binding.CloseTimeout = Timeout;
            
            return client;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create SOAP client for endpoint: {EndpointUrl}", endpointUrl);
            
            // Capture exception with Sentry
            var evt = new SentryEvent(ex) { Level = SentryLevel.Error };
            evt.SetTag("endpoint", endpointUrl);
            evt.SetTag("contract", typeof(TContract).Name);
            evt.SetTag("error.type", "client_creation");
            SentrySdk.CaptureEvent(evt);
            
            // Authentication errors rethrown by ApplyAuthentication also arrive here, so they are
            // logged twice and wrapped as ClientCreationFailure.
            throw new OnvifException("Failed to create SOAP client: " + ex.Message, "Communication", "ClientCreationFailure", ex);
        }
    }
    
    /// <summary>
    /// Creates a WCF binding for SOAP communication with the specified version
    /// </summary>
    private Binding CreateBinding(OnvifSoapVersion soapVersion)
    {
        // Create a basic HTTP binding
        var binding = new SoapVersionBasicHttpBinding();
        
        // Set common properties
        binding.MaxBufferSize = 6553600; // Increase to 6.5MB for large responses
        // In buffered transfer mode, WCF requires MaxBufferSize to equal MaxReceivedMessageSize.
        // 6553600 bytes is 6.25 MiB.
        binding.MaxReceivedMessageSize = 6553600;
        
        // Set security mode
        binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
        // Digest is the default here. BasicAuthenticator switches it to Basic, while the WSSE
        // authenticators leave it as set.
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Digest;
        
        // Configure message version based on SOAP version
        binding.SoapMessageVersion = soapVersion == OnvifSoapVersion.Soap11 
            ? MessageVersion.Soap11 
            : MessageVersion.Soap12WSAddressing10;
        
        // Any value other than Soap11 selects SOAP 1.2 with WS-Addressing 1.0.
        return binding;
    }

    /// <summary>
    /// Basic HTTP binding whose text encoder speaks the chosen SOAP message version; the authenticators still configure it as a BasicHttpBinding
    /// </summary>
    private class SoapVersionBasicHttpBinding : BasicHttpBinding
    {
        /// <summary>
        /// CreateBinding always sets this; the default only matches BasicHttpBinding's own SOAP
        /// 1.1.
        /// </summary>
        public MessageVersion SoapMessageVersion { get; set; } = MessageVersion.Soap11;

        public override BindingElementCollection CreateBindingElements()
        {
            var bindingElements = base.CreateBindingElements();
            // BasicHttpBinding has no settable message version, so the encoder element is changed
            // every time the binding elements are built.
            var messageEncodingBindingElement = bindingElements.Find<TextMessageEncodingBindingElement>();
            // If there is no text encoder, for example with MTOM encoding, the version is left as
            // the base binding builds it.
            if (messageEncodingBindingElement != null)
            {
                messageEncodingBindingElement.MessageVersion = SoapMessageVersion;
            }
            return bindingElements;
        }
    }
    
    /// <summary>
    /// Applies the appropriate authentication method to the client based on credentials
    /// </summary>
    private void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials) 
        where TClient : ClientBase<TContract> 
        where TContract : class
    {
        try
        {
            _authenticator.ApplyAuthentication<TClient, TContract>(client, credentials);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply authentication to SOAP client");
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
    
    /// <summary>
    /// Executes an operation with authentication and proper error handling
    /// </summary>
    public async Task<TResult> ExecuteAsync<TClient, TContract, TResult>(
        TClient client, 
        Func<TContract, Task<TResult>> operation,
        string operationName = "UnnamedOperation") 
        where TClient : ClientBase<TContract> 
        where TContract : class
    {
        // Start Sentry transaction for tracing
        var transaction = SentrySdk.StartTransaction($"SOAP.{operationName}", "soap.operation");
        transaction?.SetTag("soap.endpoint", client.Endpoint.Address.Uri.ToString());
        transaction?.SetTag("soap.operation", operationName);
        
        try
        {
            // Create execution context for retry policy
            var context = new Polly.Context 
            { 
                ["endpoint"] = client.Endpoint.Address.Uri.ToString(),
                ["operation"] = operationName
            };
            
            // Execute with retry policy
            return await _retryPolicy.ExecuteAsync(async ctx =>
            {
                // Timeout is already set at client level via binding configuration
                
                // Execute the operation on a channel of its own, released once it is done
                var channel = client.ChannelFactory.CreateChannel();
                // Each attempt opens its own channel, so a retry never reuses a channel faulted by
                // the previous attempt.
                try
                {
                    return await operation(channel);
                }
                finally
                {
                    var communication = (ICommunicationObject)channel;
                    if (communication.State == CommunicationState.Faulted)
                    {
                        // Close on a faulted channel throws, so a faulted channel is aborted
                        // instead.
                        communication.Abort();
                    }
                    else
                    {
                        communication.Close();
                    }
                }
            }, context);
        }
        catch (CommunicationException ex)
        {
            // This is reached when retries are exhausted or when the failure is not transient,
            // including SOAP faults returned by the device.
            _logger.LogError(ex, "SOAP communication error after all retries: {Message}", ex.Message);
            // After Abort the client is in the Closed state, so a new client has to be created
            // with CreateClient.
            client.Abort();
            
            // Finish transaction as failed
            transaction?.Finish(SpanStatus.InternalError);
            
            throw new OnvifException("SOAP communication error: " + ex.Message, "Communication", "CommunicationFailure", ex);
        }
        catch (TimeoutException ex)
        {
            _logger.LogError(ex, "SOAP operation timed out after all retries: {Message}", ex.Message);
            client.Abort();
            
            // Finish transaction as failed with deadline exceeded
            transaction?.Finish(SpanStatus.DeadlineExceeded);
            
            throw new OnvifException($"SOAP operation timed out after {MaxRetryAttempts} attempts: {ex.Message}", "Communication", "TimeoutFailure", ex);
        }
        catch (OnvifException)
        {
            // Finish transaction as unknown error and rethrow
            transaction?.Finish(SpanStatus.UnknownError);
            // An OnvifException thrown by the operation passes through unchanged, and the client
            // is not aborted.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during SOAP operation: {Message}", ex.Message);
            client.Abort();
            
            // Capture exception with Sentry
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("soap.endpoint", client.Endpoint.Address.Uri.ToString());
                scope.SetTag("soap.operation", operationName);
                scope.SetTag("error.type", "unexpected");
                
                // Finish transaction as unknown error
                transaction?.Finish(SpanStatus.UnknownError);
            });
            
            // The "System" category marks failures that are neither communication errors nor
            // timeouts.
            throw new OnvifException("Unexpected error: " + ex.Message, "System", "UnexpectedError", ex);
        }
        finally
        {
            // Ensure transaction is always finished
            transaction?.Finish();
        }
    }
}
