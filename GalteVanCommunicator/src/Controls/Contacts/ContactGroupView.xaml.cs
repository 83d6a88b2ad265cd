/*
 * Builds, in code rather than XAML, the row that shows one contact group: a selection checkbox, an
 * expand/collapse arrow, the group name, and call, chat, add-to-call and transfer buttons, with a
 * one-unit separator line on top. Every visual state comes from bindings to a
 * ContactGroupViewModel set as the BindingContext. User input (hover, left tap, right tap,
 * checkbox tap and button clicks) is routed to commands on that view model, mostly passing its
 * GroupId. Each handler first checks that the BindingContext really is a ContactGroupViewModel and
 * does nothing otherwise. Each handler logs its exceptions through UILogger instead of letting
 * them escape.
 */
using System;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Contacts;

public class ContactGroupView : Grid
{
    /// <summary>
    /// The steps run in this order so the grid's columns exist before children are placed into
    /// them; children added later are drawn above earlier ones in the same cell, so the border is
    /// added last.
    /// </summary>
    public ContactGroupView()
    {
        // Any exception stops the remaining steps and leaves the row partly built, but the
        // constructor itself does not throw; the failure is only logged.
        try
        {
            Initialize();
            AddGestures();
            AddTriggers();
            AddCheckbox();
            AddImage();
            AddLabel();
            AddCallButton();
            AddChatButton();
            AddAddToCallButton();
            AddTransferCallButton();
            AddBorder();
        }
        catch(Exception exception)
        {
            UILogger.LogError(exception, "Failed to construct contact group view");
        }
    }

    private void Initialize()
    {
        // Columns: 0 checkbox, 1 arrow, 2 name (takes the remaining width), 3 call button, 4 the
        // chat, add-to-call and transfer buttons, which all share this cell and are shown or
        // hidden by their own bindings.
        ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition {Width = GridLength.Auto},
            new ColumnDefinition {Width = GridLength.Auto},
            new ColumnDefinition {Width = GridLength.Star},
            new ColumnDefinition {Width = GridLength.Auto},
            new ColumnDefinition {Width = GridLength.Auto}
        };

        // A dynamic resource, unlike the other resource lookups in this class, so the row height
        // follows later changes to the ContactGroupHeight resource.
        SetDynamicResource(HeightRequestProperty, "ContactGroupHeight");

        // The one-unit top padding leaves room for the separator line added in AddBorder.
        Padding = new Thickness(0, 1, 0, 0);
    }

    /// <summary>
    /// Hover drives selection highlighting, a primary tap opens or closes the group, and a
    /// secondary (right) tap asks the view model for a context menu.
    /// </summary>
    private void AddGestures()
    {
        var pointerGestureRecognizer = new PointerGestureRecognizer();
        pointerGestureRecognizer.PointerEntered += OnPointerEntered;
        pointerGestureRecognizer.PointerExited += OnPointerExited;
        GestureRecognizers.Add(pointerGestureRecognizer);

        var tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += OnClicked;
        GestureRecognizers.Add(tapGestureRecognizer);

        // Restricting this recognizer to the secondary button keeps right clicks out of OnClicked.
        var rightTapGestureRecognizer = new TapGestureRecognizer
        {
            Buttons = ButtonsMask.Secondary
        };
        rightTapGestureRecognizer.Tapped += OnRightButtonClicked;
        GestureRecognizers.Add(rightTapGestureRecognizer);
    }

    private void AddTriggers()
    {
        // Together the two triggers switch the row background on IsSelected: true gives the
        // MainSelectedArea colour, false gives white. The colour is read once, when the trigger is
        // built.
        Triggers.Add(new DataTrigger(typeof(ContactGroupView))
        {
            Binding = new Binding(nameof(ContactGroupViewModel.IsSelected)),
            Value = true,
            Setters =
            {
                new Setter
                {
                    Property = BackgroundColorProperty,
                    Value = Application.Current.Resources.TryGetOrDefault<Color>("MainSelectedArea")
                }
            }
        });

        Triggers.Add(new DataTrigger(typeof(ContactGroupView))
        {
            Binding = new Binding(nameof(ContactGroupViewModel.IsSelected)),
            Value = false,
            Setters =
            {
                new Setter
                {
                    Property = BackgroundColorProperty,
                    Value = Colors.White
                }
            }
        });
    }

    private void AddCheckbox()
    {
        // The container, not the checkbox, receives taps, giving an 18-wide, 24-high target around
        // the box.
        ContentView checkboxContainer = new()
        {
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = 24,
            Margin = new Thickness(6, 0, 0, 0),
            WidthRequest = 18,
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    Command = new Command(OnCheckboxTapped)
                }
            }
        };
        // When IsCheckboxPaddingVisible is true the container ignores input, so it only reserves
        // space and taps reach the row instead.
        checkboxContainer.SetBinding(InputTransparentProperty, new Binding(nameof(ContactGroupViewModel.IsCheckboxPaddingVisible)));
        // The container is shown when either flag is true, combined by the converter stored under
        // AnyTrueMultiConverter. Example: IsCheckboxVisible false and IsCheckboxPaddingVisible
        // true shows an empty 18-wide slot, so names stay aligned with rows that do show a
        // checkbox.
        checkboxContainer.SetBinding(
            IsVisibleProperty,
            new MultiBinding
            {
                Bindings = {
                    new Binding(nameof(ContactGroupViewModel.IsCheckboxVisible)),
                    new Binding(nameof(ContactGroupViewModel.IsCheckboxPaddingVisible))
                },
                Converter = Application.Current.Resources.TryGetOrDefault<IMultiValueConverter>("AnyTrueMultiConverter"),
                Mode = BindingMode.OneWay
            });

        // Disabled and input-transparent, the CheckBox never toggles itself; its state comes only
        // from the view model.
        CheckBox checkBox = new()
        {
            IsEnabled = false,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // One-way, so the view never writes IsChecked back; changes go through
        // SwitchParticipantCommand in OnCheckboxTapped.
        checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(ContactGroupViewModel.IsChecked), BindingMode.OneWay);
        checkBox.SetBinding(IsVisibleProperty, nameof(ContactGroupViewModel.IsCheckboxVisible));

        checkboxContainer.Content = checkBox;
        this.Add(checkboxContainer, column: 0);
    }

    private void AddImage()
    {
        // The arrow turns with IsCollapsed: rotation 0 when collapsed, 180 when expanded.
        var collapseImage = new Image
        {
            Source = "expand_triangle.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Triggers =
            {
                new DataTrigger(typeof(Image))
                {
                    Binding = new Binding(nameof(ContactGroupViewModel.IsCollapsed)),
                    Value = true,
                    Setters =
                    {
                        new Setter
                        {
                            Property = RotationProperty,
                            Value = 0
                        }
                    }
                },
                new DataTrigger(typeof(Image))
                {
                    Binding = new Binding(nameof(ContactGroupViewModel.IsCollapsed)),
                    Value = false,
                    Setters =
                    {
                        new Setter
                        {
                            Property = RotationProperty,
                            Value = 180
                        }
                    }
                }
            },
            Margin = new Thickness(8, 0, 4, 0)
        };
        this.Add(collapseImage, column: 1);
    }

    private void AddLabel()
    {
        var groupName = new Label
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            VerticalOptions = LayoutOptions.Center,
            Triggers =
            {
                new DataTrigger(typeof(Label))
                {
                    // The normal font is used when collapsed and the medium font when expanded.
                    Binding = new Binding(nameof(ContactGroupViewModel.IsCollapsed)),
                    Value = true,
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = Application.Current.Resources.TryGetValue("TextNormalFontfamily", out object? collapsedFontFamily) ? collapsedFontFamily : null
                        }
                    }
                },
                new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(nameof(ContactGroupViewModel.IsCollapsed)),
                    Value = false,
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = Application.Current.Resources.TryGetValue("TextMediumFontFamily", out object? expandedFontFamily) ? expandedFontFamily : null
                        }
                    }
                }
            }
        };
        // The group name fills the star column, so long names get whatever width the checkbox,
        // arrow and buttons leave.
        groupName.SetBinding(Label.TextProperty, nameof(ContactGroupViewModel.GroupName));
        this.Add(groupName, column: 2);
    }

    private void AddCallButton()
    {
        var callButton = new GaltevanImageButton
        {
            Source = "call_blue.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        callButton.Clicked += OnCallButtonClicked;
        // The call and chat buttons share the IsCommonButtonsVisible flag, so they appear and
        // disappear together.
        callButton.SetBinding(IsVisibleProperty, nameof(ContactGroupViewModel.IsCommonButtonsVisible));
        this.Add(callButton, column: 3);
        Grid.SetRowSpan(callButton, 2);
    }

    private void AddChatButton()
    {
        var chatButton = new GaltevanImageButton
        {
            Source = "chat_blue.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
            Margin = Application.Current.Resources.TryGetOrDefault<Thickness>("ImageButton_SideMargin")
        };
        chatButton.Clicked += OnChatButtonClicked;
        chatButton.SetBinding(IsVisibleProperty, nameof(ContactGroupViewModel.IsCommonButtonsVisible));
        this.Add(chatButton, column: 4);
        Grid.SetRowSpan(chatButton, 2);
    }

    private void AddAddToCallButton()
    {
        var addToCallButton = new GaltevanImageButton
        {
            Margin = new Thickness(4, 0, 12, 0),
            Source = "add_participant.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        addToCallButton.Clicked += OnAddToCallButtonClicked;
        addToCallButton.SetBinding(IsVisibleProperty, nameof(ContactGroupViewModel.IsAddToCallButtonVisible));
        // Shares column 4 with the chat and transfer buttons; which one shows depends on the view
        // model's visibility flags.
        this.Add(addToCallButton, column: 4);
        Grid.SetRowSpan(addToCallButton, 2);
    }

    private void AddTransferCallButton()
    {
        var transferCallButton = new GaltevanImageButton
        {
            Margin = new Thickness(4, 0, 12, 0),
            Source = "call_transfer.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        transferCallButton.Clicked += OnTransferButtonClicked;
        transferCallButton.SetBinding(IsVisibleProperty, nameof(ContactGroupViewModel.IsTransferCallButtonVisible));

        // A pointer recognizer on the button itself, separate from the row's own recognizer added
        // in AddGestures.
        var pointerGestureRecognizer = new PointerGestureRecognizer();
        pointerGestureRecognizer.PointerEntered += OnTransferCallButtonPointerEntered;
        pointerGestureRecognizer.PointerExited += OnTransferCallButtonPointerExited;
        transferCallButton.GestureRecognizers.Add(pointerGestureRecognizer);


        this.Add(transferCallButton, column: 4);
        Grid.SetRowSpan(transferCallButton, 2);
    }

    private void OnTransferCallButtonPointerExited(object? sender, PointerEventArgs e)
    {
        if (BindingContext is ContactGroupViewModel viewModel)
        {
            viewModel.MainCallActionsViewModel.UnsetSelectedContactForTransferCommand.Execute(null);
        }
    }

    private void OnTransferCallButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        if (BindingContext is ContactGroupViewModel viewModel)
        {
            viewModel.MainCallActionsViewModel.UnsetSelectedContactForTransferCommand.Execute(null);
        }
    }

    /// <summary>
    /// Passes the group's id to CallCommand, so the command learns which group to call from its
    /// parameter rather than from this view.
    /// </summary>
    private void OnCallButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactGroupViewModel viewModel)
                viewModel.CallCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on call button click in contact group view");
        }
    }

    private void OnChatButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactGroupViewModel viewModel)
                viewModel.ChatCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on chat button click in contact group view");
        }
    }

    /// <summary>
    /// The add-to-call and transfer actions run on the shared MainCallActionsViewModel, again with
    /// this group's id as the parameter.
    /// </summary>
    private void OnAddToCallButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactGroupViewModel viewModel)
                viewModel.MainCallActionsViewModel.AddToMainCallCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on add to call button clicked in contact group view");
        }
    }

    private void OnTransferButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactGroupViewModel viewModel)
                viewModel.MainCallActionsViewModel.TransferMainCallCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on transfer button clicked in contact view");
        }
    }

    private void AddBorder()
    {
        // The negative top margin pulls the one-unit line up into the one-unit top padding from
        // Initialize, so it sits above the row's content.
        ContentView borderView = new()
        {
            BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
            HeightRequest = 1,
            Margin = new Thickness(0, -1, 0, 0),
            VerticalOptions = LayoutOptions.Start
        };
        Add(borderView);
        // Spanning all five columns draws the separator across the full row width.
        Grid.SetColumnSpan(borderView, 5);
    }

    /// <summary>
    /// Gives the row the text of its view model, falling back to the default type name when no
    /// BindingContext is set.
    /// </summary>
    public override string ToString()
    {
        return BindingContext?.ToString() ?? base.ToString()!;
    }

    /// <summary>
    /// A checkbox tap only switches the participant when chat mode is on and the checkbox is
    /// actually shown. With IsChatModeEnabled true and IsCheckboxVisible false, nothing happens.
    /// </summary>
    private void OnCheckboxTapped()
    {
        try
        {
            if (BindingContext is not ContactGroupViewModel viewModel) return;

            if (viewModel.IsChatModeEnabled && viewModel.IsCheckboxVisible)
                viewModel.SwitchParticipantCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on call button clicked in contact group view");
        }
    }

    /// <summary>
    /// Selection follows hover: entering the row runs SetSelectedCommand, which the IsSelected
    /// triggers turn into the highlight colour.
    /// </summary>
    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is not ContactGroupViewModel viewModel) return;

            viewModel.SetSelectedCommand.Execute(null);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on pointer enter in ContactGroupView");
        }
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        try
        {
            // While PositionHelper still reports the mouse over this row, the exit is ignored and
            // the selection is kept; only a real exit runs UnsetSelectedCommand.
            if (PositionHelper.IsMouseOverElement(this)) return;
            if (BindingContext is not ContactGroupViewModel viewModel) return;

            viewModel.UnsetSelectedCommand.Execute(null);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on pointer exit in ContactGroupView");
        }
    }

    /// <summary>
    /// A primary tap anywhere on the row passes GroupId to GroupTitleClickedCommand.
    /// </summary>
    private void OnClicked(object sender, TappedEventArgs e)
    {
        try
        {
            if (BindingContext is not ContactGroupViewModel viewModel) return;

            viewModel.GroupTitleClickedCommand.Execute(viewModel.GroupId);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on click in ContactGroupView");
        }
    }

    private void OnRightButtonClicked(object sender, TappedEventArgs e)
    {
        try
        {
            if (BindingContext is not ContactGroupViewModel viewModel)
                return;

            // The position is taken relative to the window's page and may be null; OpenContextMenu
            // receives it as is, null included.
            Point? position = e.GetPosition(Window.Page);
            if (position.HasValue)
                position = new Point(position.Value.X, position.Value.Y);

            viewModel.OpenContextMenu(position);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on right button click in ContactGroupView");
        }
    }
}
