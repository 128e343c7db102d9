using Kernel.API;
using Kernel.WebAPI;
using Kernel.WebApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Kernel.Core
{
    /// <summary>
    /// Host contract shared by the web app and web API kernels. Services reads its configuration
    /// and DI members through this interface.
    /// </summary>
    public interface IKernelApp
    {
        IConfiguration Configuration { get; }
        IServiceProvider ApplicationServices { get; }        
        IServiceCollection ServiceCollection { get; }
        Services KernelAPI { get; }        

        Type[] GetSharedTypesToInclude();

        void StartApplication(); // Eventos de inicio de la aplicación

        void EndApplication(); // Evento de fin de la aplicación

    }
}
