/*
 * Displays one quick-reply phrase as a label. Its text is bound to the item's Text. While the
 * pointer hovers over it, its background shows the selection colour. A tap runs the item's command
 * with the phrase text, which is how a chosen phrase leaves the panel.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;

namespace GalteVan.Communicator.Controls.Chats
{
	public class FastPhrasesItemView : Microsoft.Maui.Controls.Label
	{
		public FastPhrasesItemView()
		{
			Padding = new Microsoft.Maui.Thickness(8, 7);

			object style;
			// The default Label style is looked up by type name and applied by hand. If no such
			// resource exists, the cast gives null and the label uses no style.
			Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(typeof(Microsoft.Maui.Controls.Label).FullName, out style);
			Style = style as Microsoft.Maui.Controls.Style;

			this.SetBinding(TextProperty, "Text");
			
			Microsoft.Maui.Controls.PointerGestureRecognizer pointerGestureRecognizer = new Microsoft.Maui.Controls.PointerGestureRecognizer();
			pointerGestureRecognizer.PointerEntered += OnPointerEntered;
			pointerGestureRecognizer.PointerExited += OnPointerExited;
			GestureRecognizers.Add(pointerGestureRecognizer);

			Microsoft.Maui.Controls.TapGestureRecognizer tapGestureRecognizer = new Microsoft.Maui.Controls.TapGestureRecognizer();
			tapGestureRecognizer.Tapped += OnTapped;
			GestureRecognizers.Add(tapGestureRecognizer);
		}

		private void OnPointerEntered(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
		{
			BackgroundColor = Microsoft.Maui.Controls.Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("MainSelectedArea");
		}

		private void OnPointerExited(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
		{
			// On exit the background is reset to plain white, not to the colour it had before, to
			// match the white inner border of the panel.
			BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
		}

		private void OnTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
		{
			// A tap does nothing unless the BindingContext is a FastPhrasesItemViewModel, which
			// the panel's item template sets.
			if (BindingContext is FastPhrasesItemViewModel viewModel)
			{
				viewModel.ClickPhraseCommand.Execute(viewModel.Text);
			}
		}
	}
}
