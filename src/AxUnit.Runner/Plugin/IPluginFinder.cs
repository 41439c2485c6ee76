/*
 * Contract for finding the types that implement runner plug-ins.
 */
using System;
using System.Collections.Generic;

namespace AxUnit.Runner.Plugin
{
    public interface IPluginFinder
    {
        IEnumerable<Type> GetPluginImplementations();
    }
}
