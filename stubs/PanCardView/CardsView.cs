// Stand-in for the CardsView package (PanCardView), which NuGet does not serve here: only what
// the app calls. It shows the selected item's view with no animation; Swipe is the one entry
// point for the phone stand-in's touch.
using System.Collections;
using PanCardView.EventArgs;
using Xamarin.Forms;

namespace PanCardView.EventArgs
{
    public enum UserInteractionStatus { Started, Running, Ending, Completed }

    public class ItemSwipedEventArgs : System.EventArgs
    {
        public ItemSwipedEventArgs(object item) => Item = item;
        public object Item { get; }
    }

    public class ItemAppearingEventArgs : System.EventArgs
    {
        public ItemAppearingEventArgs(object item) => Item = item;
        public object Item { get; }
    }

    public class UserInteractedEventArgs : System.EventArgs
    {
        public UserInteractedEventArgs(UserInteractionStatus status) => Status = status;
        public UserInteractionStatus Status { get; }
    }
}

namespace PanCardView
{
    public delegate void CardsViewItemSwipedEventHandler(CardsView view, ItemSwipedEventArgs args);
    public delegate void CardsViewItemAppearingEventHandler(CardsView view, ItemAppearingEventArgs args);
    public delegate void CardsViewUserInteractedHandler(CardsView view, UserInteractedEventArgs args);

    public class CardsView : ContentView
    {
        // A new ItemsSource starts again at index 0; a new ItemTemplate redraws without raising.
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CardsView),
            propertyChanged: (b, o, n) => { var v = (CardsView)b; if (v.SelectedIndex == 0) v.Show(true); else v.SelectedIndex = 0; });
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CardsView),
            propertyChanged: (b, o, n) => ((CardsView)b).Show(false));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CardsView), 0,
            propertyChanged: (b, o, n) => ((CardsView)b).Show(true));

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        public event CardsViewItemSwipedEventHandler ItemSwiped;
        public event CardsViewItemAppearingEventHandler ItemAppearing;
        public event CardsViewUserInteractedHandler UserInteracted;

        /// <summary>A finger swipe; left moves to the next item. Returns whether the card moved (no wrap at the ends).</summary>
        public bool Swipe(bool left)
        {
            UserInteracted?.Invoke(this, new UserInteractedEventArgs(UserInteractionStatus.Started));
            int i = SelectedIndex + (left ? 1 : -1);
            bool moved = TryGet(i, out var item);
            if (moved)
            {
                SelectedIndex = i;
                ItemSwiped?.Invoke(this, new ItemSwipedEventArgs(item));
            }
            UserInteracted?.Invoke(this, new UserInteractedEventArgs(UserInteractionStatus.Completed));
            return moved;
        }

        bool TryGet(int index, out object item)
        {
            item = null;
            if (index < 0 || ItemsSource == null) return false;
            if (ItemsSource is IList list)
            {
                if (index >= list.Count) return false;
                item = list[index];
                return true;
            }
            foreach (var o in ItemsSource)
                if (index-- == 0) { item = o; return true; }
            return false;
        }

        void Show(bool raise)
        {
            if (!TryGet(SelectedIndex, out var item)) { Content = null; return; }
            var content = ItemTemplate?.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view != null) view.BindingContext = item;
            Content = view;
            if (raise) ItemAppearing?.Invoke(this, new ItemAppearingEventArgs(item));
        }
    }

    /// <summary>
    /// Here this is identical to CardsView. The library's CarouselView lays its cards side by side
    /// and slides between them.
    /// </summary>
    public class CarouselView : CardsView { }
}
