using McMaster.NETCore.Plugins;

namespace Kernel.Core
{
    /// <summary>
    /// Plugin Loader Extended
    /// </summary>
    internal record PluginLoaderEx(PluginLoader PluginLoader, string PluginName, string PluginPath, bool IsExtension);
}
