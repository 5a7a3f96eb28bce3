/*
 * Tests the media layer: the factory's choice between Media1 and Media2, the profile details it
 * fills in, the encoder configuration round trip, and how missing URIs are handled. Most tests use
 * the shared camera; the Media2 tests start their own camera that only offers Media2, and the last
 * test swaps in an HTTP handler that answers every request with a fixed reply.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Authentication;
using SyraTra.Core.Media;
using SyraTra.Core.Models.Media;

namespace SyraTra.Core.Tests;

public class MediaTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;

    public MediaTests(StandInCamera camera)
    {
        _camera = camera;
    }

    [Fact]
    public async Task Factory_uses_media1_with_stream_snapshot_and_audio_uris()
    {
        var factory = new MediaServiceFactory(_camera.Http, NullLogger<MediaServiceFactory>.Instance);

        // Passing an authenticator is optional; the Media2 test below leaves it out.
        var media = await factory.CreateMediaServiceAsync(_camera.Credentials(), _camera.Endpoint, new PhpCompatibleAuthenticator(NullLogger<PhpCompatibleAuthenticator>.Instance));
        var profiles = await media.GetMediaProfilesAsync();

        Assert.IsType<OnvifMediaService>(media);
        Assert.Equal(new[] { "profile_1", "profile_2" }, profiles.Select(p => p.Token));
        Assert.All(profiles, p => Assert.Contains($"/stream/{p.Token}", p.StreamUri));
        Assert.All(profiles, p => Assert.Equal($"{_camera.Device.BaseUrl}/snapshot/{p.Token}.jpg", p.SnapshotUri));
        // Only the first profile has audio, so only it gets an audio stream URI and an audio
        // encoder.
        Assert.Equal((true, false), (profiles[0].HasAudio, profiles[1].HasAudio));
        Assert.Contains("/stream/profile_1?transport=UDP", profiles[0].AudioStreamUri);
        Assert.Null(profiles[1].AudioStreamUri);
        Assert.Equal(AudioEncoder.G711, profiles[0].AudioEncoder!.Encoding);
        Assert.Equal("ptz_node_1", profiles[0].PTZ!.NodeToken);
    }

    [Fact]
    public async Task Factory_falls_back_to_media2_on_a_media2_only_camera()
    {
        // A separate camera that only serves Media2, disposed at the end, so the shared fixture is
        // left untouched.
        using var camera = new StandInCamera(media2Only: true);
        var factory = new MediaServiceFactory(camera.Http, NullLogger<MediaServiceFactory>.Instance);

        var media = await factory.CreateMediaServiceAsync(camera.Credentials(), camera.Endpoint);
        var profiles = await media.GetMediaProfilesAsync();

        Assert.IsType<OnvifMedia2Service>(media);
        Assert.Equal(new[] { "MainStream", "SubStream" }, profiles.Select(p => p.Name));
        // Quality is a float: the main stream reports 4.5 and the sub stream 3.
        Assert.Equal(new[] { (1920, 4.5f), (640, 3f) }, profiles.Select(p => (p.VideoEncoder!.Width, p.VideoEncoder.Quality)));
        Assert.All(profiles, p => Assert.Equal("vs_1", p.VideoSource!.SourceToken));
        Assert.All(profiles, p => Assert.EndsWith($"/stream/{p.Token}?transport=RTSP", p.StreamUri));
        Assert.All(profiles, p => Assert.EndsWith($"/snapshot/{p.Token}.jpg", p.SnapshotUri));
    }

    [Fact]
    public async Task Media2_with_a_wrong_password_finds_no_media_service()
    {
        using var camera = new StandInCamera(media2Only: true);
        var factory = new MediaServiceFactory(camera.Http, NullLogger<MediaServiceFactory>.Instance);

        // Assert.ThrowsAsync matches the exact type, so the factory must throw plain Exception and
        // not a subclass when no media service accepts the credentials.
        await Assert.ThrowsAsync<Exception>(() => factory.CreateMediaServiceAsync(camera.Credentials("wrong"), camera.Endpoint, new DigestAuthenticator(camera.Http)));
    }

    [Fact]
    public async Task Profile_backchannel_and_video_encoder_configuration_round_trip()
    {
        var media = new OnvifMediaService(_camera.Http, _camera.Credentials(), _camera.Endpoint);

        var profile = await media.GetMediaProfileAsync("profile_2");
        Assert.Equal(("SubStream", "vs_1", "vec_2"), (profile.Name, profile.VideoSourceToken, profile.VideoEncoder!.Token));
        // The backchannel URI for profile_1 is its RTSP stream address on the camera's port.
        Assert.Equal("rtsp://127.0.0.1:" + _camera.Device.Port + "/stream/profile_1?transport=RTSP", await media.GetBackchannelUri("profile_1"));

        var encoder = await media.GetVideoEncoderConfigurationAsync("vec_2");
        encoder.Width = 1280;
        encoder.Height = 720;
        encoder.Bitrate = 2048;
        await media.SetVideoEncoderConfigurationAsync("profile_2", encoder);
        var changed = await media.GetVideoEncoderConfigurationAsync("vec_2");
        // Frame rate 15 and quality 3 were not changed and keep their values; only size and
        // bitrate change.
        Assert.Equal((1280, 720, 2048, 15, 3f), (changed.Width, changed.Height, changed.Bitrate, changed.FrameRate, changed.Quality));

        var main = await media.GetVideoEncoderConfigurationAsync("vec_1");
        // Writing the main configuration back unchanged must keep its fractional quality of 4.5.
        await media.SetVideoEncoderConfigurationAsync("profile_1", main);
        Assert.Equal(4.5f, (await media.GetVideoEncoderConfigurationAsync("vec_1")).Quality);

        encoder.Width = 4096;
        // A width of 4096 is refused by the camera, and so is an unknown profile token below, each
        // as plain Exception.
        await Assert.ThrowsAsync<Exception>(() => media.SetVideoEncoderConfigurationAsync("profile_2", encoder));
        await Assert.ThrowsAsync<Exception>(() => media.GetMediaProfileAsync("nope"));
    }

    [Fact]
    public async Task An_answer_without_a_uri_leaves_the_media_address_as_it_is()
    {
        var paths = new List<string>();
        using var http = new HttpClient(new AnswerWithoutUri(paths));
        var media = new OnvifMediaService(http, _camera.Credentials(), _camera.Endpoint);

        // A reply with an empty MediaUri yields an empty string instead of an error, for both
        // snapshot and stream.
        Assert.Equal(string.Empty, await media.GetSnapshotUri("profile_1"));
        Assert.Equal(string.Empty, await media.GetStreamUri("profile_1"));
        // Both requests still went to the device service path, so an answer without a URI does not
        // move later calls to another address.
        Assert.Equal(new[] { "/onvif/device_service", "/onvif/device_service" }, paths);
    }

    /// <summary>A device that answers every media request normally, with no Uri in it</summary>
    private sealed class AnswerWithoutUri(List<string> paths) : HttpMessageHandler
    {
        /// <summary>
        /// Records every request path and returns the same snapshot-URI reply whatever was asked,
        /// with an empty MediaUri element.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(
                "<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope'><s:Body><trt:GetSnapshotUriResponse xmlns:trt='http://www.onvif.org/ver10/media/wsdl'><trt:MediaUri/></trt:GetSnapshotUriResponse></s:Body></s:Envelope>") });
        }
    }
}
