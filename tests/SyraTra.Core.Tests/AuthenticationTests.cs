using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Authentication;
using SyraTra.Core.DeviceManagement;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.PTZ;

namespace SyraTra.Core.Tests;

public class AuthenticationTests : IClassFixture<StandInCamera>
{
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    /// <summary>
    /// One camera instance is shared by every test in this class through the xUnit class fixture,
    /// so its state carries over between tests.
    /// </summary>
    private readonly StandInCamera _camera;

    public AuthenticationTests(StandInCamera camera)
    {
        _camera = camera;
    }

    [Fact]
    public void Rfc2617_digest_matches_the_rfc_example_with_and_without_qop()
    {
        // The challenge carries an opaque value and offers two qop options; the header checks
        // below expect the opaque echoed back and auth chosen.
        var challenge = Rfc2617DigestAuth.ParseChallenge(
            "realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"")!;

        // Nonce count 1 and the fixed client nonce make the response hash reproducible; both show
        // up in the header as nc=00000001 and cnonce.
        var response = Rfc2617DigestAuth.ComputeResponse(challenge, "GET", "/dir/index.html", "Mufasa", "Circle Of Life", 1, "0a4f113b");
        Assert.Equal("6629fae49393a05397450978507c4ef1", response.Response);
        var header = Rfc2617DigestAuth.BuildAuthorizationHeader(challenge, response, "Mufasa", "/dir/index.html");
        Assert.Contains("response=\"6629fae49393a05397450978507c4ef1\"", header);
        Assert.Contains("opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"", header);
        Assert.Contains("qop=auth, nc=00000001, cnonce=\"0a4f113b\"", header);

        // Clearing Qop switches to the digest form without nonce count or client nonce, so the
        // hash changes and the header drops cnonce.
        challenge.Qop = null;
        response = Rfc2617DigestAuth.ComputeResponse(challenge, "GET", "/dir/index.html", "Mufasa", "Circle Of Life", 1);
        Assert.Equal("670fd8c2df070c60b045671b8b24ff02", response.Response);
        Assert.DoesNotContain("cnonce", Rfc2617DigestAuth.BuildAuthorizationHeader(challenge, response, "Mufasa", "/dir/index.html"));

        // A challenge with no nonce cannot be answered, and the parser returns null rather than a
        // partial challenge.
        Assert.Null(Rfc2617DigestAuth.ParseChallenge("realm=\"testrealm@host.com\", qop=\"auth\""));
    }

    [Fact]
    public void Wsse_headers_parse_alone_and_carry_the_password_digest_or_text()
    {
        var credentials = _camera.Credentials();

        // The header string is parsed on its own, so it must be well-formed XML that declares its
        // own namespaces.
        var token = XElement.Parse(new WsseAuthenticator().GenerateWsseSecurityHeader(credentials)).Element(Wsse + "UsernameToken")!;
        var nonce = token.Element(Wsse + "Nonce")!.Value;
        var created = token.Element(Wsu + "Created")!.Value;
        // Recomputes the digest from the header's own values as Base64(SHA1(nonce bytes followed
        // by the UTF-8 bytes of Created plus password)), so any change in the byte order or the
        // encoding fails here.
        var expected = Convert.ToBase64String(SHA1.HashData(Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + credentials.Password)).ToArray()));
        Assert.Equal(credentials.Username, token.Element(Wsse + "Username")!.Value);
        Assert.Equal(expected, token.Element(Wsse + "Password")!.Value);
        Assert.EndsWith("#PasswordDigest", token.Element(Wsse + "Password")!.Attribute("Type")!.Value);

        // The simplified Axis variant sends the password as plain text and leaves out the Created
        // timestamp.
        var simple = XElement.Parse(new SimplifiedAxisAuthenticator().GenerateWsseSecurityHeader(credentials)).Element(Wsse + "UsernameToken")!;
        Assert.Equal(credentials.Password, simple.Element(Wsse + "Password")!.Value);
        Assert.EndsWith("#PasswordText", simple.Element(Wsse + "Password")!.Attribute("Type")!.Value);
        Assert.Null(simple.Element(Wsu + "Created"));
    }

    [Fact]
    public async Task Bosch_headers_are_dated_by_the_camera_clock_moving_on()
    {
        var bosch = new BoschWsseAuthenticator();
        bosch.SetCameraTime(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // Each call builds a fresh header, so two calls show how the Created time moves after the
        // camera time is set.
        string Created() => XElement.Parse(bosch.GenerateWsseSecurityHeader(_camera.Credentials())).Descendants(Wsu + "Created").Single().Value;

        var first = Created();
        await Task.Delay(50);
        var second = Created();

        // Created is taken from the set camera time plus the time since it was set, not from the
        // local clock, so it still reads early on that date.
        Assert.StartsWith("2020-01-01T00:00:0", first);
        // The ordinal string comparison only orders the two timestamps correctly while both are
        // written in the same fixed layout.
        Assert.True(string.CompareOrdinal(second, first) > 0, $"{second} is not after {first}");
    }

    /// <summary>
    /// Ten names; BoschWsse has no case in CreateAsync and so takes the default branch.
    /// </summary>
    public static TheoryData<string> Authenticators => new()
    {
        "Wsse", "SimplifiedAxis", "AxisWsse", "CorrectAxis", "BoschWsse", "PhpCompatible", "Basic", "DirectSoap", "Digest", "ImprovedDigest"
    };

    [Theory]
    [MemberData(nameof(Authenticators))]
    public async Task Each_authenticator_passes_a_ptz_call_and_a_wrong_password_fails(string name)
    {
        var authenticator = await CreateAsync(name);

        var status = await _camera.Ptz(authenticator).GetStatusAsync("profile_1");
        Assert.NotNull(status.Position);

        // The same authenticator with a wrong password must surface as HttpRequestException rather
        // than a quiet success.
        await Assert.ThrowsAsync<HttpRequestException>(() => _camera.Ptz(authenticator, "wrong").GetStatusAsync("profile_1"));
    }

    private async Task<IAuthenticator> CreateAsync(string name)
    {
        switch (name)
        {
            case "Wsse": return new WsseAuthenticator();
            case "SimplifiedAxis": return new SimplifiedAxisAuthenticator();
            case "AxisWsse": return new AxisWsseAuthenticator();
            case "CorrectAxis": return new CorrectAxisAuthenticator();
            case "PhpCompatible": return new PhpCompatibleAuthenticator(NullLogger<PhpCompatibleAuthenticator>.Instance);
            case "Basic": return new BasicAuthenticator();
            case "DirectSoap": return new DirectSoapAuthenticator(NullLogger<DirectSoapAuthenticator>.Instance);
            case "Digest": return new DigestAuthenticator(_camera.Http);
            case "ImprovedDigest": return new ImprovedDigestAuthenticator(_camera.Http, NullLogger<ImprovedDigestAuthenticator>.Instance);
            default:
                // Bosch cameras want the UsernameToken dated by their own clock
                var bosch = new BoschWsseAuthenticator();
                // Bosch headers need the camera clock, so it is read first through device
                // management before the authenticator is returned.
                bosch.SetCameraTime(await new OnvifDeviceManagementService(_camera.Http, _camera.Credentials(), _camera.Endpoint).GetSystemDateAndTimeAsync());
                return bosch;
        }
    }

    [Fact]
    public async Task PhpCompatible_puts_a_usernametoken_into_an_xml_document_the_camera_accepts()
    {
        var document = new XmlDocument();
        document.LoadXml("<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope'><s:Body>" +
            "<GetStatus xmlns='http://www.onvif.org/ver20/ptz/wsdl'><ProfileToken>profile_1</ProfileToken></GetStatus></s:Body></s:Envelope>");
        // Adds the UsernameToken into the given document in place instead of returning header
        // text, so the whole envelope is posted as is.
        new PhpCompatibleAuthenticator(NullLogger<PhpCompatibleAuthenticator>.Instance).ApplyAuthentication(document, _camera.Credentials());

        var response = await _camera.Http.PostAsync(_camera.Endpoint, new StringContent(document.OuterXml, Encoding.UTF8, "application/soap+xml"));

        response.EnsureSuccessStatusCode();
        Assert.Contains("PTZStatus", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Chain_from_the_provider_returns_the_first_method_that_works()
    {
        var chain = new ServiceCollection().AddOnvifServices().BuildServiceProvider().GetRequiredService<OnvifAuthenticationChain>();
        var tried = new List<Type>();

        // Each attempt is recorded before it runs, so tried shows every authenticator the chain
        // handed over, in order.
        var result = await chain.TryAuthenticationChainAsync(_camera.Credentials(), async (authenticator, credentials) =>
        {
            tried.Add(authenticator.GetType());
            // a camera whose WS-Security is switched off: only HTTP credentials get through
            if (authenticator is IWsseAuthenticator)
            {
                // Simulates a camera with WS-Security turned off: every WS-Security authenticator
                // fails, so the chain must move on to one that is not.
                throw new OnvifAuthenticationException("WS-Security refused");
            }
            return await new PtzService(_camera.Http, credentials, _camera.Endpoint, NullLogger<PtzService>.Instance, authenticator).GetStatusAsync("profile_1");
        });

        Assert.NotNull(result.Position);
        // Bosch is tried first and DirectSoap second, and nothing after DirectSoap, so the chain
        // stops at its first success.
        Assert.Equal(new[] { typeof(BoschWsseAuthenticator), typeof(DirectSoapAuthenticator) }, tried);
    }

    [Theory]
    [InlineData("127.0.0.1", typeof(DirectSoapAuthenticator))]
    [InlineData("bosch-camera.local", typeof(BoschWsseAuthenticator))]
    public async Task Chain_with_a_wrong_password_lists_every_failure(string host, Type secondTried)
    {
        var chain = new ServiceCollection().AddOnvifServices().BuildServiceProvider().GetRequiredService<OnvifAuthenticationChain>();
        var credentials = _camera.Credentials("wrong");
        // The host name changes which authenticator the chain tries second, as the inline data
        // shows.
        credentials.Host = host;
        var tried = new List<Type>();

        var error = await Assert.ThrowsAsync<OnvifAuthenticationException>(() => chain.TryAuthenticationChainAsync(credentials, (authenticator, c) =>
        {
            tried.Add(authenticator.GetType());
            return new PtzService(_camera.Http, c, _camera.Endpoint, NullLogger<PtzService>.Instance, authenticator).GetStatusAsync("profile_1");
        }));

        // With the wrong password every attempt fails, and the chain gathers 22 failures into one
        // OnvifAuthenticationException instead of stopping at the first.
        Assert.Equal(22, error.AuthenticationExceptions.Count);
        Assert.All(error.AuthenticationExceptions, e => Assert.IsType<HttpRequestException>(e));
        // Bosch leads for both hosts; for the Bosch-looking host name it is also the second entry.
        Assert.Equal(typeof(BoschWsseAuthenticator), tried[0]);
        Assert.Equal(secondTried, tried[1]);
    }
}
