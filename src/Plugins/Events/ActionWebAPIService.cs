/*
 * Action hook that sends its arguments to the plugins manager's web API callback instead of
 * running a local delegate, passing its token GUID and the stored action name.
 */
using Kernel.API;
using Kernel.WebApp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Net.Mime;

namespace Kernel.Plugins.Events
{
    public class ActionWebAPIService : Action
    {
        private readonly PluginsManagerWebApp _pluginsManager;

        public string Action { get; set; }
        public bool Serialize { get; set; }

        public ActionWebAPIService(PluginsManagerWebApp pluginsManager, string pluginModuleName, string eventName, string action, bool serialize, Int32 priority = 10) : base(pluginModuleName, eventName, null, priority)
        {
            _pluginsManager = pluginsManager;
            Action = action;
            Serialize = serialize;
            // The base constructor receives null, and the callback is then pointed at the DoAction
            // override, so both ActionCallback and DoAction reach the web API.
            ActionCallback = DoAction;
        }

        public override void DoAction(object[] args)
        {
            // If there is no plugins manager, the call is skipped and nothing happens.
            _pluginsManager?.WepAPICallback<object>(TokenGuid, Action, args);
        }
    }
}
