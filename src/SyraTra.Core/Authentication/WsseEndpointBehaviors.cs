using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// Endpoint behavior that adds one client message inspector to a WCF client
/// </summary>
internal class MessageInspectorEndpointBehavior : IEndpointBehavior
{
    private readonly IClientMessageInspector _inspector;

    public MessageInspectorEndpointBehavior(IClientMessageInspector inspector)
    {
        _inspector = inspector;
    }

    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        // Every client this behavior is applied to shares the same inspector instance.
        clientRuntime.ClientMessageInspectors.Add(_inspector);
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

    public void Validate(ServiceEndpoint endpoint) { }
}

/// <summary>
/// Message inspector that puts a freshly generated WS-Security header into each request
/// </summary>
internal class WsseHeaderMessageInspector : IClientMessageInspector
{
    private readonly Func<string> _generateHeader;

    public WsseHeaderMessageInspector(Func<string> generateHeader)
    {
        _generateHeader = generateHeader;
    }

    public void AfterReceiveReply(ref Message reply, object correlationState) { }

    public object? BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        var doc = new XmlDocument();
        // Called for every request, so each one gets a new header. A string that is not one
        // well-formed element makes LoadXml throw before the request is sent.
        doc.LoadXml(_generateHeader());
        // CreateHeader builds its own Security element with this name and namespace, so only the
        // children of the generated root are copied into it. This namespace must match
        // WsseAuthenticator.Wsse. mustUnderstand is true, so a device that does not process the
        // header must fault.
        request.Headers.Add(MessageHeader.CreateHeader(
            "Security",
            "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
            doc.DocumentElement!.ChildNodes.Cast<XmlNode>().ToArray(),
            true));
        return null;
    }
}

/// <summary>
/// Adds CorrectAxisAuthenticator's WS-Security header to each request
/// </summary>
internal class CorrectAxisEndpointBehavior : MessageInspectorEndpointBehavior
{
    public CorrectAxisEndpointBehavior(OnvifCredentials credentials)
        : base(new WsseHeaderMessageInspector(() => new CorrectAxisAuthenticator().GenerateWsseSecurityHeader(credentials)))
    {
    }
}

/// <summary>
/// Adds ExactMatchAxisAuthenticator's WS-Security header to each request
/// </summary>
internal class ExactMatchAxisEndpointBehavior : MessageInspectorEndpointBehavior
{
    public ExactMatchAxisEndpointBehavior(OnvifCredentials credentials)
        : base(new WsseHeaderMessageInspector(() => new ExactMatchAxisAuthenticator().GenerateExactWsseHeader(credentials)))
    {
    }
}

/// <summary>
/// Adds BoschWsseAuthenticator's WS-Security header, dated by the camera's clock, to each request
/// </summary>
internal class BoschWsseEndpointBehavior : MessageInspectorEndpointBehavior
{
    public BoschWsseEndpointBehavior(OnvifCredentials credentials, DateTime? cameraTime, ILogger? logger)
        : base(new BoschWsseMessageInspector(credentials, cameraTime, logger ?? NullLogger.Instance))
    {
    }
}
