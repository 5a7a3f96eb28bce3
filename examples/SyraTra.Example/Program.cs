// SyraTra.Core example: find the authentication a camera takes, list its media profiles, read its PTZ status.
// dotnet run --project examples/SyraTra.Example -- http://127.0.0.1:8080/onvif/device_service admin admin123
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SyraTra.Core;
using SyraTra.Core.Authentication;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Media;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.PTZ;

// Any argument count other than three prints usage and exits with 2, apart from 1 for failed
// authentication and 0 for success.
if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: SyraTra.Example <device_service URL> <user> <password>");
    return 2;
}

var deviceService = args[0];
var provider = new ServiceCollection().AddOnvifServices().BuildServiceProvider();
// Host and Port come from the same URL the requests go to; when the URL names no port, Uri gives
// the scheme's default, such as 80 for http.
var credentials = new OnvifCredentials { Username = args[1], Password = args[2], Host = new Uri(deviceService).Host, Port = new Uri(deviceService).Port };
var mediaFactory = provider.GetRequiredService<MediaServiceFactory>();

try
{
    // The lambda is the test run for a candidate authenticator: it builds a media service with
    // that candidate and lists profiles, returning both so the profiles need no second request.
    var (authenticator, profiles) = await provider.GetRequiredService<OnvifAuthenticationChain>().TryAuthenticationChainAsync(credentials,
        async (candidate, c) => (candidate, await (await mediaFactory.CreateMediaServiceAsync(c, deviceService, candidate)).GetMediaProfilesAsync()));
    Console.WriteLine($"Authenticated with {authenticator.GetType().Name}");

    foreach (var profile in profiles)
    {
        Console.WriteLine($"Profile {profile.Name} ({profile.Token}): stream {profile.StreamUri}, snapshot {profile.SnapshotUri}");
    }

    // Prefers the first profile carrying a PTZ configuration, else the first profile, which throws
    // if the device returned no profiles.
    var ptzProfile = profiles.FirstOrDefault(p => p.PTZ != null) ?? profiles[0];
    // Passing the authenticator that passed the test makes PTZ requests use the same method.
    var ptz = new PtzService(provider.GetRequiredService<HttpClient>(), credentials, deviceService, provider.GetRequiredService<ILogger<PtzService>>(), authenticator);
    var status = await ptz.GetStatusAsync(ptzProfile.Token);
    Console.WriteLine($"PTZ of {ptzProfile.Token}: pan {status.Position?.Pan}, tilt {status.Position?.Tilt}, zoom {status.Position?.Zoom}, moving {status.IsMoving}");
    return 0;
}
catch (OnvifAuthenticationException ex)
{
    Console.Error.WriteLine($"Authentication failed: {ex.Message} ({ex.AuthenticationExceptions.Count} methods tried)");
    return 1;
}
