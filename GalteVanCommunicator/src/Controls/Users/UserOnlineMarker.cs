/*
 * Draws a small rounded marker filled from the MainGreen resource and shows it only while the
 * bindable IsOnline is true. The constructor fixes the size and shape and starts the marker
 * hidden; the property-changed callback then copies each new IsOnline value straight into
 * IsVisible, so visibility follows the bound value with no other state.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using Color = Microsoft.Maui.Graphics.Color;
using IShape = Microsoft.Maui.Graphics.IShape;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;
using Application = Microsoft.Maui.Controls.Application;
using BindableProperty = Microsoft.Maui.Controls.BindableProperty;
using Border = Microsoft.Maui.Controls.Border;
using BindableObject = Microsoft.Maui.Controls.BindableObject;

namespace GalteVan.Communicator.Controls.Users;

public class UserOnlineMarker : Border
{
    /// <summary>
    /// The default of false matches the IsVisible = false set in the constructor, so an unbound
    /// marker stays hidden even though the callback does not run for the default value.
    /// </summary>
    public static readonly BindableProperty IsOnlineProperty =
        BindableProperty.Create(nameof(IsOnline), typeof(bool), typeof(UserOnlineMarker), false,
            propertyChanged: OnIsOnlineChanged);

    public bool IsOnline
    {
        get => (bool)GetValue(IsOnlineProperty);
        set => SetValue(IsOnlineProperty, value);
    }

    public UserOnlineMarker()
    {
        BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainGreen");
        HeightRequest = 4;
        IsVisible = false;
        Padding = new Microsoft.Maui.Thickness(0);
        // A corner radius of 2 on a 4 by 4 box is half of each side, so the marker renders as a
        // round dot.
        StrokeShape = new RoundRectangle
        {
            CornerRadius = 2
        };
        StrokeThickness = 0;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center;
        WidthRequest = 4;
    }

    private static void OnIsOnlineChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            // A failed cast or unboxing lands in the catch below, is logged, and leaves visibility
            // unchanged.
            UserOnlineMarker userOnlineMarker = (UserOnlineMarker)bindable;

            userOnlineMarker.IsVisible = (bool)newValue;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on is online changed in user online marker");
        }
    }
}
