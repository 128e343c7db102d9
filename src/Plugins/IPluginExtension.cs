namespace Kernel.Plugins
{
    /// <summary>
    /// Interface que define la accesibilidad a todos los métodos públicos del plugin,
    /// implementa ISetup por default.
    /// 
    /// Se utiliza para definir extensiones del plugin pricipal.
    /// </summary>
    public interface IPluginExtension : IPluginModule
    {
        /// <summary>
        /// Nombre del plugin que aportará los datos para Filters/Actions
        /// </summary>
        string PluginModuleName { get; }
    }
}
