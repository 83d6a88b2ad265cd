/*
 * Builds, in code, a call panel bound to a call view model, with three rows: the avatar and
 * end-call button, four action buttons, and a number entry with its action button. Binding paths
 * under MainCallActionsViewModel supply the current view type and the mode-switch command.
 * Converters, colors and styles are looked up by key through GetResource. Triggers built by the
 * helper methods swap button colors, commands and the entry's return command as the bound view
 * type and state values change.
 */
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Calls
{
	public partial class MainCallView : Grid
	{
		/// <summary>
		/// The view type that the visibility bindings and triggers compare against; ModeCommandPath
		/// is the command that mode buttons and the panel tap send their view type to.
		/// </summary>
		private const string ViewTypePath = "MainCallActionsViewModel.MainCallViewType";
		private const string ModeCommandPath = "MainCallActionsViewModel.SwitchMainCallActionModeCommand";

		public MainCallView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Ends the call from the end-call button (brought here from MainCallView.xaml.cs, which stays
		/// out of the build: it repeats this file's constructor).
		/// </summary>
		private void OnEndCallIconClicked(object sender, EventArgs e)
		{
			// Any exception from the command is logged here rather than thrown out of the click
			// handler; if the binding context is not a MainCallViewModel, nothing happens.
			try
			{
				if (BindingContext is MainCallViewModel viewModel)
				{
					viewModel.FinishCallCommand.Execute(null);
				}
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Failed on end call icon clicked in main call view");
			}
		}

		/// <summary>
		/// Read on every access; iOS and Android get the larger sizes, margins and corner radii
		/// used below.
		/// </summary>
		private static bool IsMobilePlatform =>
			DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.Android;

		/// <summary>
		/// Row 0 holds the two avatar containers and the end-call button, row 1 the buttons grid
		/// and row 2 the number grid. Because each avatar container's visibility is bound to the
		/// view type, the transfer avatar shows only in Transfer and the normal avatar in every
		/// other view type. The buttons grid has four star columns at 0, 2, 4 and 6, separated by
		/// fixed gaps of 12 on mobile or 4 elsewhere. Each toggle caption shares its button's cell,
		/// so it is drawn over that button. The number grid shows only when AllTrueMultiConverter
		/// accepts both inputs: a view type other than None, and the TrueForDesktopConverter result
		/// for the whole context. Both number action buttons occupy row 1, column 1, and each is
		/// shown only for its own view type.
		/// </summary>
		private void InitializeComponent()
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto));
			SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible"));
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto));
			Margin = IsMobilePlatform ? new Thickness(0, 0, 0, 12) : new Thickness(0);

			var buttonStyle = new Style(typeof(Button));
			buttonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
			buttonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Colors.White });
			buttonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = GetResource("MainGreen") });
			buttonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = IsMobilePlatform ? 36d : 28d });
			buttonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = IsMobilePlatform ? 4 : 2 });
			buttonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(2, 0, 2, 0) });
			Resources.Add("MainCallView_Buttons_Button", buttonStyle);

			var tapGesture = new TapGestureRecognizer { CommandParameter = MainCallViewType.Mobile };
			tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
				new Binding(ModeCommandPath, converter: (IValueConverter)GetResource("ForMobileOnlyConverter")));
			GestureRecognizers.Add(tapGesture);

			var avatarView = new CallAvatarView
			{
				HeightRequest = IsMobilePlatform ? 44 : 38,
				Margin = IsMobilePlatform ? new Thickness(12) : new Thickness(8)
			};
			avatarView.SetBinding(BindableObject.BindingContextProperty, new Binding("CallAvatarViewModel", BindingMode.OneTime));
			avatarView.SetValue(CallAvatarView.TitleFontSizeProperty, IsMobilePlatform ? 14d : 13d);
			var avatarContainer = new ContentView();
			Grid.SetColumn(avatarContainer, 0);
			avatarContainer.SetBinding(VisualElement.IsVisibleProperty, new Binding(ViewTypePath,
				converter: (IValueConverter)GetResource("IsNotEqualValueConverter"),
				converterParameter: MainCallViewType.Transfer));
			avatarContainer.Content = avatarView;
			Children.Add(avatarContainer);

			var transferAvatarView = new CallTransferAvatarView { Margin = new Thickness(8) };
			transferAvatarView.SetBinding(BindableObject.BindingContextProperty, new Binding("CallTransferAvatarViewModel", BindingMode.OneTime));
			var transferAvatarContainer = new ContentView();
			Grid.SetColumn(transferAvatarContainer, 0);
			transferAvatarContainer.SetBinding(VisualElement.IsVisibleProperty, new Binding(ViewTypePath,
				converter: (IValueConverter)GetResource("IsEqualValueConverter"),
				converterParameter: MainCallViewType.Transfer));
			transferAvatarContainer.Content = transferAvatarView;
			Children.Add(transferAvatarContainer);

			var endCallButton = new GaltevanImageButton
			{
				HorizontalOptions = LayoutOptions.End,
				Margin = IsMobilePlatform ? new Thickness(0, 0, 12, 0) : new Thickness(0, 0, 8, 0)
			};
			Grid.SetColumn(endCallButton, 1);
			endCallButton.Clicked += OnEndCallIconClicked;
			endCallButton.SetValue(VisualElement.StyleProperty, GetResource("EndCallGaltevanImageButton"));
			Children.Add(endCallButton);

			var spacing = IsMobilePlatform ? 12d : 4d;
			var buttonsGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(new GridLength(spacing)),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(new GridLength(spacing)),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(new GridLength(spacing)),
					new ColumnDefinition(GridLength.Star)),
				Margin = IsMobilePlatform ? new Thickness(12, 0, 12, 0) : new Thickness(8, 0, 8, 8)
			};
			Grid.SetRow(buttonsGrid, 1);
			Grid.SetColumnSpan(buttonsGrid, 2);

			var recordingButton = CreateToggleButton(buttonStyle, "SwitchRecordingCommand", "IsRecording");
			Grid.SetColumn(recordingButton, 0);
			buttonsGrid.Children.Add(recordingButton);
			buttonsGrid.Children.Add(CreateToggleCaption(0, "REC", "SwitchRecordingCommand"));

			var holdButton = CreateToggleButton(buttonStyle, "SwitchHoldCommand", "IsHeld");
			Grid.SetColumn(holdButton, 2);
			buttonsGrid.Children.Add(holdButton);
			buttonsGrid.Children.Add(CreateToggleCaption(2, "Hold", "SwitchHoldCommand"));

			var conferenceButton = CreateModeButton(buttonStyle, "Conference", MainCallViewType.Conference);
			Grid.SetColumn(conferenceButton, 4);
			buttonsGrid.Children.Add(conferenceButton);

			var transferButton = CreateModeButton(buttonStyle, "Transfer", MainCallViewType.Transfer);
			Grid.SetColumn(transferButton, 6);
			buttonsGrid.Children.Add(transferButton);

			Children.Add(buttonsGrid);

			var numberGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)),
				RowDefinitions = new RowDefinitionCollection(
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)),
				Margin = new Thickness(0, 0, 0, 8)
			};
			Grid.SetRow(numberGrid, 2);
			Grid.SetColumnSpan(numberGrid, 2);

			var numberGridVisibility = new MultiBinding { Converter = (IMultiValueConverter)GetResource("AllTrueMultiConverter") };
			numberGridVisibility.Bindings.Add(new Binding(ViewTypePath,
				converter: (IValueConverter)GetResource("IsNotEqualValueConverter"),
				converterParameter: MainCallViewType.None));
			numberGridVisibility.Bindings.Add(new Binding(".", converter: (IValueConverter)GetResource("TrueForDesktopConverter")));
			numberGrid.SetBinding(VisualElement.IsVisibleProperty, numberGridVisibility);

			var participantsView = new CallParticipantsView { Margin = new Thickness(0, 0, 0, 4) };
			participantsView.SetBinding(BindableObject.BindingContextProperty, new Binding("CallParticipantsViewModel", BindingMode.OneTime));
			Grid.SetColumnSpan(participantsView, 2);
			numberGrid.Children.Add(participantsView);

			var numberEntry = new GaltevanEntry
			{
				Placeholder = "Enter a contact number",
				Margin = IsMobilePlatform ? new Thickness(12, 0, 4, 4) : new Thickness(8, 0, 8, 0)
			};
			Grid.SetRow(numberEntry, 1);
			numberEntry.SetValue(VisualElement.StyleProperty, GetResource("GaltevanEntry_Gray"));
			numberEntry.SetBinding(Entry.TextProperty, new Binding("Number"));
			numberEntry.Triggers.Add(CreateReturnCommandTrigger(MainCallViewType.Conference, "AddNumberToCallCommand"));
			numberEntry.Triggers.Add(CreateReturnCommandTrigger(MainCallViewType.Transfer, "TransferCallToNumberCommand"));
			numberGrid.Children.Add(numberEntry);

			numberGrid.Children.Add(CreateNumberActionButton("AddNumberToCallCommand", MainCallViewType.Conference, "add_participant.svg"));
			numberGrid.Children.Add(CreateNumberActionButton("TransferCallToNumberCommand", MainCallViewType.Transfer, "call_transfer.svg"));

			Children.Add(numberGrid);
		}

		/// <summary>
		/// Local resources win over application resources. A missing key returns null, so a cast
		/// converter becomes null and the binding runs without one.
		/// </summary>
		private object GetResource(string key)
		{
			if (Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			return null;
		}

		private Setter CreateBackgroundSetter(string colorKey)
		{
			return new Setter { Property = VisualElement.BackgroundColorProperty, Value = GetResource(colorKey) };
		}

		private static Setter CreateModeCommandSetter()
		{
			return new Setter { Property = Button.CommandProperty, Value = new Binding(ModeCommandPath, BindingMode.OneTime) };
		}

		private DataTrigger CreateBackgroundTrigger(string statePath, bool state, string colorKey)
		{
			var trigger = new DataTrigger(typeof(Button)) { Binding = new Binding(statePath), Value = state };
			trigger.Setters.Add(CreateBackgroundSetter(colorKey));
			return trigger;
		}

		/// <summary>
		/// A false state gives MainGreen and a true state gives MainBlue; any other value, such as
		/// null, matches neither trigger, so the style's MainGreen stays.
		/// </summary>
		private Button CreateToggleButton(Style style, string commandPath, string statePath)
		{
			var button = new Button { Style = style };
			button.SetBinding(Button.CommandProperty, new Binding(commandPath, BindingMode.OneTime));
			button.Triggers.Add(CreateBackgroundTrigger(statePath, false, "MainGreen"));
			button.Triggers.Add(CreateBackgroundTrigger(statePath, true, "MainBlue"));
			return button;
		}

		private static Grid CreateToggleCaption(int column, string text, string commandPath)
		{
			var caption = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star)),
				InputTransparent = true
			};
			Grid.SetColumn(caption, column);

			var indicator = new Image
			{
				HeightRequest = 6,
				WidthRequest = 6,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				InputTransparent = true,
				Source = ImageSource.FromFile("call_tab_circle.svg"),
				Margin = IsMobilePlatform ? new Thickness(0, 0, 4, 0) : new Thickness(0, 0, 5, 0)
			};
			Grid.SetColumn(indicator, 1);
			caption.Children.Add(indicator);

			var label = new Label
			{
				Text = text,
				TextColor = Colors.White,
				VerticalOptions = LayoutOptions.Center,
				FontSize = 13
			};
			Grid.SetColumn(label, 2);
			var labelTap = new TapGestureRecognizer();
			labelTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, BindingMode.OneTime));
			label.GestureRecognizers.Add(labelTap);
			caption.Children.Add(label);

			return caption;
		}

		/// <summary>
		/// The command is set only by triggers, and CommandParameter is fixed to this button's view
		/// type. Example for the Conference button: disabled, it is gray with no command; enabled
		/// with view type Transfer, the Transfer trigger applies and it is green; with view type
		/// Conference it is blue. For any other enabled view type, such as Mobile, no trigger sets
		/// a command.
		/// </summary>
		private Button CreateModeButton(Style style, string text, MainCallViewType viewType)
		{
			var button = new Button { Text = text, CommandParameter = viewType, Style = style };

			// This trigger does not check the view type; the idle and mode triggers apply only while
			// actions are enabled, so their conditions never overlap with it.
			var disabledTrigger = new DataTrigger(typeof(Button)) { Binding = new Binding("IsActionsEnabled"), Value = false };
			disabledTrigger.Setters.Add(CreateBackgroundSetter("MainGray"));
			disabledTrigger.Setters.Add(new Setter { Property = Button.CommandProperty, Value = null });
			button.Triggers.Add(disabledTrigger);

			var idleTrigger = new MultiTrigger(typeof(Button));
			idleTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("IsActionsEnabled"), Value = true });
			idleTrigger.Conditions.Add(new BindingCondition
			{
				Binding = new Binding(ViewTypePath,
					converter: (IValueConverter)GetResource("IsEqualValueConverter"),
					converterParameter: MainCallViewType.None),
				Value = true
			});
			idleTrigger.Setters.Add(CreateBackgroundSetter("MainGreen"));
			idleTrigger.Setters.Add(CreateModeCommandSetter());
			button.Triggers.Add(idleTrigger);

			button.Triggers.Add(CreateModeTrigger(MainCallViewType.Conference,
				viewType == MainCallViewType.Conference ? "MainBlue" : "MainGreen"));
			button.Triggers.Add(CreateModeTrigger(MainCallViewType.Transfer,
				viewType == MainCallViewType.Transfer ? "MainBlue" : "MainGreen"));

			return button;
		}

		private MultiTrigger CreateModeTrigger(MainCallViewType viewType, string colorKey)
		{
			var trigger = new MultiTrigger(typeof(Button));
			trigger.Conditions.Add(new BindingCondition { Binding = new Binding("IsActionsEnabled"), Value = true });
			trigger.Conditions.Add(new BindingCondition { Binding = new Binding(ViewTypePath), Value = viewType });
			trigger.Setters.Add(CreateBackgroundSetter(colorKey));
			trigger.Setters.Add(CreateModeCommandSetter());
			return trigger;
		}

		/// <summary>
		/// The setter value is a Binding, so the return command resolves against the entry's
		/// context. With view type None, no trigger sets a return command.
		/// </summary>
		private static DataTrigger CreateReturnCommandTrigger(MainCallViewType viewType, string commandPath)
		{
			var trigger = new DataTrigger(typeof(GaltevanEntry)) { Binding = new Binding(ViewTypePath), Value = viewType };
			trigger.Setters.Add(new Setter { Property = Entry.ReturnCommandProperty, Value = new Binding(commandPath) });
			return trigger;
		}

		private GaltevanImageButton CreateNumberActionButton(string commandPath, MainCallViewType viewType, string icon)
		{
			var button = new GaltevanImageButton
			{
				Margin = IsMobilePlatform ? new Thickness(0) : new Thickness(0, 0, 4, 0)
			};
			button.SetBinding(GaltevanImageButton.CommandProperty, new Binding(commandPath, BindingMode.OneTime));
			Grid.SetColumn(button, 1);
			Grid.SetRow(button, 1);
			button.SetBinding(VisualElement.IsVisibleProperty, new Binding(ViewTypePath,
				converter: (IValueConverter)GetResource("IsEqualValueConverter"),
				converterParameter: viewType));
			button.SetValue(GaltevanImageButton.SourceProperty, ImageSource.FromFile(icon));
			button.SetValue(VisualElement.StyleProperty, GetResource("GaltevanImageButton_Base"));
			return button;
		}
	}
}
