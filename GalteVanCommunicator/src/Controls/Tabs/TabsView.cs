/*
 * Builds the tab strip as a ten-column grid: four tab buttons sit in the Auto columns 0, 3, 6 and
 * 9, and each gap between two buttons is split into two Star columns of invisible hit areas. Each
 * button binds to one of the four button view models on the inherited binding context. Each hit
 * area forwards pointer enter, pointer exit and tap to commands on that context, passing its own
 * column number, so the view model decides which neighbouring button reacts.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.Tabs
{
    internal class TabsView : Grid
    {
        public TabsView()
        {
            // Auto columns size to their buttons, and the six Star columns share the rest of the
            // width equally, so the gaps stretch with the window.
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            };
            var line = new ContentView
            {
                BackgroundColor = (Color)Application.Current?.Resources["TablesSeparator"],
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 1
            };
            // The separator is added before the buttons and hit areas, so it is drawn beneath
            // them, and its span of 10 covers every column.
            Add(line);
            Grid.SetColumnSpan(line, 10);
            AddTabsButton(0, new Binding("ContactsViewModel", BindingMode.OneWay));
            AddSpan(1);
            AddSpan(2);
            AddTabsButton(3, new Binding("CallsViewModel", BindingMode.OneWay));
            AddSpan(4);
            AddSpan(5);
            AddTabsButton(6, new Binding("ChatsViewModel", BindingMode.OneWay));
            AddSpan(7);
            AddSpan(8);
            AddTabsButton(9, new Binding("EventsViewModel", BindingMode.OneWay));
        }

        private void AddTabsButton(int column, BindingBase bindingBase)
        {
            var tabsButtonView = new TabsButtonView();
            // Binding the BindingContext itself makes the button view model the context for
            // everything inside that button.
            tabsButtonView.SetBinding(BindableObject.BindingContextProperty, bindingBase);
            this.Add(tabsButtonView, column);
        }

        private void AddSpan(int column)
        {
            // The view fills its whole cell, so the entire half-gap receives pointer and tap input
            // although nothing is visible.
            var spanView = new ContentView
            {
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            var pointerGestureRecognizer = new PointerGestureRecognizer();
            // OneTime bindings read each command once when the binding context arrives. The column
            // number passed as the parameter is the value GetTargetButtonViewModel switches on.
            pointerGestureRecognizer.SetBinding(PointerGestureRecognizer.PointerEnteredCommandProperty,
                new Binding(nameof(TabsViewModel.PointerEnteredCommand), BindingMode.OneTime));
            pointerGestureRecognizer.PointerEnteredCommandParameter = column;
            pointerGestureRecognizer.SetBinding(PointerGestureRecognizer.PointerExitedCommandProperty,
                new Binding(nameof(TabsViewModel.PointerExitedCommand), BindingMode.OneTime));
            pointerGestureRecognizer.PointerExitedCommandParameter = column;
            spanView.GestureRecognizers.Add(pointerGestureRecognizer);
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding(nameof(TabsViewModel.SpanClickCommand), BindingMode.OneTime));
            tapGestureRecognizer.CommandParameter = column;
            spanView.GestureRecognizers.Add(tapGestureRecognizer);
            this.Add(spanView, column);
        }
    }
}
