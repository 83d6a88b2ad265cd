/*
 * Builds the add-participants panel in code as a three-row grid whose controls bind to a
 * ChatAddParticipantsViewModel through the inherited BindingContext. Row 0 holds two overlapping
 * headers, one for editing an existing chat and one for creating a new one. Both bind IsVisible to
 * IsCreateMode, one through an inverting converter, so one of them shows at a time. Row 1 is the
 * search entry, whose text and change command go to the view model's FilterPanelViewModel. Row 2
 * is the participant list, which gets ParticipantListViewModel as its own BindingContext. Both
 * headers send their buttons to the same ApplyCommand and CloseCommand.
 */
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Converters;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatAddParticipantsView : Grid
{
    public ChatAddParticipantsView()
    {
        // Any exception during construction is logged and swallowed, so a failure leaves the view
        // with only the rows and controls added before the failing step.
        try
        {
            // All three rows size to their content: the headers are fixed at 56, the entry at 32
            // plus margin, and the list takes the height it measures.
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            };

            BackgroundColor = Colors.White;

            // Both headers go into row 0, column 0, the defaults of Add, and overlap there; their
            // IsVisible bindings decide which one is seen.
            AddEditParticipantsHeader();
            AddCreateChatHeader();
            
            // A one-unit line, also in row 0, pinned to the bottom of that row by
            // VerticalOptions.End, and added after both headers so it serves as the separator
            // under whichever header is visible.
            Add(new ContentView
            {
                BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.End
            });
            
            AddSearchTextEntry();
            AddParticipantListView();
        }
        catch (Exception e)
        {
            UILogger.LogError(e, "Failed to construct chat add participant view.");
        }
    }

    /// <summary>
    /// Assigned by AddSearchTextEntry during construction; stays null if construction failed before
    /// that step.
    /// </summary>
    public GaltevanEntry FilterEntry { get; private set; }

    /// <summary>
    /// Edit-mode header: the close button, title and Done button each span both rows, so they
    /// centre vertically in the 56-unit bar.
    /// </summary>
    private void AddEditParticipantsHeader()
    {
        Grid headerGrid = new()
        {
            HeightRequest = 56,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star)
            }
        };

        // Closing edit view button
        GaltevanImageButton closeViewButton = new()
        {
            Source = "close.svg",
            Margin = new Thickness(8, 0, 8, 0),
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
        };

        // The lambda fixes the source type, but the value is read from whatever BindingContext the
        // view inherits; with OneTime, a CloseCommand assigned after the context is set is not
        // picked up.
        closeViewButton.SetBinding(GaltevanImageButton.CommandProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.CloseCommand, BindingMode.OneTime);
        
        headerGrid.Add(closeViewButton);
        Grid.SetRowSpan(closeViewButton, 2);

        // Header text
        Label headerLabel = new()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextSubtitleSize"),
            Text = "Add colleagues",
            VerticalOptions = LayoutOptions.Center,
        };
        
        headerGrid.Add(headerLabel, 1, 0);
        Grid.SetRowSpan(headerLabel, 2);

        // Save participants button
        Button addPeopleButton = new()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("SubmitButton"),
            Text = "Done",
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };

        addPeopleButton.SetBinding(Button.CommandProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.ApplyCommand, BindingMode.OneTime);
        
        headerGrid.Add(addPeopleButton, 2, 0);
        Grid.SetRowSpan(addPeopleButton, 2);
        
        // Shown only when IsCreateMode is false, that is, when the view model holds an active
        // chat.
        headerGrid.SetBinding(IsVisibleProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.IsCreateMode, BindingMode.OneWay, new BoolInvertConverter());
        Add(headerGrid);
    }
    
    /// <summary>
    /// Create-mode header: column 0 is an empty Auto column, and the title and subtitle share
    /// column 1. The title aligns to the bottom of row 0 and the subtitle to the top of row 1, so
    /// the two lines sit together around the middle of the bar.
    /// </summary>
    private void AddCreateChatHeader()
    {
        Grid headerGrid = new()
        {
            HeightRequest = 56,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star)
            }
        };

        Label headerLabel = new()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextSubtitleSize"),
            Text = "New Chat",
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(8, 0, 8, 0)
        };
        
        headerGrid.Add(headerLabel, 1, 0);
        
        Label addMemberLabel = new()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainGray"),
            FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextNormalSmallerSize"),
            Text = "Add members",
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(8, 0, 8, 0)
        };
        
        headerGrid.Add(addMemberLabel, 1, 1);


        Button createChatButton = new()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("SubmitButton"),
            Text = "Create",
            VerticalOptions = LayoutOptions.Center,
            CornerRadius = 2
        };

        // Create and Done both run ApplyCommand; in create mode the view model has no chat to
        // start from, so only the selected ids are sent.
        createChatButton.SetBinding(Button.CommandProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.ApplyCommand, BindingMode.OneTime);
        
        headerGrid.Add(createChatButton, 2, 0);
        Grid.SetRowSpan(createChatButton, 2);

        // Closing create dialog button
        GaltevanImageButton closeViewButton = new()
        {
            Source = "close.svg",
            Margin = new Thickness(8, 0, 8, 0),
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };

        closeViewButton.SetBinding(GaltevanImageButton.CommandProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.CloseCommand, BindingMode.OneTime);

        headerGrid.Add(closeViewButton, 3, 0);
        Grid.SetRowSpan(closeViewButton, 2);
        
        // No converter here, so this header is visible exactly when the edit header is hidden.
        headerGrid.SetBinding(IsVisibleProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.IsCreateMode, BindingMode.OneWay);
        Add(headerGrid);
    }

    private void AddSearchTextEntry()
    {
        // Escape pressed in the entry is routed through the keyboard accelerator behavior to
        // OnEscapeCommand.
        FilterEntry = new GaltevanEntry
        {
            HeightRequest = 32,
            Margin = 8,
            MaxLength = 255,
            Placeholder = "Search by name",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanEntry_Gray"),
            Behaviors = { new KeyboardAcceleratorBehavior { Command = new Command(OnEscapeCommand), KeyboardAccelerator = new KeyboardAccelerator { Key = "Escape" } } }
        };

        // Default mode on Entry.Text is two-way, so typing updates FilterPanelViewModel.Text, and
        // clearing that property (as SetChat and OnEscapeCommand do) empties the box.
        FilterEntry.SetBinding(Entry.TextProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.FilterPanelViewModel.Text, BindingMode.Default);
        // Each text change also runs the filter panel's TextChangedCommand, which is read once
        // when the context is set.
        FilterEntry.SetBinding(GaltevanEntry.TextChangedCommandProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.FilterPanelViewModel.TextChangedCommand, BindingMode.OneTime);

        this.Add(FilterEntry, 0, 1);
    }
    
    /// <summary>
    /// Two-step Escape: with a filter such as "an", the first press clears it, and the next press,
    /// on an empty filter, runs CloseCommand. Does nothing if the BindingContext is not the
    /// expected view model.
    /// </summary>
    private void OnEscapeCommand(object obj)
    {
        if (BindingContext is ChatAddParticipantsViewModel viewModel)
        {
            if (string.IsNullOrEmpty(viewModel.FilterPanelViewModel.Text))
            {
                viewModel.CloseCommand.Execute(null);
            }
            else
            {
                viewModel.FilterPanelViewModel.Text = string.Empty;
            }
        }
    }

    /// <summary>
    /// The list gets its own BindingContext, so bindings inside it resolve against
    /// ParticipantListViewModel rather than this view's view model.
    /// </summary>
    private void AddParticipantListView()
    {
        ChatParticipantListView chatParticipantListView = new ChatParticipantListView();
        chatParticipantListView.Margin = new Thickness(8, 0, 6, 6);
        // OneTime is enough because ParticipantListViewModel is get-only; the binding is still
        // re-read whenever this view's BindingContext changes.
        chatParticipantListView.SetBinding(BindingContextProperty, static (ChatAddParticipantsViewModel viewModel) => viewModel.ParticipantListViewModel, BindingMode.OneTime);
        
        this.Add(chatParticipantListView, 0, 2);
    }
}
