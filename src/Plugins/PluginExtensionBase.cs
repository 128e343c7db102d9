/*
 * Base for plugin extensions that adds an abstract module name each subclass must supply and
 * passes construction straight to the module base.
 */
using Kernel.API;

namespace Kernel.Plugins
{
    public abstract class PluginExtensionBase<T> : PluginModuleBase<T>, IPluginExtension where T : class, IPluginExtension
    {
        public abstract string PluginModuleName { get; }

        public PluginExtensionBase(Kernel.API.Services kernelAPI, string pluginPath) : base(kernelAPI, pluginPath)
        {
        }
    }
}
