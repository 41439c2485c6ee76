/*
 * Entry point: runs the startup verification checks, then hands a console-backed application to
 * TestRunnerStartup and returns its exit code.
 */
using AX.Verifier;
using AxUnit.Runner.AppAbstraction;
using McMaster.Extensions.CommandLineUtils;

namespace AxUnit.Runner
{    
    public class Program
    {
        public static int Main(string[] args)
        {
            AxVerifier.RunChecksOnStartup();
            var startup = new TestRunnerStartup(new ConsoleApplication(new CommandLineApplication(PhysicalConsole.Singleton)));
            return startup.Run(args);
        }
    }
}
