namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Define el tipo de datos del delegado que se cargar para las funciones tipo action
    /// </summary>
    /// <param name="args"></param>
    public delegate void ActionCallback(object[] args);
}
