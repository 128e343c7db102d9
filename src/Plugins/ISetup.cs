namespace Kernel.Plugins
{
    /// <summary>
    /// Interface que define el acceso para el estado y manipulación de los plugins
    /// </summary>
    public interface ISetup
    {
        /// <summary>
        /// Información general del plug-in
        /// </summary>
        Manifest Manifest { get; }

        /// <summary>
        /// Método para realizar alguna función cuando se instala el plugin.
        /// Para producción se debe seguir el diagrama de estados del plugin.
        /// Por ejemplo crear la tabla donde se guardara alguna configuración del plugin.
        /// </summary>
        void Install();

        /// <summary>
        /// Método para realizar alguna función cuando se desinstala el plugin.
        /// Por ejemplo eliminar la tabla del plugin.
        /// </summary>
        void Uninstall();

        /// <summary>
        /// Método para realizar alguna función cuando se agrega el plugin.
        /// Para producción se debe seguir el diagrama de estados del plugin.
        /// Por ejemplo crear la configuración inicial del plugin.
        /// </summary>
        /// <param name="pluginName">Nombre del plugin</param>
        void Add(string pluginName);

        /// <summary>
        /// Método para realizar alguna función cuando se elimina el plugin.        
        /// </summary>
        /// <param name="pluginName">Nombre del plugin</param>
        void Remove(string pluginName);


        /// <summary>
        /// Método para realizar alguna función cuando se activa el plugin.
        /// </summary>
        void Activate();

        /// <summary>
        /// Método para realizar alguna función cuando se desactiva alguna función.
        /// </summary>
        void Deactivate();
    }
}
