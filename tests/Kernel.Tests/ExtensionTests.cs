/*
 * Tests how the extension plugin's hooks combine with the example module's events. The checks
 * cover ordering by priority, deactivation that removes only the extension's hooks, the order in
 * which plugins are uninstalled, and the module's recorded dependencies surviving a reinstall and
 * a restart. Each test starts its own KernelHost in a temporary folder and installs both plugins
 * from copies of their build output.
 */
using Kernel.Plugins;
using Kernel.Plugins.Events;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Kernel.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// This is the expected result of the extension's Saludo filter, serialized the same way
        /// KernelHost.Saludo serializes filter results, so both sides compare as JSON text.
        /// </summary>
        private static readonly string ExtensionSaludo = JsonSerializer.Serialize("extensión Saludo");

        private static List<object> InstallBoth(KernelHost host, string moduleManifest = null)
        {
            // Installs the extension and the module in one call; a test can pass in a module
            // manifest path so it can reuse that same copy later.
            return host.PluginServices().Install(new List<string> { host.CopyExtensionPlugin(), moduleManifest ?? host.CopyExamplePlugin() });
        }

        private static string[] SavedDependencies(string folder)
        {
            // Reads plugins.json straight from disk rather than through the services, so the check
            // covers what a restart would load.
            var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "plugins.json"))).RootElement.EnumerateArray();
            // Returns the Dependencies array saved for the example module; Single fails the test
            // unless the module appears exactly once.
            return saved.Single(x => x.GetProperty("PluginName").GetString() == KernelHost.ExampleModule).GetProperty("Dependencies").Deserialize<string[]>();
        }

        [Fact]
        public void ExtensionHooksRunWithTheModuleEventsInPriorityOrder()
        {
            using var host = new KernelHost();
            InstallBoth(host);
            var kernelAPI = host.Get<Kernel.API.Services>();
            var calls = new List<string>();
            // Priority 7 runs this action after the extension's action at 5. The module's own
            // Registro action adds nothing to the list, so exactly two entries are expected, in
            // this order.
            kernelAPI.AddAction(null, KernelHost.ExampleModule, "Registro", args => calls.Add("prueba 7"), 7);

            kernelAPI.DoAction(KernelHost.ExampleModule + ".Registro", new object[] { calls });
            Assert.Equal(new[] { "extensión Registro", "prueba 7" }, calls);
            // FindEvent returns the first hook in priority order, which is now the extension's at
            // 5 rather than the module's.
            Assert.Equal(5, kernelAPI.FindEvent(KernelHost.ExampleModule, "Registro", EventType.Action).Priority);

            // El filtro de la extensión (20) corre después del Saludo del módulo (10): su resultado es el del evento
            Assert.Equal(ExtensionSaludo, host.Saludo(calls));
            // The module's Saludo filter at 10 stays first, because the extension's filter at 20
            // runs after it.
            Assert.Equal(10, kernelAPI.FindEvent(KernelHost.ExampleModule, "Saludo", EventType.Filter).Priority);
        }

        [Fact]
        public void DeactivatingTheExtensionTakesOnlyItsHooksAndUninstallTakesItFirst()
        {
            using var host = new KernelHost();
            InstallBoth(host);
            var services = host.PluginServices();
            var kernelAPI = host.Get<Kernel.API.Services>();

            // Deactivating only the extension brings back the module's own greeting and leaves the
            // module's Registro action first, at 10.
            Assert.True(services.Deactivate(KernelHost.ExampleExtension));
            Assert.Equal("{\"Saludo\":\"Hola mundo\",\"Registros\":0}", host.Saludo());
            Assert.Equal(10, kernelAPI.FindEvent(KernelHost.ExampleModule, "Registro", EventType.Action).Priority);
            Assert.True(services.Activate(KernelHost.ExampleExtension));
            Assert.Equal(ExtensionSaludo, host.Saludo());

            // Each UninstallPlugin report has the form "UninstallPlugin para <name> ...", so the
            // third word is the plugin name.
            var uninstalled = services.Uninstall(new List<string> { KernelHost.ExampleModule, KernelHost.ExampleExtension }).Select(x => x.ToString()).Where(x => x.StartsWith("UninstallPlugin"));
            // The module is listed first, but the extension must be uninstalled before it.
            Assert.Equal(new[] { KernelHost.ExampleExtension, KernelHost.ExampleModule }, uninstalled.Select(x => x.Split(' ')[2]));
            // With both plugins gone, neither event is left.
            Assert.Null(kernelAPI.FindEvent(KernelHost.ExampleModule, "Registro", EventType.Action));
            Assert.Null(kernelAPI.FindEvent(KernelHost.ExampleModule, "Saludo", EventType.Filter));
        }

        [Fact]
        public void ModuleDependenciesFollowItsExtensionsAndARestartKeepsThem()
        {
            string folder, moduleManifest;
            using (var host = new KernelHost())
            {
                folder = host.Folder;
                moduleManifest = host.CopyExamplePlugin();
                InstallBoth(host, moduleManifest);
                // Reinstalar el módulo no le quita la extensión que sigue instalada
                host.PluginServices().Install(moduleManifest);
                // The module is deactivated before shutdown, yet after the restart the extension's
                // filter result is still expected from Saludo.
                host.PluginServices().Deactivate(KernelHost.ExampleModule);
            }
            // Both the module's manifest file and plugins.json must record the extension as the
            // module's only dependency.
            Assert.Equal(new[] { KernelHost.ExampleExtension }, JsonSerializer.Deserialize<Manifest>(File.ReadAllText(moduleManifest)).Dependencies);
            Assert.Equal(new[] { KernelHost.ExampleExtension }, SavedDependencies(folder));

            // A second host on the same folder stands in for a restart and reloads both saved
            // plugins.
            using (var host = new KernelHost(folder))
            {
                Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "plugins.json"))).RootElement.GetArrayLength());
                Assert.Equal(ExtensionSaludo, host.Saludo());
                // Uninstalling only the extension must clear the dependency from the manifest file
                // and from plugins.json.
                host.PluginServices().Uninstall(KernelHost.ExampleExtension);
                Assert.Empty(JsonSerializer.Deserialize<Manifest>(File.ReadAllText(moduleManifest)).Dependencies);
                Assert.Empty(SavedDependencies(folder));
            }
        }
    }
}
