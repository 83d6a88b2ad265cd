using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Extensions;

namespace GalteVan.Communicator.Controls.ModalWindows;

/// <summary>
/// Frame of a modal window: the content placed inside it in markup above a Save and a Cancel button,
/// which run ConfirmCommand and CancelCommand.
/// </summary>
[ContentProperty(nameof(ModalContent))]
public class ModalWindowView : Grid
{
	public static readonly BindableProperty ModalContentProperty = BindableProperty.Create(
		nameof(ModalContent),
		typeof(View),
		typeof(ModalWindowView),
		propertyChanged: (b, o, n) => ((ModalWindowView)b).OnModalContentChanged(o as View, n as View));

	public static readonly BindableProperty ConfirmCommandProperty = BindableProperty.Create(
		nameof(ConfirmCommand), typeof(ICommand), typeof(ModalWindowView));

	public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create(
		nameof(CancelCommand), typeof(ICommand), typeof(ModalWindowView));

	public ModalWindowView()
	{
		RowDefinitions = [new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto)];
		BackgroundColor = Colors.White;

		var saveButton = new Button
		{
			Text = "Save",
			Style = Application.Current?.Resources.TryGetOrDefault<Style>("SubmitButton"),
			WidthRequest = 75,
		};
		saveButton.SetBinding(Button.CommandProperty, static (ModalWindowView view) => view.ConfirmCommand, source: this);

		var cancelButton = new Button
		{
			Text = "Cancel",
			Style = Application.Current?.Resources.TryGetOrDefault<Style>("CancelButton"),
			WidthRequest = 75,
		};
		cancelButton.SetBinding(Button.CommandProperty, static (ModalWindowView view) => view.CancelCommand, source: this);

		var buttons = new HorizontalStackLayout
		{
			Spacing = 8,
			Padding = new Thickness(16, 8, 16, 16),
			HorizontalOptions = LayoutOptions.End,
			Children = { saveButton, cancelButton },
		};
		this.Add(buttons, 0, 1);
	}

	public View ModalContent
	{
		get => (View)GetValue(ModalContentProperty);
		set => SetValue(ModalContentProperty, value);
	}

	public ICommand ConfirmCommand
	{
		get => (ICommand)GetValue(ConfirmCommandProperty);
		set => SetValue(ConfirmCommandProperty, value);
	}

	public ICommand CancelCommand
	{
		get => (ICommand)GetValue(CancelCommandProperty);
		set => SetValue(CancelCommandProperty, value);
	}

	private void OnModalContentChanged(View oldView, View newView)
	{
		if (oldView is not null)
			Remove(oldView);

		if (newView is not null)
			this.Add(newView, 0, 0);
	}
}
