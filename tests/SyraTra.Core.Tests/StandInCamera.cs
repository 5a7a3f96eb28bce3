/*
 * Starts an in-process ONVIF device with fixed admin credentials and offers helpers that point
 * credentials, the endpoint and PTZ service clients at it. Test classes share one instance through
 * IClassFixture. Dispose stops the device and releases the HttpClient together.
 */
using Microsoft.Extensions.Logging.Abstractions;
using StandIn;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.PTZ;

namespace SyraTra.Core.Tests;

/// <summary>
/// The stand-in camera (stubs/OnvifDevice) started on 127.0.0.1 on a free port, shared by a test class
/// </summary>
public sealed class StandInCamera : IDisposable
{
    public const string User = "admin";
    public const string Password = "admin123";

    public OnvifDevice Device { get; }
    public HttpClient Http { get; } = new();

    public StandInCamera() : this(false)
    {
    }

    /// <summary>
    /// This constructor is internal and lets tests inside the assembly start a device in Media2Only
    /// mode.
    /// </summary>
    internal StandInCamera(bool media2Only)
    {
        Device = new OnvifDevice(new OnvifDeviceOptions { User = User, Password = Password, Media2Only = media2Only });
        // The device is started here, so its Port and DeviceServiceUrl can be used as soon as the
        // fixture is constructed.
        Device.Start();
    }

    public string Endpoint => Device.DeviceServiceUrl;

    public OnvifCredentials Credentials(string password = Password) =>
        new() { Username = User, Password = password, Host = "127.0.0.1", Port = Device.Port };

    public PtzService Ptz(IAuthenticator? authenticator, string password = Password) =>
        new(Http, Credentials(password), Endpoint, NullLogger<PtzService>.Instance, authenticator);

    public void Dispose()
    {
        Device.Dispose();
        Http.Dispose();
    }
}
