using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Authentication;
using SyraTra.Core.Communication;
using SyraTra.Core.Exceptions;

namespace SyraTra.Core.Tests;

/// <summary>A raw contract, as a library caller brings its own WCF contract</summary>
[ServiceContract]
public interface IRawOnvifContract
{
    /// <summary>
    /// Action and ReplyAction "*" let this single operation send and receive a message of any
    /// action.
    /// </summary>
    [OperationContract(Action = "*", ReplyAction = "*")]
    Task<Message> InvokeAsync(Message request);
}

public class RawOnvifClient : ClientBase<IRawOnvifContract>
{
    public RawOnvifClient(Binding binding, EndpointAddress address) : base(binding, address)
    {
    }
}

public class SoapClientTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;

    public SoapClientTests(StandInCamera camera)
    {
        _camera = camera;
    }

    /// <summary>
    /// Each name is turned into an authenticator by the switch in the test. "ExactMatchAxis"
    /// reaches its instance through the default arm.
    /// </summary>
    public static TheoryData<string> Authenticators => new() { "Basic", "Digest", "ExactMatchAxis", "AxisWsse", "PhpCompatible", "BoschWsse" };

    [Theory]
    [MemberData(nameof(Authenticators))]
    public async Task Wcf_client_reaches_the_camera_with_each_authenticator_and_a_wrong_password_fails(string name)
    {
        IAuthenticator authenticator = name switch
        {
            "Basic" => new BasicAuthenticator(),
            "Digest" => new DigestAuthenticator(_camera.Http),
            "AxisWsse" => new AxisWsseAuthenticator(),
            "PhpCompatible" => new PhpCompatibleAuthenticator(NullLogger<PhpCompatibleAuthenticator>.Instance),
            "BoschWsse" => new BoschWsseAuthenticator(),
            _ => new ExactMatchAxisAuthenticator()
        };
        var soapClient = new OnvifSoapClient(NullLogger<OnvifSoapClient>.Instance, authenticator, TimeSpan.FromSeconds(10), 1, TimeSpan.FromMilliseconds(10));

        var body = await GetStatusAsync(soapClient, _camera.Credentials());
        // The reply body's first child element must be PTZStatus, which shows the call got through
        // authentication.
        Assert.Equal("PTZStatus", XElement.Parse(body).Elements().First().Name.LocalName);

        // The same SOAP client and authenticator are reused, and only the password in the
        // credentials changes.
        var error = await Assert.ThrowsAsync<OnvifException>(() => GetStatusAsync(soapClient, _camera.Credentials("wrong")));
        Assert.Equal("Communication", error.ServiceType);
    }

    private async Task<string> GetStatusAsync(OnvifSoapClient soapClient, Models.Authentication.OnvifCredentials credentials)
    {
        var client = soapClient.CreateClient<RawOnvifClient, IRawOnvifContract>(_camera.Endpoint, credentials);
        // The channel is captured from inside the delegate so that its state can still be
        // inspected after ExecuteAsync returns.
        IRawOnvifContract? channel = null;
        var body = await soapClient.ExecuteAsync<RawOnvifClient, IRawOnvifContract, string>(client, async contract =>
        {
            channel = contract;
            var request = XElement.Parse("<GetStatus xmlns='http://www.onvif.org/ver20/ptz/wsdl'><ProfileToken>profile_1</ProfileToken></GetStatus>");
            // The message version comes from the client's own binding, so the request envelope
            // matches what the binding sends.
            var reply = await contract.InvokeAsync(Message.CreateMessage(client.Endpoint.Binding.MessageVersion, "http://www.onvif.org/ver20/ptz/wsdl/GetStatus", request.CreateReader()));
            // the credentials ask for SOAP 1.2 by default, and the camera answers in the version it was asked in
            Assert.Equal(EnvelopeVersion.Soap12, reply.Version.Envelope);
            return reply.GetReaderAtBodyContents().ReadOuterXml();
        }, "GetStatus");
        // ExecuteAsync must leave the channel Closed once the delegate has finished.
        Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)channel!).State);
        return body;
    }
}
