/*
 * Discovers plugin types by scanning the folder that holds the assembly defining IPlugin for files
 * ending in CliPlugin.dll. It loads each file and collects every type whose interfaces include
 * IPlugin. A file that fails to load or reflect is reported through the error callback and
 * skipped, so one broken file doesn't stop discovery of the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AxUnit.Runner.Cli.Itf;

namespace AxUnit.Runner.Plugin
{
    public class PluginFinder : IPluginFinder
    {
        public Action<string> ErrorWriter { get; }

        public PluginFinder(Action<string> errorWriter)
        {
            ErrorWriter = errorWriter;
        }

        public IEnumerable<Type> GetPluginImplementations()
        {
            Type backendPluginType = typeof(IPlugin);
            var location = Path.GetDirectoryName(backendPluginType.Assembly.Location);
            var foundTypes = new List<Type>();

            foreach (var foundBackend in Directory.GetFiles(location, "*CliPlugin.dll"))
            {
                try
                {
                    var typesInplugin = Assembly.LoadFile(foundBackend).GetTypes();
                    // GetInterfaces also lists interfaces inherited through base types, so
                    // indirect implementations match as well.
                    var matchingTypes = typesInplugin.Where(t => t.GetInterfaces().Contains(backendPluginType));
                    foreach (var type in matchingTypes)
                    {
                        foundTypes.Add(type);
                    }
                }
                catch (Exception e)
                {
                    ErrorWriter($"Failed to load plugins '{foundBackend}. {e.Message}'");
                }
            }

            // Types are returned without being created; PluginRegistry instantiates them.
            return foundTypes;
        }
    }
}
