/*
 * Builds the context menu for a contact row, a contact group, or empty space, reusing one fixed
 * set of menu items. AdaptForContact, AdaptForGroup or AdaptForNothing swaps MenuItemViewModels to
 * the matching array. These methods also set the id each item's command receives and toggle item
 * visibility. The Profile, Copy and Task items ignore their command parameter. They act on the id
 * stored by the last Adapt call, so an Adapt call must come before the menu is shown.
 */
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Menu;

namespace GalteVan.Communicator.Controls.Contacts;

/// <summary>
/// Item arrays are built once in the constructor; later calls only swap the array and change
/// parameters and visibility.
/// </summary>
public class ContextMenuViewModel : MenuViewModel
{
    private readonly ContactCommandsViewModel m_contactCommandsViewModel;
    private readonly GaltevanUrlService m_galtevanUrlService;
    private readonly UserService m_userService;
    private readonly Jobs m_jobs;

    private readonly MenuItemViewModel m_callMenuItem;
    private readonly MenuItemViewModel m_callMobileMenuItem;
    private readonly MenuItemViewModel m_chatMenuItem;
    private readonly MenuItemViewModel m_taskMenuItem;
    private readonly MenuItemViewModel m_profileMenuItem;
    private readonly MenuItemViewModel m_copyMenuItem;
    private readonly MenuItemViewModel m_addToFavoritesMenuItem;
    private readonly MenuItemViewModel m_removeFromFavoritesMenuItem;
    private readonly MenuItemViewModel m_hideMenuItem;
    private readonly MenuItemViewModel m_allMenuItem;
    private readonly MenuItemViewModel m_collapseMenuItem;
    private readonly MenuItemViewModel m_uncollapseMenuItem;

    /// <summary>
    /// Holds the contact id or group id from the last Adapt call; AdaptForNothing leaves it
    /// unchanged.
    /// </summary>
    private long m_contactId;

    /// <summary>
    /// These arrays share item instances, so a visibility or parameter set through one array also
    /// shows through the others.
    /// </summary>
    private MenuItemViewModel[] m_contactMenuItems;
    private MenuItemViewModel[] m_groupMenuItems;
    private MenuItemViewModel[] m_nothingMenuItems;

    /// <summary>
    /// Passes null to the base constructor, and the menu starts with the contact items.
    /// </summary>
    public ContextMenuViewModel(MenuItemViewModel[] subMenuItemViewModels, ContactCommandsViewModel contactCommandsViewModel, GaltevanUrlService galtevanUrlService,
        UserService userService, Jobs jobs)
        : base(null)
    {
        m_contactCommandsViewModel = contactCommandsViewModel;
        m_galtevanUrlService = galtevanUrlService;
        m_userService = userService;
        m_jobs = jobs;

        m_callMenuItem = new MenuItemViewModel
        {
            Image = "calls_green.svg",
            Text = "Call",
            ItemCommand = contactCommandsViewModel.CallCommand
        };

        m_callMobileMenuItem = new MenuItemViewModel
        {
            Image = "calls_mobile_green.svg",
            Text = "Call mobile",
            ItemCommand = contactCommandsViewModel.CallMobileCommand,
            HasBorder = true
        };

        m_chatMenuItem = new MenuItemViewModel
        {
            Image = "chat_blue.svg",
            Text = "Chat",
            ItemCommand = contactCommandsViewModel.ChatCommand
        };

        m_taskMenuItem = new MenuItemViewModel
        {
            Image = "events.svg",
            Text = "Task",
            ItemCommand = new Command(OnTaskCommand)
        };

        m_profileMenuItem = new MenuItemViewModel
        {
            Image = "contacts.svg",
            Text = "Profile",
            ItemCommand = new Command(OnProfileCommand),
            HasBorder = true
        };

        m_copyMenuItem = new MenuItemViewModel
        {
            Image = "copy.svg",
            Text = "Copy",
            ItemCommand = new Command(OnCopyCommand),
            HasBorder = true
        };

        m_addToFavoritesMenuItem = new MenuItemViewModel
        {
            Image = "favorite.svg",
            ItemCommand = contactCommandsViewModel.AddToFavoritesCommand,
            Text = "To Favorites",
            HasBorder = true
        };

        m_removeFromFavoritesMenuItem = new MenuItemViewModel
        {
            Image = "favorite_remove.svg",
            ItemCommand = contactCommandsViewModel.RemoveFromFavoritesCommand,
            Text = "Remove",
            IsVisible = false,
            HasBorder = true
        };

        m_hideMenuItem = new MenuItemViewModel
        {
            Image = "hide.svg",
            ItemCommand = contactCommandsViewModel.HideCommand,
            Text = "Hide"
        };

        // Carries the caller's submenu items, which also serve on their own as the menu for empty
        // space.
        m_allMenuItem = new MenuItemViewModel
        {
            Text = "All",
            SubItems = subMenuItemViewModels
        };

        m_collapseMenuItem = new MenuItemViewModel
        {
            Image = "chat_collapse.svg",
            Text = "Collapse",
            ItemCommand = m_contactCommandsViewModel.ToggleGroupCollapsingCommand,
            HasBorder = true
        };

        m_uncollapseMenuItem = new MenuItemViewModel
        {
            Image = "left_justify.svg",
            Text = "Uncollapse",
            ItemCommand = m_contactCommandsViewModel.ToggleGroupCollapsingCommand,
            HasBorder = true
        };

        // Contact menu: both favorite items are listed, and AdaptForContact decides which of them
        // shows.
        m_contactMenuItems = new[] { m_callMenuItem, m_callMobileMenuItem, m_chatMenuItem, m_taskMenuItem, m_profileMenuItem, m_copyMenuItem, m_hideMenuItem,
            m_addToFavoritesMenuItem, m_removeFromFavoritesMenuItem, m_allMenuItem };
        // Group menu: calls, chat and hide take the group id as parameter, and exactly one of
        // collapse and uncollapse is visible after AdaptForGroup.
        m_groupMenuItems = new[] { m_callMenuItem, m_chatMenuItem, m_hideMenuItem, m_collapseMenuItem, m_uncollapseMenuItem, m_allMenuItem };
        m_nothingMenuItems = m_allMenuItem.SubItems;
        MenuItemViewModels = m_contactMenuItems;
    }

    /// <summary>
    /// Points the contact items at this row's user id.
    /// </summary>
    public void AdaptForContact(ContactViewModel contactViewModel)
    {
        m_contactId = contactViewModel.UserId;
        MenuItemViewModels = m_contactMenuItems;
        // Every item in the contact array gets the id, including the "All" submenu holder.
        foreach (MenuItemViewModel menuItemViewModel in MenuItemViewModels)
            menuItemViewModel.ItemCommandParameter = contactViewModel.UserId;

        // Add-to-favorites is decided by FavoriteUserIds, while the remove and hide items follow
        // the row's own IsFavorite flag.
        m_addToFavoritesMenuItem.IsVisible = !m_contactCommandsViewModel.FavoriteUserIds.Contains(contactViewModel.UserId);
        m_removeFromFavoritesMenuItem.IsVisible = contactViewModel.IsFavorite;
        m_hideMenuItem.IsVisible = !contactViewModel.IsFavorite;
    }

    /// <summary>
    /// Group ids of zero or below get only the submenu items, and their parameters are left
    /// untouched.
    /// </summary>
    public void AdaptForGroup(ContactGroupViewModel contactGroupViewModel)
    {
        m_contactId = contactGroupViewModel.GroupId;
        if (contactGroupViewModel.GroupId <= 0)
        {
            MenuItemViewModels = m_nothingMenuItems;
            return;
        }

        MenuItemViewModels = m_groupMenuItems;
        foreach (MenuItemViewModel menuItemViewModel in MenuItemViewModels)
            menuItemViewModel.ItemCommandParameter = contactGroupViewModel.GroupId;

        // A group counts as collapsed when none of its rows is visible, which includes an empty
        // group. Example: three rows all hidden give isCollapsed true, so Uncollapse shows and
        // Collapse hides.
        bool isCollapsed = !contactGroupViewModel.Any(contactViewModel => contactViewModel.IsVisible);
        m_collapseMenuItem.IsVisible = !isCollapsed;
        m_uncollapseMenuItem.IsVisible = isCollapsed;
    }

    public void AdaptForNothing()
    {
        MenuItemViewModels = m_nothingMenuItems;
    }

    /// <summary>
    /// Opens the profile page for the stored id in the default browser and passes the task to Jobs
    /// under a label built from the class and method names.
    /// </summary>
    private void OnProfileCommand(object? obj)
    {
        string link = m_galtevanUrlService.GetProfileLink(m_contactId);
        m_jobs.Add($"{nameof(ContextMenuViewModel)}.{nameof(OnProfileCommand)}", Browser.Default.OpenAsync(link));
    }

    /// <summary>
    /// Copies a one-line summary of the stored user, and copies nothing when UserService does not
    /// know the id.
    /// </summary>
    private void OnCopyCommand(object? obj)
    {
        User? user = m_userService.GetUser(m_contactId);
        if (user != null)
        {
            // Name N, department D and position P give "N D/P". With no department the result is
            // "N P", and an empty name with department D gives "D/P" with no leading space.
            StringBuilder stringBuilder = new(user.Name);
            if (!string.IsNullOrEmpty(user.DepartmentName))
            {
                if (stringBuilder.Length > 0)
                    stringBuilder.Append(' ');

                stringBuilder.Append(user.DepartmentName);
            }

            if (!string.IsNullOrEmpty(user.Position))
            {
                // A slash joins position to department, and a space joins it to the name only when
                // no department was written.
                if (!string.IsNullOrEmpty(user.DepartmentName))
                {
                    stringBuilder.Append('/');
                }
                else if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append(user.Position);
            }

            Clipboard.Default.SetTextAsync(stringBuilder.ToString());
        }
    }

    /// <summary>
    /// Opens a new-task page for a one-element id list holding the stored id, handed to Jobs like
    /// the profile page.
    /// </summary>
    private void OnTaskCommand(object? obj)
    {
        string link = m_galtevanUrlService.GetNewTaskLink([m_contactId]);
        m_jobs.Add($"{nameof(ContextMenuViewModel)}.{nameof(OnTaskCommand)}", Browser.Default.OpenAsync(link));
    }
}
