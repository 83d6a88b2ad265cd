/*
 * Holds the tab strip state: four button view models with Contacts selected at start, commands for
 * the gap areas between buttons, and update markers fed by the calls journal and events services.
 * SelectTab is handed to each button view model and is also used by OpenEventsTab and
 * OpenCallsTab. It reports every change through TabChanged. Gap areas are resolved to a
 * neighbouring button by column number, and that button's own command is run. InitializeAsync
 * flags stored events after construction, and Dispose detaches from the services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Events;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Tabs
{
    public class TabsViewModel : IDisposable
    {
        private readonly EventsService m_eventsService;
        private readonly CallsJournalService m_callsJournalService;
        private readonly ILogger m_logger;

        public TabsViewModel(
            EventsService eventsService,
            CallsJournalService callsJournalService,
            ILogger<TabsViewModel> logger)
        {
            m_eventsService = eventsService;
            m_callsJournalService = callsJournalService;
            m_logger = logger;
            ContactsViewModel = new TabsButtonViewModel(
                "Contacts",
                "contacts.svg",
                "contacts_gray.svg",
                SelectTab,
                selected: true,
                isRedMarker: false);
            CallsViewModel = new TabsButtonViewModel(
                "Calls",
                "call_blue.svg",
                "call_gray.svg",
                SelectTab,
                selected: false,
                isRedMarker: true);
            ChatsViewModel = new TabsButtonViewModel(
                "Chats",
                "chat_blue.svg",
                "chat_gray.svg",
                SelectTab,
                selected: false,
                isRedMarker: false);
            EventsViewModel = new TabsButtonViewModel(
                "Events",
                "events.svg",
                "events_gray.svg",
                SelectTab,
                selected: false,
                isRedMarker: false);
            PointerEnteredCommand = new Command<int>(OnPointerEnteredCommand);
            PointerExitedCommand = new Command<int>(OnPointerExitedCommand);
            SpanClickCommand = new Command<int>(OnSpanClickCommand);
            // These handlers give the services a reference to this instance until Dispose removes
            // them.
            m_callsJournalService.CallsUpdated += OnCallsUpdated;
            m_eventsService.EventsReceived += OnEventsReceived;
        }

        public TabsButtonViewModel ContactsViewModel { get; }

        public TabsButtonViewModel CallsViewModel { get; }

        public TabsButtonViewModel ChatsViewModel { get; }

        public TabsButtonViewModel EventsViewModel { get; }

        public Command<int> PointerEnteredCommand { get; }

        public Command<int> PointerExitedCommand { get; }

        public Command<int> SpanClickCommand { get; }

        public event Action<TabsEnum>? TabChanged;

        public void SelectTab(TabsButtonViewModel tabViewModel)
        {
            // Selecting the tab that is already selected does nothing and raises no TabChanged. If
            // no tab is selected, GetSelected returns null and any argument passes.
            if (GetSelected() == tabViewModel)
                return;
            // Each flag comes from a reference comparison, so afterwards at most one tab is
            // selected, and none if the argument is not one of the four.
            ContactsViewModel.Selected = ContactsViewModel == tabViewModel;
            CallsViewModel.Selected = CallsViewModel == tabViewModel;
            ChatsViewModel.Selected = ChatsViewModel == tabViewModel;
            EventsViewModel.Selected = EventsViewModel == tabViewModel;
            TabChanged?.Invoke(GetSelectedTabsEnum());
        }

        public async Task InitializeAsync()
        {
            // ConfigureAwait(false) lets the rest run on a thread-pool thread, so HasUpdates may
            // be set off the UI thread. Only a tid above zero sets the marker.
            var tid = await m_eventsService.GetLastEventTidAsync().ConfigureAwait(false);
            if (tid > 0)
            {
                EventsViewModel.HasUpdates = true;
            }
        }

        public void Dispose()
        {
            m_callsJournalService.CallsUpdated -= OnCallsUpdated;
            m_eventsService.EventsReceived -= OnEventsReceived;
        }

        public void OpenEventsTab()
        {
            SelectTab(EventsViewModel);
            // The null-forgiving operators assume an application and a main window exist. That
            // window is activated after the tab switch.
            Application.Current!.ActivateWindow(Application.Current!.GetMainWindow()!);
        }

        public void OpenCallsTab()
        {
            SelectTab(CallsViewModel);
            Application.Current!.ActivateWindow(Application.Current!.GetMainWindow()!);
        }

        private TabsButtonViewModel? GetSelected()
        {
            if (ContactsViewModel.Selected)
                return ContactsViewModel;
            if (CallsViewModel.Selected)
                return CallsViewModel;
            if (ChatsViewModel.Selected)
                return ChatsViewModel;
            if (EventsViewModel.Selected)
                return EventsViewModel;
            return null;
        }

        private TabsEnum GetSelectedTabsEnum()
        {
            if (ContactsViewModel.Selected)
                return TabsEnum.Contacts;
            if (CallsViewModel.Selected)
                return TabsEnum.Calls;
            if (ChatsViewModel.Selected)
                return TabsEnum.Chats;
            if (EventsViewModel.Selected)
                return TabsEnum.Events;
            // This is the fallback when no tab is selected, so TabChanged still receives a value.
            return TabsEnum.Contacts;
        }

        private void OnEventsReceived(EventItem[] eventItems)
        {
            // A batch sets the marker only if it holds at least one non-deleted event, and it does
            // so even while the Events tab is open, unlike the calls marker.
            if (eventItems.Any(i => !i.IsDeleted))
                EventsViewModel.HasUpdates = true;
        }

        private void OnPointerEnteredCommand(int index)
        {
            try
            {
                var tabsButtonViewModel = GetTargetButtonViewModel(index);
                // A column with no mapping yields null and nothing runs. An exception from the
                // button command is logged here instead of propagating.
                tabsButtonViewModel?.PointerEnteredCommand.Execute(null);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed on pointer enter command in tabs view model");
            }
        }

        private void OnPointerExitedCommand(int index)
        {
            try
            {
                var tabsButtonViewModel = GetTargetButtonViewModel(index);
                tabsButtonViewModel?.PointerExitedCommand.Execute(null);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed on pointer exit command in tabs view model");
            }
        }

        private void OnSpanClickCommand(int index)
        {
            var tabsButtonViewModel = GetTargetButtonViewModel(index);
            // The button view model is passed as the parameter of its own click command. Unlike
            // the pointer handlers, this handler catches no exceptions.
            tabsButtonViewModel?.TabsClickedCommand?.Execute(tabsButtonViewModel);
        }

        /// <summary>
        /// Maps a gap column to one of its two neighbouring buttons. The half next to a button
        /// targets that button unless it is selected, in which case the other neighbour is
        /// targeted. For example, column 1 lies beside Contacts in column 0, so it returns Calls
        /// while Contacts is selected and Contacts otherwise. Button columns and any other index
        /// return null.
        /// </summary>
        private TabsButtonViewModel? GetTargetButtonViewModel(int index)
        {
            switch (index)
            {
                case 1:
                    return ContactsViewModel.Selected ? CallsViewModel : ContactsViewModel;
                case 2:
                    return CallsViewModel.Selected ? ContactsViewModel : CallsViewModel;
                case 4:
                    return CallsViewModel.Selected ? ChatsViewModel : CallsViewModel;
                case 5:
                    return ChatsViewModel.Selected ? CallsViewModel : ChatsViewModel;
                case 7:
                    return ChatsViewModel.Selected ? EventsViewModel : ChatsViewModel;
                case 8:
                    return EventsViewModel.Selected ? ChatsViewModel : EventsViewModel;
                default:
                    return null;
            }
        }

        private void OnCallsUpdated(CallsJournalItem[] items)
        {
            try
            {
                // Only missed calls, as filtered by the service, set the marker, and only while
                // the Calls tab is not selected.
                if (m_callsJournalService.FilterMissedCalls(items).Any() && !CallsViewModel.Selected)
                {
                    CallsViewModel.HasUpdates = true;
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed on calls updated in tabs view model");
            }
        }
    }
}
