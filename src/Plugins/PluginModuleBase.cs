/*
 * Provides the shared lifecycle for a plugin whose main type is T. The constructor takes logging
 * and configuration from the kernel API, reads an optional AppSettings.json next to the plugin
 * file, lets the derived class fill its Actions, Filters, menus and web services through
 * SetupEvents, and loads any existing manifest JSON. ConfigureServices hands the plugin's
 * descriptors to the kernel helper for the host collection and builds a separate provider for
 * plugin-private services; RemoveServices undoes the host side. Install calls InstallPlugin and
 * then Activate, which registers everything with the kernel; Uninstall deactivates, calls
 * UninstallPlugin, raises NotifyUninstalled and disposes. GenerateManifiest and the dependency
 * Add/Remove methods rewrite the manifest file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Kernel.Plugins
{
    /// <summary>
    /// Base class para implementación de plugins
    /// </summary>
    public abstract class PluginModuleBase<T> : IPluginModule, ISetup, IDisposable
        where T : class, IPluginModule
    {
        /// <summary>
        /// Stays null until ConfigureServices runs, so AddScopedService only works from inside
        /// ConfigurePluginServices.
        /// </summary>
        private IServiceCollection _pluginServices;
        /// <summary>
        /// Gathered once in the constructor, so ConfigureServices and RemoveServices both act on
        /// the same descriptor set.
        /// </summary>
        private readonly List<ServiceDescriptor> _serviceDescriptors;
        /// <summary>
        /// Guards Dispose so the cleanup runs at most once, whether it is reached from Dispose() or
        /// from the finalizer.
        /// </summary>
        private bool _disposed;

        #region Manifiesto

        /// <summary>
        /// Manifest path under the project's Properties folder; it is used for reading in
        /// GetManifest and for writing in SaveManifest.
        /// </summary>
        private string _manifestFile;

        /// <summary>
        /// Second manifest path next to the running binary. It is set only when the plugin path
        /// contains a \bin\ segment and is null otherwise.
        /// </summary>
        private string _manifestFileAux;

        #endregion Manifiesto

        #region Eventos

        /// <summary>
        /// Raised by Uninstall after UninstallPlugin has run and before the plugin disposes itself.
        /// </summary>
        public event PluginUninstalledEventHandler NotifyUninstalled;
        /// <summary>
        /// Raised by Add and Remove, but only when the dependency list actually changed and was
        /// saved.
        /// </summary>
        public event PluginChangedEventHandler NotifyChanged;

        #endregion Eventos

        #region Propiedades

        /// <summary>
        /// Nombre del plugin.
        /// Representa la propiedad FullName del tipo principal del plugin
        /// Se recomienda emplear espació de nombre reverso, ej: VendorName.Core.Modules.MyModuleName.Plugins
        /// </summary>
        public string PluginName { get; }

        /// <summary>
        /// Tipo declarado para el plugin
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// Ruta física del plugin
        /// </summary>
        public string PluginPath { get; }

        /// <summary>
        /// Servicios internos del plugin
        /// </summary>
        public IServiceProvider PluginServices { get; protected set; }

        /// <summary>
        /// API del Kernel para uso del plugin
        /// </summary>
        public Kernel.API.Services KernelAPI { get; }

        /// <summary>
        /// Indica si el plugin se encuentra instalado
        /// </summary>
        public bool IsInstalled { get; protected set; }

        /// <summary>
        /// Indica si el plugin se encuentra activado
        /// </summary>
        public bool IsActivated { get; protected set; }

        /// <summary>
        /// Indica si el plugin es una extensión
        /// </summary>
        public bool IsExtension
        { get { return this is IPluginExtension; } }

        /// <summary>
        /// Lista de acciones del plugin
        /// </summary>
        public List<Events.Action> Actions { get; set; } = new List<Events.Action>();

        /// <summary>
        /// Lista de filters que el plugin ejecuta
        /// </summary>
        public List<Events.IFilter> Filters { get; set; } = new List<Events.IFilter>();

        /// <summary>
        /// Se emplean centralmente para poder acceder a todos los Menus de los plugins.
        /// </summary>
        /// <value>
        /// The menus.
        /// </value>
        protected HashSet<Kernel.API.MenuInfo> MenuInfos { get; set; } = new HashSet<Kernel.API.MenuInfo>();

        /// <summary>
        /// Like MenuInfos, these are handed to the kernel in AddEventHandlers and listed in the
        /// generated manifest.
        /// </summary>
        protected HashSet<Kernel.API.WebService> PluginWebServices { get; set; } = new HashSet<Kernel.API.WebService>();

        /// <summary>
        /// Propiedades descriptivas del plugin
        /// </summary>
        public Manifest Manifest { get; protected set; }

        #endregion Propiedades

        #region características proporcionadas por el runtime del kernel

        /// <summary>
        /// Servicios e infraestructura proporcionados por el host
        /// </summary>
        protected IServiceProvider ApplicationServices { get; set; }

        /// <summary>
        /// Motor de registros de actividades
        /// </summary>
        protected ILogger<T> Logger { get; }

        /// <summary>
        /// La configuración global del kernel y sus plugins
        /// </summary>
        protected IConfiguration GlobalConfiguration { get; }

        /// <summary>
        /// La configuración del plugin actual
        /// </summary>
        protected IConfiguration LocalConfiguration { get; }

        #endregion características proporcionadas por el runtime del kernel

        #region Constructores

        /// <summary>
        /// base constructor
        /// </summary>
        /// <param name="kernelAPI">The kernel API.</param>
        /// <param name="pluginPath"></param>
        public PluginModuleBase(Kernel.API.Services kernelAPI, string pluginPath)
        {
            // The plugin's identity comes from T rather than from this.GetType(), so PluginName is
            // T's full name.
            this.Type = typeof(T);
            this.PluginName = this.Type.FullName;
            // When no path is given, the assembly that declares T is used. Both the
            // AppSettings.json lookup and the manifest location are derived from this path.
            this.PluginPath = pluginPath ?? this.Type.Assembly.Location;

            this.KernelAPI = kernelAPI;

            // Each kernel-derived value tolerates a null kernelAPI: configuration and services
            // stay null, and the logger falls back to NullLogger.
            this.GlobalConfiguration = KernelAPI?.Configuration;
            this.ApplicationServices = KernelAPI?.ApplicationServices; //Proporciona acceso a los servicios definidos por el núcleo.
            // When a provider exists, GetRequiredService throws if ILogger<T> is not registered;
            // the NullLogger fallback applies only when there is no provider at all.
            this.Logger = ApplicationServices?.GetRequiredService<ILogger<T>>() ?? NullLogger<T>.Instance;

            //Obtiene la configuración particular del plugin
            string AppSettingsFile = Path.Combine(Path.GetDirectoryName(this.PluginPath), "AppSettings.json");
            // LocalConfiguration stays null when the plugin folder has no AppSettings.json.
            if (File.Exists(AppSettingsFile))
            {
                // reloadOnChange keeps a watch on the file, which is why Dispose disposes this
                // configuration.
                LocalConfiguration = new ConfigurationBuilder()
                    .AddJsonFile(AppSettingsFile, optional: false, reloadOnChange: true)
                    .Build();
            }

            this._serviceDescriptors = Kernel.Core.ServicesExtensions.GetScopedServiceDescriptors<T>(typeof(IPluginModule), typeof(ISetup)).ToList();

            // Runs from the base constructor, before the body of the derived constructor, so
            // fields the derived class assigns there are not yet set when SetupEvents runs.
            this.SetupEvents();
            // Must come before GetManifest, which reads from the path this sets.
            SetupManifestFilePath(PluginPath);

            // Null when no manifest file exists yet. Add and Remove then have no Manifest to work
            // with until GenerateManifiest has run.
            Manifest = GetManifest();
            Logger.LogInformation("El plugin {PluginName} fue creado exitosamente.", PluginName);
        }
        #endregion Constructores

        /// <summary>
        /// The derived class fills Actions, Filters, MenuInfos and PluginWebServices here;
        /// AddEventHandlers and GenerateManifiest read those collections later.
        /// </summary>
        protected abstract void SetupEvents();

        public void ConfigureServices(IServiceCollection services)
        {
            Kernel.Core.ServicesExtensions.ConfigureServices(services, _serviceDescriptors);

            // A fresh private collection on each call, seeded with the global configuration and
            // the logger, so plugin services can resolve both.
            _pluginServices = new ServiceCollection();
            _pluginServices.AddScoped<IConfiguration>(x => GlobalConfiguration);
            _pluginServices.AddScoped<ILogger>(x => Logger);
            // The derived hook runs before the provider is built; registrations made after
            // BuildServiceProvider do not reach PluginServices.
            ConfigurePluginServices(_pluginServices);

            PluginServices = _pluginServices.BuildServiceProvider();
        }

        public void RemoveServices(IServiceCollection services)
        {
            Kernel.Core.ServicesExtensions.RemoveServices(services, _serviceDescriptors);
        }

        /// <summary>
        /// Generar Archivo manifiesto del plugin con información sobre hooks y menú
        /// </summary>
        public string GenerateManifiest()
        {
            try
            {
                // The manifest is rebuilt from the plugin's file version info and its current
                // event, menu and web service collections.
                Logger?.LogDebug("Generando manifiesto para el plugin {PluginName}; IsExtension={IsExtension}; manifestFile={manifestFile}", PluginName, IsExtension, _manifestFile);

                // ProductName, Comments, FileVersion, CompanyName and LegalCopyright of the plugin
                // file fill the descriptive manifest fields.
                var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(PluginPath);

                // Actions are listed before filters, and each entry keeps its event name and
                // priority.
                var attributes = this.Actions
                    .Select(x => new Events.EventAttribute(
                        x.FullEventName,
                        Events.EventType.Action,
                        x.Priority))
                    .Concat(this.Filters.Select(x => new Events.EventAttribute(
                        x.FullEventName,
                        Events.EventType.Filter,
                        x.Priority)));

                var webServices = this.PluginWebServices?.Select(x => new Events.EventAttributeWebService(x.Module, x.Service, x.FullEventName, x.EventType));
                var menus = this.MenuInfos?.Select(x => new Events.EventAttributeMenu(x.Module, x.Service, x.FullEventName, x.EventType, x.Text));

                // Dependencies are carried over from the in-memory manifest, because they are
                // edited through Add and Remove rather than derived from code.
                Manifest manifest = new Manifest
                {
                    PluginName = this.PluginName,
                    PluginPath = fileInfo.FileName,
                    ProductName = fileInfo.ProductName,
                    Description = fileInfo.Comments,
                    Version = fileInfo.FileVersion,
                    CompanyName = fileInfo.CompanyName,
                    LegalCopyright = fileInfo.LegalCopyright,
                    EventAttributes = attributes.ToList(),
                    WebServices = webServices.ToList(),
                    Menus = menus?.ToList(),
                    Attributes = new List<Attribute>(),
                    Dependencies = this.Manifest?.Dependencies ?? new List<string>()
                };

                // Extensions also record the PluginModuleName they attach to.
                if (this is IPluginExtension extension)
                {
                    manifest.IsExtension = true;
                    manifest.PluginModuleName = extension.PluginModuleName;
                }

                SaveManifest(manifest);

                if (!string.IsNullOrEmpty(this._manifestFileAux))
                {
                    Logger?.LogDebug("Copiando el archivo {sourceFileName} al archivo {destFileName}", _manifestFile, this._manifestFileAux);
                    // Overwrites the copy next to the binary, so both locations hold the same
                    // JSON.
                    File.Copy(_manifestFile, this._manifestFileAux, true);
                }

                // Load a new manifest from the new file
                var newManifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(_manifestFile));
                // Only replace the current manifest in memory once we know that everything is updated.
                Manifest = manifest;

                // On success the caller receives the primary manifest path.
                return _manifestFile;
            }
            catch (Exception exception)
            {
                // Any failure, whether reading version info, writing, copying or re-reading, is
                // only logged; the caller gets null and the in-memory Manifest stays as before.
                Logger?.LogError(exception, "Error generando manifiesto para {PluginName}.", PluginName);
            }

            return null;
        }

        /// <summary>
        /// Obtiene el manifiesto del plugin.
        /// </summary>
        public virtual Manifest GetManifest()
        {
            // A missing file yields null rather than an exception. A file that exists but holds
            // malformed JSON still throws from Deserialize.
            if (File.Exists(_manifestFile))
            {
                return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(_manifestFile));
            }
            return null;
        }

        #region Instalar, Activar, Desactivar, Desinstalar plugin

        public virtual void Install()
        {
            // Checks if the plugin is already installed
            if (!IsInstalled)
            {
                Logger.LogInformation("Instalando el plugin {PluginName}", PluginName);

                // Activate runs only when InstallPlugin returns true; on false the plugin stays
                // uninstalled and can be installed again.
                IsInstalled = InstallPlugin();

                if (IsInstalled)
                    Activate();
            }
            else
            {
                Logger.LogInformation("El plugin {PluginName} ya está instalado", PluginName);
            }
        }

        protected abstract bool InstallPlugin();

        public virtual void Uninstall()
        {
            if (IsInstalled)
            {
                // Deactivation comes first, so the plugin is inactive while UninstallPlugin runs.
                Deactivate();

                Logger.LogInformation("Desinstalando el plugin {PluginName}", PluginName);
                //Este es el lugar donde se debe llevar con efecto la desinstalación del plugin y sus características.
                UninstallPlugin();
                IsInstalled = false;

                // Subscribers see the plugin with its collections still filled; the Dispose call
                // that follows clears them.
                NotifyUninstalled?.Invoke(this);

                // dispose the plugin directly
                Dispose();
            }
            else
            {
                Logger.LogInformation("El plugin {PluginName} no está instalado", PluginName);
            }
        }

        protected abstract void UninstallPlugin();

        /// <summary>
        /// A second Activate returns early, so handlers are never registered twice through this
        /// method.
        /// </summary>
        public virtual void Activate()
        {
            // Checks if the plugin is already activated
            if (IsActivated)
            {
                Logger.LogInformation("El plugin {PluginName} ya está activo", PluginName);
                return;
            }

            Logger.LogInformation("Activando el plugin {PluginName}", PluginName);
            // Activating directly, without Install, also marks the plugin as installed.
            this.IsActivated = true;

            // only set installed to true if activation worked
            if (IsActivated)
            {
                this.IsInstalled = true;
                // Hands every action, filter, menu and web service to the kernel.
                AddEventHandlers();
            }
        }

        public virtual void Deactivate()
        {
            // Only flips the flag when the plugin is both installed and active; nothing registered
            // by AddEventHandlers is removed here.
            if (IsInstalled && IsActivated)
            {
                this.IsActivated = false;
                Logger.LogInformation("Desactivando el plugin {PluginName}", PluginName);
            }
            else
            {
                Logger.LogInformation("El plugin {PluginName} no está activo", PluginName);
            }
        }
        #endregion Instalar, Activar, Desactivar, Desinstalar plugin

        ///<inheritdoc/>
        public virtual void Add(string pluginName)
        {
            // A name that is already present is ignored: nothing is saved and no event is raised.
            // This needs Manifest and its Dependencies to be non-null.
            if (!Manifest.Dependencies.Contains(pluginName))
            {
                Manifest.Dependencies.Add(pluginName);
                SaveManifest(Manifest);
                NotifyChanged?.Invoke(this);
            }
        }

        ///<inheritdoc/>
        public virtual void Remove(string pluginName)
        {
            // An absent name is ignored in the same way. Only the first matching entry is removed.
            if (Manifest.Dependencies.Contains(pluginName))
            {
                Manifest.Dependencies.Remove(pluginName);
                SaveManifest(Manifest);
                NotifyChanged?.Invoke(this);
            }
        }

        #region Métodos protegidos

        protected virtual void AddEventHandlers()
        {
            // Only a non-extension plugin creates the kernel-side actions and filters; an
            // extension skips this step and only attaches its handlers.
            if (this is not IPluginExtension)
            {
                //Crear las acciones
                var actionNames = Actions.Select(x => x.FullEventName).Distinct();
                // Distinct names ensure each action is created once, even when several handlers
                // share an event name.
                foreach (var actionName in actionNames)
                {
                    KernelAPI.CreateAction(actionName);
                }

                //Crear los filtros
                var filterNames = Filters.Select(x => x.FullEventName).Distinct();
                foreach (var filterName in filterNames)
                {
                    KernelAPI.CreateFilter(filterName);
                }
            }

            //Cablear los eventos de acciones y filtros
            foreach (var action in Actions)
            {
                // Each handler is registered on its own, including several handlers for one event
                // name.
                KernelAPI.AddAction(this, action);
            }

            foreach (var filter in Filters)
            {
                KernelAPI.AddFilter(this, filter);
            }

            //Instalar los Menus
            foreach (var menu in MenuInfos)
            {
                KernelAPI.AddMenu(menu);
            }

            foreach (var service in PluginWebServices)
            {
                KernelAPI.AddWebService(service);
            }
        }

        /// <summary>
        /// Configura los servicios específicos del plugin
        /// </summary>
        /// <param name="services"></param>
        protected virtual void ConfigurePluginServices(IServiceCollection services)
        {
        }

        /// <summary>
        /// Registrar los servicios definidos por el kernel para uso del plugin
        /// </summary>
        protected IServiceCollection AddScopedService<TService>() where TService : class
        {
            // The service is resolved once, now, from the host provider. Every plugin scope then
            // receives that same instance. This needs ApplicationServices to be set.
            var service = ApplicationServices.GetRequiredService<TService>();
            // Must be called from ConfigurePluginServices, because _pluginServices exists only
            // during ConfigureServices.
            return _pluginServices.AddScoped<TService>(x => service);
        }

        /// <summary>
        /// Returns the first event whose EventName matches exactly, or null.
        /// </summary>
        protected Events.IEvent FindEvent(IEnumerable<Events.IEvent> events, string eventName)
        {
            return events.FirstOrDefault(x => x.EventName == eventName);
        }

        public Events.IEvent FindAction(string eventName, string pluginModuleName = null)
        {
            // Local actions are checked first; the kernel is queried only when none matches.
            Events.IEvent currentEvent = this.Actions.FirstOrDefault(x => x.EventName == eventName);
            if (currentEvent == null)
            {
                // A null or empty module name falls back to this plugin's own name.
                if (string.IsNullOrEmpty(pluginModuleName))
                {
                    pluginModuleName = this.PluginName;
                }
                // May still return null if the kernel has no matching action.
                currentEvent = KernelAPI.FindEvent(pluginModuleName, eventName, Events.EventType.Action);
            }
            return currentEvent;
        }

        /// <summary>
        /// Same lookup as FindAction, but over Filters and for the filter event type.
        /// </summary>
        public Events.IEvent FindFilter(string eventName, string pluginModuleName = null)
        {
            Events.IEvent currentEvent = this.Filters.FirstOrDefault(x => x.EventName == eventName);
            if (currentEvent == null)
            {
                if (string.IsNullOrEmpty(pluginModuleName))
                {
                    pluginModuleName = this.PluginName;
                }
                currentEvent = KernelAPI.FindEvent(pluginModuleName, eventName, Events.EventType.Filter);
            }
            return currentEvent;
        }

        /// <summary>
        /// Almacena archivo de manifiesto del plugin
        /// </summary>
        private void SaveManifest(Manifest manifest)
        {
            // Creates the Properties folder if it is missing; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(_manifestFile));

            var manifestString = JsonSerializer.Serialize(
              manifest,
              new JsonSerializerOptions()
              {
                  WriteIndented = true,
                  Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
              });

            // Writes from this instance are serialized through a lock on the manifest path string.
            lock (_manifestFile)
            {
                Logger?.LogDebug("Escribiendo archivo manifiesto para {manifestFile}", _manifestFile);
                File.WriteAllText(_manifestFile, manifestString);
                Logger?.LogDebug("Archivo manifiesto generado para {manifestFile}", _manifestFile);
            }
        }

        /// <summary>
        /// Obtiene el manifiesto con las características para identificar al plugin en runtime.
        /// </summary>
        private void SetupManifestFilePath(string pluginPath)
        {
            this._manifestFileAux = null;
            var folder = Path.GetDirectoryName(pluginPath);

            // Example: folder C:\src\MyPlugin\bin\Debug\net6.0 gives index 14. When folder is
            // null, the index is 0 and no bin handling happens.
            var index = folder?.IndexOf("\\bin\\") ?? 0;
            if (index > 0)
            {
                // The copy goes to the binary folder, here
                // C:\src\MyPlugin\bin\Debug\net6.0\Properties\<PluginName>.Manifest.json.
                this._manifestFileAux = Path.Combine(folder, "Properties", this.PluginName + ".Manifest.json");
                // The folder is cut at \bin\, leaving C:\src\MyPlugin, so the primary manifest
                // lands in the project's Properties folder.
                folder = folder.Substring(0, index);
            }

            this._manifestFile = Path.Combine(folder, "Properties", this.PluginName + ".Manifest.json");
        }

        ~PluginModuleBase()
        {
            // Finalizer path: it passes false, so LocalConfiguration is not disposed and no forced
            // collection runs.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The flag is set before any other work, so a call that re-enters Dispose does
                // nothing.
                _disposed = true;

                // Calling Deactivate only when active avoids its "not active" log line.
                if (IsActivated) { Deactivate(); }

                Logger?.LogInformation("PluginModuleBase.Dispose; acciones:{Actions}; filtros: {Filters}; menus: {Menus}; servicios Web: {WebServices}",
                    Actions.Count,
                    Filters.Count,
                    MenuInfos.Count,
                    PluginWebServices.Count);

                // Clearing the collections means a later AddEventHandlers or GenerateManifiest
                // would find no actions, filters, menus or web services.
                Actions.Clear();
                Filters.Clear();
                MenuInfos.Clear();
                PluginWebServices.Clear();

                // Free any other managed objects here.
                if (disposing)
                {
                    (LocalConfiguration as IDisposable)?.Dispose();
                    // Forces a collection, waits for pending finalizers, then collects again.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses the finalizer, since the full disposal has already run.
            GC.SuppressFinalize(this);
        }
        #endregion Métodos protegidos
    }
}
