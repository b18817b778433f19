// Stand-in for the Xam.Plugin.DeviceInfo package, which NuGet does not serve here: only what the
// app calls. The phone stand-in sets Id from its --device setting.
namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public sealed class DeviceInfoImplementation
    {
        public string Id { get; set; }
    }
}
