/*
 * Adapts McMaster's CommandLineApplication to IApplication. Each CliOption is registered as a
 * parser option, and on execution every registered option's values go to StartAppCallback, whose
 * return value becomes the exit code. Run turns parse errors and ExpectedException into a message
 * on standard error and a negative exit code. Options must be added before Run, since only
 * registered options reach the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AxUnit.Runner.Core;
using McMaster.Extensions.CommandLineUtils;

namespace AxUnit.Runner.AppAbstraction
{
    public class ConsoleApplication : IApplication
    {
        public ConsoleApplication(CommandLineApplication app)
        {
            App = app;
            App.HelpOption("-h|--help");
            // StartAppCallback is read only when the command executes, so it may be set after
            // construction. Keys join both names with "|" even when one is empty, e.g. "|output"
            // for an option with only a long name.
            App.OnExecute(() => StartAppCallback(Options.Select(o => (o.CliOption.ShortName + "|" + o.CliOption.LongName, o.Option.Values.ToList())).ToList()));
        }

        private CommandLineApplication App { get; }
        private List<(CliOption CliOption, CommandOption Option)> Options { get; } = new();

        public string Name
        {
            get => App.Name;
            set => App.Name = value;
        }

        public string Description
        {
            get => App.Description;
            set => App.Description = value;
        }

        public Func<IEnumerable<(string argName, List<string> values)>, int> StartAppCallback { get; set; }

        public void WriteToStdOut(string text) => App.Out.WriteLine(text);

        /// <summary>
        /// Wraps the text in an ANSI 24-bit foreground colour and a reset, e.g. red gives
        /// ESC[38;2;255;0;0m; redirected output gets plain text. Unlike the other overload, no
        /// newline is added.
        /// </summary>
        public void WriteToStdOut(string text, Color color) =>
            App.Out.Write(Console.IsOutputRedirected ? text : $"\u001b[38;2;{color.R};{color.G};{color.B}m{text}\u001b[0m");

        public void WriteToStdError(string text) => App.Error.WriteLine(text);

        public void AddCliOptions(IEnumerable<CliOption> options)
        {
            foreach (var cliOption in options)
            {
                // Null or empty names are left out, so an option with one name gets a template of
                // that name alone, with no separator.
                var template = string.Join("|", new[] { cliOption.ShortName, cliOption.LongName }.Where(n => !string.IsNullOrEmpty(n)));
                // Only 2 maps to NoValue; every other number, not just 1, gives SingleValue.
                var option = App.Option(template, cliOption.Description, cliOption.OptionType == 2 ? CommandOptionType.NoValue : CommandOptionType.SingleValue);
                option.ShowInHelpText = cliOption.ShowInHelpText;
                Options.Add((cliOption, option));
            }
        }

        public int Run(string[] args)
        {
            try
            {
                // Returns the callback's value; exceptions other than the two caught below
                // propagate.
                return App.Execute(args);
            }
            catch (CommandParsingException e)
            {
                WriteToStdError(e.Message);
                return (int)ErrorCodes.InvalidArgumentsProvided;
            }
            catch (ExpectedException e)
            {
                WriteToStdError(e.Message);
                return (int)e.ErrorCode;
            }
        }
    }
}
