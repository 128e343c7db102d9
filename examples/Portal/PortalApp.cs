using Kernel.Core;
using Kernel.Helpers;
using Kernel.WebApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Net.Http;

namespace Portal
{
    /// <summary>
    /// Portal de ejemplo: la parte del que llama, que usa el kernel como librería para la web
    /// </summary>
    public class PortalApp : Startup<PortalApp>, IKernelWebApp, IHttpClientErrorPolicy
    {
        private PluginsManagerWebApp _pluginsManager;

        protected override PluginsManager PluginsManager => _pluginsManager;

        /// <summary>
        /// Nombre del setting con la url de la WebAPI
        /// </summary>
        public string DefaultWebAPIUrl => "Kernel Url";

        public PortalApp(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Registra los servicios del kernel para la web y deja listos KernelAPI y el administrador de plugins
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            ServiceCollection = services.AddLogging(x => x.AddConfiguration(Configuration.GetSection("Logging")).AddConsole());
            services.AddSingleton(Configuration).AddKernelWebAppServices(this);
            ApplicationServices = services.BuildServiceProvider();
            Logger = ApplicationServices.GetRequiredService<ILogger<PortalApp>>();
            KernelAPI = ApplicationServices.GetRequiredService<Kernel.API.Services>();
            _pluginsManager = ApplicationServices.GetRequiredService<PluginsManagerWebApp>();
        }

        // Este portal de consola no muestra vistas: ningún trabajo del kernel las usa
        public string RenderView<TModel>(string viewName, TModel model) => throw new NotSupportedException();

        public string RenderPageOrViewFile(string viewPathName, object model) => throw new NotSupportedException();

        public string RenderPageOrViewContent(string content, object model) => throw new NotSupportedException();

        public void OnRetry(DelegateResult<HttpResponseMessage> outcome, TimeSpan retryDelay) => _pluginsManager.OnRetry(outcome, retryDelay);

        public void OnBreak(DelegateResult<HttpResponseMessage> outcome, TimeSpan breakDelay) => _pluginsManager.OnBreak(outcome, breakDelay);

        public void OnReset() => _pluginsManager.OnReset();
    }
}
