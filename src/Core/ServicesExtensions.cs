/*
 * Registers the kernel's services in the dependency-injection container for a web app or web API
 * host, and adds or removes batches of descriptors while skipping duplicates. Both host entry
 * points end in AddCommonKernelServices, which maps the startup object and the plugins manager to
 * single shared instances under several service types.
 */
using Kernel.API;
using Kernel.Core.Security;
using Kernel.Helpers;
using Kernel.WebApp;
using Kernel.WebAPI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kernel.Core
{
    public static class ServicesExtensions
    {
        public static IServiceCollection ConfigureServices(this IServiceCollection services, IEnumerable<ServiceDescriptor> serviceDescriptors)
        {
            // Locking on the collection serialises concurrent add and remove batches that also
            // lock it.
            lock (services)
            {
                foreach (ServiceDescriptor descriptor in serviceDescriptors.ToList())
                {
                    // A descriptor counts as a duplicate when an entry has the same implementation
                    // full name and the same service type simple name, so a repeat inside one
                    // batch is also skipped once its first copy is added.
                    if (services.FirstOrDefault(x => x.ImplementationType?.FullName == descriptor.ImplementationType.FullName && x.ServiceType?.Name == descriptor.ServiceType.Name) == null)
                        services.Add(descriptor);
                }
            }

            return services;
        }

        public static IServiceCollection RemoveServices(this IServiceCollection services, IEnumerable<ServiceDescriptor> serviceDescriptors)
        {
            lock (services)
            {
                foreach (ServiceDescriptor descriptor in serviceDescriptors.ToList())
                {
                    // Only the first matching entry is removed per descriptor, so two identical
                    // registrations need two matching descriptors.
                    ServiceDescriptor existing = services.FirstOrDefault(x => x.ImplementationType?.FullName == descriptor.ImplementationType.FullName && x.ServiceType?.Name == descriptor.ServiceType.Name);
                    if (existing != null)
                        services.Remove(existing);
                }
            }

            return services;
        }

        public static IEnumerable<ServiceDescriptor> GetScopedServiceDescriptors<T>(params Type[] types)
        {
            List<ServiceDescriptor> serviceDescriptors = new List<ServiceDescriptor>();
            foreach (Type type in types)
            {
                // Each given type becomes the service type, all implemented by T; for example,
                // types A and B give two scoped descriptors both resolving to T.
                serviceDescriptors.Add(ServiceDescriptor.Scoped(type, typeof(T)));
            }

            return serviceDescriptors;
        }

        public static IServiceCollection AddKernelWebAppServices<TStartup>(this IServiceCollection services, TStartup startup) where TStartup : class, IKernelWebApp, IHttpClientErrorPolicy
        {
            // DefaultWebAPIUrl is a configuration key, not the URL itself; the URL is the value
            // stored under that key.
            string defaultWebApiUrl = startup.Configuration.GetValue<string>(startup.DefaultWebAPIUrl);

            // The error policy resolves to the PluginsManagerWebApp singleton that
            // AddCommonKernelServices registers.
            services.AddTransient<IHttpClientErrorPolicy>(x => x.GetRequiredService<PluginsManagerWebApp>());
            services.AddHttpClient<HttpClientServices>(defaultWebApiUrl, startup);
            services.AddSingleton<TokensManager>();

            return services.AddCommonKernelServices<TStartup, IKernelWebApp, PluginsManagerWebApp>(startup);
        }

        public static IServiceCollection AddKernelWebAPIServices<TStartup>(this IServiceCollection services, TStartup startup) where TStartup : class, IKernelWebAPI
        {
            return services.AddCommonKernelServices<TStartup, IKernelWebAPI, PluginsManagerWebAPI>(startup);
        }

        internal static IServiceCollection AddCommonKernelServices<TStartup, TKernelApp, TPluginsManager>(this IServiceCollection services, TStartup startup) 
            where TStartup : class, IKernelApp, TKernelApp
            where TKernelApp : class 
            where TPluginsManager : PluginsManager
        {
            // IKernelApp and TKernelApp forward to the registered startup instance, and
            // PluginsManager forwards to TPluginsManager, so each group shares one object. The
            // collection itself is also registered, so it can be resolved later.
            services
            .AddSingleton(startup)
            .AddSingleton<Services>()
            .AddScoped<Plugins.Services>()
            .AddSingleton<IKernelApp>(x => x.GetRequiredService<TStartup>())
            .AddSingleton<TKernelApp>(x => x.GetRequiredService<TStartup>())
            .AddSingleton<TPluginsManager>()
            .AddSingleton<PluginsManager>(x => x.GetRequiredService<TPluginsManager>())
            .AddHttpContextAccessor()
            .AddSingleton(services);

            return services;
        }
    }
}
