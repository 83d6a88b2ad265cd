/*
 * Builds the opened-chat sidebar as a three-row grid bound to the view model given to the
 * constructor. Row 0 overlays an edit button, a search entry and a clear button in one cell, row 1
 * holds the chat type filter, and row 2 is a scrollable list where each group renders a header and
 * its chats through nested bindable layouts. While the view is loaded it listens for ActiveChatId
 * changes, then on the UI thread and after a short delay finds the generated item whose view model
 * has that id and scrolls it to the top.
 */
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Chats;

public class OpenedChatListView : Grid
{
    /// <summary>
    /// Created in AddChatTabs and left null if that method fails, which is why
    /// ScrollActiveChatIntoView checks both for null.
    /// </summary>
    private ScrollView m_scrollView;
    private VerticalStackLayout m_chatListLayout;
    /// <summary>
    /// True only between Loaded and Unloaded; both scheduling and scrolling check it, so a delayed
    /// scroll that fires after Unloaded does nothing.
    /// </summary>
    private bool m_isLoaded;

    public OpenedChatListView(OpenedChatListViewModel openedChatListViewModel)
    {
        OpenedChatListViewModel = openedChatListViewModel;
        // The string-path bindings made in the helpers below resolve against this view model.
        BindingContext = openedChatListViewModel;

        // The two Auto rows size to the title and filter, and Star gives all remaining height to
        // the scrolling chat list.
        RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = GridLength.Star },
        };
        // The three title-row controls share cell (0,0); the entry's 40-unit left margin leaves
        // room for the edit button, and the clear button sits at End over the entry's right edge.
        AddTitleBlock();
        AddFilterEntry();
        AddClearFilterButton();
        this.Add(new ChatTypeFilterView(OpenedChatListViewModel.ChatTypeFilter), 0, 1);
        AddChatTabs();
        // PropertyChanged is not subscribed here but in OnLoaded, so the view model only holds the
        // handler while the view is loaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public OpenedChatListViewModel OpenedChatListViewModel { get; }

    private void AddTitleBlock()
    {
        try
        {
            var editButton = new GaltevanImageButton
            {
                Source = "edit.svg",
                Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(8, 1, 8, 0)
            };
            // The command comes through a binding on OpenCreatingChatFormCommand, while the other
            // controls get their commands assigned directly.
            editButton.SetBinding(GaltevanImageButton.CommandProperty, nameof(OpenedChatListViewModel.OpenCreatingChatFormCommand));
            this.Add(editButton, 0, 0);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add filter entry in opened chat view");
        }
    }

    private void AddFilterEntry()
    {
        try
        {
            var filterEntry = new GaltevanEntry
            {
                Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanEntry_Gray"),
                MaxLength = 250,
                Placeholder = "Search",
                TextChangedCommand = OpenedChatListViewModel.TextChangedCommand,
                Margin = new Thickness(40, 9, 9, 2),
                Behaviors =
                {
                    new KeyboardAcceleratorBehavior
                    {
                        // The entry carries the list's shortcuts: Escape clears the filter, Ctrl+W
                        // closes a chat, Ctrl+Tab and Ctrl+Shift+Tab move to the next and previous
                        // chat.
                        KeyboardAccelerator = new KeyboardAccelerator
                        {
                            Key = "Escape"
                        },
                        Command = OpenedChatListViewModel.ClearTextCommand
                    },
                    new KeyboardAcceleratorBehavior
                    {
                        KeyboardAccelerator = new KeyboardAccelerator
                        {
                            Key = "w",
                            Modifiers = KeyboardAcceleratorModifiers.Ctrl
                        },
                        Command = OpenedChatListViewModel.CloseChatCommand
                    },
                    new KeyboardAcceleratorBehavior
                    {
                        KeyboardAccelerator = new KeyboardAccelerator
                        {
                            Key = "Tab",
                            Modifiers = KeyboardAcceleratorModifiers.Ctrl
                        },
                        Command = OpenedChatListViewModel.GoToNextChatCommand
                    },
                    new KeyboardAcceleratorBehavior
                    {
                        KeyboardAccelerator = new KeyboardAccelerator
                        {
                            Key = "Tab",
                            Modifiers = KeyboardAcceleratorModifiers.Ctrl | KeyboardAcceleratorModifiers.Shift
                        },
                        Command = OpenedChatListViewModel.GoToPreviousChatCommand
                    }
                }
            };
            // Entry.Text binds two-way by default, so typing updates FilterText and clearing
            // FilterText in the view model empties the box.
            filterEntry.SetBinding(Entry.TextProperty, nameof(OpenedChatListViewModel.FilterText));

            this.Add(filterEntry, 0, 0);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add filter entry in opened chat view");
        }
    }

    private void AddClearFilterButton()
    {
        try
        {
            var clearFilterButton = new GaltevanImageButton
            {
                Source = "trash_gray.svg",
                Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
                VerticalOptions = LayoutOptions.Center,
                Command = OpenedChatListViewModel.ClearTextCommand,
                Margin = new Thickness(0, 0, 8, 0),
                HorizontalOptions = LayoutOptions.End
            };
            // The button's visibility is computed from FilterText by the resource converter
            // "NotNullValueConverter".
            clearFilterButton.SetBinding(IsVisibleProperty, nameof(OpenedChatListViewModel.FilterText), converter: Application.Current.Resources.TryGetOrDefault<IValueConverter>("NotNullValueConverter"));

            this.Add(clearFilterButton, 0, 0);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add clear filter button in opened chat view");
        }
    }

    private void AddChatTabs()
    {
        try
        {
            m_scrollView = new ScrollView();
            m_chatListLayout = new VerticalStackLayout();
            // Each element of ChatListGroups becomes one view built by GetGroupTemplate.
            m_chatListLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(OpenedChatListViewModel.ChatListGroups));
            BindableLayout.SetItemTemplate(m_chatListLayout, new DataTemplate(GetGroupTemplate));

            m_scrollView.Content = m_chatListLayout;
            this.Add(m_scrollView, 0, 2);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add chat tabs in opened chat view");
        }
    }

    private VerticalStackLayout GetGroupTemplate()
    {
        try
        {
            var mainLayout = new VerticalStackLayout();

            var groupHeader = new OpenedChatListGroupView();
            // Path "." gives the header the group object itself as its context.
            groupHeader.SetBinding(BindingContextProperty, path: ".");
            mainLayout.Add(groupHeader);

            var layout = new VerticalStackLayout();
            // The group object also serves as the item source for its chats, each built by
            // GetItemTemplate.
            layout.SetBinding(BindableLayout.ItemsSourceProperty, path: ".");
            BindableLayout.SetItemTemplate(layout, new DataTemplate(GetItemTemplate));
            mainLayout.Add(layout);

            return mainLayout;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to get group template in opened chat view");
            // On failure an empty layout is returned so the template still yields a view.
            return new VerticalStackLayout();
        }
    }

    private OpenedChatListItem GetItemTemplate()
    {
        try
        {
            var listItem = new OpenedChatListItem();
            // OneTime sets the item's context once when it is created; FindOpenedChatListItem
            // later reads this context to match chat ids.
            listItem.SetBinding(BindingContextProperty, path: ".", BindingMode.OneTime);
            return listItem;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to get item template in opened chat view");
        }

        // Reached only after an exception; the returned item has no binding.
        return new OpenedChatListItem();
    }

    private void OnLoaded(object sender, EventArgs e)
    {
        try
        {
            m_isLoaded = true;
            // Removing before adding keeps a single handler if Loaded is raised twice without
            // Unloaded in between.
            OpenedChatListViewModel.PropertyChanged -= OnOpenedChatListViewModelPropertyChanged;
            OpenedChatListViewModel.PropertyChanged += OnOpenedChatListViewModelPropertyChanged;
            // Scrolls to a chat that was already active before the view loaded.
            ScheduleScrollActiveChatIntoView();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to load opened chat list view");
        }
    }

    private void OnUnloaded(object sender, EventArgs e)
    {
        try
        {
            m_isLoaded = false;
            // Detaches so the view model stops calling into a view that is no longer loaded.
            OpenedChatListViewModel.PropertyChanged -= OnOpenedChatListViewModelPropertyChanged;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to unload opened chat list view");
        }
    }

    private void OnOpenedChatListViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            // Only ActiveChatId changes trigger scrolling; all other property names are ignored.
            if (e.PropertyName == nameof(OpenedChatListViewModel.ActiveChatId))
            {
                ScheduleScrollActiveChatIntoView();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to handle opened chat list property change");
        }
    }

    private void ScheduleScrollActiveChatIntoView()
    {
        try
        {
            // An ActiveChatId of 0 is skipped.
            if (!m_isLoaded ||
                OpenedChatListViewModel.ActiveChatId == 0)
            {
                return;
            }

            // When called off the UI thread, it re-queues itself on the dispatcher and repeats the
            // checks there; with no Dispatcher the check gives false and the ?. call below does
            // nothing.
            if (Dispatcher?.IsDispatchRequired ?? false)
            {
                Dispatcher.Dispatch(ScheduleScrollActiveChatIntoView);
                return;
            }

            // The search runs 50 ms later rather than at once, after the dispatcher's current
            // work.
            Dispatcher?.DispatchDelayed(TimeSpan.FromMilliseconds(50), ScrollActiveChatIntoView);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to schedule scrolling to active opened chat");
        }
    }

    /// <summary>
    /// async void because it is passed as an Action to DispatchDelayed; the catch block keeps
    /// errors from escaping, since there is no caller to observe them.
    /// </summary>
    private async void ScrollActiveChatIntoView()
    {
        try
        {
            // Checked again because the view may have unloaded during the 50 ms delay.
            if (!m_isLoaded ||
                m_scrollView is null ||
                m_chatListLayout is null)
            {
                return;
            }

            OpenedChatListItem activeChatListItem = FindOpenedChatListItem(m_chatListLayout, OpenedChatListViewModel.ActiveChatId);
            if (activeChatListItem is null)
            {
                return;
            }

            // Start places the item at the top of the visible area; nothing after the await needs
            // the UI thread, so ConfigureAwait(false) is harmless.
            await m_scrollView
                .ScrollToAsync(activeChatListItem, ScrollToPosition.Start, animated: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to scroll to active opened chat");
        }
    }

    /// <summary>
    /// Depth-first search through nested layouts in child order that returns the first match or
    /// null; for id 42 it walks the first group's layout and its items before the second group's.
    /// </summary>
    private OpenedChatListItem FindOpenedChatListItem(Microsoft.Maui.Controls.Layout layout, long chatId)
    {
        foreach (Microsoft.Maui.IView child in layout.Children)
        {
            if (child is OpenedChatListItem listItem)
            {
                // Children whose context is not an OpenedChatListItemViewModel give null here,
                // which never equals chatId.
                if ((listItem.BindingContext as OpenedChatListItemViewModel)?.ChatId == chatId)
                {
                    return listItem;
                }
            }

            if (child is Microsoft.Maui.Controls.Layout childLayout)
            {
                OpenedChatListItem foundItem = FindOpenedChatListItem(childLayout, chatId);
                if (foundItem is not null)
                {
                    return foundItem;
                }
            }
        }

        return null;
    }
}
