/*
 * Displays one contact as a row in a MAUI grid: a read-only checkbox, a user preview, and up to
 * four action buttons. Call, chat, add-to-call and transfer buttons are created lazily. A button
 * is built at once when the view model's visibility flags need it, at binding-context change,
 * property change or Loaded. All remaining buttons are built one second after Loaded by a
 * cancellable delayed pass. Unloaded cancels that pass. Hovering drives the view model's selected
 * state, which the triggers turn into a background colour. Taps, right clicks and button clicks
 * forward the contact's UserId to view model commands.
 */
using Microsoft.Maui.Controls.Xaml;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Contacts;

public class ContactView : Grid
{
    /// <summary>
    /// Wait after Loaded before the delayed pass creates any buttons still missing.
    /// </summary>
    private const int ACTION_BUTTONS_CREATION_DELAY_MS = 1000;

    /// <summary>
    /// Non-null only while a delayed pass is pending. This blocks a second schedule, and its
    /// reference identity tells a finishing pass whether it is still the current one.
    /// </summary>
    private CancellationTokenSource m_actionButtonsCreationCancellationTokenSource;

    /// <summary>
    /// Kept so the PropertyChanged handler can be detached from the previous view model when the
    /// binding context changes.
    /// </summary>
    private ContactViewModel m_contactViewModel;
    /// <summary>
    /// True between Loaded and Unloaded. The delayed pass checks it on the UI thread before adding
    /// buttons.
    /// </summary>
    private bool m_isLoaded;

    /// <summary>
    /// Each button field stays null until its Add method runs. Null is the marker the Add methods
    /// and AreAllActionButtonsCreated use to tell whether a button exists.
    /// </summary>
    private GaltevanImageButton m_addToCallButton;
    private GaltevanImageButton m_callButton;
    private GaltevanImageButton m_chatButton;
    private GaltevanImageButton m_transferButton;

    public ContactView()
    {
        // A failure in any step is logged rather than thrown, so the view can end up partly built
        // instead of failing its caller.
        try
        {
            Initialize();
            AddGestures();
            AddTriggers();
            AddCheckbox();
            AddUserPreview();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to construct contact view");
        }
    }

    private void Initialize()
    {
        // Column 0 holds the checkbox and column 1 the preview, which takes the remaining width.
        // Columns 2 and 3 size to the action buttons.
        ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = GridLength.Auto }
        };

        this.SetDynamicResource(HeightRequestProperty, "ContactItemHeight");
        // The path is resolved against BindingContext. The row hides itself when the view model's
        // IsVisible is false.
        this.SetBinding(IsVisibleProperty, static (ContactViewModel viewModel) => viewModel.IsVisible,
            mode: BindingMode.OneWay);
    }

    private void AddGestures()
    {
        var pointerGestureRecognizer = new PointerGestureRecognizer();
        pointerGestureRecognizer.PointerEntered += OnPointerEntered;
        pointerGestureRecognizer.PointerExited += OnPointerExited;
        GestureRecognizers.Add(pointerGestureRecognizer);

        var tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += OnTapped;
        GestureRecognizers.Add(tapGestureRecognizer);

        // A separate recognizer limited to the secondary button, so right clicks reach
        // OnRightButtonClicked and not OnTapped.
        var rightClickGestureRecognizer = new TapGestureRecognizer
        {
            Buttons = ButtonsMask.Secondary
        };
        rightClickGestureRecognizer.Tapped += OnRightButtonClicked;
        GestureRecognizers.Add(rightClickGestureRecognizer);
    }

    private void AddTriggers()
    {
        // The two triggers make the background follow IsSelected: the resource colour when
        // selected, white when not. The resource is read once, when this trigger object is built.
        Triggers.Add(new DataTrigger(typeof(ContactView))
        {
            Binding = new Binding(nameof(ContactViewModel.IsSelected), BindingMode.OneWay),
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

        Triggers.Add(new DataTrigger(typeof(ContactView))
        {
            Binding = new Binding(nameof(ContactViewModel.IsSelected), BindingMode.OneWay),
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
        // Disabled and input-transparent, so clicks fall through to the row's recognizers and the
        // checked state only mirrors the view model.
        var checkBox = new CheckBox
        {
            IsEnabled = false,
            InputTransparent = true,
            Margin = new Thickness(8, 0, 2, 0),
            VerticalOptions = LayoutOptions.Center
        };

        checkBox.SetBinding(IsVisibleProperty, static (ContactViewModel viewModel) => viewModel.IsCheckboxVisible,
            mode: BindingMode.OneWay);

        checkBox.SetBinding(CheckBox.IsCheckedProperty, static (ContactViewModel viewModel) => viewModel.IsChecked,
            mode: BindingMode.OneWay);

        this.Add(checkBox, column: 0);
    }

    private void AddUserPreview()
    {
        var userPreview = new UserPreview { Margin = new Thickness(8, 4, 0, 4) };

        // OneTime: the preview receives UserPreviewViewModel when the binding first resolves.
        // Later change notifications for that property are not followed.
        userPreview.SetBinding(BindingContextProperty,
            static (ContactViewModel viewModel) => viewModel.UserPreviewViewModel, mode: BindingMode.OneTime);

        this.Add(userPreview, column: 1);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Detach from the old view model first, so a reused row no longer reacts to the previous
        // contact's changes.
        if (m_contactViewModel is not null)
        {
            m_contactViewModel.PropertyChanged -= OnContactViewModelPropertyChanged;
        }

        m_contactViewModel = BindingContext as ContactViewModel;
        if (m_contactViewModel is not null)
        {
            m_contactViewModel.PropertyChanged += OnContactViewModelPropertyChanged;
            // Creates only the buttons the new view model currently shows. The rest wait for the
            // delayed pass.
            EnsureActionButtonsForVisibleState(m_contactViewModel);
        }
    }

    private void OnContactViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not ContactViewModel viewModel)
        {
            return;
        }

        // Only the three visibility flags matter here. Buttons are only ever added, never removed,
        // and hiding is left to each button's own IsVisible binding.
        switch (e.PropertyName)
        {
            case nameof(ContactViewModel.IsCommonButtonsVisible):
            case nameof(ContactViewModel.IsAddToCallButtonVisible):
            case nameof(ContactViewModel.IsTransferToMainCallButtonVisible):
                EnsureActionButtonsForVisibleState(viewModel);
                break;
        }
    }

    private void EnsureActionButtonsForVisibleState(ContactViewModel viewModel)
    {
        try
        {
            if (viewModel is null)
            {
                return;
            }

            // Property changes may arrive off the UI thread. The method re-posts itself with the
            // same view model and returns. With no dispatcher it continues on the current thread.
            if (Dispatcher?.IsDispatchRequired == true)
            {
                Dispatcher.Dispatch(() => EnsureActionButtonsForVisibleState(viewModel));
                return;
            }

            // Example: IsCommonButtonsVisible true and both other flags false creates the call and
            // chat buttons now. Add-to-call and transfer wait for the delayed pass.
            if (viewModel.IsCommonButtonsVisible)
            {
                AddCallButton();
                AddChatButton();
            }

            if (viewModel.IsAddToCallButtonVisible)
            {
                AddAddToCallButton();
            }

            if (viewModel.IsTransferToMainCallButtonVisible)
            {
                AddTransferButton();
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to ensure contact action buttons");
        }
    }

    /// <summary>
    /// Builds the buttons needed right now, then schedules creation of the rest.
    /// </summary>
    private void OnLoaded(object sender, EventArgs e)
    {
        m_isLoaded = true;
        EnsureActionButtonsForVisibleState(BindingContext as ContactViewModel);
        ScheduleDelayedActionButtonsCreation();
    }

    /// <summary>
    /// Stops a pending delayed pass so it never adds buttons to an unloaded view.
    /// </summary>
    private void OnUnloaded(object sender, EventArgs e)
    {
        m_isLoaded = false;
        CancelDelayedActionButtonsCreation();
    }

    private void ScheduleDelayedActionButtonsCreation()
    {
        // Nothing to schedule when all four buttons exist or a pass is already pending.
        if (AreAllActionButtonsCreated() || m_actionButtonsCreationCancellationTokenSource is not null)
        {
            return;
        }

        m_actionButtonsCreationCancellationTokenSource = new CancellationTokenSource();
        // Not awaited. The task clears the field itself through
        // CompleteDelayedActionButtonsCreation, or CancelDelayedActionButtonsCreation clears it
        // first.
        _ = CreateActionButtonsAfterDelayAsync(m_actionButtonsCreationCancellationTokenSource);
    }

    private async Task CreateActionButtonsAfterDelayAsync(CancellationTokenSource cancellationTokenSource)
    {
        var cancellationToken = cancellationTokenSource.Token;

        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // button work below goes through the dispatcher. On cancellation the field was already
            // cleared by CancelDelayedActionButtonsCreation, so the method just returns.
            await Task.Delay(ACTION_BUTTONS_CREATION_DELAY_MS, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Covers a cancel that lands after the delay has already finished.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var dispatcher = Dispatcher;
        // When Dispatch queues the work, the queued lambda's finally clears the field. With no
        // dispatcher, or when Dispatch returns false, the field is cleared on the fall-through
        // path instead, so a later Loaded can schedule again.
        if (dispatcher is not null && dispatcher.Dispatch(() =>
            {
                try
                {
                    // Re-checked on the UI thread, because Unloaded can run between queuing and
                    // execution.
                    if (cancellationToken.IsCancellationRequested || !m_isLoaded)
                    {
                        return;
                    }

                    AddActionButtons();
                }
                catch (Exception exception)
                {
                    UILogger.LogError(exception, "Failed to create delayed contact action buttons");
                }
                finally
                {
                    // Runs even when creation throws, so a failed pass does not leave the field
                    // set and block future scheduling.
                    CompleteDelayedActionButtonsCreation(cancellationTokenSource);
                }
            }))
        {
            return;
        }

        CompleteDelayedActionButtonsCreation(cancellationTokenSource);
    }

    private void CancelDelayedActionButtonsCreation()
    {
        if (m_actionButtonsCreationCancellationTokenSource is null)
        {
            return;
        }

        // The pending task holds its own source and token. When it finishes,
        // CompleteDelayedActionButtonsCreation sees a different or null field and does nothing.
        m_actionButtonsCreationCancellationTokenSource.Cancel();
        m_actionButtonsCreationCancellationTokenSource.Dispose();
        m_actionButtonsCreationCancellationTokenSource = null;
    }

    private void CompleteDelayedActionButtonsCreation(CancellationTokenSource cancellationTokenSource)
    {
        // Example: Unloaded then Loaded replaces the field with a new source. When the old pass
        // finishes, it must not dispose or clear the new one.
        if (!ReferenceEquals(m_actionButtonsCreationCancellationTokenSource, cancellationTokenSource))
        {
            return;
        }

        m_actionButtonsCreationCancellationTokenSource.Dispose();
        m_actionButtonsCreationCancellationTokenSource = null;
    }

    /// <summary>
    /// True only when all four button fields are non-null.
    /// </summary>
    private bool AreAllActionButtonsCreated() => m_callButton is not null && m_chatButton is not null &&
        m_addToCallButton is not null && m_transferButton is not null;

    /// <summary>
    /// Each Add method returns early if its button exists, so this only fills in the missing ones.
    /// </summary>
    private void AddActionButtons()
    {
        AddCallButton();
        AddChatButton();
        AddAddToCallButton();
        AddTransferButton();
    }

    private void AddCallButton()
    {
        if (m_callButton is not null)
        {
            return;
        }

        m_callButton = new GaltevanImageButton
        {
            Margin = Application.Current.Resources.TryGetOrDefault<Thickness>("ImageButton_SideMargin"),
            Source = new FileImageSource { File = "call_blue.svg" },
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        m_callButton.Clicked += OnCallButtonClicked;
        // The button inherits the grid's BindingContext, so its visibility tracks
        // IsCommonButtonsVisible.
        m_callButton.SetBinding(IsVisibleProperty, static (ContactViewModel viewModel) => viewModel.IsCommonButtonsVisible);
        this.Add(m_callButton, column: 2);
    }

    private void AddChatButton()
    {
        if (m_chatButton is not null)
        {
            return;
        }

        // Chat, add-to-call and transfer all go into column 3. Their IsVisible bindings decide
        // which one shows.
        m_chatButton = new GaltevanImageButton
        {
            Margin = new Thickness(0, 0, 12, 0),
            Source = new FileImageSource { File = "chat_blue.svg" },
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        m_chatButton.Clicked += OnChatButtonClicked;
        m_chatButton.SetBinding(IsVisibleProperty, static (ContactViewModel viewModel) => viewModel.IsCommonButtonsVisible);
        this.Add(m_chatButton, column: 3);
    }

    private void AddAddToCallButton()
    {
        if (m_addToCallButton is not null)
        {
            return;
        }

        m_addToCallButton = new GaltevanImageButton
        {
            Margin = new Thickness(4, 0, 12, 0),
            Source = new FileImageSource { File = "add_participant.svg" },
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        m_addToCallButton.Clicked += OnAddToCallButtonClicked;
        m_addToCallButton.SetBinding(IsVisibleProperty, static (ContactViewModel viewModel) => viewModel.IsAddToCallButtonVisible);
        // Shares column 3 with chat and transfer. It shows only while IsAddToCallButtonVisible is
        // true.
        this.Add(m_addToCallButton, column: 3);
    }

    private void AddTransferButton()
    {
        if (m_transferButton is not null)
        {
            return;
        }

        m_transferButton = new GaltevanImageButton
        {
            Margin = new Thickness(4, 0, 12, 0),
            Source = new FileImageSource { File = "call_transfer.svg" },
            Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base")
        };
        m_transferButton.Clicked += OnTransferButtonClicked;
        m_transferButton.SetBinding(IsVisibleProperty,
            static (ContactViewModel viewModel) => viewModel.IsTransferToMainCallButtonVisible);

        // Hovering the transfer button hands this contact's photo view model to the main-call
        // actions as the transfer target. Leaving the button clears it.
        var pointerGestureRecognizer = new PointerGestureRecognizer();
        pointerGestureRecognizer.PointerEntered += OnTransferButtonPointerEntered;
        pointerGestureRecognizer.PointerExited += OnTransferButtonPointerExited;
        m_transferButton.GestureRecognizers.Add(pointerGestureRecognizer);

        this.Add(m_transferButton, column: 3);
    }

    /// <summary>
    /// Delegates to the view model's text when one is bound.
    /// </summary>
    public override string ToString() => BindingContext?.ToString() ?? base.ToString();

    /// <summary>
    /// Hover marks the row selected, and the IsSelected triggers then change the background.
    /// </summary>
    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.SetSelectedCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on pointer exited in contact view");
        }
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        try
        {
            // The exit event is ignored while the pointer still lies over this row, so selection
            // stays set in that case.
            if (PositionHelper.IsMouseOverElement(this))
            {
                return;
            }

            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.UnsetSelectedCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on pointer exited in contact view");
        }
    }

    private void OnRightButtonClicked(object sender, TappedEventArgs e)
    {
        if (BindingContext is ContactViewModel viewModel)
        {
            try
            {
                // The position is relative to the window's page. The context menu opens only when
                // a position could be resolved.
                var position = e.GetPosition(Window.Page);
                if (position.HasValue)
                {
                    viewModel.OpenContextMenu(position);
                }
            }
            catch (Exception exception)
            {
                UILogger.LogError(exception, $"Error processing right click in ContactView: {exception.Message}");
            }
        }
    }

    private void OnTransferButtonPointerEntered(object sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.MainCallActionsViewModel.SetSelectedContactForTransferCommand.Execute(
                    viewModel.UserPreviewViewModel.UserPhotoViewModel);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on transfer button pointer enter in contact view");
        }
    }

    private void OnTransferButtonPointerExited(object sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.MainCallActionsViewModel.UnsetSelectedContactForTransferCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on transfer button pointer exit in contact view");
        }
    }

    private void OnTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                // In chat mode a tap switches the chat participant. Otherwise it adds the contact
                // to the main call only while the add-to-call button would be visible, and in
                // every other case it does nothing.
                if (viewModel.IsChatModeEnabled)
                {
                    viewModel.SwitchParticipantCommand.Execute(viewModel.UserId);
                }
                else if (viewModel.IsAddToCallButtonVisible)
                {
                    viewModel.MainCallActionsViewModel.AddToMainCallCommand.Execute(viewModel.UserId);
                }
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on tapped in contact view");
        }
    }

    /// <summary>
    /// Each button handler passes the contact's UserId to one command and logs any exception
    /// instead of letting it escape the event.
    /// </summary>
    private void OnCallButtonClicked(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.CallCommand.Execute(viewModel.UserId);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on call button clicked in contact view");
        }
    }

    private void OnChatButtonClicked(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.ChatCommand.Execute(viewModel.UserId);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on chat button clicked in contact view");
        }
    }

    private void OnAddToCallButtonClicked(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.MainCallActionsViewModel.AddToMainCallCommand.Execute(viewModel.UserId);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on add to call button clicked in contact view");
        }
    }

    private void OnTransferButtonClicked(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is ContactViewModel viewModel)
            {
                viewModel.MainCallActionsViewModel.TransferMainCallCommand.Execute(viewModel.UserId);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on transfer button clicked in contact view");
        }
    }
}
