using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AxUnit.Runner.Cli")]
