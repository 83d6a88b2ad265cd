/*
 * Code-behind for a grid button that toggles a popup menu. The inner menu view shares the button's
 * binding context, and an attached behavior places that view at the view model's MenuPosition.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.Extensions;

namespace GalteVan.Communicator.Controls.Menu;

public partial class MenuButton : Grid
{
    public MenuButton()
    {
        InitializeComponent();
        menuView.SetBinding(BindableObject.BindingContextProperty, static (MenuButton view) => view.BindingContext, source: this);
        
        AbsolutePositionBehavior absolutePositionBehavior = new AbsolutePositionBehavior();
        absolutePositionBehavior.SetBinding(BindableObject.BindingContextProperty, static (MenuButton view) => view.BindingContext, BindingMode.OneWay, source: this
        );
        // MenuPosition goes through a converter looked up in application resources, with an
        // all-null NullablePoint as the parameter; the binding path is typed against
        // LoginPageMenuViewModel.
        absolutePositionBehavior.SetBinding(
            AbsolutePositionBehavior.AbsolutePositionProperty,
            static (LoginPageMenuViewModel viewModel) => viewModel.MenuPosition,
            BindingMode.OneWay,
            converter: Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
            converterParameter: new GalteVan.Communicator.Controls.Models.NullablePoint(null, null)
        );
        menuView.Behaviors.Add(absolutePositionBehavior);
    }
    
    private void OnClicked(object sender, EventArgs e)
    {
        if(BindingContext is not MenuViewModel menuViewModel)
            return;
        
        if (menuViewModel.IsMenuOpened)
        {
            menuViewModel.CloseMenu();
            return;
        }
        
        // Opening anchors the menu at the button's centre in absolute coordinates, e.g. a 40×20
        // button at (100, 50) gives (120, 60).
        var absolutePosition = this.AbsolutePosition();
        var menuPosition = new Point(absolutePosition.X + Width / 2, absolutePosition.Y + Height / 2);
        menuViewModel.OpenMenu(menuPosition);
    }
}
