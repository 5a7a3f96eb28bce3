// Stand-in for an ONVIF camera (see README): starts the device on 127.0.0.1 and serves until stopped.
// dotnet run --project stubs/OnvifDevice -- --port 8080 --user admin --password admin123 [--discovery-port 3702] [--media2-only]
using StandIn;

var options = new OnvifDeviceOptions();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": options.Port = int.Parse(args[++i]); break;
        case "--discovery-port": options.DiscoveryPort = int.Parse(args[++i]); break;
        case "--user": options.User = args[++i]; break;
        case "--password": options.Password = args[++i]; break;
        case "--media2-only": options.Media2Only = true; break;
        default: Console.Error.WriteLine($"Unknown argument {args[i]}"); return 2;
    }
}

using var device = new OnvifDevice(options);
device.Start();
Console.WriteLine($"Stand-in ONVIF camera at {device.DeviceServiceUrl} (WS-Discovery on UDP 127.0.0.1:{device.DiscoveryPort}); Ctrl+C stops it");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
