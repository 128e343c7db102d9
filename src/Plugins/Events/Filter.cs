/*
 * Filter hook that runs a caller-supplied delegate and returns its result. It unwraps MVC action
 * results and typed tasks so that the caller receives the plain value, and because it implements
 * IFilter the base class reports it as a Filter event.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Web;
using Microsoft.AspNetCore.Routing;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Kernel.API;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using System.Net.Mime;
using System.Diagnostics.CodeAnalysis;

namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Filter is a hook.
    /// </summary>
    public class Filter<T> : Event, IFilter
    {
        public bool SerializeResult { get; }

        protected virtual FilterCallback<T> FilterCallback { get; set; }

        public string TokenGuid { get; set; }

        public Filter([DisallowNull] string pluginModuleName, [DisallowNull] string eventName, FilterCallback<T> filterCallback, Int32 priority = 10, bool serializeResult = true) : base(pluginModuleName, eventName, priority)
        {
            FilterCallback = filterCallback;
            SerializeResult = serializeResult;
        }

        public virtual object DoFilter(object[] args)
        {
            var result = FilterCallback.Invoke(args);

            // An ActionResult<T> that holds a value converts to an ObjectResult, and its Value is
            // returned. Other results, such as a bare status-code result, fall through and are
            // returned unchanged.
            if (result is IConvertToActionResult convert)
            {
                var validResult = convert.Convert() as ObjectResult;
                if (validResult != null)
                {
                    return validResult.Value;
                }
            }

            var task = result as Task<T>;
            if (task != null)
            {
                // Result blocks the calling thread until the task finishes and rethrows a failure
                // wrapped in AggregateException; a task of any type other than Task<T> is returned
                // as it is.
                result = task.Result;
            }

            return result;
        }
    }
}
