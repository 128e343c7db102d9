/*
 * Base class for hook events that holds the module and event names, a priority that can change,
 * and a type fixed at construction.
 */
using System;
using System.Text.Json.Serialization;

namespace Kernel.Plugins.Events
{
    public class Event : IEvent
    {
        public String PluginModuleName { get; }
        public String EventName { get; }
        public String FullEventName => PluginModuleName + "." + EventName;
        public int Priority { get; set; }
        public EventType EventType { get; }

        public Event(string pluginModuleName, string eventName, int priority)
        {
            PluginModuleName = pluginModuleName;
            EventName = eventName;
            Priority = priority;
            // The check uses the runtime type, so a Filter<T> built through this constructor
            // reports Filter and every other subclass reports Action.
            EventType = this is IFilter ? EventType.Filter : EventType.Action;
        }
    }
}
