/*
 * Defines exceptions for ONVIF failures; each passes its message, a service or area name and a
 * fixed failure code such as "NotSupported" to OnvifException. Authentication failures also keep a
 * read-only list of the exceptions behind them, and invalid-parameter failures record the
 * offending parameter's name.
 */
using System;
using System.Collections.Generic;

namespace SyraTra.Core.Exceptions
{
    /// <summary>
    /// Exception thrown when authentication to ONVIF device fails
    /// </summary>
    public class OnvifAuthenticationException : OnvifException
    {
        /// <summary>
        /// Never null: every constructor assigns a list, empty when no underlying exceptions are
        /// supplied.
        /// </summary>
        public IReadOnlyList<Exception> AuthenticationExceptions { get; }

        public OnvifAuthenticationException(string message)
            : base(message, "Authentication", "AuthenticationFailed")
        {
            AuthenticationExceptions = new List<Exception>();
        }

        public OnvifAuthenticationException(string message, Exception innerException)
            : base(message, "Authentication", "AuthenticationFailed", innerException)
        {
            // A null inner exception gives an empty list rather than a list holding one null
            // entry.
            AuthenticationExceptions = innerException == null ? new List<Exception>() : new List<Exception>{ innerException };
        }

        public OnvifAuthenticationException(string message, Exception innerException, IEnumerable<Exception> authenticationExceptions)
            : base(message, "Authentication", "AuthenticationFailed", innerException)
        {
            // The sequence is copied, so later changes to the caller's collection do not show
            // here; innerException is not added, so it need not appear in the list.
            AuthenticationExceptions = authenticationExceptions != null ? new List<Exception>(authenticationExceptions) : new List<Exception>();
        }
    }
    
    /// <summary>
    /// Exception thrown when connection to ONVIF device fails
    /// </summary>
    public class OnvifConnectionException : OnvifException
    {
        public OnvifConnectionException(string message) 
            : base(message, "Connection", "ConnectionFailed") { }

        public OnvifConnectionException(string message, Exception innerException) 
            : base(message, "Connection", "ConnectionFailed", innerException) { }
    }

    /// <summary>
    /// Exception thrown when ONVIF service is not supported
    /// </summary>
    public class OnvifNotSupportedException : OnvifException
    {
        /// <summary>
        /// Here the caller's serviceType fills the slot where the authentication and connection
        /// exceptions pass a fixed area name.
        /// </summary>
        public OnvifNotSupportedException(string message, string serviceType) 
            : base(message, serviceType, "NotSupported") { }

        public OnvifNotSupportedException(string message, string serviceType, Exception innerException) 
            : base(message, serviceType, "NotSupported", innerException) { }
    }

    /// <summary>
    /// Exception thrown when invalid parameters are provided
    /// </summary>
    public class OnvifInvalidParameterException : OnvifException
    {
        /// <summary>
        /// Stored exactly as given, so it may be null or empty; the base constructor never receives
        /// it.
        /// </summary>
        public string ParameterName { get; }

        public OnvifInvalidParameterException(string message, string serviceType, string parameterName) 
            : base(message, serviceType, "InvalidParameter")
        {
            ParameterName = parameterName;
        }

        public OnvifInvalidParameterException(string message, string serviceType, string parameterName, Exception innerException) 
            : base(message, serviceType, "InvalidParameter", innerException)
        {
            ParameterName = parameterName;
        }
    }
}
