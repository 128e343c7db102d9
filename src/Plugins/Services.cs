/*
 * Installs and uninstalls plugins in batches by driving the plugins manager's command processing,
 * collecting one readable message per step in a thread-safe queue that is returned as a list.
 * Install reads every manifest in parallel, uninstalls any already configured plugin with a
 * matching name, then installs modules and only afterwards extensions. Uninstall removes
 * extensions before modules. The single-item overloads wrap the list versions and return their
 * first message, and Activate and Deactivate pass straight through to the same command processor.
 */
using Kernel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.ApplicationInsights.AspNetCore;

namespace Kernel.Plugins
{
    public class Services
    {
        private readonly PluginsManager _pluginsManager;
        private readonly ILogger<Services> _logger;

        public Services(PluginsManager pluginsManager, ILogger<Services> logger)
        {
            _pluginsManager = pluginsManager;
            _logger = logger;
        }

        /// <summary>
        /// Returns the first queued message, which for one file is the manifest check or read error
        /// and not the install outcome.
        /// </summary>
        public object Install(string manifestFile)
        {
            var result = Install(new List<string> { manifestFile });
            if (result?.Count > 0)
            {
                return result.First();
            }
            else
            {
                _logger.LogError("Install para {manifestFile} falló.", manifestFile);
            }

            return null;
        }

        public List<object> Install(List<string> manifestFiles)
        {
            _logger.LogInformation("Instalando {count} manifiestos. Archivos: {manifests}", manifestFiles.Count, manifestFiles);
            // Concurrent queues are needed because the parallel loop below enqueues from several
            // threads; ToList at the end returns the messages in enqueue order.
            ConcurrentQueue<ManifestEx> manifests = new ConcurrentQueue<ManifestEx>();
            ConcurrentQueue<object> results = new ConcurrentQueue<object>();

            manifestFiles = manifestFiles.Distinct().ToList();
            Parallel.ForEach(manifestFiles, (manifestFile) =>
            {
                // The name check ignores case and matches anywhere in the path, so
                // "Blog.Manifest.JSON" passes; a file that fails the check only adds an error
                // message.
                if (File.Exists(manifestFile) && manifestFile.ToLower().Contains(".manifest.json"))
                {
                    // A file that fails to read or parse is logged and reported, and the rest of
                    // the batch carries on.
                    try
                    {
                        Stopwatch watch = Stopwatch.StartNew();
                        _logger.LogInformation("Verificando manifiesto {manifestFile}", manifestFile);
                        Manifest manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile));

                        manifests.Enqueue(new ManifestEx(manifestFile, manifest));

                        // Prints whole seconds followed by the milliseconds, so an elapsed time of
                        // 2.345 seconds shows as "2.345s".
                        var msg = $"Verificación de manifiesto {manifestFile} {(int)watch.Elapsed.TotalSeconds}{watch.Elapsed:\\.fff}s";
                        results.Enqueue(msg);
                    }
                    catch (Exception ex)
                    {
                        var msg = "Error leyendo la información del archivo " + manifestFile;
                        _logger.LogError(ex, msg);
                        results.Enqueue(msg);
                    }
                }
                else
                {
                    var msg = "El archivo " + manifestFile + " no existe o es inválido";
                    _logger.LogError(msg);
                    results.Enqueue(msg);
                }
            });

            // Runs before any install, so each plugin that is being reinstalled is first sent
            // through the uninstall command.
            BuildListAndUninstallPlugins(manifests.Select(x => x.Manifest.PluginName), results);

            var modules = manifests.Where(x => x.Manifest.IsExtension == false).ToList();
            _logger.LogInformation("Iniciando fase de instalación para {count} módulos", modules?.Count);
            InstallPlugins(modules, results);

            // Parallel.ForEach returns only after every group is done, so this phase starts after
            // every module install call has returned.
            var extensions = manifests.Where(x => x.Manifest.IsExtension == true).ToList();
            _logger.LogInformation("Iniciando fase de instalación para {count} extensiones", extensions?.Count);
            InstallPlugins(extensions, results);
            _logger.LogInformation("Fin proceso de instalación");

            return results.ToList();
        }

        /// <summary>
        /// Like the single Install, this returns only the first message of the batch.
        /// </summary>
        public object Uninstall(string pluginName)
        {
            var result = Uninstall(new List<string> { pluginName });
            if (result?.Count > 0)
            {
                return result.First();
            }
            else
            {
                _logger.LogError("Uninstall para {pluginName} falló.", pluginName);
            }

            return null;
        }

        public List<object> Uninstall(List<string> pluginNames)
        {
            // Removes repeated names so that each plugin is looked up only once.
            pluginNames = pluginNames.Distinct().ToList();

            _logger.LogInformation("Desinstalando {count} plugins. Archivos: {pluginNames}", pluginNames.Count, pluginNames);
            ConcurrentQueue<object> results = new ConcurrentQueue<object>();
            BuildListAndUninstallPlugins(pluginNames, results);
            return results.ToList();
        }

        public bool Activate(string pluginName)
        {
            // The command processor's bool is returned unchanged.
            return _pluginsManager.ProcessCommand(Plugins.Events.Command.Activate, pluginName);
        }

        public bool Deactivate(string pluginName)
        {
            return _pluginsManager.ProcessCommand(Plugins.Events.Command.Deactivate, pluginName);
        }

        private void BuildListAndUninstallPlugins(IEnumerable<string> pluginNames, ConcurrentQueue<object> results)
        {
            _logger.LogInformation("BuildListAndUninstallPlugins {count} plugins. Archivos: {pluginNames}", pluginNames.Count(), pluginNames);
            // The query is deferred and runs again at each Count, Where or logging use. Names with
            // no configuration entry drop out, and if none match, both phases below report that
            // there is nothing to uninstall.
            var configurations = _pluginsManager.PluginConfigurationList
                                                .Join(   /* join pluginNames with configurations, to keep order */
                                                    pluginNames,
                                                    plugin => plugin.PluginName,
                                                    pluginName => pluginName,
                                                    (plugin, pluginName) => plugin
                                                )
                                                .OrderBy(plugin => plugin.PluginName);

            _logger.LogInformation("BuildListAndUninstallPlugins {count} plugins. Archivos: {pluginNames}", configurations.Count(), configurations);
            var extensions = configurations.Where(x => x.IsExtension == true).Select(x => x.PluginName).ToList();
            _logger.LogInformation("Iniciando fase de desinstalación para {count} extensiones", extensions.Count);
            // Extensions are removed before modules, the reverse of the install order.
            UninstallPlugins(extensions, results);

            var modules = configurations.Where(x => x.IsExtension == false).Select(x => x.PluginName).ToList();
            _logger.LogInformation("Iniciando fase de desinstalación para {count} módulos", modules.Count);
            UninstallPlugins(modules, results);
            _logger.LogInformation("Fin proceso de desinstalación.");
        }

        private void InstallPlugins(List<ManifestEx> manifests, ConcurrentQueue<object> results)
        {
            // An empty phase still adds one message, so a batch of modules only also reports
            // "nothing to install" for the extension phase.
            if (manifests == null || manifests.Any() == false)
            {
                var msg = "No hay plugins para instalar";
                results.Enqueue(msg);
                _logger.LogInformation(msg);
                return;
            }

            // Groups of manifests from one directory run concurrently, while the manifests inside
            // a group install one after another in queue order. Sorting by directory only fixes
            // the order in which groups are handed out, not when they run.
            Parallel.ForEach(
                manifests.GroupBy(x => Path.GetDirectoryName(x.ManifestFileName)).OrderBy(x => x.Key),
                c =>
                {
                    _logger.LogInformation("Procesando grupo {manifest} con {count} plugins. Archivos: {files}", c.Key, c.Count(), c.Select(x => x.ManifestFileName));
                    c.ToList().ForEach(manifest =>
                    {
                        Stopwatch watch = Stopwatch.StartNew();
                        _logger.LogInformation("Instalando manifiesto {ManifestFileName}", manifest.ManifestFileName);
                        var result = _pluginsManager.ProcessCommand(Plugins.Events.Command.Install, manifest.ManifestFileName);
                        ReportProgress("InstallPlugin para " + manifest.Manifest.PluginName, watch, result, results);
                    });
                }
            );
        }

        private void UninstallPlugins(List<string> pluginNames, ConcurrentQueue<object> results)
        {
            if (pluginNames == null || pluginNames.Any() == false)
            {
                var msg = "No hay plugins para desinstalar";
                results.Enqueue(msg);
                _logger.LogInformation(msg);
                return;
            }

            // Uninstalls run one at a time on the calling thread, in the order given.
            pluginNames.ForEach(pluginName =>
            {
                _logger.LogInformation("Desinstalando plugin {PluginName}", pluginName);
                Stopwatch watch = Stopwatch.StartNew();
                var result = _pluginsManager.ProcessCommand(Plugins.Events.Command.Uninstall, pluginName);
                ReportProgress("UninstallPlugin para " + pluginName, watch, result, results);
            });
        }

        private void ReportProgress(string msg, Stopwatch watch, bool result, ConcurrentQueue<object> results)
        {
            // The result reads, for example, "... tomó 0.120s. Resultado: Ok", using the same time
            // format as the manifest checks.
            msg = $"{msg} tomó {(int)watch.Elapsed.TotalSeconds}{watch.Elapsed:\\.fff}s. Resultado: {(result ? "Ok" : "Falló")}";
            _logger.LogInformation(msg);
            results.Enqueue(msg);
        }
    }
}
