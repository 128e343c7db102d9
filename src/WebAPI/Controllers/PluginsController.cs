/*
 * Lets authenticated callers install, uninstall, activate and deactivate plugins by passing each
 * posted body to Plugins.Services and returning its result as it is.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace Kernel.WebAPI.Controllers
{
    /// <summary>
    /// Administración de plugins para usuarios autenticados
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PluginsController : ControllerBase
    {
        private readonly Plugins.Services _services;

        public PluginsController(Plugins.Services services)
        {
            _services = services;
        }

        /// <summary>
        /// Takes manifest file paths and returns report lines, which include a message for each
        /// manifest that is missing or invalid.
        /// </summary>
        [HttpPost("install")]
        public List<object> Install([FromBody] List<string> manifestFiles) => _services.Install(manifestFiles);

        [HttpPost("uninstall")]
        public List<object> Uninstall([FromBody] List<string> pluginNames) => _services.Uninstall(pluginNames);

        /// <summary>
        /// The body is a single JSON string, and the answer is the JSON literal true or false.
        /// </summary>
        [HttpPost("activate")]
        public bool Activate([FromBody] string pluginName) => _services.Activate(pluginName);

        [HttpPost("deactivate")]
        public bool Deactivate([FromBody] string pluginName) => _services.Deactivate(pluginName);
    }
}
