using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ObmeDor.Handset;
using ShopServer;
using Xunit;

// Xamarin.Forms keeps its state in statics: one phone, and so one test, at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeDor.Tests
{
    /// <summary>
    /// One test's world: the server stand-in on a free loopback port with a copy of its data
    /// file, and the phone started from a new App with a device (a new one unless named).
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly string DataFile = Path.Combine(Path.GetTempPath(), "shop-" + Guid.NewGuid().ToString("N") + ".json");
        public readonly ShopHost Server;
        public readonly Phone Phone;
        public readonly string DeviceId;

        public Session(string device = null, bool online = true)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "shop.json"), DataFile);
            Server = ShopHost.Start(DataFile);
            DeviceId = device ?? "dev-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Phone = Phone.Start(Server.BaseUrl, DeviceId, online: online);
        }

        public string Screen => Phone.Screen;

        /// <summary>Taps each text in turn.</summary>
        public void Tap(params string[] texts)
        {
            foreach (var text in texts) Phone.Tap(text);
        }

        public Device Device => Server.State.GetDevice(DeviceId);

        /// <summary>Points the app at a loopback port where nothing listens, so each request fails
        /// as on a lost network, until Up.</summary>
        public void Down()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            App.pUrl = $"http://{IPAddress.Loopback}:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
        }

        public void Up() => App.pUrl = Server.BaseUrl;

        public void Dispose()
        {
            Phone.Dispose();
            Server.Dispose();
            File.Delete(DataFile);
        }
    }
}
