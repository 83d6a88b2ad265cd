/*
 * Builds the submenu items shared with the context menu and keeps the Hide Offline / Show Offline
 * pair in step with the online-only filter. The constructor subscribes to
 * ContactCommandsViewModel.Changed and runs the handler once so the pair is correct from the
 * start. Dispose unsubscribes.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Controls.Menu;

namespace GalteVan.Communicator.Controls.Contacts;

public class SubMenuViewModel : IDisposable
{
    private readonly ContactCommandsViewModel m_contactCommandsViewModel;

    private readonly MenuItemViewModel m_hideOfflineMenuItem;
    private readonly MenuItemViewModel m_showOfflineMenuItem;

    public SubMenuViewModel(ContactCommandsViewModel contactCommandsViewModel)
    {
        m_contactCommandsViewModel = contactCommandsViewModel;

        m_hideOfflineMenuItem = new MenuItemViewModel
        {
            Image = "hide.svg",
            Text = "Hide Offline",
            ItemCommand = contactCommandsViewModel.HideOfflineCommand
        };
        // Starts hidden; the constructor's end sets the pair from the saved offline filter.
        m_showOfflineMenuItem = new MenuItemViewModel
        {
            Image = "hide.svg",
            Text = "Show Offline",
            ItemCommand = contactCommandsViewModel.ShowOfflineCommand,
            IsVisible = false
        };
        // Order here is the order the submenu shows; the offline pair occupies one visible slot
        // because exactly one of them is visible.
        MenuItemViewModels = [new MenuItemViewModel
        {
            Image = "show.svg",
            Text = "Unhide All",
            ItemCommand = contactCommandsViewModel.ShowAllCommand
        }, m_hideOfflineMenuItem, m_showOfflineMenuItem, new MenuItemViewModel
        {
            Image = "chat_collapse.svg",
            Text = "Collapse All",
            ItemCommand = contactCommandsViewModel.CollapseAllCommand
        }, new MenuItemViewModel
        {
            Image = "left_justify.svg",
            Text = "Uncollapse All",
            ItemCommand = contactCommandsViewModel.UncollapseAllCommand
        }];

        contactCommandsViewModel.Changed += OnContactCommandsViewModelChanged;
        // Runs once now so the initial visibility matches the current filter before any Changed
        // event arrives.
        OnContactCommandsViewModelChanged();
    }

    /// <summary>
    /// Unsubscribing stops the shared ContactCommandsViewModel from keeping this instance reachable
    /// through its event.
    /// </summary>
    public void Dispose()
    {
        m_contactCommandsViewModel.Changed -= OnContactCommandsViewModelChanged;
    }

    public MenuItemViewModel[] MenuItemViewModels { get; set; }

    /// <summary>
    /// When only online contacts are shown, Show Offline appears and Hide Offline hides, and the
    /// reverse otherwise.
    /// </summary>
    private void OnContactCommandsViewModelChanged()
    {
        m_hideOfflineMenuItem.IsVisible = !m_contactCommandsViewModel.IsOnlyOnlineShown;
        m_showOfflineMenuItem.IsVisible = m_contactCommandsViewModel.IsOnlyOnlineShown;
    }
}
