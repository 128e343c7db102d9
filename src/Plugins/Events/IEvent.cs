using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;

namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Common contract for hooks; FullEventName, PluginModuleName.EventName, is the key that joins
    /// handlers to events.
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// Plugin Module Name
        /// </summary>
        String PluginModuleName { get; }

        /// <summary>
        /// Event Name
        /// </summary>
        String EventName { get; }

        /// <summary>
        /// Name of the Event: PluginModuleName.EventName
        /// </summary>
        String FullEventName => PluginModuleName + "." + EventName;

        /// <summary>
        /// Priority: 10 (default)
        /// </summary>
        int Priority { get; set; }

        /// <summary>
        /// Event Type: Filter or Action
        /// </summary>
        EventType EventType { get; }
    }
}
