/*
 * Describes one API callback by tying a plugin, module and service to a plugin event, keeping only
 * the event's type, module name and event name; FullEventName joins module name and event name
 * with a dot, so "Mod" and "Ev" give "Mod.Ev".
 */
using Kernel.Plugins.Events;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Kernel.API
{
    /// <summary>
    /// Clase que define un callback de la API
    /// </summary>
    public class WebService
    {
        public WebService([DisallowNull] string pluginName, [DisallowNull] string module, [DisallowNull] string service, [DisallowNull] IEvent pluginEvent)
        {
            PluginName = pluginName;
            Module = module;
            Service = service;
            // pluginEvent is dereferenced here, so a null event throws.
            EventType = pluginEvent.EventType;
            PluginModuleName = pluginEvent.PluginModuleName;
            EventName = pluginEvent.EventName;
        }

        // Copy constructor
        public WebService(WebService webServiceInfo) => Helpers.Extensions.ObjectExtensions.CopyObjectProperties(this, webServiceInfo);

        public string PluginName { get; init; }
        public string Module { get; init; } 
        public string Service { get; init; }     
        public EventType EventType { get; init; }
        /// <summary>
        /// No init accessor, so object initializers cannot set this; the constructor assigns it.
        /// </summary>
        public string PluginModuleName { get; }
        public string EventName { get; init; }    
        /// <summary>
        /// Derived from two other properties, so it is left out of JSON.
        /// </summary>
        [JsonIgnore]
        public string FullEventName => PluginModuleName + "." + EventName;
    }
}
