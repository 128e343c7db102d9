/*
 * Exposes a greeting filter and a registration action as the web services example/saludo and
 * example/registro. Registro appends the request's nombre value to an in-memory list, and Saludo
 * reports how many entries that list holds. Both methods lock the list because each web call can
 * arrive on its own thread. Arguments arrive as key/value pairs of StringValues, and Param reads
 * them.
 */
using Kernel.API;
using Kernel.Plugins;
using Kernel.Plugins.Events;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.Linq;

namespace ExamplePlugin
{
    /// <summary>
    /// Plugin de ejemplo: el filtro Saludo se publica como servicio web example/saludo y la acción Registro
    /// como example/registro
    /// </summary>
    public class ExampleModule : PluginModuleBase<ExampleModule>
    {
        /// <summary>
        /// Shared by Saludo and Registro, lives as long as the module instance, and is always
        /// accessed under its own lock.
        /// </summary>
        private readonly List<string> _registros = new List<string>();

        public ExampleModule(Kernel.API.Services kernelAPI, string pluginPath) : base(kernelAPI, pluginPath)
        {
        }

        protected override void SetupEvents()
        {
            Filters.Add(this.CreatePluginModuleFilter<object>("Saludo", Saludo));
            Actions.Add(this.CreatePluginModuleAction("Registro", Registro));
            PluginWebServices.Add(this.CreateWebService("example", "saludo", "Saludo"));
            // Must come after the Actions.Add above, since FindAction looks up the Registro action
            // already registered there.
            PluginWebServices.Add(new WebService(PluginName, "example", "registro", FindAction("Registro")));
        }

        protected override bool InstallPlugin() => true;

        protected override void UninstallPlugin()
        {
        }

        /// <summary>
        /// Saluda al parámetro nombre o, sin él, al usuario autenticado, y cuenta los registros recibidos
        /// </summary>
        private object Saludo(object[] args)
        {
            // Fallback chain: with no nombre pair and an authenticated user named ana, the
            // greeting becomes Hola ana; with neither, it becomes Hola mundo.
            string nombre = Param(args, "nombre") ?? ApplicationServices.GetService<IHttpContextAccessor>()?.HttpContext?.User.Identity?.Name ?? "mundo";
            lock (_registros)
                return new { Saludo = "Hola " + nombre, Registros = _registros.Count };
        }

        private void Registro(object[] args)
        {
            lock (_registros)
                _registros.Add(Param(args, "nombre"));
        }

        private static string Param(object[] args, string key)
        {
            // Returns the first pair whose key matches exactly. It returns null when args is null
            // or has no such key, so Registro then stores a null entry that still counts.
            return args?.OfType<KeyValuePair<string, StringValues>>().Where(x => x.Key == key).Select(x => x.Value.ToString()).FirstOrDefault();
        }
    }
}
