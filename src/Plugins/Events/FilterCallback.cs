namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Define el tipo de datos del delegado que se cargar para las funciones tipo filter
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="args"></param>
    public delegate T FilterCallback<T>(object[] args);
}
