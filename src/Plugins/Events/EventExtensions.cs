using Kernel.API;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Kernel.Plugins.Events
{
    public static class EventExtensions
    {
        /// <summary>
        /// Create <see cref="IAction"/>
        /// </summary>
        /// <param name="pluginModule"></param>
        /// <param name="eventName"></param>
        /// <param name="actionCallback"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public static Action CreatePluginModuleAction([DisallowNull] this IPluginModule pluginModule, [DisallowNull] string eventName, ActionCallback actionCallback, int priority = 10)
        {
            return new(pluginModule.PluginName, eventName, actionCallback, priority);
        }

        /// <summary>
        /// Create <see cref="IAction"/>
        /// </summary>
        /// <param name="pluginExtension"></param>
        /// <param name="eventName"></param>
        /// <param name="actionCallback"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public static Action CreatePluginExtensionAction([DisallowNull] this IPluginExtension pluginExtension, [DisallowNull] string eventName, ActionCallback actionCallback, int priority = 10)
        {
            return new(pluginExtension.PluginModuleName, eventName, actionCallback, priority);
        }

        /// <summary>
        /// Create <see cref="IFilter{Type}"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pluginModule"></param>
        /// <param name="eventName"></param>
        /// <param name="filterCallback"></param>
        /// <param name="priority"></param>
        /// <param name="serializeResult"></param>
        /// <returns></returns>
        public static Filter<T> CreatePluginModuleFilter<T>([DisallowNull] this IPluginModule pluginModule, [DisallowNull] string eventName, FilterCallback<T> filterCallback, int priority = 10, bool serializeResult = true)
        {
            return new(pluginModule.PluginName, eventName, filterCallback, priority, serializeResult);
        }

        /// <summary>
        /// Create <see cref="IFilter{Type}"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pluginExtension"></param>
        /// <param name="eventName"></param>
        /// <param name="filterCallback"></param>
        /// <param name="priority"></param>
        /// <param name="serializeResult"></param>
        /// <returns></returns>
        public static Filter<T> CreatePluginExtensionFilter<T>([DisallowNull] this IPluginExtension pluginExtension, [DisallowNull] string eventName, FilterCallback<T> filterCallback, int priority = 10, bool serializeResult = true)
        {
            return new(pluginExtension.PluginModuleName, eventName, filterCallback, priority, serializeResult);
        }

        /// <summary>
        /// Create an WebService
        /// </summary>
        /// <param name="pluginModule">Instance of IPluginModule</param>
        /// <param name="module">API Module name</param>
        /// <param name="service">API Service name</param>
        /// <param name="eventName">Event name  in the IPluginModule PluginName</param>
        /// <param name="pluginModuleName">PluginName in lowercase to make the event name. If null, will be taken from the pluginModule.PluginName, or if it is an extension of pluginModule.PluginModuleName</param>
        /// <returns></returns>
        public static WebService CreateWebService([DisallowNull] this IPluginModule pluginModule, [DisallowNull] string module, [DisallowNull] string service, [DisallowNull] string eventName, string pluginModuleName = null)
        {
            return new WebService(
                    (pluginModule is IPluginExtension extension ? extension.PluginModuleName : pluginModule.PluginName),
                    module,
                    service,
                    pluginModule.FindFilter(eventName, pluginModuleName)
                );
        }

        /// <summary>
        /// Create an WebService
        /// </summary>
        /// <typeparam name="T" ></typeparam>
        /// <param name="pluginModule" >Instance of IPluginModule</param>
        /// <param name="module" >API Module name</param>
        /// <param name="service" >API Service name</param>
        /// <param name="eventName" >Event name  in the IPluginModule PluginName</param>
        /// <param name="pluginModuleName" >PluginName in lowercase to make the event name. If null, will be taken from the pluginModule.PluginName, or if it is an extension of pluginModule.PluginModuleName</param>
        /// <param name="priority"></param>
        /// <param name="serializeResult"></param>
        /// <returns></returns>
        public static FilterWebAPIService<T> CreateFilterWebAPIService<T>([DisallowNull] this IPluginModule pluginModule, [DisallowNull] string module, [DisallowNull] string service, [DisallowNull] string eventName, string pluginModuleName = null, int priority = 10, bool serializeResult = true)
        {
            if (pluginModuleName == null)
            {
                pluginModuleName = pluginModule is IPluginExtension extension ? extension.PluginModuleName : pluginModule.PluginName;
            }

            return new FilterWebAPIService<T>(
                    pluginModule.KernelAPI,
                    module,
                    service,
                    pluginModuleName,
                    eventName,
                    priority: priority,
                    serializeResult: serializeResult
                );
        }

        /// <summary>
        /// Create an MenuInfo
        /// </summary>
        /// <param name="pluginModule">Instance of IPluginModule</param>
        /// <param name="module">API Module name</param>
        /// <param name="service">API Service name</param>
        /// <param name="eventName">Event name  in the IPluginModule PluginName</param>
        /// <param name="text">Text to be shown at menu</param>
        /// <param name="position">Position in the existing menus</param>
        /// <param name="classInfo">Class type for the icon image</param>
        /// <returns></returns>
        public static MenuInfo CreateMenuInfo([DisallowNull] this IPluginModule pluginModule, [DisallowNull] string module, [DisallowNull] string service, [DisallowNull] string eventName, [DisallowNull] string text, double position, string classInfo)
        {
            string? pluginModuleName = (pluginModule is IPluginExtension extension ? extension.PluginModuleName : pluginModule.PluginName);
            return new MenuInfo
            (
                pluginModule.PluginName,
                module,                                /* module */
                service,                               /* Service */
                pluginModule.FindFilter(eventName, pluginModuleName),
                text,                                   /* Text */
                position,                               /* Position */
                classInfo                               /* Class type for the icon image */
            );
        }
    }
}
