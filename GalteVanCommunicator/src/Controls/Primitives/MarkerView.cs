/*
 * Draws a small colored dot inside a white ring, pinned to the top-right corner of its parent and
 * ignoring touches. The outer border is diameter + 4 square with 2 padding, so the inner circle of
 * the given diameter gets a 2-unit white rim. With the default diameter of 6 the badge is 10
 * across, with corner radius 5.
 */
using Microsoft.Maui.Controls.Shapes;
using Color = Microsoft.Maui.Graphics.Color;

namespace GalteVan.Communicator.Controls.Primitives;

public class MarkerView : Border
{
    public static readonly BindableProperty MarkerColorProperty = BindableProperty.Create(nameof(MarkerColor), typeof(Color), typeof(MarkerView), Colors.Transparent, defaultBindingMode: BindingMode.TwoWay);

    public MarkerView()
        : this(6)
    {
    }

    public MarkerView(double diameter)
    {
        double size = diameter + 4;

        BackgroundColor = Colors.White;
        HeightRequest = size;
        WidthRequest = size;
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Start;
        // The negative top and right margins push the badge 2 units past its parent's corner.
        Margin = new Thickness(0, -2, -2, 0);
        InputTransparent = true;
        Padding = 2;
        StrokeShape = new RoundRectangle { CornerRadius = size / 2 };
        StrokeThickness = 0;

        var border = new Border
        {
            HeightRequest = diameter,
            WidthRequest = diameter,
            Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = diameter / 2 },
            StrokeThickness = 0
        };

        // The inner circle's fill follows MarkerColor, which defaults to transparent, so by
        // default only the white ring shows.
        border.SetBinding(Border.BackgroundColorProperty, static (MarkerView marker) => marker.MarkerColor, BindingMode.TwoWay, source: this);

        Content = border;
    }

    public Color MarkerColor
    {
        get => (Color)GetValue(MarkerColorProperty);
        set => SetValue(MarkerColorProperty, value);
    }
}
