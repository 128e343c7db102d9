/*
 * Data classes that describe an event by full name and type. EventAttribute adds a priority,
 * EventAttributeWebService adds a module and service name, EventAttributeMenu adds menu text to
 * those, and the internal EventAttributeEx adds a plugin path to EventAttribute. Each class has a
 * parameterless constructor, so it can be created empty and filled through its settable or
 * init-only properties.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Kernel.Plugins.Events
{
    public class EventAttributeBase
    {
        public string FullEventName { get; set; }
        public EventType EventType { get; set; }

        public EventAttributeBase(string fullEventName, EventType eventType)
        {
            FullEventName = fullEventName;
            EventType = eventType;
        }

        /// <summary>
        /// Leaves FullEventName null and EventType at its default value.
        /// </summary>
        public EventAttributeBase()
        {
        }
    }

    public class EventAttribute : EventAttributeBase
    {
        public int Priority { get; set; }

        public EventAttribute()
        {
        }

        public EventAttribute(string fullEventName, EventType eventType, int priority) : base(fullEventName, eventType)
        {
            Priority = priority;
        }
    }

    public class EventAttributeWebService : EventAttributeBase
    {
        /// <summary>
        /// Init-only, so after construction these change only through an object initializer; the
        /// parameterless constructor leaves both null.
        /// </summary>
        public string? Module { get; init; }
        public string? Service { get; init; }

        public EventAttributeWebService(string module, string service, string fullEventName, EventType eventType) : base(fullEventName, eventType)
        {
            Module = module;
            Service = service;
        }

        public EventAttributeWebService()
        {
        }
    }

    public class EventAttributeMenu : EventAttributeWebService
    {
        public string? Text { get; set; }

        public EventAttributeMenu(string module, string service, string fullEventName, EventType eventType, string text) : base(module, service, fullEventName, eventType)
        {
            Text = text;
        }

        public EventAttributeMenu()
        {
        }
    }

    internal class EventAttributeEx : EventAttribute
    {
        public string? PluginPath { get; set; }

        public EventAttributeEx()
        {
        }

        public EventAttributeEx(string fullEventName, EventType eventType, int priority) : base(fullEventName, eventType, priority)
        {
        }
    }
}
