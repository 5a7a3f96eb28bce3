// Stand-in for an ONVIF camera (see README): PTZ position, moves and presets; imaging settings of the video source.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class OnvifDevice
{
    /// <summary>
    /// Unlike a real PTZ camera, moves here take no time. AbsoluteMove, RelativeMove and GotoPreset
    /// set the position at once and ignore any Speed element. ContinuousMove never changes the
    /// position at all: it only makes GetStatus report MOVING until Stop, a later move to a
    /// position, or the end of its Timeout.
    /// </summary>
    private static readonly XNamespace Tptz = "http://www.onvif.org/ver20/ptz/wsdl";
    private static readonly XNamespace Timg = "http://www.onvif.org/ver20/imaging/wsdl";
    private const string VideoSourceToken = "vs_1";

    private float _pan, _tilt, _zoom;
    private bool _moving;
    private DateTime? _movingUntil;
    private int _presetCount;
    private readonly Dictionary<string, (string Name, float Pan, float Tilt, float Zoom)> _presets = new();

    private readonly Dictionary<string, float> _imaging = new() { ["Brightness"] = 50, ["Contrast"] = 50, ["ColorSaturation"] = 50, ["Sharpness"] = 50 };
    private string _focusMode = "AUTO";

    private void RegisterPtz()
    {
        On(Tptz + "AbsoluteMove", request =>
        {
            PtzProfile(request);
            var (pan, tilt, zoom) = Vector(request, "Position");
            MovePtz(pan, tilt, zoom);
            return new XElement(Tptz + "AbsoluteMoveResponse");
        });
        On(Tptz + "RelativeMove", request =>
        {
            PtzProfile(request);
            var (pan, tilt, zoom) = Vector(request, "Translation");
            lock (_state)
            {
                MovePtz(Math.Clamp(_pan + pan, -1, 1), Math.Clamp(_tilt + tilt, -1, 1), Math.Clamp(_zoom + zoom, 0, 1));
            }
            return new XElement(Tptz + "RelativeMoveResponse");
        });
        On(Tptz + "ContinuousMove", request =>
        {
            PtzProfile(request);
            var (pan, tilt, zoom) = Vector(request, "Velocity");
            lock (_state)
            {
                _moving = pan != 0 || tilt != 0 || zoom != 0;
                _movingUntil = request.Operation.Element(Tptz + "Timeout") is { } timeout ? DateTime.UtcNow + XmlConvert.ToTimeSpan(timeout.Value.Trim()) : null;
            }
            return new XElement(Tptz + "ContinuousMoveResponse");
        });
        On(Tptz + "Stop", request =>
        {
            PtzProfile(request);
            lock (_state)
            {
                _moving = false;
            }
            return new XElement(Tptz + "StopResponse");
        });
        On(Tptz + "GetStatus", request =>
        {
            PtzProfile(request);
            lock (_state)
            {
                // a continuous move stops by itself once its timeout has passed
                var moveStatus = _moving && (_movingUntil == null || DateTime.UtcNow < _movingUntil) ? "MOVING" : "IDLE";
                return new XElement(Tptz + "GetStatusResponse",
                    new XElement(Tptz + "PTZStatus",
                        PositionElement(Tt + "Position", _pan, _tilt, _zoom),
                        new XElement(Tt + "MoveStatus", new XElement(Tt + "PanTilt", moveStatus), new XElement(Tt + "Zoom", moveStatus)),
                        new XElement(Tt + "UtcTime", Time(DateTime.UtcNow))));
            }
        });
        On(Tptz + "SetPreset", request =>
        {
            PtzProfile(request);
            lock (_state)
            {
                var token = request.Text("PresetToken") is { Length: > 0 } existing && _presets.ContainsKey(existing) ? existing : $"preset_{++_presetCount}";
                _presets[token] = (request.Text("PresetName") ?? token, _pan, _tilt, _zoom);
                return new XElement(Tptz + "SetPresetResponse", new XElement(Tptz + "PresetToken", token));
            }
        });
        On(Tptz + "GetPresets", request =>
        {
            PtzProfile(request);
            lock (_state)
            {
                return new XElement(Tptz + "GetPresetsResponse", _presets.Select(p =>
                    new XElement(Tptz + "Preset", new XAttribute("token", p.Key),
                        new XElement(Tt + "Name", p.Value.Name),
                        PositionElement(Tt + "PTZPosition", p.Value.Pan, p.Value.Tilt, p.Value.Zoom))));
            }
        });
        On(Tptz + "GotoPreset", request =>
        {
            var profile = PtzProfile(request);
            var token = request.Required("PresetToken");
            lock (_state)
            {
                if (!_presets.TryGetValue(token, out var preset))
                {
                    throw new DeviceFault($"No preset {token}");
                }
                MovePtz(preset.Pan, preset.Tilt, preset.Zoom);
                Raise("tns1:PTZController/PresetReached", "Changed",
                    new[] { ("ProfileToken", profile.Token) }, new[] { ("PresetToken", token), ("PresetName", preset.Name) });
            }
            return new XElement(Tptz + "GotoPresetResponse");
        });
        On(Tptz + "RemovePreset", request =>
        {
            PtzProfile(request);
            var token = request.Required("PresetToken");
            lock (_state)
            {
                if (!_presets.Remove(token))
                {
                    throw new DeviceFault($"No preset {token}");
                }
            }
            return new XElement(Tptz + "RemovePresetResponse");
        });
    }

    private Profile PtzProfile(SoapRequest request)
    {
        var profile = RequiredProfile(request);
        return profile.HasPtz ? profile : throw new DeviceFault($"Profile {profile.Token} has no PTZ configuration");
    }

    private static (float Pan, float Tilt, float Zoom) Vector(SoapRequest request, string localName)
    {
        var vector = request.Operation.Elements().FirstOrDefault(e => e.Name.LocalName == localName) ?? throw new DeviceFault($"{localName} is missing");
        float Read(string element, string attribute) =>
            XmlConvert.ToSingle(vector.Element(Tt + element)?.Attribute(attribute)?.Value ?? "0");
        return (Read("PanTilt", "x"), Read("PanTilt", "y"), Read("Zoom", "x"));
    }

    /// <summary>Moves to a position inside the device's range (pan and tilt -1..1, zoom 0..1)</summary>
    private void MovePtz(float pan, float tilt, float zoom)
    {
        if (pan is < -1 or > 1 || tilt is < -1 or > 1 || zoom is < 0 or > 1)
        {
            throw new DeviceFault("Position outside the device's range");
        }
        lock (_state)
        {
            (_pan, _tilt, _zoom, _moving) = (pan, tilt, zoom, false);
        }
    }

    private static XElement PositionElement(XName name, float pan, float tilt, float zoom) =>
        new(name,
            new XElement(Tt + "PanTilt", new XAttribute("x", pan), new XAttribute("y", tilt)),
            new XElement(Tt + "Zoom", new XAttribute("x", zoom)));

    private void RegisterImaging()
    {
        On(Timg + "GetImagingSettings", request =>
        {
            RequiredVideoSource(request);
            lock (_state)
            {
                return new XElement(Timg + "GetImagingSettingsResponse",
                    new XElement(Timg + "ImagingSettings",
                        _imaging.Select(setting => new XElement(Tt + setting.Key, XmlConvert.ToString(setting.Value))),
                        new XElement(Tt + "Focus", new XElement(Tt + "AutoFocusMode", _focusMode), new XElement(Tt + "DefaultSpeed", 1))));
            }
        });
        On(Timg + "GetOptions", request =>
        {
            RequiredVideoSource(request);
            return new XElement(Timg + "GetOptionsResponse",
                new XElement(Timg + "ImagingOptions", _imaging.Keys.Select(name =>
                    new XElement(Tt + name, new XElement(Tt + "Min", 0), new XElement(Tt + "Max", 100)))));
        });
        // Only Brightness, Contrast, ColorSaturation, Sharpness and AutoFocusMode are read. Other
        // ONVIF imaging settings in the request, such as Exposure or WhiteBalance, are accepted
        // without a fault and have no effect.
        On(Timg + "SetImagingSettings", request =>
        {
            RequiredVideoSource(request);
            var settings = new SoapRequest(request.Operation.Element(Timg + "ImagingSettings") ?? throw new DeviceFault("ImagingSettings is missing"), null);
            var changes = _imaging.Keys
                .Select(name => (Name: name, Text: settings.Text(name)))
                .Where(change => change.Text != null)
                .Select(change => (change.Name, Value: float.Parse(change.Text!, CultureInfo.InvariantCulture)))
                .ToList();
            if (changes.Any(change => change.Value is < 0 or > 100))
            {
                throw new DeviceFault("Imaging setting outside its range 0..100");
            }
            lock (_state)
            {
                changes.ForEach(change => _imaging[change.Name] = change.Value);
                _focusMode = settings.Text("AutoFocusMode") ?? _focusMode;
                Raise("tns1:VideoSource/ImagingSettings", "Changed", new[] { ("VideoSourceToken", VideoSourceToken) },
                    changes.Select(change => (change.Name, XmlConvert.ToString(change.Value))).ToArray());
            }
            return new XElement(Timg + "SetImagingSettingsResponse");
        });
    }

    private static void RequiredVideoSource(SoapRequest request)
    {
        var token = request.Operation.Element(Timg + "VideoSourceToken")?.Value.Trim();
        if (token != VideoSourceToken)
        {
            throw new DeviceFault($"No video source {token}");
        }
    }
}
