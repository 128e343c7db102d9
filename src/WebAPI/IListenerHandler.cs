namespace Kernel.WebAPI
{
    /// <summary>
    /// El Startup que la implementa publica los servicios web de los plugins por medio del Listener
    /// </summary>
    public interface IListenerHandler
    {
    }
}
