/*
 * Builds, in code, the visual tree for one product card: a table holding a single cell with a
 * column of caption and value rows, above a two-column button bar. Each row binds its text, and
 * often its visibility, by property path to the inherited binding context through two converters.
 * Fonts, colours and converters are looked up by key, first in the owning page's resources and
 * then in the application's. The button handlers live on the owning page, so root must be assigned
 * before LoadDataTemplate runs. Each call constructs new controls, so every card gets its own.
 */
using PanCardView;
using FFImageLoading.Forms;
using ObmeDor.Models;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Xamarin.Forms;

namespace ObmeDor.Views
{	
	public partial class PDetail : ContentPage
	{
		private sealed partial class ProductCardTemplate
		{
			/// <summary>
			/// Owning page that supplies the first resource dictionary searched and the Clicked
			/// handlers. If it is left null, the first FindResource call throws
			/// NullReferenceException.
			/// </summary>
			internal PDetail root;

			/// <summary>
			/// None of the bindings set a source, so they resolve against whatever binding context
			/// the returned layout inherits.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var nameLabel = new Label
				{
					FontSize = 18,
					HorizontalTextAlignment = TextAlignment.Center,
					TextColor = Color.Black,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					FontFamily = (string)FindResource("BoldFont"),
					MaxLines = 3,
					WidthRequest = 400,
					HeightRequest = 60
				};
				// MaxLines 3 inside a fixed 400 by 60 box keeps long names from growing the
				// header.
				nameLabel.SetBinding(Label.TextProperty, "PRD_NAME");

				// The GST value label and its row both bind visibility to GSTTAX through the same
				// converter, with parameters null and "N". This lets the converter hide the value
				// alone or the whole row together with its separator.
				var gstLabel = CreateAmountLabel("GSTTAX", "N2", "{0} %");
				gstLabel.FontSize = 14;
				gstLabel.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("GSTTAX", null));
				var gstRow = CreateRow(CreateCaption("GST % "), gstLabel);
				gstRow.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("GSTTAX", "N"));
				var gstSeparator = CreateSeparator();
				gstSeparator.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("GSTTAX", "N"));

				var mrpLabel = CreateAmountLabel("MRP", "Amt", null);
				mrpLabel.FontSize = 14;
				mrpLabel.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("MRP", null));
				var mrpRow = CreateRow(CreateCaption("MRP "), mrpLabel);
				mrpRow.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("MRP", "N"));

				var discountLabel = CreateAmountLabel("DISC", "Amt", null);
				discountLabel.FontSize = 14;
				discountLabel.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("DISC", null));
				var discountRow = CreateRow(CreateCaption("Discount % "), discountLabel);
				discountRow.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("DISC", "N"));
				discountRow.BackgroundColor = Color.Gold;
				var discountSeparator = CreateSeparator();
				discountSeparator.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("DISC", "N"));

				// The net amount row and its separator take their visibility from DISC, not RATE,
				// so they appear and disappear together with the discount row.
				var netAmountRow = CreateRow(CreateCaption("Net Amount"), CreateAmountLabel("RATE", "Amt", null));
				netAmountRow.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("DISC", "N"));
				netAmountRow.BackgroundColor = Color.Yellow;
				var netAmountSeparator = CreateSeparator();
				netAmountSeparator.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("DISC", "N"));

				var details = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(25, 10, 25, 10)
				};
				details.Children.Add(nameLabel);
				details.Children.Add(CreateSeparator());
				details.Children.Add(CreateRow(CreateCaption("CODE "), CreateValueLabel("PRD_CODE")));
				details.Children.Add(CreateSeparator());
				details.Children.Add(CreateRow(CreateCaption("CATEGORY "), CreateValueLabel("CATEGORY")));
				details.Children.Add(CreateSeparator());
				details.Children.Add(CreateRow(CreateCaption("SUB CATEGORY "), CreateValueLabel("SUBCATG")));
				details.Children.Add(CreateSeparator());
				details.Children.Add(gstRow);
				details.Children.Add(gstSeparator);
				details.Children.Add(mrpRow);
				details.Children.Add(CreateSeparator());
				details.Children.Add(discountRow);
				details.Children.Add(discountSeparator);
				details.Children.Add(netAmountRow);
				details.Children.Add(netAmountSeparator);

				var cellLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Margin = new Thickness(0),
					Spacing = 0,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				cellLayout.Children.Add(details);

				// HasUnevenRows lets the single ViewCell take the height of its content instead of
				// a fixed row height.
				var table = new TableView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HasUnevenRows = true,
					Root = new TableRoot
					{
						new TableSection
						{
							new ViewCell { View = cellLayout }
						}
					}
				};

				// The -2 margin pulls the bar two units past its container on every side.
				// EndAndExpand keeps it below the table.
				var buttons = new Grid
				{
					ColumnSpacing = 2,
					Padding = new Thickness(0),
					BackgroundColor = (Color)FindResource("titleColor6"),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.EndAndExpand,
					Margin = new Thickness(-2),
					HeightRequest = 150
				};
				// The two 0.5-star columns split the width equally. For example, a width of 400
				// with spacing 2 gives each column 199.
				buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
				buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });

				var moreButton = CreateButton("More Details");
				Grid.SetColumn(moreButton, 0);
				moreButton.Clicked += root.Button_Clicked;
				buttons.Children.Add(moreButton);

				var bookButton = CreateButton("Book Now");
				Grid.SetColumn(bookButton, 1);
				bookButton.Clicked += root.Button_Clicked_2;
				bookButton.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("OUTOFSTOCK", "N1"));
				buttons.Children.Add(bookButton);

				// The Book Now and No STOCK buttons share column 1. Which one is visible is
				// decided by the converter's result for OUTOFSTOCK with "N1" versus "N". No
				// Clicked handler is attached to this button.
				var noStockButton = CreateButton("No STOCK");
				Grid.SetColumn(noStockButton, 1);
				noStockButton.SetBinding(VisualElement.IsVisibleProperty, CreateNullBinding("OUTOFSTOCK", "N"));
				buttons.Children.Add(noStockButton);

				var layout = new StackLayout
				{
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				layout.Children.Add(table);
				layout.Children.Add(buttons);
				return layout;
			}

			private object FindResource(string key)
			{
				// Page resources take precedence over application resources with the same key.
				if (root.Resources.TryGetValue(key, out var value))
					return value;
				// The indexer throws KeyNotFoundException when the key is in neither dictionary.
				// The callers' casts throw InvalidCastException if the entry has the wrong type.
				return Application.Current.Resources[key];
			}

			private Binding CreateNullBinding(string path, object parameter)
			{
				// The parameter reaches the "stringNull" converter unchanged, and null is passed
				// for the value labels.
				return new Binding(path, converter: (IValueConverter)FindResource("stringNull"), converterParameter: parameter);
			}

			private BoxView CreateSeparator()
			{
				return new BoxView
				{
					HeightRequest = 1,
					Color = (Color)FindResource("GrayColor")
				};
			}

			private StackLayout CreateRow(View caption, View value)
			{
				// The caption goes first and the value second. Value labels use EndAndExpand,
				// which pushes them to the right edge.
				var row = new StackLayout { Orientation = StackOrientation.Horizontal };
				row.Children.Add(caption);
				row.Children.Add(value);
				return row;
			}

			private Label CreateCaption(string text)
			{
				return new Label
				{
					Text = text,
					FontSize = 12,
					FontFamily = (string)FindResource("NormalFont")
				};
			}

			private Label CreateValueLabel(string path)
			{
				var label = new Label
				{
					FontSize = 14,
					TextColor = Color.Black,
					HorizontalOptions = LayoutOptions.EndAndExpand,
					FontFamily = (string)FindResource("BoldFont")
				};
				label.SetBinding(Label.TextProperty, path);
				return label;
			}

			private Label CreateAmountLabel(string path, object parameter, string stringFormat)
			{
				var label = new Label
				{
					HorizontalOptions = LayoutOptions.EndAndExpand,
					TextColor = Color.Black,
					FontFamily = (string)FindResource("BoldFont"),
					VerticalOptions = LayoutOptions.Center,
					HorizontalTextAlignment = TextAlignment.Start,
					VerticalTextAlignment = TextAlignment.Center
				};
				// The converter runs first and StringFormat is applied to its result. GST
				// therefore gets " %" appended, while MRP, DISC and RATE pass a null format and
				// show the converter's output as it is.
				label.SetBinding(Label.TextProperty, new Binding(path, converter: (IValueConverter)FindResource("Amount"), converterParameter: parameter, stringFormat: stringFormat));
				return label;
			}

			private Button CreateButton(string text)
			{
				return new Button
				{
					Text = text,
					BackgroundColor = (Color)FindResource("titleColor5"),
					TextColor = Color.White,
					FontFamily = (string)FindResource("BoldFont"),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
			}
		}
	}
}
