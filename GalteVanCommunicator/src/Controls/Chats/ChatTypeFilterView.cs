using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Row of chat type tabs above the opened chats list: the selected type is blue, a marker dot shows a type with
/// unread chats, a tap selects a type.
/// </summary>
public class ChatTypeFilterView : HorizontalStackLayout
{
	public ChatTypeFilterView(ChatTypeFilterViewModel viewModel)
	{
		Spacing = 14;
		Padding = new Thickness(9, 2, 9, 4);

		foreach (ChatTypeFilterItemViewModel item in viewModel.Items)
			Add(CreateItemView(item, viewModel.SelectCommand));
	}

	private static Grid CreateItemView(ChatTypeFilterItemViewModel item, Command<ChatTypeFilterItemViewModel> selectCommand)
	{
		var label = new Label
		{
			Text = item.Title,
			TextColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainGray"),
			Margin = new Thickness(0, 0, 8, 0),
		};
		label.Triggers.Add(new DataTrigger(typeof(Label))
		{
			Binding = new Binding(nameof(ChatTypeFilterItemViewModel.IsSelected)),
			Value = true,
			Setters = { new Setter { Property = Label.TextColorProperty, Value = Application.Current!.Resources.TryGetOrDefault<Color>("MainBlue") } }
		});

		var marker = new MarkerView { MarkerColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainBlue") };
		marker.SetBinding(IsVisibleProperty, nameof(ChatTypeFilterItemViewModel.HasNewMessages));

		var itemView = new Grid { BindingContext = item };
		itemView.Add(label);
		itemView.Add(marker);
		itemView.GestureRecognizers.Add(new TapGestureRecognizer { Command = selectCommand, CommandParameter = item });
		return itemView;
	}
}
