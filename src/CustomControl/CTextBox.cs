/*
 * Title is a bindable string whose change callback writes the new value into Entry.Placeholder,
 * and the getter reads the stored Title, not Placeholder.
 */
using Xamarin.Forms;

namespace ObmeDor.CustomControl
{
    /// <summary>
    /// An Entry whose Title shows as its placeholder.
    /// </summary>
    public class CTextBox : Entry
    {
        /// <summary>
        /// The callback runs only when Title's value actually changes, so a Placeholder set
        /// directly stays until Title next changes.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(CTextBox), null,
            propertyChanged: (b, o, n) => ((CTextBox)b).Placeholder = (string)n);

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
    }
}
