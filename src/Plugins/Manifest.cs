/*
 * Describes a plugin: product and legal metadata, file path, whether it is an extension and its
 * module name, plus the events, web services, menus, attributes and dependency names it declares.
 * Every list property starts empty rather than null. The copy constructor fills a new instance
 * from another one through the CopyObjectProperties extension.
 */
using Kernel.Helpers.Extensions;
using Kernel.Plugins.Events;
using System;
using System.Collections.Generic;

namespace Kernel.Plugins
{
    public class Manifest
    {
        public string ProductName { get; set; }
        public string PluginName { get; set; }
        public string PluginPath { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string CompanyName { get; set; }
        public string LegalCopyright { get; set; }
        public bool IsExtension { get; set; }
        public string PluginModuleName { get; set; }
        public List<EventAttribute> EventAttributes { get; set; } = new List<EventAttribute>();
        public List<EventAttributeWebService> WebServices { get; set; } = new List<EventAttributeWebService>();
        public List<EventAttributeMenu> Menus { get; set; } = new List<EventAttributeMenu>();
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public List<string> Dependencies { get; set; } = new List<string>();

        public Manifest()
        {

        }

        public Manifest(Manifest manifest)
        {
            this.CopyObjectProperties(manifest);
        }

    }
}
