/*
 * Holds the state of one menu: its items, the item under the pointer, whether the menu is open and
 * where it is placed. Items assigned to MenuItemViewModels are wired back to this model. A pointer
 * entering an item records its position and bounds and sets SelectedItem, and a click clears the
 * selection, closes the menu and forwards the item to the constructor callback. OpenMenu refreshes
 * update badges, sets the position and opens the menu, while CloseMenu and a background click only
 * close it.
 */
using System.ComponentModel;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Menu;

public class MenuViewModel : INotifyPropertyChanged
{
	private MenuItemViewModel[] m_menuItemViewModels;
	private MenuItemViewModel m_selectedItem;
	private Point m_selectedItemAbsolutePosition;
	private Rect m_selectedItemBounds;
	private readonly Action<MenuItemViewModel> m_onItemClicked;

	private bool m_isMenuOpened;
	private NullablePoint m_menuPosition;
	private UserPreviewViewModel m_userPreviewViewModel;

	public MenuViewModel(Action<MenuItemViewModel> onItemClicked = null)
	{
		m_menuItemViewModels = [];
		m_onItemClicked = onItemClicked;
		BackgroundClickedCommand = new Command(OnBackgroundClickedCommand);
		DataTemplateSelector = new MenuTemplateSelector();
	}


	public bool IsMenuOpened
	{
		get => m_isMenuOpened;
		set
		{
			if(m_isMenuOpened != value)
			{
				// The old selection is cleared only when the menu goes from closed to open, so a
				// reopened menu starts with nothing highlighted and its submenu hidden.
				if (m_isMenuOpened == false)
				{
					SelectedItem = null;
				}
				m_isMenuOpened = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMenuOpened)));
			}
		}
	}

	public NullablePoint MenuPosition
	{
		get => m_menuPosition;
		set
		{
			if (m_menuPosition != value)
			{
				m_menuPosition = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MenuPosition)));
			}
		}
	}

	public MenuItemViewModel SelectedItem
	{
		get => m_selectedItem;
		private set
		{
			if (m_selectedItem != value)
			{
				// Only the item equal to the new value is marked selected, and a null value clears
				// every item's flag.
				foreach (MenuItemViewModel mi in MenuItemViewModels)
				{
					mi.IsSelected = mi == value;
				}

				m_selectedItem = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
			}
		}
	}

	public Point SelectedItemAbsolutePosition
	{
		get => m_selectedItemAbsolutePosition;
	}

	public Rect SelectedItemBounds
	{
		get => m_selectedItemBounds;
	}

	public MenuItemViewModel[] MenuItemViewModels
	{
		get => m_menuItemViewModels;
		set
		{
			if (m_menuItemViewModels != value)
			{
				// Null is stored as an empty array, so the loops over the items never meet null.
				m_menuItemViewModels = value ?? [];
				InitializeItems();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MenuItemViewModels)));
			}
		}
	}

	public DataTemplateSelector DataTemplateSelector { get; set; }

	public ICommand BackgroundClickedCommand { get; init; }

	public UserPreviewViewModel UserPreviewViewModel
	{
		get => m_userPreviewViewModel;
		set
		{
			if (m_userPreviewViewModel != value)
			{
				m_userPreviewViewModel = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserPreviewViewModel)));
			}
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public void OpenMenu(Point? point)
	{
		// The update service is resolved from the main window's services, and if any link in that
		// chain is missing, no item gets the badge.
		var updateMonitorService = Microsoft.Maui.Controls.Application.Current?.GetMainWindow()
			?.Handler?.MauiContext?.Services
			?.GetService(typeof(UpdateMonitorService)) as UpdateMonitorService;

		foreach (var item in m_menuItemViewModels)
		{
			// Only an item whose Text is exactly "About" can show the badge.
			item.HasUpdate = item.Text == "About" && (updateMonitorService?.HasAvailableUpdate == true);
		}

		// A null point yields a position with both coordinates null.
		MenuPosition = new NullablePoint(point?.X, point?.Y);
		IsMenuOpened = true;
	}

	public void CloseMenu()
	{
		IsMenuOpened = false;
	}

	public void OnItemClicked(MenuItemViewModel menuItemViewModel)
	{
		SelectedItem = null;
		IsMenuOpened = false;
		m_onItemClicked?.Invoke(menuItemViewModel);
	}

	private void OnBackgroundClickedCommand(object obj)
	{
		IsMenuOpened = false;
	}

	private void InitializeItems()
	{
		foreach (MenuItemViewModel item in m_menuItemViewModels)
		{
			item.ItemSelected = OnItemSelected;
			item.ItemClicked = OnItemClicked;
			item.IsSelected = false;
		}
	}

	private void OnItemSelected(MenuItemPointerEnteredEventArgs selectedModel)
	{
		// Position and bounds are stored before SelectedItem changes, because the SelectedItem
		// notification is what makes MenuView read them to place the submenu.
		m_selectedItemAbsolutePosition = selectedModel.ItemAbsolutePosition;

		m_selectedItemBounds = selectedModel.ItemBounds;

		SelectedItem = selectedModel.MenuItem;
	}
}
