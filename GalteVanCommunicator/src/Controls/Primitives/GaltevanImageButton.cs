using System.Reflection;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using TappedEventArgs = Microsoft.Maui.Controls.TappedEventArgs;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Primitives;

/// <summary>
/// Border whose only content is a centered, input-transparent image; taps anywhere on the border
/// raise Clicked and then run Command.
/// </summary>
public class GaltevanImageButton : Border
{
    public GaltevanImageButton()
    {
        // The same RoundRectangle is kept so CornerRadius changes can update the stroke shape in
        // place.
        m_roundRectangle = new RoundRectangle();
        StrokeShape = m_roundRectangle;
        StrokeThickness = 0;

        m_image = new Image
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            InputTransparent = true,
            VerticalOptions = LayoutOptions.Center
        };
        Content = m_image;

        TapGestureRecognizer tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += OnTapped;
        GestureRecognizers.Add(tapGesture);

        // The image is input-transparent, so the border itself must receive the tap for the
        // gesture recognizer to fire.
        InputTransparent = false;
        HandlerChanged += OnHandlerChanged;
        // Usually a no-op here because no handler exists yet; OnHandlerChanged repeats it once a
        // platform view is attached.
        TrySetPointerCursor();
    }

    public Aspect Aspect
    {
        get => (Aspect)GetValue(AspectProperty);
        set => SetValue(AspectProperty, value);
    }

    public double BorderWidth
    {
        get => (double)GetValue(BorderWidthProperty);
        set => SetValue(BorderWidthProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public int CornerRadius
    {
        get => (int)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public ImageSource Source
    {
        get => (ImageSource)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public event EventHandler Clicked;

    /// <summary>
    /// Only size-related changes resize the image; everything else is handled by the bindable
    /// property callbacks.
    /// </summary>
    protected override void OnPropertyChanged(string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName == WidthRequestProperty.PropertyName ||
            propertyName == HeightRequestProperty.PropertyName ||
            propertyName == PaddingProperty.PropertyName)
        {
            UpdateImageSize();
        }
    }

    private static void OnAspectChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            if (bindable is GaltevanImageButton galtevanImageButton)
            {
                galtevanImageButton.m_image.Aspect = (Aspect)newValue;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on aspect changed in Galtevan image button");
        }
    }

    private static void OnBorderWidthChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            if (bindable is GaltevanImageButton galtevanImageButton)
            {
                galtevanImageButton.StrokeThickness = (double)newValue;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on border width changed in Galtevan image button");
        }
    }

    private static void OnCornerRadiusChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            if (bindable is GaltevanImageButton galtevanImageButton)
            {
                galtevanImageButton.m_roundRectangle.CornerRadius = (int)newValue;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on corner radius changed in Galtevan image button");
        }
    }

    private static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            if (bindable is GaltevanImageButton galtevanImageButton)
            {
                // Resizing runs before the new source is assigned, so any refresh it triggers acts
                // on the old source and the new one then loads at the new size.
                galtevanImageButton.UpdateImageSize();
                galtevanImageButton.m_image.Source = newValue as ImageSource;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on source changed in Galtevan image button");
        }
    }

    private void UpdateImageSize()
    {
        try
        {
            if (m_image == null)
            {
                return;
            }

            // Example: WidthRequest 40 with Padding 4 on each side gives an image width of 32.
            double imageWidthRequest = GetImageSize(WidthRequest, Padding.HorizontalThickness);
            double imageHeightRequest = GetImageSize(HeightRequest, Padding.VerticalThickness);
            // Skips the source refresh when nothing changed, since every refresh reloads the
            // image.
            if (m_image.WidthRequest == imageWidthRequest && m_image.HeightRequest == imageHeightRequest)
            {
                return;
            }

            m_image.WidthRequest = imageWidthRequest;
            m_image.HeightRequest = imageHeightRequest;
            RefreshImageSource();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update image size in Galtevan image button");
        }
    }

    /// <summary>
    /// A negative request means unset and stays -1 so the image sizes itself; otherwise padding
    /// larger than the button clamps to 0.
    /// </summary>
    private static double GetImageSize(double buttonSize, double padding)
    {
        if (buttonSize < 0)
        {
            return -1;
        }

        return Math.Max(0, buttonSize - padding);
    }

    /// <summary>
    /// Clearing and reassigning the same source makes the image load again at its new requested
    /// size.
    /// </summary>
    private void RefreshImageSource()
    {
        ImageSource imageSource = m_image?.Source;
        if (imageSource == null)
        {
            return;
        }

        m_image.Source = null;
        m_image.Source = imageSource;
    }

    /// <summary>
    /// Clicked fires even when the command cannot execute; exceptions from either are logged and
    /// not rethrown.
    /// </summary>
    private void OnTapped(object sender, TappedEventArgs e)
    {
        try
        {
            Clicked?.Invoke(this, e);

            if (Command?.CanExecute(CommandParameter) == true)
            {
                Command.Execute(CommandParameter);
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on tapped in Galtevan image button");
        }
    }

    private void OnHandlerChanged(object sender, EventArgs e)
    {
        TrySetPointerCursor();
    }

    /// <summary>
    /// Sets the hand cursor through reflection because ProtectedCursor is not public on UIElement;
    /// if the property is not found, nothing is set.
    /// </summary>
    private void TrySetPointerCursor()
    {
#if WINDOWS
        try
        {
            if (Handler?.PlatformView is UIElement platformView)
            {
                typeof(UIElement)
                    .GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(platformView, InputSystemCursor.Create(InputSystemCursorShape.Hand));
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to set pointer cursor in Galtevan image button");
        }
#endif
    }

    /// <summary>
    /// No default is given, so Aspect starts at the enum's zero value and the callback does not run
    /// until a value is set.
    /// </summary>
    public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect),
        typeof(GaltevanImageButton), propertyChanged: OnAspectChanged);

    public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(double),
        typeof(GaltevanImageButton), default(double), propertyChanged: OnBorderWidthChanged);

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand),
        typeof(GaltevanImageButton));

    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object),
        typeof(GaltevanImageButton));

    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource),
        typeof(GaltevanImageButton), propertyChanged: OnSourceChanged);

    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int),
        typeof(GaltevanImageButton), default(int), propertyChanged: OnCornerRadiusChanged);

    private readonly RoundRectangle m_roundRectangle;
    private readonly Image m_image;
}
