using System;
using System.Text.Json.Serialization;

namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Define el tipo de datos del event ptogramable
    /// </summary>

    [JsonConverter(typeof(EventTypeConverter))]
    public enum EventType
    {
        /// <summary>
        /// JSON form is set by EventTypeConverter, not by the default numeric enum value.
        /// </summary>
        Action,
        Filter
    }
}
