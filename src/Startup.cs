using Kernel.Core.Security;
using Kernel.WebAPI;
using Microsoft.Extensions.Configuration;

namespace Kernel
{
    /// <summary>
    /// Startup del back end: con ingreso de usuarios (IAuthorizeHandler) y servicios web de los plugins (IListenerHandler)
    /// </summary>
    public class Startup : StartupWebAPI<Startup>, IAuthorizeHandler, IListenerHandler
    {
        public Startup(IConfiguration configuration) : base(configuration) { }
    }
}
