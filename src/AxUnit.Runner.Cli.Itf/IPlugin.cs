/*
 * Declares what a test-runner plugin provides: a check for whether it handles a resource provider,
 * and its CLI options.
 */
using System.Collections.Generic;
using AxUnit.Runner.Core;
using AxUnit.Runner.Core.FileReader;
using AxUnit.Runner.Core.Runner;

namespace AxUnit.Runner.Cli.Itf
{
    public interface IPlugin
    {
        bool IsResponsible(IResourceProvider directory);
        /// <summary>
        /// Builds the executing engine from parsed parameter names, each paired with its list of
        /// values.
        /// </summary>
        IExecutingEngine Create(IEnumerable<(string Parameter, List<string> Value)> parameter, IResourceProvider resourceProvider);
        List<CliOption> GetPossibleCliOptions();
    }
}
