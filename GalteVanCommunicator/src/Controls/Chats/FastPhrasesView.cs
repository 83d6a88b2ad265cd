/*
 * Builds the floating quick-replies panel. A separator-coloured outer border with a shadow holds a
 * white inner border, which contains a title, a separator line and a scrollable stack of phrase
 * items. Setting ViewModel copies the model into BindingContext. That binds visibility to IsOpened
 * and points the item stack at the model's Phrases collection. SetContainerSize stores the host's
 * size and caps the panel's width and scroll height relative to it. Exceptions from construction
 * and updates are logged instead of thrown.
 */
using System;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Chats
{
	public class FastPhrasesView : Microsoft.Maui.Controls.Border
	{
		public static readonly Microsoft.Maui.Controls.BindableProperty ViewModelProperty;

		private readonly Microsoft.Maui.Controls.VerticalStackLayout m_phrasesStack;
		private readonly Microsoft.Maui.Controls.Border m_internalBorder;
		private readonly Microsoft.Maui.Controls.ScrollView m_scrollView;

		private double m_containerWidth;
		private double m_containerHeight;

		static FastPhrasesView()
		{
			// The change callback makes every new ViewModel value, set in code or by binding,
			// become the BindingContext.
			ViewModelProperty = Microsoft.Maui.Controls.BindableProperty.Create(nameof(ViewModel), typeof(FastPhrasesViewModel), typeof(FastPhrasesView), null, Microsoft.Maui.Controls.BindingMode.OneWay, propertyChanged: ViewModelChanged);
		}

		public FastPhrasesView()
		{
			try
			{
				BackgroundColor = Microsoft.Maui.Controls.Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("TablesSeparator");
				// A padding of 1 over the separator-coloured background leaves a one-pixel frame
				// around the white inner border.
				Padding = 1;
				Shadow = new Microsoft.Maui.Controls.Shadow { Opacity = 0.12f, Radius = 4, Offset = new Microsoft.Maui.Graphics.Point(0, 2) };
				StrokeThickness = 0;
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
				{
					CornerRadius = new Microsoft.Maui.CornerRadius(2)
				};
				VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End;

				m_internalBorder = new Microsoft.Maui.Controls.Border
				{
					BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
					MinimumWidthRequest = 146,
					Padding = 4,
					Shadow = null,
					StrokeThickness = 0,
					StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
					{
						CornerRadius = new Microsoft.Maui.CornerRadius(2)
					},
					VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End
				};

				Content = m_internalBorder;

				Microsoft.Maui.Controls.TapGestureRecognizer tapGestureRecognizer = new Microsoft.Maui.Controls.TapGestureRecognizer();
				tapGestureRecognizer.Tapped += OnTapped;
				GestureRecognizers.Add(tapGestureRecognizer);

				// Visibility follows IsOpened on whatever BindingContext is current, so the panel
				// stays hidden until the view model opens it.
				this.SetBinding(IsVisibleProperty, nameof(FastPhrasesViewModel.IsOpened));

				Microsoft.Maui.Controls.VerticalStackLayout verticalStackLayout = new Microsoft.Maui.Controls.VerticalStackLayout();
				m_internalBorder.Content = verticalStackLayout;

				object labelStyle;
				Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(typeof(Microsoft.Maui.Controls.Label).FullName, out labelStyle);
				Microsoft.Maui.Controls.Label titleLabel = new Microsoft.Maui.Controls.Label
				{
					Text = "Quick replies",
					FontSize = 15,
					Margin = new Microsoft.Maui.Thickness(8, 7),
					Style = labelStyle as Microsoft.Maui.Controls.Style
				};
				verticalStackLayout.Children.Add(titleLabel);

				Microsoft.Maui.Graphics.Color separatorColor = Microsoft.Maui.Controls.Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("TablesSeparator");
				Microsoft.Maui.Controls.ContentView separator = new Microsoft.Maui.Controls.ContentView
				{
					BackgroundColor = separatorColor,
					HeightRequest = 1
				};
				verticalStackLayout.Children.Add(separator);

				m_scrollView = new Microsoft.Maui.Controls.ScrollView();
				verticalStackLayout.Add(m_scrollView);

				m_phrasesStack = new Microsoft.Maui.Controls.VerticalStackLayout
				{
					HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End
				};
				m_scrollView.Content = m_phrasesStack;

				Microsoft.Maui.Controls.BindableLayout.SetItemTemplate(m_phrasesStack, new Microsoft.Maui.Controls.DataTemplate(() =>
				{
					FastPhrasesItemView itemView = new FastPhrasesItemView();
					// The OneTime binding to "." makes each item view's BindingContext the
					// FastPhrasesItemViewModel it represents. The item's Text binding and tap
					// handler read from that context.
					itemView.SetBinding(BindingContextProperty, new Microsoft.Maui.Controls.Binding(".", Microsoft.Maui.Controls.BindingMode.OneTime));
					return itemView;
				}));

				// No container size is known yet, so both sizes are 0 and no caps are applied
				// here.
				UpdateProperties();
				// A stub model gives the view an empty Phrases collection and a non-null ViewModel
				// until a real one is bound.
				ViewModel = FastPhrasesViewModel.CreateStub();
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Error creating fast phrases view");
			}
		}

		public FastPhrasesViewModel ViewModel
		{
			get => (FastPhrasesViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		private static void ViewModelChanged(Microsoft.Maui.Controls.BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is FastPhrasesView fastPhraseView)
			{
				// Assigning the context triggers OnBindingContextChanged, which attaches the
				// model's Phrases. A null value clears the context but leaves the item source as
				// it was.
				fastPhraseView.BindingContext = newValue;
			}
		}

		public void SetContainerSize(double width, double height)
		{
			try
			{
				// The sizes are kept so that UpdateProperties can reapply the caps. Nothing else
				// reads them.
				m_containerWidth = width;
				m_containerHeight = height;

				UpdateProperties();
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, $"Error setting container size ({width}, {height}) in fast phrases view");
			}
		}

		protected override void OnBindingContextChanged()
		{
			try
			{
				base.OnBindingContextChanged();

				if (BindingContext is FastPhrasesViewModel viewModel)
				{
					// Phrases is observable, so later Clear and Add calls in the view model update
					// the items without setting the source again.
					Microsoft.Maui.Controls.BindableLayout.SetItemsSource(m_phrasesStack, viewModel.Phrases);
				}
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Error processing binding context changed in fast phrases view");
			}
		}

		private void OnTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
		{
		}

		private void UpdateProperties()
		{
			try
			{
				// A size of zero or less leaves the earlier cap in place. For example, an
				// 800-high, 500-wide container caps the scroll area at 480 and the panel at 400.
				if (m_containerHeight > 0)
				{
					m_scrollView.MaximumHeightRequest = m_containerHeight * 0.6;
				}
				if (m_containerWidth > 0)
				{
					MaximumWidthRequest = m_containerWidth * 0.8;
				}
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Error updating properties in fast phrases view");
			}
		}
	}
}
