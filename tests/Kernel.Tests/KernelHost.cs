/*
 * Starts the real back end in process for tests, using Program's host builder with a loopback
 * address on a port the system chooses, a test JWT secret, and user and plugin files kept in a
 * folder. The folder is a new temporary one unless a folder is given. Passing an earlier host's
 * Folder to a new KernelHost simulates a restart. Helpers copy plugin build outputs into the
 * folder, resolve services from the host, and run the example module's Saludo filter. Test
 * parallelization is turned off for the assembly, so hosts and the working-directory change in
 * WebAPITests never run at the same time.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kernel.Tests
{
    /// <summary>
    /// El back end real (Program) en un puerto de loopback, con usuarios y plugins guardados en Folder
    /// </summary>
    public sealed class KernelHost : IDisposable
    {
        public const string ExampleModule = "ExamplePlugin.ExampleModule";
        public const string ExampleExtension = "ExtensionPlugin.ExampleExtension";

        public string Folder { get; }
        public string Url { get; }
        public IHost Host { get; }

        public KernelHost(string folder = null)
        {
            // The temporary directory is not deleted on Dispose, which is what lets a later host
            // reuse it.
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            // Port 0 makes the server pick a free port; the command-line values override the
            // configured JWT secret and the paths of both data files.
            Host = Program.CreateHostBuilder(new[]
            {
                "--urls=http://127.0.0.1:0",
                "--JWT:Secret=secreto-de-las-pruebas-de-32-bytes-o-mas",
                "--UsersFile=" + Path.Combine(Folder, "users.json"),
                "--PluginsConfigurationFile=" + Path.Combine(Folder, "plugins.json")
            }).Build();
            Host.Start();
            // The real address is only known after Start. The trailing slash makes relative
            // request paths resolve under it.
            Url = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
        }

        public T Get<T>() => Host.Services.GetRequiredService<T>();

        /// <summary>
        /// Copia a folder la salida de compilación del proyecto de un plugin, con el manifiesto del proyecto, y
        /// devuelve la ruta del manifiesto
        /// </summary>
        public static string CopyPlugin(string folder, string project, string pluginName)
        {
            var tests = Path.Combine("tests", "Kernel.Tests");
            // Finds the plugin's build output by assuming it sits in the same relative place as
            // this test project's. For example, ".../tests/Kernel.Tests/bin/Debug/x/" becomes
            // ".../examples/ExamplePlugin/bin/Debug/x/".
            var output = AppContext.BaseDirectory.Replace(tests, project);
            var target = Path.Combine(folder, Path.GetFileName(project));
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(output, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }

            var manifest = Path.Combine("Properties", pluginName + ".Manifest.json");
            // The manifest is taken from the project's source Properties folder under the
            // repository root, which is the part of the base directory before tests/Kernel.Tests.
            // It is copied to the same relative place under target.
            File.Copy(Path.Combine(AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf(tests)], project, manifest), Path.Combine(target, manifest), true);
            return Path.Combine(target, manifest);
        }

        public string CopyExamplePlugin() => CopyPlugin(Folder, Path.Combine("examples", "ExamplePlugin"), ExampleModule);

        public string CopyExtensionPlugin() => CopyPlugin(Folder, Path.Combine("tests", "ExtensionPlugin"), ExampleExtension);

        /// <summary>
        /// Each call resolves Plugins.Services from a new scope.
        /// </summary>
        public Plugins.Services PluginServices() => Host.Services.CreateScope().ServiceProvider.GetRequiredService<Plugins.Services>();

        /// <summary>
        /// Lo que el filtro Saludo del plugin de ejemplo responde a los args, como JSON
        /// </summary>
        public string Saludo(params object[] args) => JsonSerializer.Serialize(Get<Kernel.API.Services>().DoFilter<object>(ExampleModule + ".Saludo", args));

        public void Dispose()
        {
            // Stopping before disposing lets shutdown run, and KernelTests expects the plugins'
            // web services to be released by then.
            Host.StopAsync().Wait();
            Host.Dispose();
        }
    }
}
