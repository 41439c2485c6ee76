/*
 * Turns the types the finder returns into plugin instances and picks the one that claims a given
 * resource. Instances are created on the first EnumeratePlugins call and cached, so later calls,
 * including GetResponsiblePlugin, reuse the same objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AxUnit.Runner.Cli.Itf;
using AxUnit.Runner.Core.FileReader;
using AxUnit.Runner.Plugin;

namespace AxUnit.Runner
{
    class PluginRegistry
    {
        public PluginRegistry(Action<string> errorWriter, IPluginFinder pluginFinder)
        {
            ErrorWriter = errorWriter;
            PluginFinder = pluginFinder;
        }

        /// <summary>
        /// Takes the first plugin in discovery order whose IsResponsible accepts the resource, or
        /// null when none does; StartApp turns null into an error.
        /// </summary>
        public IPlugin GetResponsiblePlugin(IResourceProvider dir) 
            => EnumeratePlugins().FirstOrDefault(p => p.IsResponsible(dir));

        private ICollection<IPlugin> Plugins { get; set; }
        public Action<string> ErrorWriter { get; }
        private IPluginFinder PluginFinder { get; }

        /// <summary>
        /// ??= stores the collection even when it is empty, so discovery runs only once per
        /// registry.
        /// </summary>
        public IEnumerable<IPlugin> EnumeratePlugins() => Plugins ??= InstantiatePlugin();

        private ICollection<IPlugin> InstantiatePlugin()
        {
            var foundTypes = PluginFinder.GetPluginImplementations();
            var backendCollection = new Collection<IPlugin>();

            foreach (var type in foundTypes)
            {
                try
                {
                    var foundPlugin = ActivatePlugin(type);
                    backendCollection.Add(foundPlugin);
                }
                catch (Exception e)
                {
                    // A type that throws while being created, or that can't be created with a
                    // public parameterless constructor, is reported and left out.
                    ErrorWriter($"Failed to load backend '{type.FullName}. {e.Message}'");
                }
            }
            return backendCollection;
        }

        private IPlugin ActivatePlugin(Type t) => (IPlugin) Activator.CreateInstance(t);
    }
}
