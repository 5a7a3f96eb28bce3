using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Authentication;
using SyraTra.Core.Communication;
using SyraTra.Core.DeviceManagement;
using SyraTra.Core.Discovery;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Imaging;
using SyraTra.Core.Media;
using SyraTra.Core.Models.Imaging;
using SyraTra.Core.Models.PTZ;

namespace SyraTra.Core.Tests;

public class DeviceTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;

    public DeviceTests(StandInCamera camera)
    {
        _camera = camera;
    }

    /// <summary>
    /// Body shape for the camera's JSON PTZ resource, used both as the request and as the expected
    /// reply.
    /// </summary>
    public record PtzJson(float Pan, float Tilt, float Zoom, bool Moving);

    [Fact]
    public async Task Http_client_from_the_provider_gets_the_snapshot_and_the_json_resource()
    {
        // The client comes from the container, so the test also covers its registration.
        var http = new ServiceCollection().AddOnvifServices().BuildServiceProvider().GetRequiredService<OnvifHttpClient>();
        var credentials = _camera.Credentials();

        var image = await http.GetBytesAsync($"{_camera.Device.BaseUrl}/snapshot/profile_1.jpg", credentials);
        // A JPEG starts with the bytes FF D8, which shows that raw image bytes came back and not
        // an error page.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, image[..2]);

        // The absolute move echoes the new state, and a later status read must return the same
        // values.
        var moved = await http.PostAsync<PtzJson, PtzJson>($"{_camera.Device.BaseUrl}/api/ptz/absolute", new PtzJson(0.2f, 0.4f, 0.6f, false), credentials);
        var status = await http.GetAsync<PtzJson>($"{_camera.Device.BaseUrl}/api/ptz/status", credentials);
        Assert.Equal(new PtzJson(0.2f, 0.4f, 0.6f, false), moved);
        Assert.Equal(moved, status);

        // A 401 is wrapped in OnvifException carrying the status code and flagged as an
        // authentication error, not raised as HttpRequestException.
        var error = await Assert.ThrowsAsync<OnvifException>(() => http.GetAsync<PtzJson>($"{_camera.Device.BaseUrl}/api/ptz/status", _camera.Credentials("wrong")));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.True(error.IsAuthenticationError);
    }

    [Fact]
    public async Task Imaging_settings_are_changed_and_read_back_within_the_options()
    {
        var imaging = new OnvifImagingService(_camera.Http, _camera.Credentials(), _camera.Endpoint);

        var options = await imaging.GetImagingOptionsAsync("vs_1");
        Assert.Equal((0f, 100f), (options.BrightnessMin, options.BrightnessMax));

        await imaging.SetImagingSettingsAsync("vs_1", new ImagingSettings { Brightness = 70, Sharpness = 20.5f, Focus = new FocusConfiguration { AutoFocusMode = "MANUAL" } });
        var settings = await imaging.GetImagingSettingsAsync("vs_1");
        // Contrast was not part of the update and stays at 50, so a partial settings object
        // changes only the fields it sets.
        Assert.Equal((70f, 50f, 20.5f, "MANUAL"), (settings.Brightness, settings.Contrast, settings.Sharpness, settings.Focus!.AutoFocusMode));

        // Brightness 101 is just past the reported maximum of 100 and is refused by the camera.
        await Assert.ThrowsAsync<HttpRequestException>(() => imaging.SetImagingSettingsAsync("vs_1", new ImagingSettings { Brightness = options.BrightnessMax + 1 }));
        await Assert.ThrowsAsync<HttpRequestException>(() => new OnvifImagingService(_camera.Http, _camera.Credentials("wrong"), _camera.Endpoint).GetImagingSettingsAsync("vs_1"));
    }

    [Fact]
    public async Task Discovery_finds_the_camera_and_returns_nothing_when_nobody_answers()
    {
        // The probe goes to the camera's discovery port on loopback rather than to the multicast
        // group, so the test does not depend on the network.
        var discovery = new OnvifDiscoveryService(NullLogger<OnvifDiscoveryService>.Instance)
        {
            ProbeEndpoint = new IPEndPoint(IPAddress.Loopback, _camera.Device.DiscoveryPort)
        };
        // Exactly one answer is expected, and it carries the same device endpoint the fixture
        // uses.
        Assert.Equal(new[] { _camera.Endpoint }, await discovery.DiscoverDevicesAsync(TimeSpan.FromSeconds(1)));

        // A bound socket on a free loopback port receives the probe but never answers, so
        // discovery must end at its timeout with an empty result.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        discovery.ProbeEndpoint = (IPEndPoint)silent.Client.LocalEndPoint!;
        Assert.Empty(await discovery.DiscoverDevicesAsync(TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task Device_management_gives_the_camera_clock()
    {
        // The authenticator is passed by name as an optional argument; Basic is enough to read the
        // clock.
        var clock = await new OnvifDeviceManagementService(_camera.Http, _camera.Credentials(), _camera.Endpoint, authenticator: new BasicAuthenticator()).GetSystemDateAndTimeAsync();

        Assert.Equal(DateTimeKind.Utc, clock.Kind);
        // The camera clock must be UTC and within five seconds of the local clock.
        Assert.InRange(clock, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
    }

    [Fact]
    public void Registered_services_resolve()
    {
        var provider = new ServiceCollection().AddOnvifServices().BuildServiceProvider();
        // Plain IAuthenticator resolves to the WS-Security authenticator by default.
        Assert.IsType<WsseAuthenticator>(provider.GetRequiredService<IAuthenticator>());
        foreach (var type in new[]
        {
            typeof(WsseAuthenticator), typeof(BoschWsseAuthenticator), typeof(DirectSoapAuthenticator), typeof(BasicAuthenticator), typeof(DigestAuthenticator),
            typeof(ImprovedDigestAuthenticator), typeof(AxisWsseAuthenticator), typeof(SimplifiedAxisAuthenticator), typeof(CorrectAxisAuthenticator),
            typeof(ExactMatchAxisAuthenticator), typeof(PhpCompatibleAuthenticator), typeof(OnvifAuthenticationChain), typeof(OnvifSoapClient),
            typeof(OnvifHttpClient), typeof(IOnvifDiscoveryService), typeof(MediaServiceFactory)
        })
        {
            Assert.NotNull(provider.GetRequiredService(type));
        }

        // The discovery-only registration must resolve the discovery service without the rest of
        // the ONVIF services.
        var discoveryOnly = new ServiceCollection().AddOnvifDiscoveryServices().BuildServiceProvider();
        Assert.IsType<OnvifDiscoveryService>(discoveryOnly.GetRequiredService<IOnvifDiscoveryService>());
    }
}
