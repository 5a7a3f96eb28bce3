using System;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Xml;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// Message inspector that adds Bosch WSSE Timestamp tokens to SOAP messages
    /// </summary>
    internal class BoschWsseMessageInspector : IClientMessageInspector
    {
        private readonly OnvifCredentials _credentials;
        private readonly BoschWsseAuthenticator _authenticator;
        private readonly ILogger _logger;

        public BoschWsseMessageInspector(OnvifCredentials credentials, DateTime? cameraTime, ILogger logger)
        {
            _credentials = credentials;
            _logger = logger;
            _authenticator = new BoschWsseAuthenticator();
            
            if (cameraTime.HasValue)
            {
                _authenticator.SetCameraTime(cameraTime.Value);
            }
        }

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // No response processing needed for authentication
        }

        public object? BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            try
            {
                // Generate WSSE header with timestamp
                var wsseHeader = _authenticator.GenerateWsseSecurityHeader(_credentials);
                
                // Parse the WSSE header as XML
                var doc = new XmlDocument();
                doc.LoadXml(wsseHeader);
                
                // Create a message header from the WSSE XML
                var header = MessageHeader.CreateHeader("Security", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", 
                    doc.DocumentElement!.ChildNodes.Cast<XmlNode>().ToArray(), 
                    true); // mustUnderstand = true
                
                // Add the header to the SOAP message
                request.Headers.Add(header);
                
                _logger?.LogDebug("Added Bosch WSSE security header to SOAP message");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error adding WSSE security header to SOAP message");
                throw;
            }
            
            return null;
        }
    }
}
