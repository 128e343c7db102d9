using System.Collections.Generic;

namespace Kernel.Plugins
{
    /// <summary>
    /// Interfaces que define métodos estándares para la serialización de POCOs
    /// </summary>
    public interface IExtendableJsonModel
    {
        /// <summary>
        /// Contiene todos los datos de la serialización JSON
        /// </summary>
        Dictionary<string, object> ExtensionData { get; set; }        
    }
}
