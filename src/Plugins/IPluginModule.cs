using Kernel.API;
using Kernel.Plugins.Events;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace Kernel.Plugins
{
    /// <summary>
    /// Delegado que se llama cuando el plugin es cambiado
    /// </summary>
    /// <param name="plugin"></param>
    public delegate void PluginChangedEventHandler(IPluginModule plugin);

    /// <summary>
    /// Delegado que se llama cuando el plugin es desinstalado
    /// </summary>
    /// <param name="plugin"></param>
    public delegate void PluginUninstalledEventHandler(IPluginModule plugin);

    /// <summary>
    /// Interface que define la accesibilidad a todos los métodos públicos del plugin,
    /// implementa ISetup por default.
    /// 
    /// Se utiliza en la capa del Kernel.Core para acceder a cualquier plugin.
    /// </summary>
    public interface IPluginModule: ISetup, IDisposable
    {
        /// <summary>
        /// Evento que se dispara cuando un plugin es desinstalado
        /// </summary>
        event PluginUninstalledEventHandler NotifyUninstalled;
        /// <summary>
        /// Evento que se dispara cuando un plugin es cambiado
        /// </summary>
        event PluginChangedEventHandler NotifyChanged;
        
        /// <summary>
        /// Texto identificador del plugin
        /// </summary>
        string PluginName { get; }
        /// <summary>
        /// Tipo asociado al Plugin
        /// </summary>
        Type Type { get; }
        /// <summary>
        /// Ruta física a la carpeta donde se cargó el plugin
        /// </summary>
        string PluginPath { get; }        
        /// <summary>
        /// Servicios internos del plugin
        /// </summary>
        IServiceProvider PluginServices { get; }
        /// <summary>
        /// Referencia al objeto Kernel.API.Services definido del pattern Facade
        /// para acceder a las funcionalidades del Kernel.Plugin.Core
        /// </summary>
        Kernel.API.Services KernelAPI { get; }
        /// <summary>
        /// Lista de eventos de tipo action (hook)
        /// </summary>
        List<Plugins.Events.Action> Actions { get; }
        /// <summary>
        /// Lista de eventos de tipo filter (hook)
        /// </summary>
        List<IFilter> Filters { get; }
        /// <summary>
        /// Indica si el plugin se encuentra instalado en este momento
        /// </summary>
        bool IsInstalled { get; }
        /// <summary>
        /// Indica si el plugin se encuentra activado en este momento
        /// </summary>
        bool IsActivated { get; }
        /// <summary>
        /// Indica si el plugin es una extensión de otro plugin
        /// </summary>
        bool IsExtension { get; }

        /// <summary>
        /// Sobreescribe la configuración de servicios
        /// </summary>
        /// <param name="services"></param>
        void ConfigureServices(IServiceCollection services);

        /// <summary>
        /// Borra la configuración de servicios
        /// </summary>
        /// <param name="services"></param>
        void RemoveServices(IServiceCollection services);

        /// <summary>
        /// Obtener los datos del plugin para alimentar un archivo json manifiest.json
        /// </summary>
        /// <returns></returns>
        string GenerateManifiest();

        /// <summary>
        /// Buscar un evento de tipo action
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="pluginModuleName"></param>
        /// <returns></returns>
        IEvent FindAction(string eventName, string pluginModuleName = null);

        /// <summary>
        /// Buscar un evento de tipo filter
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="pluginModuleName"></param>
        /// <returns></returns>
        IEvent FindFilter(string eventName, string pluginModuleName = null);
    }
}
