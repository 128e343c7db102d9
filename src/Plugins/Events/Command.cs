namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Define el tipo de comando a ejecutar para controlar la máquina de estados del plugin
    /// </summary>
    public enum Command
    {
        /// <summary>
        /// These four commands drive the plugin state machine through Discoverable, Installed and
        /// Activated.
        /// </summary>
        Install, // Transiciona de Discoverable a Installed
        /// <summary>
        /// Leaves either Installed or Activated directly, with no Deactivate step required first.
        /// </summary>
        Uninstall, // Transiciona de Installed y Activated a Discoverable
        Activate, // Transiciona de Installed a Activated
        Deactivate // Transiciona de Activated a Installed
    }
}
