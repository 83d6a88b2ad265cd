/*
 * Wires the context menu view to this list's view model, binding both the menu's data context and
 * its on-screen position.
 */
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Controls.Contacts;

public partial class ContactsListView : ContentView
{
    public ContactsListView()
    {
        // Must run first so that menuView exists before bindings are attached to it.
        InitializeComponent();

        // When BindingContext is not a ContactsListViewModel, the menu's context becomes null.
        menuView.SetBinding(
            BindingContextProperty,
            static (ContactsListView view) => (view.BindingContext as ContactsListViewModel)?.ContextMenuViewModel,
            source: this);

        // The behavior's context mirrors this view's, so the position binding below resolves
        // against the same view model.
        var absolutePositionBehavior = new Behaviors.AbsolutePositionBehavior();
        absolutePositionBehavior.SetBinding(
            BindingContextProperty,
            static (ContactsListView view) => view.BindingContext,
            BindingMode.OneWay,
            source: this);
        // The fallback NullablePoint with both coordinates null is used when MenuPosition cannot
        // be resolved.
        absolutePositionBehavior.SetBinding(
            GalteVan.Communicator.Behaviors.AbsolutePositionBehavior.AbsolutePositionProperty,
            static (ContactsListViewModel viewModel) => viewModel?.ContextMenuViewModel.MenuPosition,
            BindingMode.OneWay,
            ResourcesExtensions.TryGetOrDefault<IValueConverter>(Application.Current.Resources, "DefaultForNullConverter"),
            new NullablePoint(null, null));
        menuView.Behaviors.Add(absolutePositionBehavior);
    }
}
