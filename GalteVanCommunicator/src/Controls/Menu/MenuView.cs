/*
 * Draws a popup menu panel and cascades nested submenus from it. An outer border with one unit of
 * padding over the separator colour forms a thin shadowed edge around a white inner border, and
 * that border holds a stack with the optional MenuContent above the item list bound to the model's
 * items. When the selected item has sub-entries, the view lazily creates a nested MenuView in the
 * same grid, binds it to a new MenuViewModel built from those entries and positions it beside the
 * item. Closing the menu, or selecting an item without sub-entries, hides the submenu.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls.Shapes;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Controls.Menu;

[ContentProperty(nameof(MenuContent))]
internal class MenuView : Grid
{
	/// <summary>
	/// Changing MenuContent swaps the header view inside the stack through OnMenuContentChanged.
	/// </summary>
	public static readonly BindableProperty MenuContentProperty = BindableProperty.Create(
		nameof(MenuContent),
		typeof(View),
		typeof(MenuView),
		propertyChanged: (b, o, n) => ((MenuView)b).OnMenuContentChanged(o as View, n as View));

	private readonly VerticalStackLayout m_verticalStackLayout;

	private readonly VerticalStackLayout m_collectionStackLayout;

	private Border m_externalBorder;

	private Border m_border;

	private MenuView m_subMenu;

	private AbsolutePositionBehavior m_absolutePositionBehavior;
	private MenuViewModel m_subMenuViewModel;

	public MenuView()
	{
		AddBorder();
		m_verticalStackLayout = new VerticalStackLayout();
		m_border.Content = m_verticalStackLayout;
		m_collectionStackLayout = new VerticalStackLayout { Padding = new Thickness(0, 5, 0, 5) };
		m_collectionStackLayout.SetBinding(BindableLayout.ItemsSourceProperty, static (MenuViewModel viewModel) => viewModel.MenuItemViewModels);
		m_collectionStackLayout.SetBinding(BindableLayout.ItemTemplateSelectorProperty, static (MenuViewModel viewModel) => viewModel.DataTemplateSelector);

		m_verticalStackLayout.Add(m_collectionStackLayout);
	}

	public View MenuContent
	{
		get => (View)GetValue(MenuContentProperty);
		set => SetValue(MenuContentProperty, value);
	}

	private void AddBorder()
	{
		m_externalBorder = new Border
		{
			BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
			Padding = 1,
			Shadow = new Shadow
			{
				Opacity = 0.12f,
				Radius = 4,
				Offset = new Point(0, 2),
			},
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle
			{
				CornerRadius = new CornerRadius(2),
			},
			VerticalOptions = LayoutOptions.Start,
		};
		Add(m_externalBorder);

		m_border = new Border
		{
			BackgroundColor = Colors.White,
			MinimumWidthRequest = 146,
			Shadow = null,
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle
			{
				CornerRadius = new CornerRadius(2),
			},
			VerticalOptions = LayoutOptions.Start,
		};
		m_externalBorder.Content = m_border;
	}

	protected override void OnBindingContextChanged()
	{
		base.OnBindingContextChanged();
		// Detaches from the model held in the field before subscribing to the new binding context,
		// so handlers do not pile up.
		if (m_subMenuViewModel is not null)
		{
			m_subMenuViewModel.PropertyChanged -= OnSelectedItemChanged;
		}

		if (BindingContext is MenuViewModel viewModel)
		{
			m_subMenuViewModel = viewModel;
			viewModel.PropertyChanged += OnSelectedItemChanged;
		}
	}

	private void OnMenuContentChanged(View oldView, View newView)
	{
		if (oldView is not null)
		{
			m_verticalStackLayout.Remove(oldView);
		}

		if (newView is not null)
		{
			// Index 0 places the content above the item list, which the constructor added first.
			m_verticalStackLayout.Insert(0, newView);
		}
	}

	private void OnSelectedItemChanged(object sender, PropertyChangedEventArgs e)
	{
		try
		{
			if (e.PropertyName == nameof(MenuViewModel.SelectedItem))
			{
				if (BindingContext is MenuViewModel submenuViewModel
					&& submenuViewModel.SelectedItem?.SubItems?.Length > 0)
				{
					if (m_subMenu is null)
					{
						InitializeSubmenu();
					}
					// Clicks in the submenu are routed to this menu's OnItemClicked, so picking a
					// sub-entry clears the selection, closes this menu and reaches this menu's
					// callback.
					m_subMenuViewModel = new MenuViewModel(submenuViewModel.OnItemClicked) 
					{ 
						MenuItemViewModels = submenuViewModel.SelectedItem.SubItems,
						DataTemplateSelector = submenuViewModel.DataTemplateSelector,
					};
					m_subMenu.BindingContext = m_subMenuViewModel;

					m_subMenu.IsVisible = true;
					// The submenu starts 6 units left of the item's right edge, level with the
					// item's top. For example, an item at absolute X 100 with width 150 puts the
					// submenu at X 244.
					m_absolutePositionBehavior.AbsolutePosition 
						= new NullablePoint(
							submenuViewModel.SelectedItemAbsolutePosition.X + submenuViewModel.SelectedItemBounds.Width - 6,
							submenuViewModel.SelectedItemAbsolutePosition.Y);

					// отрицательный отступ для того, чтобы при ширине в ноль, он выравнивался по x слоя его родителя
					// так как свойство Bounds у него должно быть задано обязательно, иначе поведение не задействуется
					m_absolutePositionBehavior.Bounds = new Rect(
						submenuViewModel.SelectedItemBounds.X,
						submenuViewModel.SelectedItemBounds.Y,
						submenuViewModel.SelectedItemBounds.Width - 6,
						submenuViewModel.SelectedItemBounds.Height);
				}
				else
				{
					if (m_subMenu is not null)
					{
						m_subMenu.BindingContext = null;
						m_subMenu.IsVisible = false;
					}
				}
			}
			else if (e.PropertyName == nameof(MenuViewModel.IsMenuOpened))
			{
				if (BindingContext is MenuViewModel menuViewModel && !menuViewModel.IsMenuOpened)
				{
					if (m_subMenu is not null)
					{
						m_subMenu.BindingContext = null;
						m_subMenu.IsVisible = false;
					}
				}
				else
				{
					// When the menu is open, or the binding context is not a MenuViewModel, the
					// item list's measure is invalidated so it lays out again.
					m_collectionStackLayout.InvalidateMeasure();
				}
			}
		}
		catch (Exception ex)
		{
			// Exceptions are logged rather than rethrown, so a failure here does not escape from
			// the model setter that raised PropertyChanged.
			UILogger.LogError(ex, "Failed on selected item change in MenuView");
		}
	}

	private void InitializeSubmenu()
	{
		// The submenu is itself a MenuView added to this grid, so it can cascade its own submenu
		// in the same way. The behaviour is kept so it can move the submenu on every later
		// selection.
		m_subMenu = new MenuView();
		Add(m_subMenu);
		m_absolutePositionBehavior = new AbsolutePositionBehavior();
		m_subMenu.Behaviors.Add(m_absolutePositionBehavior);
	}
}
