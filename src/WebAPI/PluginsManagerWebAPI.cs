/*
 * Keeps the table of web services that Listener searches, each tying a module and service path
 * pair to a plugin event. Services are added one at a time, rejected when the pair is already
 * taken, and removed per plugin when plugins are cleared.
 */
using Kernel.API;
using Kernel.Core;
using Kernel.Plugins.Events;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CodeAnalysis = System.Diagnostics.CodeAnalysis;

namespace Kernel.WebAPI
{
    public class PluginsManagerWebAPI : PluginsManager
    {
        public HashSet<WebService> PluginWebServices { get; set; } = new HashSet<WebService>();
        
        public PluginsManagerWebAPI(IConfiguration configuration, IKernelWebAPI kernelWebAPI, 
            ILogger<PluginsManagerWebAPI> logger, IServiceCollection services) : 
            base(configuration, kernelWebAPI, logger, services)
        {
        }

        /// <summary>
        /// Returns without error on an incomplete registration; only the WebService overload
        /// reports duplicates.
        /// </summary>
        public void AddWebService([CodeAnalysis.DisallowNull] string pluginName, [CodeAnalysis.DisallowNull] string module,
            [CodeAnalysis.DisallowNull] string service, [CodeAnalysis.DisallowNull] IEvent pluginEvent)
        {
            if (string.IsNullOrEmpty(pluginName) || string.IsNullOrEmpty(module) || string.IsNullOrEmpty(service) || pluginEvent == null)
            {
                return;
            }

            AddWebService(new WebService(pluginName, module, service, pluginEvent));
        }

        /// <summary>
        /// Module and service are compared ignoring case, like the lookup in Listener, so
        /// Sales/Orders collides with sales/orders and throws after logging.
        /// </summary>
        public void AddWebService(WebService pluginWebService)
        {
            //Validar no exista un servicio igual para el mismo módulo.
            var oldWebAppServ = PluginWebServices.FirstOrDefault(x => string.Equals(x.Module, pluginWebService.Module, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Service, pluginWebService.Service, StringComparison.OrdinalIgnoreCase));
            if (oldWebAppServ != null)
            {
                string msgError = "Ya existe un servicio web con el nombre " + pluginWebService.Module + "/" + pluginWebService.Service;
                Logger.LogError(msgError);
                throw new Exception("Error creando WebService: " + msgError);
            }

            PluginWebServices.Add(pluginWebService);
        }

        /// <summary>
        /// The base class cleans up first. A null or empty pluginName then removes every web
        /// service, while a name removes only that plugin's services.
        /// </summary>
        protected override void ClearPlugins([CodeAnalysis.DisallowNull] string pluginName, bool clearLists)
        {
            base.ClearPlugins(pluginName, clearLists);

            lock (PluginWebServices)
            {
                if (string.IsNullOrEmpty(pluginName))
                {
                    PluginWebServices.Clear();
                    return;
                }

                PluginWebServices.RemoveWhere(x => x.PluginName == pluginName);
            }
        }
    }
}
