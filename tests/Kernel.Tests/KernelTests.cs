/*
 * Tests the plugin lifecycle, the hook registry and the supporting helpers. Tests that use a host
 * go through KernelHost. They install the example plugin from copied build output and check the
 * resulting web services, filter results, service registrations and plugins.json. The other tests
 * exercise EventType JSON conversion, extendable JSON models, copies of WebService and Manifest,
 * the service-collection helpers and TokensManager on their own.
 */
using Kernel.API;
using Kernel.Core;
using Kernel.Core.Security;
using Kernel.Plugins;
using Kernel.Plugins.Events;
using Kernel.WebAPI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Xunit;

namespace Kernel.Tests
{
    public class KernelTests
    {
        [Fact]
        public void StoppingTheBackEndReleasesItsPluginsAndKeepsTheirSavedState()
        {
            // There is no using block, because the test disposes the host itself and then inspects
            // what is left.
            var host = new KernelHost();
            Assert.StartsWith("http://127.0.0.1:", host.Url);
            host.PluginServices().Install(host.CopyExamplePlugin());
            var manager = host.Get<PluginsManagerWebAPI>();
            // The example module publishes two web services, saludo and registro.
            Assert.Equal(2, manager.PluginWebServices.Count);

            host.Dispose();

            // After shutdown the manager holds no web services, yet plugins.json still records the
            // plugin as activated, so a restart can bring it back.
            Assert.Empty(manager.PluginWebServices);
            Assert.Contains("\"IsActivated\": true", File.ReadAllText(Path.Combine(host.Folder, "plugins.json")));
        }

        [Fact]
        public void HooksRunInPriorityOrderAndAreFoundDeletedAndRemoved()
        {
            using var host = new KernelHost();
            var kernelAPI = host.Get<Kernel.API.Services>();
            var calls = new List<string>();
            // The event has to exist before hooks are added to it.
            kernelAPI.CreateAction("Test.Evento");
            var last = new Plugins.Events.Action("Test", "Evento", args => calls.Add("20"), 20);
            // The hook at 20 is added first to show that run order follows priority, not the order
            // of registration.
            kernelAPI.AddAction(null, last);
            kernelAPI.AddAction(null, "Test", "Evento", args => calls.Add("10a"));
            kernelAPI.AddActions(null, new[] { new Plugins.Events.Action("Test", "Evento", args => calls.Add("5"), 5), new Plugins.Events.Action("Test", "Evento", args => calls.Add("10b")) });
            kernelAPI.DoAction("Test.Evento", null);
            // Trace: the priorities are 5, 10, 10 and 20. The two hooks without a priority share
            // the default of 10 and run in the order they were added, 10a before 10b.
            Assert.Equal(new[] { "5", "10a", "10b", "20" }, calls);
            // FindEvent returns the first hook in priority order.
            Assert.Equal(5, kernelAPI.FindEvent("Test", "Evento", EventType.Action).Priority);

            // DeleteAction removes one hook by its instance. RemoveAction removes the whole event,
            // after which FindEvent returns null.
            kernelAPI.DeleteAction("Test.Evento", last);
            calls.Clear();
            kernelAPI.DoAction("Test.Evento", null);
            Assert.Equal(new[] { "5", "10a", "10b" }, calls);
            kernelAPI.RemoveAction("Test.Evento");
            Assert.Null(kernelAPI.FindEvent("Test", "Evento", EventType.Action));

            // El resultado de varios filtros es el del último en orden de prioridad
            kernelAPI.CreateFilter("Test.Filtro");
            var first = new Filter<int>("Test", "Filtro", args => 1, 1);
            kernelAPI.AddFilter(null, first);
            kernelAPI.AddFilter<int>(null, "Test", "Filtro", args => (int)args[0] * 2, 15);
            kernelAPI.AddFilters(null, new IFilter[] { new Filter<int>("Test", "Filtro", args => 3) });
            // Trace: the priorities are 1, 10 (the default) and 15. The priority-15 filter runs
            // last and returns 21 * 2 = 42, so the earlier results 1 and 3 are discarded.
            Assert.Equal(42, kernelAPI.DoFilter<int>("Test.Filtro", new object[] { 21 }));
            // FindEvent returns the very instance that was added, the filter at priority 1.
            Assert.Same(first, kernelAPI.FindEvent("Test", "Filtro", EventType.Filter));
            kernelAPI.DeleteFilter("Test.Filtro", first);
            // Once the first filter is deleted, the filter with the default priority of 10 leads.
            Assert.Equal(10, kernelAPI.FindEvent("Test", "Filtro", EventType.Filter).Priority);
            kernelAPI.RemoveFilter("Test.Filtro");
            // Running a removed filter gives default(int), which is 0, instead of throwing.
            Assert.Equal(0, kernelAPI.DoFilter<int>("Test.Filtro", new object[] { 21 }));
        }

        [Fact]
        public void InstallLoadsThePluginAndDeactivateActivateAndUninstallFollow()
        {
            using var host = new KernelHost();
            var services = host.PluginServices();
            var manifestFile = host.CopyExamplePlugin();
            // Install returns report lines, one of which gives the time InstallPlugin took for the
            // module.
            Assert.Contains("InstallPlugin para ExamplePlugin.ExampleModule tomó", string.Join("\n", services.Install(new List<string> { manifestFile })));
            var manager = host.Get<PluginsManagerWebAPI>();
            // Service names are stored in lowercase. They are sorted so the check does not depend
            // on the manager's order.
            Assert.Equal(new[] { "registro", "saludo" }, manager.PluginWebServices.Select(x => x.Service).OrderBy(x => x));
            Assert.Equal("{\"Saludo\":\"Hola mundo\",\"Registros\":0}", host.Saludo());
            // The module's type is added to the service collection the host exposes, and it must
            // be gone after uninstall.
            Assert.Contains(host.Get<IServiceCollection>(), x => x.ImplementationType?.FullName == KernelHost.ExampleModule);
            // The manifest file is read back after Install, which must have recorded two event
            // attributes and the services in the order saludo, registro.
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile));
            Assert.Equal(2, manifest.EventAttributes.Count);
            Assert.Equal(new[] { "saludo", "registro" }, manifest.WebServices.Select(x => x.Service));
            // La ruta no distingue mayúsculas, así que el registro tampoco
            Assert.Throws<Exception>(() => host.Get<Kernel.API.Services>().AddWebService(new WebService("Otro", "Example", "Saludo", new Filter<int>("Otro", "Saludo", null))));

            Assert.True(services.Deactivate(KernelHost.ExampleModule));
            Assert.Empty(manager.PluginWebServices);
            // While the module is deactivated the Saludo filter gives null, which serializes as
            // "null".
            Assert.Equal("null", host.Saludo());
            Assert.True(services.Activate(KernelHost.ExampleModule));
            Assert.Equal(2, manager.PluginWebServices.Count);
            Assert.Equal("{\"Saludo\":\"Hola mundo\",\"Registros\":0}", host.Saludo());

            // Uninstall must remove the web services and the type registration, and leave
            // plugins.json as an empty array.
            Assert.Contains("UninstallPlugin para ExamplePlugin.ExampleModule", string.Join("\n", services.Uninstall(new List<string> { KernelHost.ExampleModule })));
            Assert.Empty(manager.PluginWebServices);
            Assert.DoesNotContain(host.Get<IServiceCollection>(), x => x.ImplementationType?.FullName == KernelHost.ExampleModule);
            Assert.Equal("[]", File.ReadAllText(Path.Combine(host.Folder, "plugins.json")));
            // Activating a plugin that is no longer installed returns false.
            Assert.False(services.Activate(KernelHost.ExampleModule));
        }

        /// <summary>
        /// Passes null for both base-constructor arguments. Its hooks are empty and InstallPlugin
        /// reports success, so only the base lifecycle is exercised.
        /// </summary>
        private class SinKernel : PluginModuleBase<SinKernel>
        {
            public SinKernel() : base(null, null) { }
            protected override void SetupEvents() { }
            protected override bool InstallPlugin() => true;
            protected override void UninstallPlugin() { }
        }

        [Fact]
        public void APluginIsCreatedInstalledAndUninstalledWithoutTheKernelAPI()
        {
            var plugin = new SinKernel();
            // Install leaves the plugin activated, and Uninstall leaves it not installed.
            plugin.Install();
            Assert.True(plugin.IsActivated);
            plugin.Uninstall();
            Assert.False(plugin.IsInstalled);
        }

        [Fact]
        public void InstallReportsAMissingOrMisnamedManifest()
        {
            using var host = new KernelHost();
            // A valid manifest copied under a name without the .Manifest.json suffix must be
            // rejected with the same message as a file that does not exist.
            var misnamed = Path.Combine(host.Folder, "ExamplePlugin.json");
            File.Copy(host.CopyExamplePlugin(), misnamed);
            foreach (var file in new[] { Path.Combine(host.Folder, "Nada.Manifest.json"), misnamed })
                Assert.Equal("El archivo " + file + " no existe o es inválido", host.PluginServices().Install(file));
        }

        [Fact]
        public void ARestartBringsBackTheSavedPluginsAsTheyWere()
        {
            string folder;
            using (var host = new KernelHost())
            {
                folder = host.Folder;
                host.PluginServices().Install(host.CopyExamplePlugin());
                // The deactivated state is saved, so the restarted host comes up with no web
                // services until Activate is called.
                host.PluginServices().Deactivate(KernelHost.ExampleModule);
            }

            using (var host = new KernelHost(folder))
            {
                var manager = host.Get<PluginsManagerWebAPI>();
                Assert.Empty(manager.PluginWebServices);
                Assert.True(host.PluginServices().Activate(KernelHost.ExampleModule));
                Assert.Equal(2, manager.PluginWebServices.Count);
            }
        }

        [Fact]
        public void EventTypeConverterReadsANameOrANumberAndWritesTheName()
        {
            // The converter accepts either the name or the number, with 1 reading as Filter, and
            // always writes the name.
            Assert.Equal(EventType.Filter, JsonSerializer.Deserialize<EventType>("\"Filter\""));
            Assert.Equal(EventType.Filter, JsonSerializer.Deserialize<EventType>("1"));
            Assert.Equal("\"Action\"", JsonSerializer.Serialize(EventType.Action));
        }

        private class Producto : ExtendableJsonModel
        {
            public string Nombre { get; set; }
        }

        [Fact]
        public void ExtendableJsonModelKeepsUnknownMembersAndCopyModelMergesThem()
        {
            var source = JsonSerializer.Deserialize<Producto>("{\"Nombre\":\"mesa\",\"color\":\"rojo\",\"talla\":\"M\"}");
            // Unknown members are kept in ExtensionData and written back after the known property.
            Assert.Equal("{\"Nombre\":\"mesa\",\"color\":\"rojo\",\"talla\":\"M\"}", JsonSerializer.Serialize(source));

            var target = new Producto { Nombre = "silla", ExtensionData = { ["color"] = "azul" } };
            target.CopyModel(source);
            // CopyModel overwrites Nombre and adds talla from the source, but the target's own
            // color stays azul, so keys the target already has win.
            Assert.Equal("{\"Nombre\":\"mesa\",\"color\":\"azul\",\"talla\":\"M\"}", JsonSerializer.Serialize(target));
        }

        [Fact]
        public void ACopiedWebServiceOrManifestEqualsItsSource()
        {
            var webService = new WebService("Plugin", "tienda", "lista", new Filter<int>("Shop", "List", null));
            var copy = new WebService(webService);
            Assert.Equal("Shop.List", copy.FullEventName);
            // The copy keeps the event's full name, Shop.List, and serializes the same as its
            // source.
            Assert.Equal(JsonSerializer.Serialize(webService), JsonSerializer.Serialize(copy));

            var manifest = new Manifest { PluginName = "Plugin", IsExtension = true, Dependencies = { "Otro" }, WebServices = { new EventAttributeWebService("tienda", "lista", "Shop.List", EventType.Filter) } };
            // The Manifest copy constructor must carry over the extension flag, the dependencies
            // and the web services.
            Assert.Equal(JsonSerializer.Serialize(manifest), JsonSerializer.Serialize(new Manifest(manifest)));
        }

        [Fact]
        public void ServicesExtensionsAddAndRemoveByImplementationAndServiceName()
        {
            var services = new ServiceCollection();
            // Builds scoped descriptors that register List<int> under two service types.
            var descriptors = ServicesExtensions.GetScopedServiceDescriptors<List<int>>(typeof(IEnumerable<int>), typeof(ICollection<int>));
            services.ConfigureServices(descriptors).ConfigureServices(descriptors);
            // Configuring the same descriptors twice still leaves two registrations, so duplicates
            // are not added.
            Assert.Equal(2, services.Count);

            services.AddSingleton<ICollection<int>>(new List<int>());
            services.RemoveServices(descriptors);
            // The instance registration for ICollection<int> shares a service type with one
            // descriptor but has no implementation type, and it is the only registration left.
            Assert.Null(Assert.Single(services).ImplementationType);
        }

        [Fact]
        public void TokensManagerAddsFindsAndRemovesTokensByGuidAndIdentity()
        {
            var tokensManager = new TokensManager(NullLogger<TokensManager>.Instance);
            var guid = Guid.NewGuid();
            var loginToken = new LoginToken { Guid = guid.ToString(), UserName = "ana", Token = "jwt" };
            Assert.True(tokensManager.AddToken(loginToken));
            // A token whose Guid is the empty Guid is refused.
            Assert.False(tokensManager.AddToken(new LoginToken { Guid = Guid.Empty.ToString() }));

            // The identity carries the token's Guid as its NameIdentifier claim, which is what
            // FindToken and RemoveToken match by identity.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, guid.ToString()) }, "Bearer");
            Assert.Same(loginToken, tokensManager.FindToken(identity));
            Assert.Same(loginToken, tokensManager.FindToken(guid));
            Assert.True(tokensManager.RemoveToken(identity));
            Assert.Null(tokensManager.FindToken(guid));
            // Removing a token that is already gone returns false.
            Assert.False(tokensManager.RemoveToken(guid));
        }
    }
}
