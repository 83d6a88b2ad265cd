/*
 * Returns the same single MenuItemView template for every item, whatever the item is.
 */
namespace GalteVan.Communicator.Controls.Menu;

public class MenuTemplateSelector : DataTemplateSelector
{
	private readonly DataTemplate m_menuItemView;

	public MenuTemplateSelector()
	{
		m_menuItemView = new DataTemplate(typeof(MenuItemView));
	}

	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		return m_menuItemView;
	}
}
