/*
 * Drives a Session started offline through the start screen's retry flow, checking the
 * no-connection screen and toast, then that a retry after going online reaches the register screen
 * with a skip option.
 */
using Xunit;

namespace ObmeDor.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_new_device_sees_register_and_offline_start_retries()
        {
            using (var s = new Session(online: false))
            {
                Assert.Contains("No Internet Connection", s.Screen);
                s.Tap("Retry");
                // The phone is still offline at the first retry, so the test expects a toast
                // instead of a new screen.
                Assert.Contains("No Net Connection.", s.Phone.Toasts);
                s.Phone.Online();
                s.Tap("Retry");
                // Screen is read once, so both checks below look at the same text.
                var screen = s.Screen;
                Assert.Contains("--- Register ---", screen);
                Assert.Contains("[ Skip ]", screen);
            }
        }
    }
}
