/*
 * A view model for one contact group: a range-observable collection of contact view models, plus
 * the selection, chat-mode and button-visibility state a view binds to. The constructor takes its
 * commands from a shared ContactCommandsViewModel and subscribes to that object's Changed event so
 * IsCollapsed is raised again; Dispose removes that subscription. Selection and chat mode,
 * together with the main call view type read at that moment, go into UpdateButtonVisibility.
 * Nothing here listens to MainCallActionsViewModel, so visibility is recomputed only at
 * construction, on selection changes and in SetChatMode. Contacts that leave through remove,
 * replace or clear are disposed here.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Contacts
{
    public class ContactGroupViewModel : RangeObservableCollection<ContactViewModel>, IDisposable
    {
        #region Constants

        /// <summary>
        /// Special group ids. The comparer puts favourites first and this catch-all group last, and
        /// neither shows group controls. The GroupId &gt; 0 checks below treat both, and any other
        /// non-positive id, as special.
        /// </summary>
        public const long DEPARTMENT_ID_FOR_FAVORITES = -1;
        public const long DEPARTMENT_ID_ETC = 0;

        #endregion

        #region Private Fields

        /// <summary>
        /// Optional; when null, the exceptions caught in OnCollectionChanged and ClearItems are
        /// swallowed with no log.
        /// </summary>
        private readonly ILogger? m_logger;

        private readonly ContactCommandsViewModel m_contactCommandsViewModel;
        private readonly Action<ContactGroupViewModel>? m_onSelected;
        private readonly Action<ContactGroupViewModel, Point?>? m_openContextMenu;

        private bool m_isSelected;
        private bool m_isChecked;
        private bool m_isChatModeEnabled;
        private Command<long>? m_switchParticipantCommand;

        private bool m_isCheckboxVisible;
        private bool m_isCheckboxPaddingVisible;

        private bool m_isCommonButtonsVisible;
        private bool m_isAddToCallButtonVisible;
        private bool m_isTransferCallButtonVisible;

        #endregion

        #region Constructors

        /// <summary>
        /// The contacts and synchronizationRoot go to the base collection, which exposes the root
        /// as SynchronizationRoot for the locks below. Backing fields are assigned directly, so no
        /// PropertyChanged is raised during construction. UpdateButtonVisibility runs last because
        /// it reads MainCallActionsViewModel, GroupId and chat mode, which must already be set.
        /// </summary>
        public ContactGroupViewModel(
            string groupName, long groupId, bool isChatModeEnabled, Command<long>? switchParticipantCommand,
            ContactViewModel[] contactViewModels, object synchronizationRoot,
            ContactCommandsViewModel contactCommandsViewModel, MainCallActionsViewModel mainCallActionsViewModel,
            Action<ContactGroupViewModel>? onSelected,
            Action<ContactGroupViewModel, Point?>? openContextMenu, ILogger? logger) :
            base(contactViewModels, synchronizationRoot)
        {
            m_logger = logger;

            GroupName = groupName;
            GroupId = groupId;

            m_contactCommandsViewModel = contactCommandsViewModel;
            m_onSelected = onSelected;
            m_openContextMenu = openContextMenu;

            m_isChatModeEnabled = isChatModeEnabled;
            m_switchParticipantCommand = switchParticipantCommand;

            CallCommand = contactCommandsViewModel.CallCommand;
            ChatCommand = contactCommandsViewModel.ChatCommand;

            MainCallActionsViewModel = mainCallActionsViewModel;

            SetSelectedCommand = new Command(OnSetSelectedCommand);
            UnsetSelectedCommand = new Command(OnUnsetSelectedCommand);
            LongPressCommand = new Command(OnLongPressCommand);
            GroupTitleClickedCommand = m_contactCommandsViewModel.ToggleGroupCollapsingCommand;

            // The handler reads m_contactCommandsViewModel, so the shared object holds a reference
            // to this group until Dispose unsubscribes.
            m_contactCommandsViewModel.Changed += OnContactCommandsViewModelChanged;

            // Only the two special ids are excluded. For example, -1 or 0 gives false, 42 gives
            // true, and -5 also gives true.
            AreControlsVisible = (groupId != DEPARTMENT_ID_FOR_FAVORITES) && (groupId != DEPARTMENT_ID_ETC);

            UpdateButtonVisibility();
        }

        #endregion

        #region Public Properties

        public bool IsChatModeEnabled
        {
            get => m_isChatModeEnabled;
            private set
            {
                if (m_isChatModeEnabled != value)
                {
                    m_isChatModeEnabled = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChatModeEnabled)));
                }
            }
        }


        public bool IsChecked
        {
            get => m_isChecked;
            set
            {
                if (m_isChecked != value)
                {
                    m_isChecked = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }


        public string GroupName { get; }

        public long GroupId { get; }

        public Command<long> CallCommand { get; }

        public Command<long> ChatCommand { get; }

        /// <summary>
        /// Computed on each read from the shared toggled-id collection and has no backing field.
        /// Change notification comes only from OnContactCommandsViewModelChanged.
        /// </summary>
        public bool IsCollapsed => m_contactCommandsViewModel.ToggledDepartmentIds.Contains(GroupId);

        public Command<long>? SwitchParticipantCommand
        {
            get => m_switchParticipantCommand;
            private set
            {
                if (m_switchParticipantCommand != value)
                {
                    m_switchParticipantCommand = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SwitchParticipantCommand)));
                }
            }
        }

        public Command<long>? GroupTitleClickedCommand { get; }

        public Command SetSelectedCommand { get; }

        public Command UnsetSelectedCommand { get; }

        public ICommand LongPressCommand { get; }

        public bool IsCheckboxVisible
        {
            get => m_isCheckboxVisible;
            set
            {
                if (m_isCheckboxVisible != value)
                {
                    m_isCheckboxVisible = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckboxVisible)));
                }
            }
        }

        public bool IsCheckboxPaddingVisible
        {
            get => m_isCheckboxPaddingVisible;
            set
            {
                if (m_isCheckboxPaddingVisible != value)
                {
                    m_isCheckboxPaddingVisible = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckboxPaddingVisible)));
                }
            }
        }

        public bool IsCommonButtonsVisible
        {
            get => m_isCommonButtonsVisible;
            set
            {
                if (m_isCommonButtonsVisible != value)
                {
                    m_isCommonButtonsVisible = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCommonButtonsVisible)));
                }
            }
        }

        public bool IsAddToCallButtonVisible
        {
            get => m_isAddToCallButtonVisible;
            set
            {
                if (m_isAddToCallButtonVisible != value)
                {
                    m_isAddToCallButtonVisible = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAddToCallButtonVisible)));
                }
            }
        }

        public bool IsTransferCallButtonVisible
        {
            get => m_isTransferCallButtonVisible;
            set
            {
                if (m_isTransferCallButtonVisible != value)
                {
                    m_isTransferCallButtonVisible = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTransferCallButtonVisible)));
                }
            }
        }

        /// <summary>
        /// Every setter in this class raises this overriding event directly, instead of going
        /// through a base helper.
        /// </summary>
        protected override event PropertyChangedEventHandler? PropertyChanged;

        public bool AreControlsVisible { get; }

        /// <summary>
        /// Visibility is recomputed before anything is notified. The onSelected callback fires only
        /// on a change to true and runs before the IsSelected notification is raised.
        /// </summary>
        public bool IsSelected
        {
            get => m_isSelected;
            set
            {
                if (m_isSelected != value)
                {
                    m_isSelected = value;

                    UpdateButtonVisibility();

                    if (m_isSelected)
                    {
                        m_onSelected?.Invoke(this);
                    }

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public MainCallActionsViewModel MainCallActionsViewModel { get; }

        #endregion

        #region Public Methods

        public void OpenContextMenu(Point? point)
        {
            m_openContextMenu?.Invoke(this, point);
        }

        /// <summary>
        /// Runs under SynchronizationRoot so the loop over contacts uses the same lock as
        /// ClearItems and DisposeContacts. Setting IsSelected to false recomputes visibility only
        /// if the group was selected, so the explicit UpdateButtonVisibility call covers an
        /// unselected group whose chat mode just changed.
        /// </summary>
        public void SetChatMode(bool isChatModeEnabled, Command<long>? switchParticipantCommand)
        {
            lock (SynchronizationRoot)
            {
                IsChatModeEnabled = isChatModeEnabled;
                SwitchParticipantCommand = switchParticipantCommand;
                IsSelected = false;

                UpdateButtonVisibility();

                foreach (var contactViewModel in this)
                {
                    contactViewModel.SetChatMode(isChatModeEnabled, switchParticipantCommand);
                }
            }
        }

        public override string ToString()
        {
            return $"{GroupId} {GroupName}";
        }

        /// <summary>
        /// Only detaches from the shared commands object. The contacts are not disposed here;
        /// DisposeContacts does that.
        /// </summary>
        public void Dispose()
        {
            m_contactCommandsViewModel.Changed -= OnContactCommandsViewModelChanged;
        }

        /// <summary>
        /// Disposes every contact but leaves it in the collection, so callers should not use the
        /// items afterwards.
        /// </summary>
        public void DisposeContacts()
        {
            lock (SynchronizationRoot)
            {
                foreach (var contactViewModel in this)
                {
                    contactViewModel.Dispose();
                }
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The base notification is raised first, so listeners see the change before the old items
        /// are disposed. For Reset, OldItems is normally null and the fallback yields nothing,
        /// which is why ClearItems disposes its own snapshot. Any exception, including one thrown
        /// by a listener, is logged and swallowed.
        /// </summary>
        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                base.OnCollectionChanged(e);

                if ((e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove) ||
                    (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace) ||
                    (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset))
                {
                    foreach (var oldItem in e.OldItems ?? Array.Empty<ContactViewModel>())
                    {
                        if (oldItem is ContactViewModel item)
                        {
                            item.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed on collection changed in contact group view model");
            }
        }

        protected override void ClearItems()
        {
            lock (SynchronizationRoot)
            {
                try
                {
                    // A snapshot is needed because the collection is empty after base.ClearItems
                    // and the Reset event carries no old items.
                    var contactViewModels = this.ToArray();

                    base.ClearItems();

                    foreach (var contactViewModel in contactViewModels)
                    {
                        contactViewModel.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    m_logger?.LogError(ex, "Failed to clear items in contacts group view model");
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Bound as a command; the sender is ignored and the IsSelected setter does the rest.
        /// </summary>
        private void OnSetSelectedCommand(object? sender)
        {
            IsSelected = true;
        }

        private void OnUnsetSelectedCommand(object? sender)
        {
            IsSelected = false;
        }

        /// <summary>
        /// A long press opens the context menu with no position, unlike OpenContextMenu, which
        /// passes a point.
        /// </summary>
        private void OnLongPressCommand(object? obj)
        {
            m_openContextMenu?.Invoke(this, null);
        }

        /// <summary>
        /// Raised on every Changed event, whether or not this group's id was toggled, so each
        /// group's view re-reads IsCollapsed.
        /// </summary>
        private void OnContactCommandsViewModelChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCollapsed)));
        }

        /// <summary>
        /// Example: with GroupId 42, selected, Conference view and chat mode off, the add-to-call
        /// button shows and the common, transfer and checkbox items stay hidden. With the same
        /// group in a Normal view, only the common buttons show. In chat mode, group 0 gets
        /// checkbox padding instead of a checkbox, and the common buttons are hidden.
        /// </summary>
        private void UpdateButtonVisibility()
        {
            IsCommonButtonsVisible = IsSelected
                                        && (MainCallActionsViewModel.MainCallViewType == MainCallViewType.Normal)
                                            && !IsChatModeEnabled;

            IsAddToCallButtonVisible = GroupId > 0
                                        && IsSelected
                                            && (MainCallActionsViewModel.MainCallViewType == MainCallViewType.Conference);

            // Exactly one of the checkbox and its padding is visible in chat mode, and neither is
            // visible outside it, so special groups keep the same indentation without being
            // checkable.
            IsCheckboxVisible = (GroupId > 0) && IsChatModeEnabled;
            IsCheckboxPaddingVisible = (GroupId <= 0) && IsChatModeEnabled;

            IsTransferCallButtonVisible = GroupId > 0
                                           && IsSelected
                                               && (MainCallActionsViewModel.MainCallViewType == MainCallViewType.Transfer);
        }

        #endregion
    }
}
