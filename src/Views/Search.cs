using Xamarin.Forms;

namespace ObmeDor.Views
{
    /// <summary>
    /// The Search tab: Product's list over the whole catalogue (ntype S), with the tab bar shown.
    /// </summary>
    public class Search : Product
    {
        public Search() : base("0`!~Search", "S")
        {
            Shell.SetTabBarIsVisible(this, true);
        }
    }
}
