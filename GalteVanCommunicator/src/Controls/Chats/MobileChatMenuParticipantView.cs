/*
 * Renders one chat participant as a row: a user preview on the left and three image buttons, for
 * call, chat and remove, to its right. Every binding resolves against a
 * MobileChatMenuParticipantViewModel set as the BindingContext. The call and chat buttons follow
 * IsSelected. The remove button follows IsSelected and IsEnabled together. Each button and a tap
 * anywhere on the row runs one of the view model's commands with the participant's UserId as the
 * argument.
 */
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Converters;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats
{
  public class MobileChatMenuParticipantView : Grid
  {
    private readonly StylesService m_stylesService;

    public MobileChatMenuParticipantView(StylesService stylesService)
    {
      m_stylesService = stylesService;

      // Column 0 is star-sized, so it takes whatever width the three auto-sized button columns
      // leave. The user preview is never given a column, so it sits in column 0 by default.
      ColumnDefinitions = new ColumnDefinitionCollection
      {
        new ColumnDefinition(GridLength.Star),
        new ColumnDefinition(GridLength.Auto),
        new ColumnDefinition(GridLength.Auto),
        new ColumnDefinition(GridLength.Auto),
      };

      // A dynamic resource keyed by the StylesService property name means the row height follows
      // that resource if it changes at runtime.
      this.SetDynamicResource(HeightRequestProperty, nameof(StylesService.MobileChatMenuParticipantHeight));

      // The recognizer sits on the Grid itself, so tapping anywhere in the row runs OnGridTapped.
      TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
      tapGestureRecognizer.Tapped += OnGridTapped;
      GestureRecognizers.Add(tapGestureRecognizer);

      UserPreview userView = new UserPreview
      {
        Margin = new Thickness(12, 10, 10, 10)
      };
      userView.SetDynamicResource(HeightRequestProperty, nameof(StylesService.MobileChatMenuParticipantPreviewHeight));
      // This replaces the preview's BindingContext with the nested UserPreviewViewModel, so the
      // preview's own bindings resolve against that object rather than against the participant
      // view model.
      userView.SetBinding(BindingContextProperty, nameof(MobileChatMenuParticipantViewModel.UserPreviewViewModel));
      Add(userView);

      ImageButton startCallImageButton = new ImageButton
      {
        Style = m_stylesService.ImageButtonBase,
        Source = ImageSource.FromFile("call_blue.svg"),
        VerticalOptions = LayoutOptions.Center
      };
      startCallImageButton.SetBinding(IsVisibleProperty, nameof(MobileChatMenuParticipantViewModel.IsSelected));
      startCallImageButton.SetBinding(ImageButton.CommandProperty, nameof(MobileChatMenuParticipantViewModel.StartCallCommand));
      // With OneTime, UserId is read only when the BindingContext is applied. That matches the
      // view model, which raises no change notification for UserId.
      startCallImageButton.SetBinding(ImageButton.CommandParameterProperty, nameof(MobileChatMenuParticipantViewModel.UserId), BindingMode.OneTime);
      Grid.SetColumn(startCallImageButton, 1);
      Add(startCallImageButton);

      ImageButton startChatButton = new ImageButton
      {
        Style = m_stylesService.ImageButtonBase,
        Source = ImageSource.FromFile("chat_blue.svg"),
        VerticalOptions = LayoutOptions.Center
      };
      startChatButton.SetBinding(IsVisibleProperty, nameof(MobileChatMenuParticipantViewModel.IsSelected));
      startChatButton.SetBinding(ImageButton.CommandProperty, nameof(MobileChatMenuParticipantViewModel.StartChatCommand));
      startChatButton.SetBinding(ImageButton.CommandParameterProperty, nameof(MobileChatMenuParticipantViewModel.UserId), BindingMode.OneTime);
      Grid.SetColumn(startChatButton, 2);
      Add(startChatButton);

      ImageButton removeImageButton = new ImageButton
      {
        Style = m_stylesService.ImageButtonBase,
        Source = ImageSource.FromFile("close.svg"),
        VerticalOptions = LayoutOptions.Center
      };
      // The two values are combined through AllTrueMultiConverter. Because IsEnabled starts false
      // in the view model, the remove button stays hidden until the owner sets it.
      removeImageButton.SetBinding(IsVisibleProperty, new MultiBinding
      {
        Bindings = new List<BindingBase>
        {
          new Binding(nameof(MobileChatMenuParticipantViewModel.IsSelected)),
          new Binding(nameof(MobileChatMenuParticipantViewModel.IsEnabled)),
        },
        Converter = new AllTrueMultiConverter()
      });
      removeImageButton.SetBinding(ImageButton.CommandProperty, nameof(MobileChatMenuParticipantViewModel.RemoveFromChatCommand));
      removeImageButton.SetBinding(ImageButton.CommandParameterProperty, nameof(MobileChatMenuParticipantViewModel.UserId), BindingMode.OneTime);
      Grid.SetColumn(removeImageButton, 3);
      Add(removeImageButton);
    }

    private void OnGridTapped(object sender, TappedEventArgs e)
    {
      // If the BindingContext is not a participant view model, for example before one is assigned,
      // a tap does nothing. A null ClickedCommand is skipped.
      if (BindingContext is MobileChatMenuParticipantViewModel participantViewModel)
        participantViewModel.ClickedCommand?.Execute(participantViewModel.UserId);
    }
  }
}
