/*
 * Code-behind for a menu item layout that reports pointer entry to its bound item's selection
 * callback, passing the item, its position and its bounds.
 */
using GalteVan.Communicator.Controls.Extensions;

namespace GalteVan.Communicator.Controls.Menu
{
    public partial class MenuItemView : StackLayout
    {
        public MenuItemView()
        {
            InitializeComponent();
        }

        private void OnPointerEntered(object sender, PointerEventArgs e)
        {
            // Other binding contexts are ignored.
            if (BindingContext is MenuItemViewModel menuItem)
            {
                var args = new MenuItemPointerEnteredEventArgs { MenuItem = menuItem, ItemAbsolutePosition = this.AbsolutePosition(), ItemBounds = Bounds };
                // Nothing is raised when no callback is set.
                menuItem.ItemSelected?.Invoke(args);
            }
        }
    }
}
