/*
 * Routes HTTP requests whose path starts with a module segment and a service segment to plugin
 * events registered in PluginsManagerWebAPI. Listener runs as middleware. It splits the path,
 * finds the matching WebService and requires an authenticated user. It then gathers query values
 * and headers into one parameter list and hands it to Dispatcher. Dispatcher runs a filter and
 * writes its JSON result, or fires an action and writes nothing. A request that is unmatched,
 * excluded or unregistered goes on to the next middleware; ListenerExtensions adds Listener to the
 * pipeline.
 */
using Kernel.API;
using Kernel.Core;
using Kernel.Helpers;
using Kernel.Plugins.Events;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using CodeAnalysis = System.Diagnostics.CodeAnalysis;

namespace Kernel.WebAPI
{
    /// <summary>
    /// Runs one plugin event through the kernel services and shapes the HTTP response for it;
    /// DoEvent is virtual so a subclass can change how events are run.
    /// </summary>
    public class Dispatcher
    {
        public Services KernelAPI { get; }

        private readonly ILogger<Dispatcher> _logger;
        public Dispatcher(Services kernelAPI, ILogger<Dispatcher> logger)
        { 
            KernelAPI = kernelAPI;
            _logger = logger;
        }

        /// <summary>
        /// A filter's result is serialized to JSON as the response body. If the filter or the
        /// serialization throws, the error is logged together with the parameters and returned as a
        /// 400 text body. An action runs without writing a body. The result is true on every path,
        /// which tells Invoke the request was handled and keeps it from reaching the next
        /// middleware.
        /// </summary>
        public virtual async Task<bool> DoEvent([CodeAnalysis.DisallowNull] HttpContext context, WebService pluginService, object[] parameters)
        {
            if (pluginService.EventType == EventType.Filter)
            {
                try
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    var result = JsonSerializer.Serialize(KernelAPI.DoFilter<object>(pluginService.FullEventName, parameters));
                    await context.Response.WriteAsync(result);
                }
                catch (Exception ex)
                {
                    string msgError = "Error procesando servicio " + pluginService.Service + " del módulo " + pluginService.Module + " " + 
                        string.Format("y evento {0} de tipo {1}. {2}", pluginService.FullEventName, pluginService.EventType, ex.Message);
                    _logger.LogError(ex, msgError);
         
                    // Parameters are logged only on failure, one per line, at information level.
                    string paramsProcessed = string.Join(Environment.NewLine, parameters.GetPlainParams());
                    _logger.LogInformation("Los parámetros procesados son: " + paramsProcessed);

                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await context.Response.WriteAsync(msgError);
                }
            }
            else //action
            {
                KernelAPI.DoAction(pluginService.FullEventName, parameters);
            }

            return true;
        }
    }

    public class Listener
    {
        private readonly RequestDelegate _next;
        private readonly PluginsManager _pluginsManager;
        private readonly ILogger<Listener> _logger;
        private readonly Dispatcher _webAPIDispatcher;

        /// <summary>
        /// Header names left out of the parameters passed to plugins; matching is by substring, see
        /// GetNameAndParameters.
        /// </summary>
        private static readonly List<string> _excludedParameters = new List<string>()
        {
            "connection",
            "accept",
            "accept-encoding",
            "host",
            "user-agent",
            "postman-token",
            "traceparent",
            "authorization"
        };

        /// <summary>
        /// Path segments this listener never handles, so such requests go straight to the next
        /// middleware; compared by exact, case-sensitive match.
        /// </summary>
        private static readonly List<string> _excludedPaths = new List<string>()
        {
            "swagger"
        };
        
        public Listener(RequestDelegate next, PluginsManager pluginsManager, ILogger<Listener> logger,Dispatcher webAPIDispatcher)
        {
            _next = next;
            _pluginsManager = pluginsManager;
            _logger = logger;
            _webAPIDispatcher = webAPIDispatcher;
        }

        /// <summary>
        /// Every branch that leaves handled false, including an unknown module/service pair, passes
        /// the request to the next middleware.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            _logger.LogInformation("Proccesing Request; path={PluginPath}; queryString={QueryString}; User.IsAuthenticated={IsAuthenticated}",
                context.Request.Path, context.Request.QueryString, context.User?.Identity?.IsAuthenticated ?? false);
            _logger.LogTrace("\tquery={query}", context.Request.Query);
            // The authorization header is filtered out of the trace so credentials do not reach
            // the logs.
            _logger.LogTrace("\theaders={Headers}", context.Request.Headers
                .Where(h => !string.Equals(h.Key, "authorization", StringComparison.OrdinalIgnoreCase)));

            bool handled = false;
            // Empty segments are dropped, so "/sales/orders/" and "sales//orders" both give module
            // "sales" and service "orders"; any further segments are ignored.
            string[] pathInfo = context.Request.Path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (pathInfo != null && pathInfo.Length >= 2) 
            {
                string module = pathInfo[0];
                string service = pathInfo[1];

                // If the injected manager is not a PluginsManagerWebAPI there is no service table,
                // and no request is handled here.
                PluginsManagerWebAPI pluginsManager = _pluginsManager as PluginsManagerWebAPI;
                if (pluginsManager != null && !_excludedPaths.Contains(module) && !_excludedPaths.Contains(service))
                {
                    // The route lookup ignores case, as registration does.
                    WebService pluginService = pluginsManager.PluginWebServices.FirstOrDefault(x => x.Module.ToLower() == module.ToLower() && x.Service.ToLower() == service.ToLower());
                    if (pluginService != null)
                    {
                        // A failed check answers 401 and marks the request handled, so it does not
                        // fall through to later middleware.
                        if (!IsAuthorized(context.User.Identity, pluginService))
                        {
                            handled = true;

                            //Usted no esta autorizado.
                            string strError = "Usuario no autorizado";
                            _logger.LogError(strError);
                            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                            await context.Response.WriteAsync(strError);
                        }
                        else
                        {
                            _logger.LogInformation("Proccesing module {module}, service {service} for {FullEventName}",
                                module, service, pluginService.FullEventName);
                            GetNameAndParameters(context, out List<object> parameters);

                            string queryString = GetQueryString(parameters);
                            _logger.LogDebug("QueryString={queryString}", queryString);

                            //Invoke Action or Filter.
                            handled = await _webAPIDispatcher.DoEvent(context, pluginService, parameters.ToArray());
                        }
                    }
                    else
                    {
                        _logger.LogWarning("No se encontró ningún filtro o acción para procesar este requerimiento");
                    }
                }
            }

            if (!handled)
                await _next(context);
        }

        /// <summary>
        /// Only authentication is checked; the service itself adds no role or user rule. identity
        /// must not be null, since it is dereferenced.
        /// </summary>
        private bool IsAuthorized(IIdentity identity, WebService pluginService)
        {
            _logger.LogDebug("Verificando usuario; IsAuthenticated={IsAuthenticated}; pluginService={pluginService}", 
                identity.IsAuthenticated, pluginService != null);
            return identity.IsAuthenticated && pluginService != null; 
        }

        /// <summary>
        /// Each parameter is boxed as a KeyValuePair of lower-cased name and StringValues, the
        /// shape that GetQueryString casts back and DoEvent passes on. Query keys win over headers
        /// of the same name: for ?id=5 with header Id: 7 the list holds only id=5. A header is
        /// dropped when its lower-cased name occurs inside any excluded name, so "host" is dropped,
        /// and so would be "encoding", being part of "accept-encoding". Always returns true.
        /// </summary>
        private bool GetNameAndParameters(HttpContext context, out List<object> parameters)
        {
            parameters = new List<object>(); 
            foreach (var param in context.Request.Query)
            {
                var paramAux = new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(param.Key.ToLower(), param.Value);
                parameters.Add(paramAux);

                _logger.LogDebug("paramQuery={Key}; value={Value}", paramAux.Key, paramAux.Value);
            }

            var headers = context.Request.Headers.Select(header => new { header, key = header.Key.ToLower() })
                .Where(c => !_excludedParameters.Where(x => x.Contains(c.key)).Any())
                .Select(c => new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(c.key, c.header.Value))
                .Distinct()
                .ToList();

            foreach (var header in headers)
            {
                //Verifico que este parametro no se encuentre ya agregado desde request query.
                if (parameters.Find(x => ((KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)x).Key == header.Key) == null)
                {
                    parameters.Add(header);

                    _logger.LogDebug("paramHeader={Key}; value={Value}", header.Key, header.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Formats the boxed pairs as "?key=value&amp;..."; for [id=5, page=2] it gives
        /// "?id=5&amp;page=2", and for an empty list an empty string. Values are not URL-encoded,
        /// and multi-valued StringValues are written comma-joined.
        /// </summary>
        private static string GetQueryString(IEnumerable<object> parameters)
        {
            string queryString = string.Empty;
            if (parameters.Any())
            {
                var listQueryParams = parameters.Where(paramAux => paramAux is KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)
                    .Select(paramAux => (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)paramAux)
                    .Select(param => string.Format("{0}={1}", param.Key, param.Value));
                queryString = queryString + "?" + string.Join("&", listQueryParams);
            }

            return queryString;
        }
    }

    public static class ListenerExtensions
    {
        /// <summary>
        /// Adds Listener to the pipeline; its constructor arguments other than next come from
        /// dependency injection, so Dispatcher and PluginsManager must be registered.
        /// </summary>
        public static IApplicationBuilder UseWebAPIListener(this IApplicationBuilder app)
        {
            return app.UseMiddleware<Listener>();
        }
    }
}
