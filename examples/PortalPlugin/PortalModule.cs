using Kernel.Plugins;
using Kernel.Plugins.Events;
using Kernel.WebApp;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace PortalPlugin
{
    /// <summary>
    /// Plugin de ejemplo del portal: el menú Saludo llama al servicio example/saludo del back end y la acción
    /// Registro al servicio example/registro
    /// </summary>
    public class PortalModule : PluginModuleBase<PortalModule>
    {
        public PortalModule(Kernel.API.Services kernelAPI, string pluginPath) : base(kernelAPI, pluginPath)
        {
        }

        protected override void SetupEvents()
        {
            Filters.Add(this.CreateFilterWebAPIService<JsonElement>("example", "saludo", "Saludo"));
            MenuInfos.Add(this.CreateMenuInfo("example", "saludo", "Saludo", "Saludo", 1, "icono-saludo"));
            Actions.Add(new ActionWebAPIService(ApplicationServices.GetRequiredService<PluginsManagerWebApp>(), PluginName, "Registro", "example/registro", true));
        }

        protected override bool InstallPlugin() => true;

        protected override void UninstallPlugin()
        {
        }
    }
}
