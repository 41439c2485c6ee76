// Stand-in for the maker's AX.Verifier library, whose start-up checks can't be had here.
// It checks nothing: the runner's Program.Main calls it first, as it would the real one.
namespace AX.Verifier
{
    public static class AxVerifier
    {
        public static void RunChecksOnStartup()
        {
        }
    }
}
