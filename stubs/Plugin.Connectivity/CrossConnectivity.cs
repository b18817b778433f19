// Stand-in for the Xam.Plugin.Connectivity package, which NuGet does not serve here: only what
// the app calls. The phone stand-in sets IsConnected with its offline/online commands.
namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static bool IsSupported => true;
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public sealed class ConnectivityImplementation
    {
        public bool IsConnected { get; set; } = true;
    }
}
