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
            serviceCollection.AddHostedService<LicenseEntryPoint>();
            serviceCollection.AddHostedService<UserMenuLink>();
            serviceCollection.AddTransient<IStartupFilter, AccessPathStartupFilter>();
        }
    }
}
