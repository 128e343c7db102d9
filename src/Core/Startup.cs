using Kernel.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace Kernel.Core
{
    /// <summary>
    /// Base de los Startup del kernel: al iniciar restaura los plugins guardados y al terminar los libera
    /// sin olvidar su estado guardado.
    /// </summary>
    public abstract class Startup<TStartup> : IKernelApp
    {
        public IConfiguration Configuration { get; }
        public IServiceCollection ServiceCollection { get; protected set; }
        public IServiceProvider ApplicationServices { get; protected set; }
        public Kernel.API.Services KernelAPI { get; protected set; }
        public ILogger Logger { get; protected set; }

        protected abstract PluginsManager PluginsManager { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Tipos que los plugins comparten con el kernel al cargarse
        /// </summary>
        public virtual Type[] GetSharedTypesToInclude()
        {
            return new[] { typeof(IKernelApp), typeof(IPluginModule), typeof(IServiceCollection), typeof(ILogger), typeof(IConfiguration) };
        }

        public virtual void StartApplication()
        {
            Logger?.LogInformation("Iniciando la aplicación");
            PluginsManager.LoadPlugins();
        }

        public virtual void EndApplication()
        {
            Logger?.LogInformation("Finalizando la aplicación");
            PluginsManager.Dispose();
        }
    }
}
