/*
 * Keeps a mutable per-plugin record that can be built from a Manifest or refreshed from a loaded
 * plugin module, plus an equality comparer that treats two records as equal when their plugin
 * names match. The Manifest constructor reads the plugin file's last write time from disk and
 * starts the record as neither installed nor activated. CopyValues always takes name, path and the
 * installed and activated flags from the module, and takes the manifest-derived fields only when
 * the module has a manifest.
 */
using Kernel.Plugins.Events;
using System;
using System.Collections.Generic;
using System.IO;

namespace Kernel.Plugins
{
    internal class Configuration
    {
        public string PluginName { get; set; }
        public string PluginPath { get; set; }
        public bool IsExtension { get; set; }
        public string PluginModuleName { get; set; }
        public DateTime LastWriteTime { get; set; }
        public List<EventAttribute> PluginEventAttributes { get; set; } = new List<EventAttribute>();
        public List<string> Dependencies { get; set; } = new List<string>();
        public bool IsInstalled { get; set; }
        public bool IsActivated { get; set; }


        public Configuration()
        {

        }

        public Configuration(Manifest manifest)
        {
            PluginName = manifest.PluginName;
            PluginPath = manifest.PluginPath;
            IsExtension = manifest.IsExtension;
            PluginModuleName = manifest.PluginModuleName;
            // Dependencies and event attributes are assigned by reference, so this record and the
            // manifest share the same list instances.
            Dependencies = manifest.Dependencies;
            // The manifest path must not be null, because FileInfo throws on a null path.
            LastWriteTime = new FileInfo(manifest.PluginPath).LastWriteTime;
            PluginEventAttributes = manifest.EventAttributes;
            IsInstalled = false;
            IsActivated = false;
        }

        internal void CopyValues(IPluginModule plugin)
        {
            PluginName = plugin.PluginName;
            PluginPath = plugin.PluginPath;
            IsInstalled = plugin.IsInstalled;
            IsActivated = plugin.IsActivated;

            // Without a manifest the previous extension flag, module name, events and dependencies
            // are kept as they were.
            if (plugin.Manifest != null)
            {
                IsExtension = plugin.Manifest.IsExtension;
                PluginModuleName = plugin.Manifest.PluginModuleName;
                PluginEventAttributes = plugin.Manifest.EventAttributes;
                Dependencies = plugin.Manifest.Dependencies;
            }

        }

    }

    internal class ConfigurationComparer : IEqualityComparer<Configuration>
    {
        public bool Equals(Configuration x, Configuration y)
        {
            // Si son iguales las direcciones de memoria son iguales. Ambos null, tmb iguales.
            if (ReferenceEquals(x, y))
                return true;

            // Si alguno es nulo, ya pasamos el check anterior por lo cual el otro no es nulo, => es distinto
            if (x is null || y is null)
                return false;

            // Equality uses the plugin name alone, compared ordinally and case-sensitively; path
            // and flags are ignored.
            return x.PluginName == y.PluginName;
        }

        public int GetHashCode(Configuration pluginConfiguration)
        {
            // A null record, a null name and an empty name all hash to 0; this stays consistent
            // with Equals, since equal names always give equal hashes.
            if (string.IsNullOrEmpty(pluginConfiguration?.PluginName)) return 0;
            return pluginConfiguration.PluginName.GetHashCode();
        }
    }
}
