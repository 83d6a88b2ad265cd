/*
 * Entry subclass adding bindable border, corner and padding settings, plus a command that receives
 * each new text value. Text changes are relayed from the base event to that command when the
 * command accepts the text.
 */
namespace GalteVan.Communicator.Controls.Primitives;

public class GaltevanEntry : Entry
{
    /// <summary>
    /// None of the style properties here registers a change callback; they only store values for
    /// whatever reads them.
    /// </summary>
    public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(
        nameof(BorderWidth),
        typeof(float),
        typeof(GaltevanEntry),
        1f);

    public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(
        nameof(BorderColor),
        typeof(Color),
        typeof(GaltevanEntry),
        Color.FromArgb("#FFCCD1D9"));

    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(
        nameof(CornerRadius),
        typeof(int),
        typeof(GaltevanEntry),
        2);

    public static readonly BindableProperty CornerRadiusMaskProperty = BindableProperty.Create(nameof(CornerRadiusMask),
        typeof(RectangleCorner),
        typeof(GaltevanEntry),
        RectangleCorner.All);

    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding),
        typeof(Thickness),
        typeof(GaltevanEntry),
        new Thickness(8, 7, 8, 7));

    /// <summary>
    /// Typed as Command&lt;string&gt; rather than ICommand, so a binding must supply that concrete
    /// type.
    /// </summary>
    public static readonly BindableProperty TextChangedCommandProperty = BindableProperty.Create(
        nameof(TextChangedCommand),
        typeof(Command<string>),
        typeof(GaltevanEntry));

    /// <summary>
    /// The focused border colour is set in code because it is a plain property with no bindable
    /// backing, so bindings cannot target it.
    /// </summary>
    public GaltevanEntry()
    {
        FocusedBorderColor = new Color(22, 103, 192, 255);
        // Subscribing in the constructor means every text change reaches OnTextChanged, including
        // programmatic Text assignments.
        TextChanged += OnTextChanged;
    }

    public float BorderWidth
    {
        get => (float)GetValue(BorderWidthProperty);
        set => SetValue(BorderWidthProperty, value);
    }

    public Color BorderColor
    {
        get => (Color)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public Color FocusedBorderColor { get; set; }

    public int CornerRadius
    {
        get => (int)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public RectangleCorner CornerRadiusMask
    {
        get => (RectangleCorner)GetValue(CornerRadiusMaskProperty);
        set => SetValue(CornerRadiusMaskProperty, value);
    }

    public Thickness Padding
    {
        get => (Thickness)GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }
    
    public Command<string>? TextChangedCommand
    {
        get => (Command<string>?)GetValue(TextChangedCommandProperty);
        set => SetValue(TextChangedCommandProperty, value);
    }

    /// <summary>
    /// A null command makes the ?. chain yield null, and 'is true' rejects it, so nothing runs.
    /// Otherwise Execute receives the same new text that CanExecute approved.
    /// </summary>
    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (TextChangedCommand?.CanExecute(e.NewTextValue) is true)
            TextChangedCommand?.Execute(e.NewTextValue);
    }
}
