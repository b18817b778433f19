// Stand-in for Xamarin.Essentials 1.8.1, whose netstandard build is a reference build that throws
// for every call: only what the app calls. Each request goes to the phone stand-in as one text
// line through DeviceRequests.Sent; with no subscriber it throws FeatureNotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class DeviceRequests
    {
        public static event Action<string> Sent;

        internal static Task<bool> Send(string line)
        {
            (Sent ?? throw new FeatureNotSupportedException())(line);
            return Task.FromResult(true);
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException() { }
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// This stub always reports a 1080 by 2160 display at density 3, whereas Xamarin.Essentials
        /// reports the real screen's metrics.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo();
    }

    public struct DisplayInfo
    {
        public double Width => 1080;
        public double Height => 2160;
        public double Density => 3;
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request) => DeviceRequests.Send("Share: " + request.Text);
    }

    public static class PhoneDialer
    {
        public static void Open(string number) => DeviceRequests.Send("Dial: " + number);
    }

    public class EmailMessage
    {
        public List<string> To { get; set; } = new List<string>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message) => DeviceRequests.Send("Email to: " + string.Join(", ", message.To));
    }

    public enum BrowserLaunchMode { SystemPreferred, External }

    public enum BrowserTitleMode { Default, Show, Hide }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }
        public BrowserTitleMode TitleMode { get; set; }
        public Forms.Color PreferredToolbarColor { get; set; }
        public Forms.Color PreferredControlColor { get; set; }
    }

    public static class Browser
    {
        /// <summary>
        /// This stub ignores the options, whereas Xamarin.Essentials applies their launch mode and
        /// toolbar colors.
        /// </summary>
        public static Task<bool> OpenAsync(string uri, BrowserLaunchOptions options) => DeviceRequests.Send("Browser: " + uri);
    }

    public static class Launcher
    {
        public static Task<bool> OpenAsync(Uri uri) => DeviceRequests.Send("Open: " + uri.OriginalString);
    }
}
