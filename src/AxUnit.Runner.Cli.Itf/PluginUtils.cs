/*
 * Checks a parsed parameter dictionary against expected parameter names and throws
 * InvalidOperationException on the first one that is absent, or empty when it needs a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Runner.Cli.Itf
{
    public class PluginUtils
    {
        public static void VerifyParameter(List<(string, bool)> expectedParameter,
            Dictionary<string, string> parameter)
        {
            foreach (var par in expectedParameter)
            {
                var key = parameter.Keys
                    .FirstOrDefault(k => k == par.Item1);

                if (key == null)
                {
                    throw new InvalidOperationException($"Missing required parameter '-{par.Item1}'!");
                }

                // Item2 marks a parameter that needs a value, so a null or empty string counts as
                // missing.
                if (par.Item2 && string.IsNullOrEmpty(parameter[key]))
                {
                    throw new InvalidOperationException($"Missing value for parameter '-{par.Item1}'!");
                }
            }
        }
    }
}
