using Kernel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Kernel.WebAPI
{
    /// <summary>
    /// Kernel variant that exposes the MVC builder to code outside the kernel.
    /// </summary>
    public interface IKernelWebAPI: IKernelApp
    {
        /// <summary>
        /// Acceso por fuera del Kernel asp.net mvc
        /// </summary>
        IMvcBuilder MvcBuilder { get; }
    }
}
