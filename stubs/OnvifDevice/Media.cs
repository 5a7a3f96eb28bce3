// Stand-in for an ONVIF camera (see README): media profiles, URIs and video encoder state (Media1 and Media2).
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class OnvifDevice
{
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Tr2 = "http://www.onvif.org/ver20/media/wsdl";

    private sealed class VideoEncoder
    {
        public required string Token { get; init; }
        public required string Name { get; set; }
        public string Encoding { get; set; } = "H264";
        public int Width { get; set; }
        public int Height { get; set; }
        public float Quality { get; set; }
        public int FrameRate { get; set; }
        public int Bitrate { get; set; }
    }

    private sealed record Profile(string Token, string Name, VideoEncoder Encoder, bool HasPtz, bool HasAudio);

    private readonly List<Profile> _profiles = new()
    {
        new("profile_1", "MainStream", new VideoEncoder { Token = "vec_1", Name = "MainEncoder", Width = 1920, Height = 1080, Quality = 4.5f, FrameRate = 25, Bitrate = 4096 }, true, true),
        new("profile_2", "SubStream", new VideoEncoder { Token = "vec_2", Name = "SubEncoder", Width = 640, Height = 360, Quality = 3, FrameRate = 15, Bitrate = 512 }, false, false)
    };

    private Profile? FindProfile(string token) => _profiles.FirstOrDefault(p => p.Token == token);

    private Profile RequiredProfile(SoapRequest request) =>
        FindProfile(request.Required("ProfileToken")) ?? throw new DeviceFault($"No profile {request.Text("ProfileToken")}");

    private void RegisterMedia()
    {
        // Media1 answers a URI as MediaUri/tt:Uri and takes StreamSetup/Transport/Protocol; Media2 answers tr2:Uri and takes tr2:Protocol
        OnMedia(Trt + "GetProfiles", _ => new XElement(Trt + "GetProfilesResponse", _profiles.Select(p => ProfileElement(Trt + "Profiles", p))));
        OnMedia(Tr2 + "GetProfiles", _ => new XElement(Tr2 + "GetProfilesResponse", _profiles.Select(Media2ProfileElement)));
        OnMedia(Trt + "GetStreamUri", request => new XElement(Trt + "GetStreamUriResponse",
            new XElement(Trt + "MediaUri", new XElement(Tt + "Uri", StreamUri(request, request.Operation.Element(Trt + "StreamSetup")?.Element(Tt + "Transport")?.Element(Tt + "Protocol"), "UDP", "TCP", "RTSP", "HTTP")))));
        OnMedia(Tr2 + "GetStreamUri", request => new XElement(Tr2 + "GetStreamUriResponse",
            new XElement(Tr2 + "Uri", StreamUri(request, request.Operation.Element(Tr2 + "Protocol"), "RtspUnicast", "RtspMulticast", "RTSP", "RtspOverHttp"))));
        OnMedia(Trt + "GetSnapshotUri", request => new XElement(Trt + "GetSnapshotUriResponse", new XElement(Trt + "MediaUri", new XElement(Tt + "Uri", SnapshotUri(request)))));
        OnMedia(Tr2 + "GetSnapshotUri", request => new XElement(Tr2 + "GetSnapshotUriResponse", new XElement(Tr2 + "Uri", SnapshotUri(request))));

        OnMedia(Trt + "GetProfile", request => new XElement(Trt + "GetProfileResponse", ProfileElement(Trt + "Profile", RequiredProfile(request))));
        OnMedia(Trt + "GetVideoEncoderConfiguration", request =>
        {
            lock (_state)
            {
                return new XElement(Trt + "GetVideoEncoderConfigurationResponse", EncoderElement(Trt + "Configuration", RequiredEncoder(request.Required("ConfigurationToken"))));
            }
        });
        OnMedia(Trt + "SetVideoEncoderConfiguration", request =>
        {
            var configuration = request.Operation.Elements().First(e => e.Name.LocalName == "Configuration");
            var values = new SoapRequest(configuration, null);
            lock (_state)
            {
                var encoder = RequiredEncoder(configuration.Attribute("token")?.Value ?? string.Empty);
                var width = int.Parse(values.Required("Width"));
                var height = int.Parse(values.Required("Height"));
                var quality = float.Parse(values.Required("Quality"), CultureInfo.InvariantCulture);
                // A real camera checks a new configuration against the options it advertises and
                // faults on unsupported values. This stub checks only these fixed ranges and takes
                // any Encoding, FrameRateLimit and BitrateLimit that it can parse.
                if (width is < 160 or > 1920 || height is < 90 or > 1080 || quality is < 0 or > 10)
                {
                    throw new DeviceFault("Resolution or quality outside the encoder's range");
                }
                // tt:Name is required by the ONVIF schema, but here a request without it keeps the
                // encoder's current name.
                encoder.Name = values.Text("Name") ?? encoder.Name;
                encoder.Encoding = values.Required("Encoding");
                (encoder.Width, encoder.Height, encoder.Quality) = (width, height, quality);
                encoder.FrameRate = int.Parse(values.Required("FrameRateLimit"));
                encoder.Bitrate = int.Parse(values.Required("BitrateLimit"));
            }
            return new XElement(Trt + "SetVideoEncoderConfigurationResponse");
        });
    }

    /// <summary>Media1 operations fail on a Media2-only device</summary>
    private void OnMedia(XName operation, Func<SoapRequest, XElement> handler)
    {
        On(operation, request => operation.Namespace == Trt && _options.Media2Only
            ? throw new DeviceFault("Media1 is not supported by this device; use Media2")
            : handler(request));
    }

    /// <summary>The profile's RTSP address for a transport protocol the service knows; the backchannel shares it</summary>
    private string StreamUri(SoapRequest request, XElement? protocol, params string[] protocols) =>
        protocols.Contains(protocol?.Value.Trim())
            ? $"rtsp://127.0.0.1:{Port}/stream/{RequiredProfile(request).Token}?transport={protocol!.Value.Trim()}"
            : throw new DeviceFault($"Transport protocol '{protocol?.Value.Trim()}' is not supported");

    private string SnapshotUri(SoapRequest request) => $"{BaseUrl}/snapshot/{RequiredProfile(request).Token}.jpg";

    private VideoEncoder RequiredEncoder(string token) =>
        _profiles.Select(p => p.Encoder).FirstOrDefault(e => e.Token == token) ?? throw new DeviceFault($"No video encoder configuration {token}");

    private XElement ProfileElement(XName name, Profile profile)
    {
        lock (_state)
        {
            return new XElement(name,
                new XAttribute("token", profile.Token),
                new XAttribute("fixed", "true"),
                new XElement(Tt + "Name", profile.Name),
                VideoSourceElement(Tt + "VideoSourceConfiguration"),
                EncoderElement(Tt + "VideoEncoderConfiguration", profile.Encoder),
                profile.HasPtz
                    ? new XElement(Tt + "PTZConfiguration", new XAttribute("token", "ptz_1"), new XElement(Tt + "Name", "PTZConfig"), new XElement(Tt + "NodeToken", "ptz_node_1"))
                    : null,
                profile.HasAudio
                    ? new[]
                    {
                        new XElement(Tt + "AudioSourceConfiguration", new XAttribute("token", "asc_1"),
                            new XElement(Tt + "Name", "AudioSourceConfig"), new XElement(Tt + "UseCount", 1), new XElement(Tt + "SourceToken", "as_1")),
                        new XElement(Tt + "AudioEncoderConfiguration", new XAttribute("token", "aec_1"),
                            new XElement(Tt + "Name", "AudioEncoder"), new XElement(Tt + "UseCount", 1), new XElement(Tt + "Encoding", "G711"),
                            new XElement(Tt + "Bitrate", 64), new XElement(Tt + "SampleRate", 8), new XElement(Tt + "SessionTimeout", "PT60S"))
                    }
                    : null);
        }
    }

    /// <summary>A Media2 profile: its name and configurations in the Media2 namespace, their content in the schema's</summary>
    private XElement Media2ProfileElement(Profile profile)
    {
        lock (_state)
        {
            return new XElement(Tr2 + "Profiles",
                new XAttribute("token", profile.Token),
                new XAttribute("fixed", "true"),
                new XElement(Tr2 + "Name", profile.Name),
                new XElement(Tr2 + "Configurations", VideoSourceElement(Tr2 + "VideoSource"), EncoderElement(Tr2 + "VideoEncoder", profile.Encoder)));
        }
    }

    private XElement VideoSourceElement(XName name) =>
        new(name,
            new XAttribute("token", "vsc_1"),
            new XElement(Tt + "Name", "VideoSourceConfig"),
            new XElement(Tt + "UseCount", _profiles.Count),
            new XElement(Tt + "SourceToken", VideoSourceToken),
            new XElement(Tt + "Bounds", new XAttribute("x", 0), new XAttribute("y", 0), new XAttribute("width", 1920), new XAttribute("height", 1080)));

    private static XElement EncoderElement(XName name, VideoEncoder encoder)
    {
        return new XElement(name,
            new XAttribute("token", encoder.Token),
            new XElement(Tt + "Name", encoder.Name),
            new XElement(Tt + "Encoding", encoder.Encoding),
            new XElement(Tt + "Resolution", new XElement(Tt + "Width", encoder.Width), new XElement(Tt + "Height", encoder.Height)),
            new XElement(Tt + "Quality", XmlConvert.ToString(encoder.Quality)),
            new XElement(Tt + "RateControl",
                new XElement(Tt + "FrameRateLimit", encoder.FrameRate),
                new XElement(Tt + "EncodingInterval", 1),
                new XElement(Tt + "BitrateLimit", encoder.Bitrate)));
    }
}
