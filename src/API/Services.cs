using Kernel.Core;
using Kernel.Core.Security;
using Kernel.Plugins;
using Kernel.Plugins.Events;
using Kernel.WebAPI;
using Kernel.WebApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Kernel.API
{
    /// <summary>
    /// Facade that plugins and views use to reach the plugin manager. Every hook call is forwarded
    /// unchanged; the web calls work only when the manager is of the matching web kind.
    /// </summary>
    public class Services
    {
        #region Singleton

        /// <summary>
        /// Base manager. All action and filter calls go here, whatever the concrete type.
        /// </summary>
        private readonly PluginsManager _pluginsManager;
        /// <summary>
        /// Set only when the manager is a PluginsManagerWebApp, otherwise null. AddMenu,
        /// WepAPICallback and FindMenu throw when it is null.
        /// </summary>
        private readonly PluginsManagerWebApp _pluginsManagerWebApp;
        /// <summary>
        /// Set only when the manager is a PluginsManagerWebAPI, otherwise null. AddWebService
        /// throws when it is null.
        /// </summary>
        private readonly PluginsManagerWebAPI _pluginsManagerWebAPI;
        private readonly IKernelApp _kernelApp;
        private readonly ILogger<Services> _logger;

        #endregion

        #region Propiedades

        /// <summary>        
        /// Propiedades para  poder utilizar directamente Configuration y Services en plugins y vistas
        /// </summary>
        public IConfiguration Configuration => _kernelApp.Configuration;

        /// <summary>
        /// Read from the kernel app on each access, so it always reflects the current provider.
        /// </summary>
        public IServiceProvider ApplicationServices => _kernelApp.ApplicationServices;

        public IServiceCollection ServiceCollection => _kernelApp.ServiceCollection;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor por defecto
        /// </summary>
        /// <param name="pluginsManager">Instancias de singletons que se necesitan</param>
        /// <param name="kernelApp">Instancias de singletons que se necesitan</param>
        public Services(
            PluginsManager pluginsManager,
            IKernelApp kernelApp,
            ILogger<Services> logger)
        {
            _pluginsManager = pluginsManager;
            // The "as" casts yield null instead of throwing. A plain PluginsManager builds a
            // working facade, and only the web-specific members fail later.
            _pluginsManagerWebApp = pluginsManager as PluginsManagerWebApp;
            _pluginsManagerWebAPI = pluginsManager as PluginsManagerWebAPI;
            _kernelApp = kernelApp;
            _logger = logger;
        }

        #endregion

        #region CreateAction, CreateFilter

        /// <summary>
        /// Crea una acción (informalmente se conoce como hook) en cualquier plugin para utilizar con claves públicas.
        /// Se crea siempre y cuando no exista. 
        /// </summary>
        /// <param name="fullEventName">Nombre completo de la acción</param>

        public void CreateAction(string fullEventName)
        {
            _pluginsManager.CreateAction(fullEventName);
        }

        /// <summary>
        /// Crea un filtro (informalmente se conoce como hook) en cualquier plugin para utilizar con claves públicas.
        /// Se crea siempre y cuando no exista. 
        /// </summary>
        /// <param name="fullEventName">Nombre completo del filtro</param>

        public void CreateFilter(string fullEventName)
        {
            _pluginsManager.CreateFilter(fullEventName);
        }

        #endregion

        #region RemoveAction, RemoveFilter

        /// <summary>
        /// Borrar todas las asociaciones con cualquier action
        /// de cualquier plugin previamente cargado en la app.
        /// </summary>
        /// <param name="fullEventName">Nombre del action</param>

        public void RemoveAction(string fullEventName)
        {
            _pluginsManager.RemoveAction(fullEventName);
        }

        /// <summary>
        /// Borrar todas las asociaciones con cualquier action
        /// de cualquier plugin previamente cargado en la app para el filtro pasado como parámetro
        /// </summary>
        /// <param name="fullEventName">Nombre del filtro</param>
        public void RemoveFilter(string fullEventName)
        {
            _pluginsManager.RemoveFilter(fullEventName);
        }

        #endregion

        #region AddAction, AddActions
        /// <summary>
        /// Asocia una función a un action en tiempo de ejecución.
        /// Si los action son previamente registradas el callback es ejecutado
        /// válido cuando el action se aplica sin ser filtrada.
        /// </summary>
        /// <param name="pluginModuleName">Nombre que identifica la acción
        /// Un <c>string</c> global si no hay conflictos con el nombre de la acción.</param>
        /// <param name="action">La función que se ejecuta cuando la acción se aplica</param>
        /// <param name="priority">
        /// Order menor significa que el callback se ejecuta primero.
        /// <i>default</i> 10.
        /// </param>

        public void AddAction(
            IPluginModule pluginCore,
            string pluginModuleName,
            string eventName,
            ActionCallback action, int priority = 10)
        {
            // Priority is passed on as given. Lower values run first and the default is 10, so
            // registering at 5 runs before a default callback.
            _pluginsManager.AddAction(pluginCore, pluginModuleName, eventName, action, priority);
        }

        /// <summary>
        /// Asocia una función a un action en tiempo de ejecución.
        /// Si los action son previamente registradas el callback es ejecutado
        /// válido cuando el action se aplica sin ser filtrada.
        /// </summary>
        /// <param name="pluginAction">La acción que se asocia</param>
        public void AddAction(
            IPluginModule pluginCore,
            Plugins.Events.Action pluginAction)
        {
            _pluginsManager.AddAction(pluginCore, pluginAction);
        }

        /// <summary>
        /// Asocia varias funciones de tipo action en tiempo de ejecución.
        /// </summary>
        /// <param name="actions">Lista de funciones a agregar</param>
        public void AddActions(IPluginModule pluginCore, IEnumerable<Plugins.Events.Action> actions)
        {
            _pluginsManager.AddActions(pluginCore, actions);
        }
        #endregion

        #region AddFilter, AddFilters

        /// <summary>
        /// Asocia un filtro a un valor en tiempo de ejecución.
        /// Si no existe previamente es creado automáticamente.
        /// </summary>
        /// <param name="pluginModuleName">Nombre que identifica la acción
        /// Un <c>string</c> global si no hay conflictos con el nombre de la acción.</param>
        /// <param name="filter">La función que se ejecuta cuando el filtro se aplica</param>
        /// <param name="priority">
        /// Order menor significa que el callback se ejecuta primero.
        /// <i>default</i> 10.
        /// </param>
        public void AddFilter<T>(
            IPluginModule pluginCore,
            [DisallowNull] string pluginModuleName,
            [DisallowNull] string eventName,
            FilterCallback<T> filter, int priority = 10, bool serialize = true)
        {
            // The serialize flag goes to the manager unchanged and is later exposed as
            // IFilter.SerializeResult.
            _pluginsManager.AddFilter<T>(pluginCore, pluginModuleName, eventName, filter, priority, serialize);
        }

        /// <summary>
        /// Asocia un filtro a un valor en tiempo de ejecución.
        /// Si no existe previamente es creado automáticamente.
        /// </summary>
        public void AddFilter(
            IPluginModule pluginCore,
            IFilter pluginFilter)
        {
            _pluginsManager.AddFilter(pluginCore, pluginFilter);
        }

        /// <summary>
        /// Asocia varias funciones de tipo filter en tiempo de ejecución.
        /// </summary>
        /// <param name="filters">Lista de funciones a agregar</param>
        public void AddFilters(IPluginModule pluginCore, IEnumerable<IFilter> filters)
        {
            _pluginsManager.AddFilters(pluginCore, filters);
        }

        #endregion

        #region DeleteAction, DeleteFilter
        /// <summary>
        /// Borrar asociar action/filter
        /// </summary>

        public void DeleteAction(string fullEventName, Plugins.Events.Action action)
        {
            _pluginsManager.DeleteAction(fullEventName, action);
        }

        /// <summary>
        /// Solo se borrará si se encuentra cargado en la app
        /// </summary>
        public void DeleteFilter(string fullEventName, IFilter filter)
        {
            _pluginsManager.DeleteFilter(fullEventName, filter);
        }

        #endregion

        #region DoAction, DoFilter
        /// <summary>
        /// Llama a cada función asociada con la action en forma secuencial
        /// de menor a mayor prioridad.
        /// </summary>
        /// <param name="fullEventName">Nombre que identifica la acción
        /// Un <c>string</c> global si no hay conflictos con el nombre de la acción.</param>

        public void DoAction(string fullEventName, object[] args)
        {
            _pluginsManager.DoAction(fullEventName, args);
        }

        public T DoFilter<T>(string fullEventName, object[] args)
        {
            // The result is typed as T by the manager. A filter that returns another type surfaces
            // the error there, not here.
            return _pluginsManager.DoFilter<T>(fullEventName, args);
        }

        #endregion

        #region WebAPI
        public void AddWebService(WebService pluginWebService)
        {
            // Logged before the capability check, so a failing call still leaves a log entry. A
            // null pluginWebService throws NullReferenceException here, before the capability
            // check.
            _logger.LogInformation($"AddWebService para {pluginWebService.Module}/{pluginWebService.Service}");
            if (_pluginsManagerWebAPI != null)
                _pluginsManagerWebAPI.AddWebService(pluginWebService);
            else
                throw new Exception($"Error en AddWebService:  el objeto no tiene implementada esta función");
        }
        #endregion

        #region WebApp
        /// <summary>
        /// Agrega un MenuInfo al servidor
        /// </summary>
        public void AddMenu(MenuInfo menuInfo)
        {
            if (_pluginsManagerWebApp != null)
                _pluginsManagerWebApp.AddMenu(menuInfo);
            else
                throw new Exception($"Error en AddMenu:  el objeto no tiene implementada esta función");
        }

        /// <summary>
        /// Llama a la función de retorno con los datos para obtener los datos del modelo
        /// </summary>
        public T WepAPICallback<T>(string tokenGuid, string action, object[] args)
        {
            // Structured logging template. The names in braces are bound to the arguments by
            // position, not by name.
            _logger.LogInformation("In WepAPICallback; action={action}; tokenGuid={tokenGuid}", action, tokenGuid);

            if (_pluginsManagerWebApp != null)
                return _pluginsManagerWebApp.WepAPICallback<T>(tokenGuid, action, args);
            else
                throw new Exception($"Error en WepAPICallback:  el objeto no tiene implementada esta función");
        }
        #endregion

        #region FindMenu, FindEvent, DoMenuEvent

        public MenuInfo FindMenu(string module, string service)
        {
            // Returns the first menu whose Module and Service match exactly, using case-sensitive
            // string equality. Returns null when none match.
            if (_pluginsManagerWebApp != null)
                return _pluginsManagerWebApp.MenuInfos.FirstOrDefault(x => x.Module == module && x.Service == service);
            else
                throw new Exception($"Error en FindMenu:  el objeto no tiene implementada esta función");
        }

        public IEvent FindEvent(string pluginModuleName, string eventName, EventType eventType)
        {
            return _pluginsManager.FindEvent(pluginModuleName, eventName, eventType);
        }

        /// <summary>
        /// Runs the hook linked to a menu entry and returns its result as T. Returns default(T)
        /// when no menu matches, when the event is an action, or when the type is neither action
        /// nor filter. Throws when the manager is not a web app one, because FindMenu throws.
        /// </summary>
        public T DoMenuEvent<T>(string module, string service, LoginToken loginToken)
        {
            var menuInfo = FindMenu(module, service);
            if (menuInfo != null)
            {
                var eventType = menuInfo.EventType;
                var fullEventName = menuInfo.FullEventName;
                _logger.LogInformation(
                    "Proccesing DoEvent; module {module}, service {service} for {fullName}, type {eventType}, guid {guid}",
                    module, service, fullEventName, eventType, loginToken?.Guid);
                // With no login token the hook receives null args rather than an empty array, so
                // callbacks must accept null.
                object[] args = null;
                if (loginToken != null)
                    args = new object[] { loginToken };
                switch (eventType)
                {
                    case EventType.Action:
                        // Actions produce no value. The code falls through to return default(T).
                        DoAction(fullEventName, args);
                        break;
                    case EventType.Filter:
                        return DoFilter<T>(fullEventName, args);
                }
            }

            return default;
        }

        #endregion


    }
}
