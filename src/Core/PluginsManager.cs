/*
 * Keeps two registries of hooks, one for actions and one for filters. Each registry maps a full
 * event name to a list sorted by priority and records which plugin added each hook. Plugins are
 * loaded from assemblies through McMaster's PluginLoader and kept by name. A state machine of
 * commands installs, activates, deactivates and uninstalls them. The installed, activated state of
 * each plugin is mirrored into a set of configurations and rewritten to a JSON file on every
 * change, and LoadPlugins replays that file at startup. Each registry, and the configuration set,
 * is guarded by locking on the collection itself.
 */
using Kernel.Core.Security;
using Kernel.Plugins;
using Kernel.Plugins.Events;
using McMaster.NETCore.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Kernel.Core
{
    /// <summary>
    /// Administrador de plugins: carga los plugins, guarda su estado y mantiene sus hooks (acciones y filtros)
    /// por nombre completo de evento, ordenados por prioridad (menor primero).
    /// </summary>
    public class PluginsManager : IDisposable
    {
        /// <summary>
        /// Remembers which plugin added a hook, so ClearPlugins can remove only that plugin's
        /// hooks.
        /// </summary>
        private record Hook(string PluginName, IEvent Event);
        /// <summary>
        /// Keeps the loader together with the plugin instance so both are disposed together when
        /// the plugin is unloaded.
        /// </summary>
        private record LoadedPlugin(PluginLoaderEx Loader, IPluginModule Plugin);

        private readonly IKernelApp _kernelApp;
        private readonly IServiceCollection _services;
        private readonly string _configurationFile;
        private readonly Dictionary<string, List<Hook>> _actions = new Dictionary<string, List<Hook>>();
        private readonly Dictionary<string, List<Hook>> _filters = new Dictionary<string, List<Hook>>();
        /// <summary>
        /// Concurrent because commands, LoadPlugin and ClearPlugins change it; keys are plugin
        /// names, and a reload under the same name overwrites the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, LoadedPlugin> _plugins = new ConcurrentDictionary<string, LoadedPlugin>();
        /// <summary>
        /// Uniqueness is decided by ConfigurationComparer, so UnionWith in LoadPlugins does not add
        /// a second entry that the comparer treats as equal.
        /// </summary>
        private readonly HashSet<Configuration> _configurations = new HashSet<Configuration>(new ConfigurationComparer());
        private bool _disposed;

        protected ILogger Logger { get; }

        /// <summary>
        /// Estado guardado de los plugins instalados
        /// </summary>
        internal IEnumerable<Configuration> PluginConfigurationList
        {
            // Returns a copy made under the lock, so callers can enumerate it while plugins keep
            // saving.
            get { lock (_configurations) return _configurations.ToList(); }
        }

        public PluginsManager(IConfiguration configuration, IKernelApp kernelApp, ILogger logger, IServiceCollection services)
        {
            _kernelApp = kernelApp;
            Logger = logger;
            _services = services;
            // Relative to the process working directory unless the setting gives a full path.
            _configurationFile = configuration.GetValue("PluginsConfigurationFile", "plugins.json");
        }

        #region Hooks

        /// <summary>
        /// Creating an event that already exists keeps its current hooks, because TryAdd does
        /// nothing then.
        /// </summary>
        public void CreateAction(string fullEventName) => Create(_actions, fullEventName);

        public void CreateFilter(string fullEventName) => Create(_filters, fullEventName);

        public void RemoveAction(string fullEventName) => Remove(_actions, fullEventName);

        public void RemoveFilter(string fullEventName) => Remove(_filters, fullEventName);

        public void AddAction(IPluginModule pluginCore, string pluginModuleName, string eventName, ActionCallback action, int priority = 10)
        {
            AddAction(pluginCore, new Plugins.Events.Action(pluginModuleName, eventName, action, priority));
        }

        public void AddAction(IPluginModule pluginCore, Plugins.Events.Action pluginAction) => Add(_actions, pluginCore, pluginAction);

        public void AddActions(IPluginModule pluginCore, IEnumerable<Plugins.Events.Action> actions)
        {
            foreach (var action in actions)
                AddAction(pluginCore, action);
        }

        /// <summary>
        /// The serialize flag is passed through to the Filter unchanged.
        /// </summary>
        public void AddFilter<T>(IPluginModule pluginCore, string pluginModuleName, string eventName, FilterCallback<T> filter, int priority = 10, bool serialize = true)
        {
            AddFilter(pluginCore, new Filter<T>(pluginModuleName, eventName, filter, priority, serialize));
        }

        public void AddFilter(IPluginModule pluginCore, IFilter pluginFilter) => Add(_filters, pluginCore, pluginFilter);

        public void AddFilters(IPluginModule pluginCore, IEnumerable<IFilter> filters)
        {
            foreach (var filter in filters)
                AddFilter(pluginCore, filter);
        }

        public void DeleteAction(string fullEventName, Plugins.Events.Action action) => Delete(_actions, fullEventName, action);

        public void DeleteFilter(string fullEventName, IFilter filter) => Delete(_filters, fullEventName, filter);

        public void DoAction(string fullEventName, object[] args)
        {
            // Runs a snapshot of the hooks, each with the same args, in ascending priority order.
            foreach (Plugins.Events.Action action in GetHooks(_actions, fullEventName, args))
                action.DoAction(args);
        }

        /// <summary>
        /// Todos los filtros del evento se ejecutan en orden de prioridad con los mismos args; el resultado es el
        /// del último (el de mayor número de prioridad), así un filtro posterior reemplaza al anterior.
        /// </summary>
        public T DoFilter<T>(string fullEventName, object[] args)
        {
            object result = null;
            foreach (IFilter filter in GetHooks(_filters, fullEventName, args))
                result = filter.DoFilter(args);

            // With no hooks, or when the last hook returns null, the caller gets default(T).
            return result == null ? default : (T)result;
        }

        /// <summary>
        /// Primer hook del evento, null si el evento no existe o no tiene hooks
        /// </summary>
        public IEvent FindEvent(string pluginModuleName, string eventName, EventType eventType)
        {
            // Any other event type is looked up among the actions.
            var events = eventType == EventType.Filter ? _filters : _actions;
            lock (events)
                return events.TryGetValue(pluginModuleName + "." + eventName, out var hooks) ? hooks.FirstOrDefault()?.Event : null;
        }

        private static void Create(Dictionary<string, List<Hook>> events, string fullEventName)
        {
            // Locks the specific dictionary, so actions and filters can be changed at the same
            // time.
            lock (events)
                events.TryAdd(fullEventName, new List<Hook>());
        }

        private static void Remove(Dictionary<string, List<Hook>> events, string fullEventName)
        {
            lock (events)
                events.Remove(fullEventName);
        }

        private static void Add(Dictionary<string, List<Hook>> events, IPluginModule pluginCore, IEvent hook)
        {
            lock (events)
            {
                // Adding to an unknown event creates it. For existing priorities 5, 10, 10, 20 and
                // a new hook of priority 10, FindLastIndex returns 2, so the hook goes to index 3,
                // after both tens and before 20; on an empty list the index is -1 + 1 = 0.
                if (!events.TryGetValue(hook.FullEventName, out var hooks))
                    events.Add(hook.FullEventName, hooks = new List<Hook>());

                // Detrás de los de igual o menor prioridad
                hooks.Insert(hooks.FindLastIndex(x => x.Event.Priority <= hook.Priority) + 1, new Hook(pluginCore?.PluginName, hook));
            }
        }

        private static void Delete(Dictionary<string, List<Hook>> events, string fullEventName, IEvent hook)
        {
            // Matches by reference to the same event object; an unknown event name is ignored.
            lock (events)
                if (events.TryGetValue(fullEventName, out var hooks))
                    hooks.RemoveAll(x => x.Event == hook);
        }

        /// <summary>
        /// Copies the hooks under the lock and returns the copy, so hooks added or removed while
        /// these run do not affect this call.
        /// </summary>
        private List<IEvent> GetHooks(Dictionary<string, List<Hook>> events, string fullEventName, object[] args)
        {
            List<IEvent> hooks;
            lock (events)
            {
                if (!events.TryGetValue(fullEventName, out var list))
                {
                    // A missing event is only logged, so DoAction does nothing and DoFilter
                    // returns default.
                    Logger.LogWarning("No existe el evento {fullEventName}", fullEventName);
                    return new List<IEvent>();
                }
                hooks = list.Select(x => x.Event).ToList();
            }

            // El token del usuario viaja en los args (Services.DoMenuEvent); los hooks que llaman a la WebAPI lo envían
            var tokenGuid = args?.OfType<LoginToken>().FirstOrDefault()?.Guid;
            // Only the first LoginToken in args counts. When no token is passed, each hook keeps
            // whatever TokenGuid an earlier call set on it.
            if (tokenGuid != null)
            {
                foreach (var hook in hooks)
                {
                    if (hook is IFilter filter)
                        filter.TokenGuid = tokenGuid;
                    else if (hook is Plugins.Events.Action action)
                        action.TokenGuid = tokenGuid;
                }
            }

            return hooks;
        }

        #endregion

        #region Plugins

        /// <summary>
        /// Ejecuta un comando de la máquina de estados del plugin. Install recibe el archivo de manifiesto,
        /// los demás el nombre del plugin.
        /// </summary>
        public bool ProcessCommand(Command command, string name)
        {
            try
            {
                // Install is the only command that accepts a plugin that is not yet loaded; here
                // name is the manifest path.
                if (command == Command.Install)
                    return InstallPlugin(name);

                if (!_plugins.TryGetValue(name, out var loaded))
                {
                    Logger.LogError("El plugin {PluginName} no está cargado", name);
                    return false;
                }

                var plugin = loaded.Plugin;
                switch (command)
                {
                    case Command.Uninstall:
                        // Takes the extension out of its module's dependency list before
                        // uninstalling it.
                        if (plugin is IPluginExtension extension && _plugins.TryGetValue(extension.PluginModuleName, out var module))
                            module.Plugin.Remove(name);
                        plugin.Uninstall();
                        // Services are removed first; ClearPlugins then removes the hooks,
                        // disposes the plugin and unloads its assembly.
                        plugin.RemoveServices(_services);
                        ClearPlugins(name, true);
                        return !plugin.IsInstalled;
                    case Command.Activate:
                        plugin.Activate();
                        SaveConfiguration(plugin);
                        return plugin.IsActivated;
                    // Any command other than Install, Uninstall and Activate is treated as
                    // Deactivate. The plugin's hooks go, but it stays loaded, so Activate can
                    // bring it back.
                    default:
                        plugin.Deactivate();
                        ClearPlugins(name, false);
                        SaveConfiguration(plugin);
                        return !plugin.IsActivated;
                }
            }
            catch (Exception ex)
            {
                // Any failure in a command is logged and reported as false instead of being thrown
                // to the caller.
                Logger.LogError(ex, "Error procesando el comando {command} para {name}", command, name);
                return false;
            }
        }

        /// <summary>
        /// Restaura los plugins guardados, módulos antes que extensiones, instalados y activados como se guardaron
        /// </summary>
        public virtual void LoadPlugins()
        {
            // A missing file means a first run, and no plugin is restored.
            if (!File.Exists(_configurationFile))
                return;

            var configurations = JsonSerializer.Deserialize<List<Configuration>>(File.ReadAllText(_configurationFile));
            // Loaded into memory before any plugin is activated, so the saves triggered by
            // Activate update these entries instead of adding new ones.
            lock (_configurations)
                _configurations.UnionWith(configurations);

            // false sorts before true, so modules load first and each extension can find its
            // module in _plugins.
            foreach (var configuration in configurations.OrderBy(x => x.IsExtension))
            {
                try
                {
                    // Activate también marca el plugin como instalado
                    var plugin = LoadPlugin(configuration.PluginPath, configuration.PluginName);
                    // A plugin saved as deactivated is still activated first and then deactivated
                    // through ProcessCommand, which removes its hooks and saves its state again.
                    plugin.Activate();
                    if (!configuration.IsActivated)
                        ProcessCommand(Command.Deactivate, plugin.PluginName);
                }
                catch (Exception ex)
                {
                    // One failing plugin is logged and skipped, so the rest are still restored.
                    Logger.LogError(ex, "No se pudo restaurar el plugin {PluginName}", configuration.PluginName);
                }
            }
        }

        private bool InstallPlugin(string manifestFile)
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile));
            // Un PluginPath relativo se lee desde la carpeta del manifiesto
            manifest.PluginPath = Path.GetFullPath(manifest.PluginPath, Path.GetDirectoryName(Path.GetFullPath(manifestFile)));

            // Loads the plugin, installs it and generates its manifest, in that order, before any
            // configuration is saved.
            var plugin = LoadPlugin(manifest.PluginPath, manifest.PluginName);
            plugin.Install();
            plugin.GenerateManifiest();
            // The new Configuration built from the manifest is used only when no saved entry has
            // this plugin's name.
            SaveConfiguration(plugin, new Configuration(manifest));
            return plugin.IsInstalled;
        }

        private IPluginModule LoadPlugin(string pluginPath, string pluginName)
        {
            // PreferSharedTypes makes the plugin use the kernel's copies of the shared types, so
            // the cast to IPluginModule and the interface calls work across load contexts.
            var loader = PluginLoader.CreateFromAssemblyFile(pluginPath, _kernelApp.GetSharedTypesToInclude(), config => config.PreferSharedTypes = true);
            // Passing true makes GetType throw when the type is missing, instead of returning
            // null.
            var type = loader.LoadDefaultAssembly().GetType(pluginName, true);
            // The plugin type needs a constructor that takes the kernel API and the plugin path,
            // as the example modules have.
            var plugin = (IPluginModule)Activator.CreateInstance(type, _kernelApp.KernelAPI, pluginPath);

            // From here on every change the plugin reports rewrites the configuration file.
            plugin.NotifyChanged += x => SaveConfiguration(x);
            plugin.NotifyUninstalled += OnPluginUninstalled;
            plugin.ConfigureServices(_services);

            // Registered before the extension link below, so the plugin is already findable by
            // name.
            _plugins[plugin.PluginName] = new LoadedPlugin(new PluginLoaderEx(loader, plugin.PluginName, pluginPath, plugin.IsExtension), plugin);

            // El módulo guarda en sus Dependencies las extensiones que lo usan
            if (plugin is IPluginExtension extension && _plugins.TryGetValue(extension.PluginModuleName, out var module))
                module.Plugin.Add(plugin.PluginName);
            return plugin;
        }

        private void OnPluginUninstalled(IPluginModule plugin)
        {
            // Removal and file rewrite happen under the same lock, so no save can interleave
            // between them.
            lock (_configurations)
            {
                _configurations.RemoveWhere(x => x.PluginName == plugin.PluginName);
                WriteConfigurations();
            }
        }

        /// <summary>
        /// Copia el estado del plugin en su configuración guardada (newConfiguration al instalarlo) y guarda la lista
        /// </summary>
        private void SaveConfiguration(IPluginModule plugin, Configuration newConfiguration = null)
        {
            // Look-up, copy and write happen under one lock, so each write holds a consistent set.
            lock (_configurations)
            {
                var configuration = _configurations.FirstOrDefault(x => x.PluginName == plugin.PluginName);
                if (configuration == null)
                    _configurations.Add(configuration = newConfiguration);

                configuration.CopyValues(plugin);
                WriteConfigurations();
            }
        }

        private void WriteConfigurations()
        {
            // Writes the whole set each time. Both callers hold the _configurations lock, so
            // writes never overlap.
            File.WriteAllText(_configurationFile, JsonSerializer.Serialize(_configurations, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Quita los hooks del plugin (de todos si pluginName es vacío); con clearLists también lo descarga
        /// y, para todos, borra los eventos.
        /// </summary>
        protected virtual void ClearPlugins(string pluginName, bool clearLists)
        {
            // Both registries go through the same rule: an empty name with clearLists drops every
            // event, and otherwise only the matching hooks are removed and the events stay.
            foreach (var events in new[] { _actions, _filters })
            {
                lock (events)
                {
                    if (string.IsNullOrEmpty(pluginName) && clearLists)
                        events.Clear();
                    else
                        foreach (var hooks in events.Values)
                            hooks.RemoveAll(x => string.IsNullOrEmpty(pluginName) || x.PluginName == pluginName);
                }
            }

            // Without clearLists the plugins stay loaded, which is what Deactivate relies on.
            if (!clearLists)
                return;

            // Enumerating the keys of a ConcurrentDictionary while removing from it does not
            // throw.
            foreach (var name in _plugins.Keys.Where(x => string.IsNullOrEmpty(pluginName) || x == pluginName))
            {
                // The plugin is disposed before its loader, while its assembly is still loaded.
                if (_plugins.TryRemove(name, out var loaded))
                {
                    loaded.Plugin.Dispose();
                    loaded.Loader.PluginLoader.Dispose();
                }
            }
        }

        /// <summary>
        /// Libera todos los plugins; su estado guardado no cambia
        /// </summary>
        protected virtual void ReleaseResources()
        {
            // A null name selects every plugin, and the configuration file is not touched.
            ClearPlugins(null, true);
        }

        public void Dispose()
        {
            // The flag makes later Dispose calls do nothing.
            if (!_disposed)
            {
                _disposed = true;
                ReleaseResources();
            }
        }

        #endregion
    }
}
