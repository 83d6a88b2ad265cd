/*
 * Builds a tab button as a five-column grid whose children all bind to a TabsButtonViewModel taken
 * from the inherited binding context. The constructor attaches pointer and tap recognizers that
 * forward hover and clicks to the view model's commands. It then stacks an icon, a selected-state
 * icon and an update marker in column 1, places the title in column 3, and lays an underline
 * across the bottom. Title and icon names are bound once, so later changes to them never reach the
 * view, while selection, hover, title visibility and marker state are bound one-way and update
 * live.
 */
namespace GalteVan.Communicator.Controls.Tabs;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Extensions;

/// <summary>
/// Представляет кнопку вкладки, отображаемую в верхней панели.
/// </summary>
/// <remarks>
/// Данный элемент является не переиспользуемым контролом для кнопок вкладок.
/// </remarks>
internal class TabsButtonView : Grid
{
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="TabsButtonView"/>.
    /// </summary>
    public TabsButtonView()
    {
        // Columns alternate fixed 4-unit spacers with two auto-sized content columns: column 1
        // holds both icons and the marker, column 3 holds the title.
        this.ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition(4),
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(4),
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(4),
        };
        this.HeightRequest = 28;

        this.AddGestureRecognizers();
        // The order of these calls matters: the icon, selected icon and marker share column 1 with
        // equal ZIndex, so each later child is drawn over the earlier ones and the marker ends up
        // on top of both icons.
        this.AddIcon();
        this.AddSelectedIcon();
        this.AddMarker();
        this.AddLabel();
        this.AddBottomBorder();
    }

    private void AddGestureRecognizers()
    {
        PointerGestureRecognizer pointerGestureRecognizer = new();

        // Entering and leaving the button with the pointer invokes the view model's commands,
        // which is how IsHovered can change and feed the selected-icon visibility below.
        pointerGestureRecognizer.SetBinding(
            PointerGestureRecognizer.PointerEnteredCommandProperty,
            static (TabsButtonViewModel viewModel) => viewModel.PointerEnteredCommand,
            BindingMode.OneWay);
        pointerGestureRecognizer.SetBinding(
            PointerGestureRecognizer.PointerExitedCommandProperty,
            static (TabsButtonViewModel viewModel) => viewModel.PointerExitedCommand,
            BindingMode.OneWay);

        this.GestureRecognizers.Add(pointerGestureRecognizer);

        TapGestureRecognizer tapGestureRecognizer = new();

        tapGestureRecognizer.SetBinding(
            TapGestureRecognizer.CommandProperty,
            static (TabsButtonViewModel viewModel) => viewModel.TabsClickedCommand,
            BindingMode.OneWay);
        // The command parameter is bound to the view model itself, so the tap command receives the
        // TabsButtonViewModel of the tab that was clicked.
        tapGestureRecognizer.SetBinding(
            TapGestureRecognizer.CommandParameterProperty,
            static (TabsButtonViewModel viewModel) => viewModel,
            BindingMode.OneWay);

        this.GestureRecognizers.Add(tapGestureRecognizer);
    }

    private void AddSelectedIcon()
    {
        Image image = new()
        {
            Style = Application.Current?.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(4, 0, 0, 0),
        };

        image.SetBinding(
            Image.SourceProperty,
            static (TabsButtonViewModel vm) => vm.SelectedIconName,
            BindingMode.OneTime);

        // The outer converter (AllTrueMultiConverter key) receives two values: the inner result of
        // the AnyTrueMultiConverter key over Selected and IsHovered, and SelectedIconName passed
        // through NotNullValueConverter, which is evaluated only once.
        image.SetBinding(
            VisualElement.IsVisibleProperty,
            new MultiBinding
            {
                Bindings =
                [
                    new MultiBinding
                    {
                        Bindings =
                        [
                            BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.Selected, BindingMode.OneWay),
                            BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.IsHovered, BindingMode.OneWay),
                        ],
                        Converter = Application.Current?.Resources.TryGetOrDefault<IMultiValueConverter>("AnyTrueMultiConverter"),
                        Mode = BindingMode.OneWay,
                    },
                    BindingBase.Create(
                        static (TabsButtonViewModel viewModel) => viewModel.SelectedIconName,
                        BindingMode.OneTime,
                        Application.Current?.Resources.TryGetOrDefault<IValueConverter>("NotNullValueConverter")),
                ],
                Converter = Application.Current?.Resources.TryGetOrDefault<IMultiValueConverter>("AllTrueMultiConverter"),
                Mode = BindingMode.OneWay,
            });

        this.Add(image, 1, 0);
    }

    private void AddIcon()
    {
        Image image = new()
        {
            Style = Application.Current?.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(4, 0, 0, 0),
        };

        image.SetBinding(Image.SourceProperty, static (TabsButtonViewModel vm) => vm.IconName, BindingMode.OneTime);
        // The plain icon's visibility depends only on IconName, checked once, and does not react
        // to selection; when the selected icon is shown, it is drawn over this one.
        image.SetBinding(
            VisualElement.IsVisibleProperty,
            static (TabsButtonViewModel vm) => vm.IconName,
            BindingMode.OneTime,
            Application.Current?.Resources.TryGetOrDefault<IValueConverter>("NotNullValueConverter"));

        this.Add(image, 1, 0);
    }

    private void AddMarker()
    {
        // The outer border is 8 by 8 with padding 2, which leaves a 4 by 4 inner dot; corner radii
        // of 4 and 2 equal half of each size, so both render as circles and the dot gets a 2-unit
        // white ring. The top margin of 4 and right margin of -2 pin the marker to the top-right
        // of column 1, reaching 2 units into the following spacer.
        Border border = new()
        {
            Background = Colors.White,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 4,
            },
            StrokeThickness = 0,
            Padding = 2,
            Margin = new Thickness(0, 4, -2, 0),
            WidthRequest = 8,
            HeightRequest = 8,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.End,
            Content = new Border
            {
                HeightRequest = 4,
                WidthRequest = 4,
                Padding = 0,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = 2,
                },
                Triggers =
                {
                    new DataTrigger(typeof(Border))
                    {
                        // The dot takes MainRed when IsRedMarker is true and MainGreen when it is
                        // false; if neither trigger matches, neither setter applies.
                        Binding = BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.IsRedMarker),
                        Value = true,
                        Setters =
                        {
                            new Setter
                            {
                                Property = VisualElement.BackgroundColorProperty,
#pragma warning disable MVVMTK0045
                                Value = Application.Current?.Resources.TryGetOrDefault<Color>("MainRed"),
#pragma warning restore MVVMTK0045
                            },
                        },
                    },
                    new DataTrigger(typeof(Border))
                    {
                        Binding = BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.IsRedMarker),
                        Value = false,
                        Setters =
                        {
                            new Setter
                            {
                                Property = VisualElement.BackgroundColorProperty,
#pragma warning disable MVVMTK0045
                                Value = Application.Current?.Resources.TryGetOrDefault<Color>("MainGreen"),
#pragma warning restore MVVMTK0045
                            },
                        },
                    },
                },
            },
        };

        // HasUpdates shows or hides the whole marker, ring and dot together.
        border.SetBinding(VisualElement.IsVisibleProperty, static (TabsButtonViewModel vm) => vm.HasUpdates, BindingMode.OneWay);

        this.Add(border, 1, 0);
    }

    private void AddLabel()
    {
        // The base TextColor of MainBlue applies until one of the Selected triggers below sets its
        // own value.
        Label lblTitle = new()
        {
#pragma warning disable MVVMTK0045
            Style = Application.Current?.Resources.TryGetOrDefault<Style>("Default_Label"),
#pragma warning restore MVVMTK0045
#pragma warning disable MVVMTK0045
            TextColor = Application.Current?.Resources.TryGetOrDefault<Color>("MainBlue"),
#pragma warning restore MVVMTK0045
            VerticalOptions = LayoutOptions.Center,
            FontSize = 13,
            Margin = new Thickness(0, 0, 4, 0),
        };

        // With these two triggers, a selected tab's title is MainBlue and an unselected tab's
        // title is MainBlack.
        lblTitle.Triggers.Add(GetTrigger(
            typeof(Label),
            true,
            Label.TextColorProperty,
#pragma warning disable MVVMTK0045
            Application.Current!.Resources.TryGetOrDefault<Color>("MainBlue")));

        lblTitle.Triggers.Add(GetTrigger(
            typeof(Label),
            false,
            Label.TextColorProperty,
#pragma warning disable MVVMTK0045
            Application.Current!.Resources.TryGetOrDefault<Color>("MainBlack")));
#pragma warning restore MVVMTK0045

        // Bound once, so renaming the tab in the view model later does not change the label.
        lblTitle.SetBinding(Label.TextProperty, static (TabsButtonViewModel vm) => vm.Title, BindingMode.OneTime);

        // The label's visibility comes from the converter under the AnyTrueMultiConverter key
        // applied to Selected and IsTitleVisible, recomputed whenever either value changes.
        lblTitle.SetBinding(
            VisualElement.IsVisibleProperty,
            new MultiBinding
            {
                Bindings =
                [
                    BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.Selected, BindingMode.OneWay),
                    BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.IsTitleVisible, BindingMode.OneWay),
                ],
                Converter = Application.Current?.Resources.TryGetOrDefault<IMultiValueConverter>("AnyTrueMultiConverter"),
                Mode = BindingMode.OneWay,
            });

        this.Add(lblTitle, 3, 0);
    }

    private void AddBottomBorder()
    {
        // A 1-unit line at the bottom edge; ZIndex 1 keeps it drawn above the other children,
        // which all use the default ZIndex.
        ContentView bottomBorder = new()
        {
#pragma warning disable MVVMTK0045
            BackgroundColor = Application.Current?.Resources.TryGetOrDefault<Color>("MainBlue"),
#pragma warning restore MVVMTK0045
            HeightRequest = 1,
            VerticalOptions = LayoutOptions.End,
            ZIndex = 1,
        };

        // Only the selected tab shows its underline.
        bottomBorder.SetBinding(
            VisualElement.IsVisibleProperty,
            static (TabsButtonViewModel vm) => vm.Selected,
            BindingMode.OneWay);

        this.Add(bottomBorder);
        // Adding the line without a column puts it in column 0, and spanning all five columns
        // stretches it across the full width of the button.
        Grid.SetColumnSpan(bottomBorder, 5);
    }

    /// <summary>
    /// Every trigger built here watches Selected; only the target type, the matched value, the
    /// property and the value to set vary between calls.
    /// </summary>
    private DataTrigger GetTrigger(Type type, bool value, BindableProperty bindableProperty, object setterValue)
        => new(type)
        {
            Binding = BindingBase.Create(static (TabsButtonViewModel viewModel) => viewModel.Selected),
            Value = value,
            Setters =
            {
                new Setter
                {
                    Property = bindableProperty,
                    Value = setterValue,
                },
            },
        };
}
