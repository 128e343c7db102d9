/*
 * A plugin filter whose callback forwards the filter arguments to a kernel web API service
 * addressed as "Module/Service". For example, module "Orders" with service "Validate" calls
 * "Orders/Validate".
 */
using Kernel.API;
using System.Diagnostics.CodeAnalysis;

namespace Kernel.Plugins.Events
{
    public class FilterWebAPIService<T> : Filter<T>
    {
        private readonly Kernel.API.Services _kernelAPI;

        public string Module { get; }
        public string Service { get; }

        public FilterWebAPIService(Kernel.API.Services kernelAPI, [DisallowNull] string module, [DisallowNull] string service,
            [DisallowNull] string pluginModuleName, [DisallowNull] string eventName,
            int priority = 10, bool serializeResult = true) : base(pluginModuleName, eventName, null, priority, serializeResult)
        {
            _kernelAPI = kernelAPI;

            Module = module;
            Service = service;

            FilterCallback = new FilterCallback<T>(InvokeFilter);
        }

        public FilterWebAPIService(Kernel.API.Services kernelAPI, [DisallowNull] string module, [DisallowNull] string service,
            [DisallowNull] IEvent pluginEvent, int priority = 10,
            bool serializeResult = true) : base(pluginEvent.PluginModuleName, pluginEvent.EventName, null, priority, serializeResult)
        {
            _kernelAPI = kernelAPI;

            Module = module;
            Service = service;

            FilterCallback = new FilterCallback<T>(InvokeFilter);
        }

        public virtual T InvokeFilter(object[] args)
        {
            // Passes the filter's TokenGuid with each call.
            return _kernelAPI.WepAPICallback<T>(TokenGuid, Module + "/" + Service, args);
        }
    }
}
