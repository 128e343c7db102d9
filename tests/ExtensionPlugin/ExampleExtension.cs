using Kernel.Plugins;
using Kernel.Plugins.Events;
using System.Collections.Generic;
using System.Linq;

namespace ExtensionPlugin
{
    /// <summary>
    /// Extensión de prueba del plugin de ejemplo: una acción antes de Registro (prioridad 5) y un filtro después
    /// de Saludo (prioridad 20); ambos anotan su nombre en la lista que reciban en los args.
    /// </summary>
    public class ExampleExtension : PluginExtensionBase<ExampleExtension>
    {
        public override string PluginModuleName => "ExamplePlugin.ExampleModule";

        public ExampleExtension(Kernel.API.Services kernelAPI, string pluginPath) : base(kernelAPI, pluginPath)
        {
        }

        protected override void SetupEvents()
        {
            Actions.Add(this.CreatePluginExtensionAction("Registro", args => Anotar(args, "extensión Registro"), 5));
            Filters.Add(this.CreatePluginExtensionFilter<object>("Saludo", args => Anotar(args, "extensión Saludo"), 20));
        }

        protected override bool InstallPlugin() => true;

        protected override void UninstallPlugin()
        {
        }

        private static string Anotar(object[] args, string texto)
        {
            args?.OfType<List<string>>().FirstOrDefault()?.Add(texto);
            return texto;
        }
    }
}
