/*
 * Registers the ONVIF client components in a dependency-injection container, each as transient so
 * every resolution gets a new instance. AddOnvifServices maps the service interfaces to their
 * implementations and binds IAuthenticator to WsseAuthenticator. It also registers each
 * authenticator and the authentication chain under its own concrete type, so consumers can ask for
 * a specific scheme. AddOnvifDiscoveryServices registers only discovery plus HttpClient support.
 * Both return the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using SyraTra.Core.Authentication;
using SyraTra.Core.Communication;
using SyraTra.Core.Discovery;
using SyraTra.Core.DeviceManagement;
using SyraTra.Core.Media;
using SyraTra.Core.PTZ;
using SyraTra.Core.Imaging;

namespace SyraTra.Core
{
    public static class OnvifServiceExtensions
    {
        public static IServiceCollection AddOnvifServices(this IServiceCollection services)
        {
            // Register authentication services
            services.AddTransient<IAuthenticator, WsseAuthenticator>();
            // WsseAuthenticator is registered again under its concrete type because the interface
            // mapping above only answers requests for IAuthenticator, not for WsseAuthenticator
            // itself.
            services.AddTransient<WsseAuthenticator>();
            services.AddTransient<BoschWsseAuthenticator>();
            services.AddTransient<DirectSoapAuthenticator>();
            services.AddTransient<BasicAuthenticator>();
            services.AddTransient<DigestAuthenticator>();
            services.AddTransient<ImprovedDigestAuthenticator>();
            services.AddTransient<AxisWsseAuthenticator>();
            services.AddTransient<SimplifiedAxisAuthenticator>();
            services.AddTransient<CorrectAxisAuthenticator>();
            services.AddTransient<ExactMatchAxisAuthenticator>();
            services.AddTransient<PhpCompatibleAuthenticator>();
            services.AddTransient<OnvifAuthenticationChain>();

            // Register communication services
            services.AddTransient<OnvifSoapClient>();
            services.AddTransient<OnvifHttpClient>();

            // Register core services
            services.AddTransient<IOnvifDiscoveryService, OnvifDiscoveryService>();
            services.AddTransient<IDeviceManagementService, OnvifDeviceManagementService>();
            services.AddTransient<IMediaService, OnvifMediaService>();
            services.AddTransient<IPtzService, PtzService>();
            services.AddTransient<IImagingService, OnvifImagingService>();

            // Register factories
            services.AddTransient<MediaServiceFactory>();

            // Register HttpClient
            services.AddHttpClient();

            return services;
        }

        /// <summary>
        /// If both methods are called, the discovery mapping is added twice, and resolving a single
        /// IOnvifDiscoveryService uses the last registration.
        /// </summary>
        public static IServiceCollection AddOnvifDiscoveryServices(this IServiceCollection services)
        {
            // Register only discovery-related services
            services.AddTransient<IOnvifDiscoveryService, OnvifDiscoveryService>();
            
            // Register HttpClient
            services.AddHttpClient();

            return services;
        }
    }
}
