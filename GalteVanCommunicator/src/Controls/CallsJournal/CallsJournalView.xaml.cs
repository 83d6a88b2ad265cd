/*
 * Builds the calls journal view's bindings in code: each list row gets a new item view, and the
 * context menu is bound to the journal's menu view model. A behavior attached to the menu reads
 * the menu position from the same view model, so both depend on this view's binding context.
 */
using System.Diagnostics.CodeAnalysis;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.Primitives;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;

namespace GalteVan.Communicator.Controls.CallsJournal;

public partial class CallsJournalView : ContentView
{
    public CallsJournalView()
    {
        InitializeComponent();

        galtevanCollectionView.ItemTemplate = new DataTemplate(() =>
        {
            var itemView = new CallsJournalItemView();
            // The row's data object becomes the item view's binding context, so the item view
            // binds straight against its own view model.
            itemView.SetBinding(BindableObject.BindingContextProperty, static (CallsJournalItemViewModel viewModel) => viewModel, BindingMode.OneTime);
            return itemView;
        });

        menuView.SetBinding(BindableObject.BindingContextProperty, static (CallsJournalView view) => (view.BindingContext as CallsJournalViewModel)?.ContextMenuViewModel, BindingMode.OneWay, source: this);

        var absolutePositionBehavior = new AbsolutePositionBehavior();
        // Behaviors don't inherit a binding context, so it's passed from this view so that the
        // position binding below can reach the view model.
        absolutePositionBehavior.SetBinding(BindableObject.BindingContextProperty, static (CallsJournalView view) => view.BindingContext, BindingMode.OneWay, source: this);
        // When there's no view model the path yields null, so the resource's converter is used
        // with a NullablePoint of null coordinates as its parameter.
        absolutePositionBehavior.SetBinding(
            AbsolutePositionBehavior.AbsolutePositionProperty,
            static (CallsJournalViewModel viewModel) => viewModel?.ContextMenuViewModel.MenuPosition,
            BindingMode.OneWay,
            Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
            new NullablePoint(null, null));
        menuView.Behaviors.Add(absolutePositionBehavior);
    }
}
