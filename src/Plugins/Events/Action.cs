/*
 * Wraps a caller-supplied delegate as an action hook for a plugin module name, event name and
 * priority, so that calling DoAction runs that delegate with the event's arguments and returns
 * nothing.
 */
using System;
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
using Kernel.WebApp;

namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Action is a hook.
    /// </summary>
    public class Action : Event
    {
        internal string TokenGuid { get; set; }

        /// <summary>
        /// Protected and settable so that a subclass can point it at its own handler after the base
        /// constructor has run, as ActionWebAPIService does.
        /// </summary>
        protected virtual ActionCallback ActionCallback { get; set; }

        public Action(string pluginModuleName, string eventName, ActionCallback actionCallback, Int32 priority = 10) : base(pluginModuleName, eventName, priority)
        {
            ActionCallback = actionCallback;
        }

        public virtual void DoAction(object[] args)
        {
            // Invoking a null delegate throws NullReferenceException, so a plain Action needs a
            // non-null callback.
            ActionCallback.Invoke(args);
        }
    }
}
