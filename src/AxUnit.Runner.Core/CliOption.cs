using System;

namespace AxUnit.Runner.Core
{
    /// <summary>
    /// How an option's value is taken. Directory marks options whose value names a directory.
    /// </summary>
    public enum AcceptsType
    {
        Any,
        Directory
    }

    /// <summary>
    /// A command line option of the runner or of a plug-in.
    /// </summary>
    public class CliOption
    {
        /// <param name="optionType">McMaster's CommandOptionType by number: 1 SingleValue, 2 NoValue.</param>
        public CliOption(string shortName, string longName, bool required, string description, Type valueType, int optionType)
        {
            ShortName = shortName;
            LongName = longName;
            Required = required;
            Description = description;
            ValueType = valueType;
            OptionType = optionType;
        }

        public string ShortName { get; }
        public string LongName { get; }
        public bool Required { get; }
        public string Description { get; }
        public Type ValueType { get; }
        public int OptionType { get; }
        /// <summary>
        /// An option with this set to false still parses, but it is left out of the help listing.
        /// </summary>
        public bool ShowInHelpText { get; set; } = true;
        public AcceptsType AcceptanceType { get; set; }
    }
}
