using Kernel.Plugins.Events;
using System.Diagnostics.CodeAnalysis;

namespace Kernel.API
{
    /// <summary>
    /// Entrada de menú del portal: un servicio web con el texto y la posición en que se muestra
    /// </summary>
    public class MenuInfo : WebService
    {
        public MenuInfo([DisallowNull] string pluginName, [DisallowNull] string module, [DisallowNull] string service, [DisallowNull] IEvent pluginEvent,
            [DisallowNull] string text, double position, string classInfo) : base(pluginName, module, service, pluginEvent)
        {
            Text = text;
            Position = position;
            ClassInfo = classInfo;
        }

        public string Text { get; init; }
        public double Position { get; init; }
        /// <summary>
        /// Clase del ícono del menú
        /// </summary>
        public string ClassInfo { get; init; }
    }
}
