/*
 * Adds the plugin's services to the server's dependency container: a license entry point that runs
 * as a hosted service, a user-menu link service, and a startup filter for the access path.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MelvoLia.Licensing;
using MelvoLia.Platform;

namespace MelvoLia
{
    public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
    {
        public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
        {
            serviceCollection.AddSingleton<LicenseEntryPoint>();
            // Resolved from the singleton, so hosting and direct lookups share one
            // LicenseEntryPoint instance.
            serviceCollection.AddHostedService(s => s.GetRequiredService<LicenseEntryPoint>());
            serviceCollection.AddHostedService<UserMenuLink>();
            serviceCollection.AddTransient<IStartupFilter, AccessPathStartupFilter>();
        }
    }
}
