/*
 * A chat journal list is built here from two parts. ChatJournalItemViewModel is one row: Update
 * turns raw chat data into the display strings and icon file, and raises PropertyChanged only for
 * values that actually change. ChatJournalView is a Grid that binds against a ChatJournalViewModel
 * set as its BindingContext. It stacks a grouped GaltevanCollectionView of these rows under a
 * context menu overlay. Row view models call back to their owner through the openContextMenu
 * delegate, so the owner decides where the menu opens.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using Point = Microsoft.Maui.Graphics.Point;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatJournalItemViewModel : INotifyPropertyChanged
{ 
    /// <summary>
    /// Both commands ignore their parameter and only toggle IsSelected, so a bound view can select
    /// or deselect the row without knowing the property.
    /// </summary>
    public ChatJournalItemViewModel(Action<ChatJournalItemViewModel, Point?> openContextMenu, ILogger logger)
    {
        m_openContextMenu = openContextMenu;
        Logger = logger;

        SetSelectedCommand = new Command(
            SetSelected);

        UnsetSelectedCommand = new Command(
            UnsetSelected);
    }

    public long ChatId { get; init; }
    public long AuthorId { get; init; }
    public bool IsPublic { get; init; }

    /// <summary>
    /// IsActive and IsWaiting raise no PropertyChanged; they are read only by UpdateImageSource to
    /// choose the icon.
    /// </summary>
    public bool IsActive { get; private set; }
    public bool IsWaiting { get; private set; }

    /// <summary>
    /// Stored already converted to local time and raises no notification, so it is only for sorting
    /// and not for display.
    /// </summary>
    public DateTime SortDate { get; private set; }

    public FileImageSource ImageSource {
        get => m_imageSource;
        private set {
            if (m_imageSource != value) {
                m_imageSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageSource)));
            }
        }
    }

    /// <summary>
    /// Unlike the other display properties, IsSelected has a public setter, so it can be changed
    /// directly as well as through the two commands.
    /// </summary>
    public bool IsSelected {
        get => m_isSelected;
        set {
            if (m_isSelected != value) {
                m_isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public bool IsSingleLine {
        get => m_isSingleLine;
        private set {
            if (m_isSingleLine != value) {
                m_isSingleLine = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSingleLine)));
            }
        }
    }

    public bool IsSubTitleVisible {
        get => m_isSubTitleVisible;
        private set {
            if (m_isSubTitleVisible != value) {
                m_isSubTitleVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSubTitleVisible)));
            }
        }
    }

    public string Time {
        get => m_time;
        private set {
            if (m_time != value) {
                m_time = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Time)));
            }
        }
    }

    public string Title
    {
        get => m_title;
        private set
        {
            if (m_title != value)
            {
                m_title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
    }

    public string SubTitle
    {
        get => m_subTitle;
        private set
        {
            if (m_subTitle != value)
            {
                m_subTitle = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubTitle)));
            }
        }
    }

    public IReadOnlyList<long> ParticipantIds { get; set; }
    public Command<long> OpenChatCommand { get; init; }
    public ICommand SetSelectedCommand { get; }
    public ICommand UnsetSelectedCommand { get; }
    public ILogger Logger { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Exceptions are logged and swallowed, so a failure partway leaves the properties set before
    /// it in place. IsActive and IsWaiting must be assigned before UpdateImageSource, because the
    /// icon depends on them.
    /// </summary>
    public void Update(string title, string subTitle, string topic, bool isActive, bool isWaiting, DateTime sortDate)
    {
        try
        {
            Title = title;

            IsActive = isActive;
            IsWaiting = isWaiting;

            // The subtitle is tested with IsNullOrWhiteSpace but the topic only with
            // IsNullOrEmpty. For example, "Ann" with topic "Sales" gives "Ann [Sales]", a blank
            // subtitle with "Sales" gives "[Sales]", and empty values for both give null.
            if (!string.IsNullOrWhiteSpace(subTitle) && !string.IsNullOrEmpty(topic))
            {
                SubTitle = subTitle + " [" + topic + "]";
            }
            else if (!string.IsNullOrWhiteSpace(subTitle))
            {
                SubTitle = subTitle;
            }
            else
            {
                SubTitle = 
                    string.IsNullOrEmpty(topic) 
                        ? null
                        : "[" + topic + "]";
            }

            // These two flags are always opposite: a row with no subtitle collapses to a single
            // line.
            IsSubTitleVisible = !string.IsNullOrEmpty(SubTitle);
            IsSingleLine = !IsSubTitleVisible;

            // DateTime.ToLocalTime treats a value of Unspecified kind as UTC. Time uses 24-hour
            // format, so 14:05 UTC shown at UTC+2 reads "16:05".
            SortDate = sortDate.ToLocalTime();
            Time = sortDate.ToLocalTime().ToString("HH:mm");

            UpdateImageSource();
        }
        catch (Exception e)
        {
            Logger.LogError(e, $"Chat #{ChatId}: Failed to update chat journal item view model");
        }
    }

    /// <summary>
    /// If no callback was passed to the constructor, this does nothing.
    /// </summary>
    public void OpenContextMenu(Point? point)
    {
        m_openContextMenu?.Invoke(this, point);
    }

    private void SetSelected(object sender)
        => IsSelected = true;

    private void UnsetSelected(object sender)
        => IsSelected = false;

    /// <summary>
    /// Public chats have three icons, and waiting wins over active. Private chats ignore IsWaiting
    /// and only switch between enabled and disabled.
    /// </summary>
    private void UpdateImageSource()
    {
        var fileName = "";
        if(IsPublic)
        {
            if (IsWaiting)
            {
                fileName = "chat_public_waiting.svg";
            }
            else if (IsActive)
            {
                fileName = "chat_public.svg"; 
            }
            else
            {
                fileName = "chat_public_closed.svg";
            }
        }
        else
        {
            if (IsActive)
            {
                fileName = "chat_journal.svg"; 
            }
            else
            {
                fileName = "chat_journal_disable.svg";
            }
        }

        // The source is replaced only when the file name differs, so repeated Update calls with
        // the same state neither create a new image source nor raise PropertyChanged. On the first
        // call ImageSource is null, so the image source is always created.
        if(ImageSource?.File != fileName)
        {
            ImageSource = Microsoft.Maui.Controls.ImageSource
                .FromFile(fileName) as FileImageSource;
        }
    }

    private string m_title;
    private string m_time;
    private string m_subTitle;
    private readonly Action<ChatJournalItemViewModel, Point?> m_openContextMenu;
    private bool m_isSelected;
    private FileImageSource m_imageSource;
    private bool m_isSingleLine;
    private bool m_isSubTitleVisible;
}

internal class ChatJournalView : Grid
{
    public ChatJournalView()
    {
        BackgroundColor = Colors.White;
        
        // The whole journal shows or hides with the view model's IsVisible flag.
        this.SetBinding(
            IsVisibleProperty,
            static (ChatJournalViewModel viewModel) => viewModel.IsVisible);

        // Order matters: in a Grid, children added later draw on top in the same cell, so the
        // context menu overlay sits above the list.
        AddGaltevanCollectionView();

        AddContextMenu();
    }

    private void AddContextMenu()
    {
        // The overlay is shown while the menu is open. A click on its background runs a command
        // that is bound once, when the context is applied.
        var backgroundClickableLayoutSource = new ClickableLayoutSource();
        backgroundClickableLayoutSource.SetBinding(
            ClickableLayoutSource.IsShownProperty,
            static (ChatJournalViewModel viewModel) => viewModel.ContextMenuViewModel.IsMenuOpened,
            mode: BindingMode.OneWay);
     
        backgroundClickableLayoutSource.SetBinding(
            ClickableLayoutSource.ClickedCommandProperty,
            static (ChatJournalViewModel viewModel) => viewModel.ContextMenuViewModel.BackgroundClickedCommand,
            mode: BindingMode.OneTime);

        var menuView = new MenuView();
        // The menu's context is taken from this view's BindingContext through a OneWay binding, so
        // it follows a replaced view model. A context that is not a ChatJournalViewModel yields
        // null.
        menuView.SetBinding(
            BindingContextProperty,
            static (ChatJournalView view) => (view.BindingContext as ChatJournalViewModel)?.ContextMenuViewModel,
            mode: BindingMode.OneWay,
            source: this);

        backgroundClickableLayoutSource.Content = menuView;

        // The behavior's binding context is copied from the view, so the position binding below
        // resolves against the ChatJournalViewModel.
        var absolutePositionBehavior = new AbsolutePositionBehavior();
        absolutePositionBehavior.SetBinding(
            BindingContextProperty,
            static (ChatJournalView view) => view.BindingContext,
            mode: BindingMode.OneWay,
            source: this);
        // A null MenuPosition goes through the DefaultForNullConverter resource, with a
        // NullablePoint of two null coordinates as its parameter.
        absolutePositionBehavior.SetBinding(
            AbsolutePositionBehavior.AbsolutePositionProperty,
            static (ChatJournalViewModel viewModel) => viewModel?.ContextMenuViewModel.MenuPosition,
            mode: BindingMode.OneWay,
            converter: Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
            converterParameter: new NullablePoint(null, null));

        menuView.Behaviors.Add(absolutePositionBehavior);
        
        Add(backgroundClickableLayoutSource);
    }

    private void AddGaltevanCollectionView()
    {
        var galtevanCollectionView = new GaltevanCollectionView
        {
            BackgroundColor = Colors.White,
            CollectionName = "ChatJournal"
        };

        // Heights come from dynamic resources, so changing those resources resizes rows and group
        // headers without rebuilding the view.
        galtevanCollectionView.SetDynamicResource(GaltevanCollectionView.ItemHeightProperty, "ChatJournalItemHeight");
        galtevanCollectionView.SetDynamicResource(GaltevanCollectionView.HeaderHeightProperty, "ChatJournalGroupHeight");

        // These four bindings are OneTime. They read the value only when the binding context is
        // applied, so replacing Jobs, LoggerFactory, ChatJournalGroups or LoadDataCommand on the
        // view model later will not reach the collection view.
        galtevanCollectionView.SetBinding(
            GaltevanCollectionView.JobsProperty,
            static (ChatJournalViewModel vm) => vm.Jobs,
            BindingMode.OneTime);

        galtevanCollectionView.SetBinding(
            GaltevanCollectionView.LoggerFactoryProperty,
            static (ChatJournalViewModel vm) => vm.LoggerFactory,
            BindingMode.OneTime);

        galtevanCollectionView.SetBinding(
            GaltevanCollectionView.ItemsSourceProperty,
            static (ChatJournalViewModel vm) => vm.ChatJournalGroups,
            BindingMode.OneTime);

        galtevanCollectionView.SetBinding(
            GaltevanCollectionView.LoadCommandProperty,
            static (ChatJournalViewModel vm) => vm.LoadDataCommand,
            BindingMode.OneTime);

        // Each group header gets its ChatJournalGroupViewModel passed straight through as its
        // binding context.
        galtevanCollectionView.HeaderTemplate = new DataTemplate(() =>
        {
            var chatJournalGroupView = new ChatJournalGroupView();
            chatJournalGroupView.SetBinding(
                BindingContextProperty,
                static (ChatJournalGroupViewModel viewModel) => viewModel,
                BindingMode.OneTime);

            return chatJournalGroupView;
        });

        // Each row is a ChatJournalItemView whose binding context is the ChatJournalItemViewModel
        // itself.
        galtevanCollectionView.ItemTemplate = new DataTemplate(() =>
        {
            var chatJournalItemView = new ChatJournalItemView
            {
            };

            chatJournalItemView.SetBinding(
                BindingContextProperty,
                static (ChatJournalItemViewModel viewModel) => viewModel,
                BindingMode.OneTime);

            return chatJournalItemView;
        });

        Add(galtevanCollectionView);
    }
}
