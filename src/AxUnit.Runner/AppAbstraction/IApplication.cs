/*
 * Host for the command line: the runner registers its options, receives their parsed values
 * through StartAppCallback, and writes to standard output and error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using AxUnit.Runner.Core;

namespace AxUnit.Runner.AppAbstraction
{
    public interface IApplication
    {
        string Name { get; set; }
        string Description { get; set; }

        /// <summary>Called with every option, keyed "&lt;short&gt;|&lt;long&gt;", and its values.</summary>
        Func<IEnumerable<(string argName, List<string> values)>, int> StartAppCallback { get; set; }

        void WriteToStdOut(string text);
        void WriteToStdOut(string text, Color color);
        void WriteToStdError(string text);
        void AddCliOptions(IEnumerable<CliOption> options);
        int Run(string[] args);
    }
}
