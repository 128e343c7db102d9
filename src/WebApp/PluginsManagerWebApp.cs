/*
 * Extends the plugin manager for the web app with a menu table, a callback into the web API over
 * HTTP, and token cleanup. Menu entries are added and removed under one lock. After each add the
 * set is rebuilt from its entries sorted by Position. ReleaseResources drops all tokens before the
 * base release runs. OnReset, OnBreak and OnRetry have the shapes of Polly circuit-breaker and
 * retry callbacks, and they only log.
 */
using Kernel.API;
using Kernel.Core;
using Kernel.Core.Security;
using Kernel.Helpers;
using Kernel.Plugins.Events;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CodeAnalysis = System.Diagnostics.CodeAnalysis;

namespace Kernel.WebApp
{
    public class PluginsManagerWebApp : PluginsManager, IHttpClientErrorPolicy
    {
        /// <summary>
        /// AddMenu replaces this set on each add, so a reference a caller kept earlier no longer
        /// sees later changes.
        /// </summary>
        public HashSet<MenuInfo> MenuInfos { get; protected set; } = new HashSet<MenuInfo>();

        private readonly HttpClientServices _kernelWebAppServices;
        private readonly TokensManager _tokensManager;
        private readonly object _menuInfosLock = new object();

        public PluginsManagerWebApp(IConfiguration configuration, IKernelWebApp kernelWebApp, ILogger<PluginsManagerWebApp> logger,
            IServiceCollection services, HttpClientServices kernelWebAppServices, TokensManager tokensManager) : 
            base(configuration, kernelWebApp, logger, services)
        {
            _kernelWebAppServices = kernelWebAppServices;
            _tokensManager = tokensManager;

            Logger.LogInformation("In PluginsManagerWebApp");
        }

        /// <summary>
        /// Returns without error when module, service, event or text is empty; pluginName is not
        /// checked, so an entry can carry a null or empty plugin name.
        /// </summary>
        public void AddMenu([CodeAnalysis.DisallowNull] string pluginName, [CodeAnalysis.DisallowNull] string module,
            [CodeAnalysis.DisallowNull] string service, [CodeAnalysis.DisallowNull] IEvent pluginEvent,
            [CodeAnalysis.DisallowNull] string text, double position, string classInfo)
        {
            if (string.IsNullOrEmpty(module) || string.IsNullOrEmpty(service) || pluginEvent == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            AddMenu(new MenuInfo(pluginName, module, service, pluginEvent, text, position, classInfo));
        }

        /// <summary>
        /// Duplicates are judged by module and service with case-sensitive equality, so
        /// Sales/Orders and sales/orders can both be added; a true duplicate is logged and throws
        /// before anything changes.
        /// </summary>
        public void AddMenu(MenuInfo menuInfo)
        {
            // The set is replaced below, so the lock is a fixed object, the same one RemoveMenu and
            // ClearPlugins take.
            lock (_menuInfosLock)
            {
                //Valido no encuentre un resultado en la colección de elementos.
                var oldWebAppServ = MenuInfos.FirstOrDefault(x => x.Module == menuInfo.Module && x.Service == menuInfo.Service);
                if (oldWebAppServ != null)
                {
                    string msgError = "Ya existe un servicio menú con la misma información " + menuInfo.Module + "/" + menuInfo.Service;
                    Logger.LogError(msgError);
                    throw new Exception("Error creando menú: " + msgError);
                }

                Logger.LogInformation("AddMenu para " + menuInfo.Module + "/" + menuInfo.Service);
                MenuInfos.Add(menuInfo);

                //Ordenar de acuerdo a su posición!!
                MenuInfos = MenuInfos.OrderBy(x => x.Position).ToHashSet();
            }
        }
        /// <summary>
        /// An entry is removed only if event name, module, service, plugin and event type all
        /// match. The full event name is rebuilt as pluginModuleName, a dot and eventName, so
        /// "Sales" and "Open" give "Sales.Open". Empty arguments make the call do nothing.
        /// </summary>
        public void RemoveMenu([CodeAnalysis.DisallowNull] string pluginName, [CodeAnalysis.DisallowNull] string module,
            [CodeAnalysis.DisallowNull] string service, EventType eventType, [CodeAnalysis.DisallowNull] string pluginModuleName, 
            [CodeAnalysis.DisallowNull] string eventName)
        {
            if (string.IsNullOrEmpty(module) || string.IsNullOrEmpty(service) ||
                string.IsNullOrEmpty(pluginModuleName) || string.IsNullOrEmpty(eventName))
            {
                return;
            }

            lock (_menuInfosLock)
                MenuInfos.RemoveWhere(x => x.FullEventName == (pluginModuleName + "." + eventName) && x.Module == module &&
                                           x.Service == service && x.PluginName == pluginName && x.EventType == eventType);
        }

        /// <summary>
        /// After the base cleanup, a null or empty pluginName clears every menu entry; otherwise
        /// only that plugin's entries are removed.
        /// </summary>
        protected override void ClearPlugins(string pluginName, bool clearLists)
        {
            base.ClearPlugins(pluginName, clearLists); 
            lock (_menuInfosLock)
            if (string.IsNullOrEmpty(pluginName))
            {
                MenuInfos.Clear();
            }
            else
            {
                MenuInfos.RemoveWhere(x => x.PluginName == pluginName);
            }
        }

        /// <summary>
        /// Passes the caller's token GUID, action and arguments straight to HttpClientServices.Get.
        /// </summary>
        public T WepAPICallback<T>(string tokenGuid, string action, object[] args)
        {
            return _kernelWebAppServices.Get<T>(tokenGuid, action, args);
        }

        /// <summary>
        /// Tokens are cleared before the base release, so they are gone even if the base step
        /// throws.
        /// </summary>
        protected override void ReleaseResources()
        {
            _tokensManager.ClearTokens();

            base.ReleaseResources();
        }
        public virtual void OnReset()
        {
            Logger.LogWarning("In OnReset");
        }

        public virtual void OnBreak(DelegateResult<HttpResponseMessage> outcome, TimeSpan breakDelay)
        {
            Logger.LogError("In OnBreak; {error}; time={breakDelay}", outcome.Exception?.Message, breakDelay);
        }

        public virtual void OnRetry(DelegateResult<HttpResponseMessage> outcome, TimeSpan retryDelay)
        {
            Logger.LogWarning("In OnRetry; {error}; time={retryDelay}", outcome.Exception?.Message, retryDelay);
        }
    }
}
