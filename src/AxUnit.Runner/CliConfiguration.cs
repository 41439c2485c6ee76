/*
 * Banner text: product name and this assembly's major.minor.build version.
 */
namespace AxUnit.Runner
{
    static class CliConfiguration
    {
        public static string PrerollMessage => $"AxUnit Runner {typeof(CliConfiguration).Assembly.GetName().Version.ToString(3)}";
    }
}
