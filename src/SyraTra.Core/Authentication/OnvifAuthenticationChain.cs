using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Models.Authentication;
using System.Linq;

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// Orchestrates multiple authentication methods and tries them in sequence
    /// </summary>
    public class OnvifAuthenticationChain
    {
        private readonly ILogger<OnvifAuthenticationChain> _logger;
        /// <summary>
        /// Authenticators are resolved per call rather than injected, so any of them may be
        /// unregistered; an unregistered type is simply skipped.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Initializes a new instance of the OnvifAuthenticationChain class
        /// </summary>
        /// <param name="logger">The logger instance</param>
        /// <param name="serviceProvider">The service provider for accessing authenticator instances</param>
        public OnvifAuthenticationChain(ILogger<OnvifAuthenticationChain> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Tries authentication with multiple methods in sequence
        /// </summary>
        /// <typeparam name="TResult">The type of result returned by the authentication test</typeparam>
        /// <param name="credentials">The ONVIF credentials</param>
        /// <param name="authTest">The authentication test function</param>
        /// <returns>The result of the successful authentication test</returns>
        public async Task<TResult> TryAuthenticationChainAsync<TResult>(
            OnvifCredentials credentials,
            Func<IAuthenticator, OnvifCredentials, Task<TResult>> authTest)
        {
            // The credentials object is changed in place: each attempt overwrites SoapVersion.
            // After a success it holds the version that worked. After total failure it holds the
            // version of the last registered authenticator tried. Host may be null and is only
            // logged here.
            _logger.LogInformation("Starting authentication chain for camera at {Host}:{Port}", credentials.Host, credentials.Port);
            
            // Special handling for HFX streaming servers - first try the direct SOAP approach with SOAP 1.2
            if (credentials.Host != null && (credentials.Host.Contains("hfx-1.media-relay.example") || 
                                              credentials.Host.Contains("hfx-2.media-relay.example")))
            {
                // Host matching uses ordinal, case-sensitive substring checks, so a host with
                // different casing goes straight to the generic chain. Any failure in this branch
                // falls through to that chain, which runs DirectSoap over SOAP 1.2 a second time.
                _logger.LogInformation("HFX streaming server detected at {Host}:{Port}, trying special authentication methods", 
                    credentials.Host, credentials.Port);
                
                // Force SOAP 1.2 for HFX servers
                credentials.SoapVersion = OnvifSoapVersion.Soap12;
                
                // First try direct SOAP authenticator with SOAP 1.2
                try
                {
                    // Try to get the DirectSoapAuthenticator from DI using the service locator pattern
                    var directAuthenticator = _serviceProvider.GetService<DirectSoapAuthenticator>();
                    if (directAuthenticator != null)
                    {
                        _logger.LogDebug("Trying DirectSoapAuthenticator with SOAP 1.2 for HFX server");
                        
                        // DEBUG: Log the endpoint that was discovered
                        _logger.LogInformation("HFX DEBUG: Using endpoint {Endpoint} with username {Username}", 
                            credentials.Port, credentials.Username);
                        
                        // Success means authTest returned without throwing. Its result is not
                        // inspected, so authTest must throw when the device rejects the
                        // credentials.
                        var result = await authTest(directAuthenticator, credentials);
                        _logger.LogInformation("Authentication succeeded with DirectSoapAuthenticator for HFX server");
                        return result;
                    }
                    else
                    {
                        _logger.LogWarning("DirectSoapAuthenticator not registered in DI container, falling back to basic auth");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from these host-specific attempts are only logged. They are not
                    // added to the list carried by the final exception.
                    _logger.LogWarning(ex, "DirectSoapAuthenticator with SOAP 1.2 failed for HFX server: {Message}", ex.Message);
                }
                
                // Try basic auth with SOAP 1.2 as a fallback
                try
                {
                    // First try to get BasicAuthenticator from the DI container
                    var basicAuthenticator = _serviceProvider.GetService<BasicAuthenticator>();
                    if (basicAuthenticator != null)
                    {
                        _logger.LogDebug("Trying SOAP 1.2 with BasicAuthenticator for HFX server");
                        // SoapVersion is still SOAP 1.2 from the assignment above, since nothing
                        // in this branch resets it.
                        var result = await authTest(basicAuthenticator, credentials);
                        _logger.LogInformation("Authentication succeeded with SOAP 1.2 + BasicAuthenticator for HFX server");
                        return result;
                    }
                    else
                    {
                        _logger.LogError("Failed to get BasicAuthenticator from DI container for HFX server");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "BasicAuthenticator with SOAP 1.2 failed for HFX server: {Message}", ex.Message);
                }
            }
            // Special handling for Bosch cameras - these usually require WSSE with SOAP 1.2
            else if (credentials.Host != null && (credentials.Host.Contains("bosch") || 
                                            credentials.Host.Contains("rcp.dinion") || 
                                            credentials.Host.Contains("rcp.vip")))
            {
                // Same substring rule as above. SOAP 1.2 is set before the attempt because the
                // authenticator reads it from the shared credentials.
                _logger.LogInformation("Bosch camera detected at {Host}:{Port}, trying optimized authentication method", 
                    credentials.Host, credentials.Port);
                
                // Force SOAP 1.2 for this camera
                credentials.SoapVersion = OnvifSoapVersion.Soap12;
                
                // Try Bosch-specific authenticator first
                try
                {
                    var boschAuthenticator = _serviceProvider.GetService<BoschWsseAuthenticator>();
                    if (boschAuthenticator != null)
                    {
                        _logger.LogDebug("Trying BoschWsseAuthenticator with SOAP 1.2 for Bosch camera");
                        var result = await authTest(boschAuthenticator, credentials);
                        _logger.LogInformation("Authentication succeeded with BoschWsseAuthenticator for Bosch camera");
                        return result;
                    }
                    else
                    {
                        _logger.LogWarning("BoschWsseAuthenticator not registered in DI container, falling back to standard authentication chain");
                    }
                }
                catch (Exception ex)
                {
                    // On failure the generic chain begins with this same authenticator and SOAP
                    // 1.2, so that pair is attempted again.
                    _logger.LogWarning(ex, "BoschWsseAuthenticator with SOAP 1.2 failed for Bosch camera: {Message}", ex.Message);
                    // Fall through to the next method
                }
            }
            
            // Define the sequence of authentication methods to try
            var authChainSequence = new List<(OnvifSoapVersion soapVersion, Type authenticatorType, string description)>
            {
                // Try Bosch WSSE authenticator first
                (OnvifSoapVersion.Soap12, typeof(BoschWsseAuthenticator), "SOAP 1.2 + BoschWSSE"), // Try Bosch WSSE with SOAP 1.2
                
                // Try direct SOAP authenticators
                (OnvifSoapVersion.Soap12, typeof(DirectSoapAuthenticator), "SOAP 1.2 + DirectSoap"), // Try a direct SOAP request with SOAP 1.2
                (OnvifSoapVersion.Soap11, typeof(DirectSoapAuthenticator), "SOAP 1.1 + DirectSoap"), // Try a direct SOAP request with SOAP 1.1
                
                // Try standard WSSE authenticators
                (OnvifSoapVersion.Soap11, typeof(WsseAuthenticator), "SOAP 1.1 + WSSE"),           // Try SOAP 1.1 with WSSE
                (OnvifSoapVersion.Soap12, typeof(WsseAuthenticator), "SOAP 1.2 + WSSE"),           // Try SOAP 1.2 with WSSE
                
                // Try digest authenticators
                (OnvifSoapVersion.Soap11, typeof(DigestAuthenticator), "SOAP 1.1 + Digest"),       // Try SOAP 1.1 with Digest
                (OnvifSoapVersion.Soap12, typeof(DigestAuthenticator), "SOAP 1.2 + Digest"),       // Try SOAP 1.2 with Digest
                
                // Try basic authenticators
                (OnvifSoapVersion.Soap11, typeof(BasicAuthenticator), "SOAP 1.1 + Basic"),         // Try SOAP 1.1 with Basic
                (OnvifSoapVersion.Soap12, typeof(BasicAuthenticator), "SOAP 1.2 + Basic"),         // Try SOAP 1.2 with Basic
                
                // Try improved digest authenticators as fallback
                (OnvifSoapVersion.Soap11, typeof(ImprovedDigestAuthenticator), "SOAP 1.1 + ImprovedDigest"), // Try SOAP 1.1 with ImprovedDigest
                (OnvifSoapVersion.Soap12, typeof(ImprovedDigestAuthenticator), "SOAP 1.2 + ImprovedDigest"), // Try SOAP 1.2 with ImprovedDigest
                
                // Try Axis-specific authenticators
                (OnvifSoapVersion.Soap11, typeof(AxisWsseAuthenticator), "SOAP 1.1 + AxisWSSE"),           // Try SOAP 1.1 with AxisWSSE
                (OnvifSoapVersion.Soap12, typeof(AxisWsseAuthenticator), "SOAP 1.2 + AxisWSSE"),           // Try SOAP 1.2 with AxisWSSE
                (OnvifSoapVersion.Soap11, typeof(SimplifiedAxisAuthenticator), "SOAP 1.1 + SimplifiedAxis"), // Try SOAP 1.1 with SimplifiedAxis
                (OnvifSoapVersion.Soap12, typeof(SimplifiedAxisAuthenticator), "SOAP 1.2 + SimplifiedAxis"), // Try SOAP 1.2 with SimplifiedAxis
                (OnvifSoapVersion.Soap11, typeof(CorrectAxisAuthenticator), "SOAP 1.1 + CorrectAxis"),     // Try SOAP 1.1 with CorrectAxis
                (OnvifSoapVersion.Soap12, typeof(CorrectAxisAuthenticator), "SOAP 1.2 + CorrectAxis"),     // Try SOAP 1.2 with CorrectAxis
                (OnvifSoapVersion.Soap11, typeof(ExactMatchAxisAuthenticator), "SOAP 1.1 + ExactMatchAxis"), // Try SOAP 1.1 with ExactMatchAxis
                (OnvifSoapVersion.Soap12, typeof(ExactMatchAxisAuthenticator), "SOAP 1.2 + ExactMatchAxis"), // Try SOAP 1.2 with ExactMatchAxis
                
                // Try PHP-compatible authenticators last, since they're specific fallbacks
                (OnvifSoapVersion.Soap11, typeof(PhpCompatibleAuthenticator), "SOAP 1.1 + PhpCompatible"), // Try SOAP 1.1 with PhpCompatible
                (OnvifSoapVersion.Soap12, typeof(PhpCompatibleAuthenticator), "SOAP 1.2 + PhpCompatible"), // Try SOAP 1.2 with PhpCompatible
                
                // Finally, retry Bosch WSSE with explicit SOAP 1.1 if previous attempts failed
                (OnvifSoapVersion.Soap11, typeof(BoschWsseAuthenticator), "SOAP 1.1 + BoschWSSE") // Try Bosch WSSE with SOAP 1.1
            };

            // Track any exceptions so we can report them if all authentication methods fail
            var exceptions = new List<Exception>();

            // Try authentication with each method in sequence
            foreach (var (soapVersion, authenticatorType, description) in authChainSequence)
            {
                // List order is priority: the first entry whose authTest completes wins, so moving
                // an entry changes which method a device ends up with. At most 22 attempts run,
                // one per entry.
                try
                {
                    // Get the authenticator from DI
                    var authenticator = _serviceProvider.GetService(authenticatorType) as IAuthenticator;
                    // GetService returns null for an unregistered type, and the as-cast gives null
                    // for a service that is not an IAuthenticator. Either way the entry is skipped
                    // without recording an exception.
                    if (authenticator != null)
                    {
                        // Set the SOAP version
                        credentials.SoapVersion = soapVersion;
                        
                        // SoapVersion must be assigned before authTest runs, because authTest
                        // receives this same credentials instance.
                        _logger.LogDebug("Trying {Description} authentication", description);
                        
                        // Try the authentication test
                        var result = await authTest(authenticator, credentials);
                        
                        _logger.LogInformation("Authentication succeeded with {Description}", description);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Every exception type is caught, cancellation included, so the chain always
                    // moves on to the next entry.
                    _logger.LogWarning(ex, "Authentication attempt with {Description} failed: {Message}", description, ex.Message);
                    // Exceptions are kept in chain order, and the first becomes the inner
                    // exception. If no authenticator is registered, the list is empty and the
                    // inner exception is null.
                    exceptions.Add(ex);
                }
            }
            
            // If we get here, all authentication methods failed
            _logger.LogError("All authentication methods failed for camera at {Host}:{Port}", credentials.Host, credentials.Port);
            
            // Throw an exception with details about all failed attempts
            throw new OnvifAuthenticationException(
                "All authentication methods failed", 
                exceptions.Count > 0 ? exceptions[0] : null,
                exceptions);
        }
    }
}
