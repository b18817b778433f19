/*
 * Builds the list cell for one book item in code: a rounded card holding a serial-number badge, a
 * cached product image and a column of labelled fields bound to the item's properties.
 * LoadDataTemplate first resolves colors, font names and converters by key through FindResource.
 * FindResource searches the elements in parentValues in order and falls back to the application
 * resources. The views are then nested frame, stack layout and label, and the card is wrapped in a
 * ViewCell. No binding here sets a source, so each one resolves against the cell's binding
 * context.
 */
using Xamarin.Forms;

namespace ObmeDor.Views
{
	public partial class BookDetail : ContentPage
	{
		private sealed partial class BookItemTemplate
		{
			internal BookDetail root;
			/// <summary>
			/// Elements searched in array order by FindResource before the application resources;
			/// when null, only the application resources are consulted.
			/// </summary>
			internal object[] parentValues;

			/// <summary>
			/// All resources are resolved up front, before any view is built, so a key whose value
			/// has another type makes its cast throw before anything is created. Each call builds a
			/// fresh view tree, so cells never share views.
			/// </summary>
			internal object LoadDataTemplate()
			{
				Color titleColor = (Color)FindResource("titleColor");
				Color titleColor3 = (Color)FindResource("titleColor3");
				string boldFont = (string)FindResource("BoldFont");
				string normalFont = (string)FindResource("NormalFont");
				IValueConverter stringNull = (IValueConverter)FindResource("stringNull");
				IValueConverter amountConverter = (IValueConverter)FindResource("Amount");
				IValueConverter colorConverter = (IValueConverter)FindResource("ColorConvert");

				// Outer card; clipping is on, so children drawn past its rounded bounds are cut
				// off.
				Frame cardFrame = new Frame
				{
					IsClippedToBounds = true,
					HasShadow = false,
					Padding = new Thickness(0.0),
					BackgroundColor = Color.Transparent,
					CornerRadius = 20f,
					OutlineColor = new OnPlatform<Color> { Android = titleColor3, iOS = titleColor3 },
					Margin = new OnPlatform<Thickness> { Android = new Thickness(10.0), iOS = new Thickness(10.0) }
				};

				StackLayout cardLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(0.0),
					Spacing = 1.0
				};

				// The negative left and top margins (-30, -25) pull the badge up and left, over
				// the card's corner, where the outer frame's clipping trims it.
				StackLayout badgeLayout = new StackLayout
				{
					Margin = new Thickness(-30.0, -25.0, 0.0, 0.0),
					HorizontalOptions = LayoutOptions.StartAndExpand
				};

				Frame badgeFrame = new Frame
				{
					IsClippedToBounds = false,
					HasShadow = false,
					Padding = new Thickness(5.0),
					BackgroundColor = titleColor,
					CornerRadius = 15f,
					OutlineColor = new OnPlatform<Color> { Android = titleColor3, iOS = titleColor3 },
					Margin = new OnPlatform<Thickness> { Android = new Thickness(10.0), iOS = new Thickness(10.0) }
				};

				Label serialLabel = new Label
				{
					FontSize = 14.0,
					TextColor = Color.White,
					Margin = new Thickness(10.0, 10.0, 5.0, 2.0),
					BackgroundColor = titleColor
				};
				FormattedString serialText = new FormattedString();
				// A fixed caption span is followed by a second span bound to SER_NO, so only the
				// number changes per item.
				serialText.Spans.Add(new Span { Text = "     Sr. No.: ", FontFamily = boldFont });
				Span serialSpan = new Span { FontFamily = boldFont };
				serialSpan.SetBinding(Span.TextProperty, new Binding("SER_NO"));
				serialText.Spans.Add(serialSpan);
				serialLabel.FormattedText = serialText;
				badgeFrame.Content = serialLabel;
				badgeLayout.Children.Add(badgeFrame);
				cardLayout.Children.Add(badgeLayout);

				StackLayout contentLayout = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Padding = new Thickness(3.0),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 1.0,
					Margin = new Thickness(0.0)
				};

				// Requests a 75 by 75 area but fills and expands, so the final size depends on the
				// horizontal row it sits in.
				FFImageLoading.Forms.CachedImage productImage = new FFImageLoading.Forms.CachedImage
				{
					WidthRequest = 75.0,
					HeightRequest = 75.0,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand
				};
				productImage.SetBinding(FFImageLoading.Forms.CachedImage.SourceProperty, new Binding("IMAGENAME"));
				productImage.SetValue(FFImageLoading.Forms.CachedImage.AspectProperty, Aspect.AspectFit);
				productImage.SetValue(FFImageLoading.Forms.CachedImage.DownsampleToViewSizeProperty, true);
				// The loading placeholder shows while the image is fetched; the error placeholder
				// on the next line replaces it if loading fails.
				productImage.SetValue(FFImageLoading.Forms.CachedImage.LoadingPlaceholderProperty, new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("loading.png"));
				productImage.SetValue(FFImageLoading.Forms.CachedImage.ErrorPlaceholderProperty, new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("noimg.png"));
				productImage.SetValue(FFImageLoading.Forms.CachedImage.BitmapOptimizationsProperty, new bool?(false));
				// Cached images are kept for 100 days before being fetched again.
				productImage.SetValue(FFImageLoading.Forms.CachedImage.CacheDurationProperty, new System.TimeSpan?(System.TimeSpan.FromDays(100.0)));
				// Visibility comes from PRDSTATUS through the stringNull converter with parameter
				// "N1", not from the image binding itself.
				productImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("PRDSTATUS", converter: stringNull, converterParameter: "N1"));
				contentLayout.Children.Add(productImage);

				StackLayout detailLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					Spacing = 0.0
				};

				Label nameLabel = new Label
				{
					Font = Font.SystemFontOfSize(14.0),
					LineBreakMode = LineBreakMode.WordWrap
				};
				FormattedString nameText = new FormattedString();
				Span nameSpan = new Span { TextColor = Color.Black, FontFamily = boldFont };
				nameSpan.SetBinding(Span.TextProperty, new Binding("PRD_NAME"));
				nameText.Spans.Add(nameSpan);
				nameLabel.FormattedText = nameText;
				detailLayout.Children.Add(nameLabel);

				Label codeLabel = new Label
				{
					Font = Font.SystemFontOfSize(14.0),
					LineBreakMode = LineBreakMode.WordWrap
				};
				FormattedString codeText = new FormattedString();
				codeText.Spans.Add(new Span { Text = "CODE : ", FontFamily = normalFont });
				Span codeSpan = new Span { TextColor = Color.Black, FontFamily = boldFont };
				codeSpan.SetBinding(Span.TextProperty, new Binding("PRD_CODE"));
				codeText.Spans.Add(codeSpan);
				codeLabel.FormattedText = codeText;
				detailLayout.Children.Add(codeLabel);

				Label quantityLabel = new Label { Font = Font.SystemFontOfSize(14.0) };
				// The same stringNull converter, with no parameter, decides from QTY whether the
				// quantity row is shown; the span below shows the raw QTY text.
				quantityLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("QTY", converter: stringNull));
				FormattedString quantityText = new FormattedString();
				quantityText.Spans.Add(new Span { Text = "QTY : ", FontFamily = normalFont });
				Span quantitySpan = new Span { TextColor = Color.Black, FontFamily = boldFont };
				quantitySpan.SetBinding(Span.TextProperty, new Binding("QTY"));
				quantityText.Spans.Add(quantitySpan);
				quantityLabel.FormattedText = quantityText;
				detailLayout.Children.Add(quantityLabel);

				Label amountLabel = new Label { Font = Font.SystemFontOfSize(14.0) };
				FormattedString amountText = new FormattedString();
				amountText.Spans.Add(new Span { Text = "Amount : ", FontFamily = normalFont });
				Span amountSpan = new Span { TextColor = titleColor, FontFamily = boldFont };
				// AMOUNT is formatted by the Amount converter with parameter "Amt" before display.
				amountSpan.SetBinding(Span.TextProperty, new Binding("AMOUNT", converter: amountConverter, converterParameter: "Amt"));
				amountText.Spans.Add(amountSpan);
				amountLabel.FormattedText = amountText;
				detailLayout.Children.Add(amountLabel);

				Label statusLabel = new Label { Font = Font.SystemFontOfSize(14.0) };
				// Status row visibility and text both bind to STATUS.
				statusLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("STATUS", converter: stringNull));
				FormattedString statusText = new FormattedString();
				statusText.Spans.Add(new Span { Text = "Status : ", FontFamily = normalFont });
				Span statusSpan = new Span { TextColor = titleColor, FontFamily = boldFont };
				statusSpan.SetBinding(Span.TextProperty, new Binding("STATUS"));
				statusText.Spans.Add(statusSpan);
				statusLabel.FormattedText = statusText;
				detailLayout.Children.Add(statusLabel);

				Label remarksLabel = new Label { Font = Font.SystemFontOfSize(14.0) };
				remarksLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("REMARKS", converter: stringNull));
				FormattedString remarksText = new FormattedString();
				remarksText.Spans.Add(new Span { Text = "Remarks : ", FontFamily = normalFont });
				Span remarksSpan = new Span { FontFamily = boldFont };
				remarksSpan.SetBinding(Span.TextProperty, new Binding("REMARKS"));
				// One span carries two bindings: its text comes from REMARKS while its color
				// follows STATUS through ColorConvert.
				remarksSpan.SetBinding(Span.TextColorProperty, new Binding("STATUS", converter: colorConverter));
				remarksText.Spans.Add(remarksSpan);
				remarksLabel.FormattedText = remarksText;
				detailLayout.Children.Add(remarksLabel);

				contentLayout.Children.Add(detailLayout);
				cardLayout.Children.Add(contentLayout);
				cardFrame.Content = cardLayout;

				// The card becomes the cell's view; the returned object is this ViewCell.
				ViewCell viewCell = new ViewCell();
				viewCell.View = cardFrame;
				return viewCell;
			}

			/// <summary>
			/// Returns the value from the first VisualElement in parentValues whose Resources
			/// dictionary holds the key; entries of other types, or with no dictionary, are
			/// skipped. For example, if parentValues held a page and a grid that both defined
			/// titleColor, the page's value would win because it comes first.
			/// </summary>
			private object FindResource(string key)
			{
				if (parentValues != null)
				{
					foreach (object parent in parentValues)
					{
						if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
						{
							return value;
						}
					}
				}
				// Fallback when no parent defines the key; this reads Application.Current, so an
				// application must be running, and a key missing here too makes the indexer throw.
				return Application.Current.Resources[key];
			}
		}
	}
}
