/*
 * Manages one floating label and the first GaltevanEntry child of this grid. The constructor
 * builds the label through UpdatePlaceholder before any child can arrive. OnChildAdded then adopts
 * the entry, blanks the entry's own placeholder and subscribes to its focus and text events.
 * Appearance and size changes snap the label into place through UpdateView. Entry events instead
 * animate it through Shift or ResetShift, and each animation task is registered with the optional
 * Jobs collection. m_isShifted holds the state last chosen by an animation, so repeated events in
 * the same state start nothing.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Primitives;

/// <summary>
/// Grid that floats its own label above the first GaltevanEntry child when that entry is focused or
/// holds text, and rests it centered inside the entry otherwise.
/// </summary>
internal class FloatingEntryPlaceholder : Grid
{
    /// <summary>
    /// Setting this only replaces the label text; the callback ignores a null value, leaving the
    /// old text in place.
    /// </summary>
    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(FloatingEntryPlaceholder), propertyChanged: OnPlaceholderPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// This and the next three appearance properties all route through OnPropertyChanged to
    /// UpdateView, so the label jumps to its new look without animation.
    /// </summary>
    public static readonly BindableProperty ShiftedPlaceholderColorProperty =
        BindableProperty.Create(nameof(ShiftedPlaceholderColor), typeof(Color), typeof(FloatingEntryPlaceholder), Colors.Blue, propertyChanged: OnPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty PlaceholderColorProperty =
        BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(FloatingEntryPlaceholder), Colors.Gray, propertyChanged: OnPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty ShiftedPositionProperty =
        BindableProperty.Create(nameof(ShiftedPosition), typeof(Point), typeof(FloatingEntryPlaceholder), default(Point), propertyChanged: OnPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty ShiftedPlaceholderScaleProperty =
        BindableProperty.Create(nameof(ShiftedPlaceholderScale), typeof(double), typeof(FloatingEntryPlaceholder), 1.0, propertyChanged: OnPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Has no change callback; Shift and ResetShift read the current value at each animation and
    /// skip registration when it is null.
    /// </summary>
    public static readonly BindableProperty JobsProperty =
       BindableProperty.Create(nameof(JobsProperty), typeof(Jobs), typeof(FloatingEntryPlaceholder), default(Jobs), defaultBindingMode: BindingMode.TwoWay);

    private const int ANIMATION_DURATION_MS = 150;
    private Label m_label;
    /// <summary>
    /// Only Shift and ResetShift set this, while UpdateView does not. UpdateViewWithAnimation
    /// compares against it to decide whether an animation is needed.
    /// </summary>
    private bool m_isShifted;
    private GaltevanEntry m_entry;
    /// <summary>
    /// The vertical offset that centers the label in the grid. It stays 0 until both heights are
    /// measured.
    /// </summary>
    private double m_labelDownY;

    private static void OnPlaceholderPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is FloatingEntryPlaceholder placeholder && newValue is string value)
        {
            placeholder.m_label.Text = value;
        }
    }

    private static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is FloatingEntryPlaceholder placeholder)
        {
            placeholder.UpdateView();
        }
    }

    public FloatingEntryPlaceholder()
    {
        // The grid keeps this subscription for its whole life, so every later resize recomputes
        // the resting offset.
        SizeChanged += OnSizeChanged;
        // Builds the label now because OnChildAdded needs m_label when it raises the label's
        // ZIndex.
        UpdatePlaceholder();
    }

    public GaltevanEntry Entry => m_entry;
    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }
    public Color ShiftedPlaceholderColor
    {
        get => (Color)GetValue(ShiftedPlaceholderColorProperty);
        set => SetValue(ShiftedPlaceholderColorProperty, value);
    }
    public Color PlaceholderColor
    {
        get => (Color)GetValue(PlaceholderColorProperty);
        set => SetValue(PlaceholderColorProperty, value);
    }
    public Point ShiftedPosition
    {
        get => (Point)GetValue(ShiftedPositionProperty);
        set => SetValue(ShiftedPositionProperty, value);
    }
    public double ShiftedPlaceholderScale
    {
        get => (double)GetValue(ShiftedPlaceholderScaleProperty);
        set => SetValue(ShiftedPlaceholderScaleProperty, value);
    }
    public Jobs Jobs
    {
        get => (Jobs)GetValue(JobsProperty);
        set => SetValue(JobsProperty, value);
    }

    public void UpdatePlaceholder()
    {
        try
        {
            // On repeat calls the old label is unsubscribed and removed first, so the grid holds a
            // single label.
            if (m_label is not null)
            {
                m_label.SizeChanged -= OnSizeChanged;
                Remove(m_label);
            }

            // An anchor of 0,0 makes scaling grow from the top-left corner, keeping the label's
            // left edge where the translation puts it.
            m_label = new Label
            {
                AnchorX = 0,
                AnchorY = 0,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Style = Microsoft.Maui.Controls.Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
                Text = Placeholder
            };
            // The label's own size feeds m_labelDownY, and OnSizeChanged drops this subscription
            // after the first usable measurement.
            m_label.SizeChanged += OnSizeChanged;
            Add(m_label);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update placeholder in floating entry placeholder");
        }
    }

    protected override void OnChildAdded(Element child)
    {
        try
        {
            base.OnChildAdded(child);

            // Only the first GaltevanEntry is adopted, and the label must already exist to lift
            // its ZIndex above it.
            if (child is not GaltevanEntry entry || m_entry is not null) return;
            m_entry = entry;
            m_label.ZIndex = m_entry.ZIndex + 1;
            m_entry.Placeholder = string.Empty;
            // Focus, text and unfocus events all funnel into one animated update that decides the
            // state anew each time.
            m_entry.Focused += OnEntryChanged;
            m_entry.TextChanged += OnEntryChanged;
            m_entry.Unfocused += OnEntryChanged;

            // Snaps to the state that matches the entry's current focus and text.
            UpdateView();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on child added in floating entry placeholder");
        }
    }

    private void OnEntryChanged(object sender, EventArgs e)
    {
        UpdateViewWithAnimation();
    }

    private void Shift()
    {
        m_isShifted = true;
        // Stops any half-finished opposite animation. Translation and scale then continue from the
        // label's current values, but the color restarts from PlaceholderColor.
        m_label.CancelAnimations();
        var translateTask = m_label.TranslateToAsync(ShiftedPosition.X, ShiftedPosition.Y, ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(Shift)}.TranslateToAsync",
            translateTask);
        var colorTask = m_label.ColorToAsync(PlaceholderColor, ShiftedPlaceholderColor, c => m_label.TextColor = c, length: ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(Shift)}.ColorToAsync",
            colorTask);
        var scaleTask = m_label.ScaleToAsync(ShiftedPlaceholderScale, ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(Shift)}.ScaleToAsync",
            scaleTask);
    }

    private void ResetShift()
    {
        m_isShifted = false;
        m_label.CancelAnimations();
        // Returns X to the entry's left padding, or 0 when there is no entry, and Y to the
        // centered offset.
        var translateTask = m_label.TranslateToAsync(m_entry?.Padding.Left ?? 0, m_labelDownY, ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(ResetShift)}.TranslateToAsync",
            translateTask);
        var colorTask = m_label.ColorToAsync(ShiftedPlaceholderColor, PlaceholderColor, c => m_label.TextColor = c, length: ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(ResetShift)}.ColorToAsync",
            colorTask);
        // A scale of 1 restores the label's natural size.
        var scaleTask = m_label.ScaleToAsync(1, ANIMATION_DURATION_MS);
        Jobs?.Add(
            $"{nameof(FloatingEntryPlaceholder)}.{nameof(ResetShift)}.ScaleToAsync",
            scaleTask);
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        try
        {
            // An unmeasured grid or label reports a height of 0 or -1, so the offset is computed
            // only once both are positive.
            if (Height > 0 && m_label.Height > 0)
            {
                // Only the label's subscription is dropped here; the grid's stays.
                m_label.SizeChanged -= OnSizeChanged;
                // Example: a grid 56 high and a label 20 high give (56 − 20) / 2 = 18.
                m_labelDownY = (Height - m_label.Height) / 2;

                UpdateView();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on size changed in floating entry placeholder");
        }
    }

    private void UpdateViewWithAnimation()
    {
        try
        {
            // With no adopted entry there is no focus or text to follow, so nothing animates.
            if (m_entry == null)
            {
                return;
            }

            bool shouldBeShifted = GetShouldBeShifted();

            // Animation starts only on a change of state. A second keystroke while already
            // shifted, or a focus while text keeps it shifted, does nothing.
            if (shouldBeShifted && !m_isShifted)
            {
                Shift();
                return;
            }

            if (!shouldBeShifted && m_isShifted)
            {
                ResetShift();
                return;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update view with animation in floating entry placeholder");
        }
    }

    /// <summary>
    /// With no entry, both tests are false and the label rests.
    /// </summary>
    private bool GetShouldBeShifted()
        => m_entry?.IsFocused == true || !string.IsNullOrEmpty(m_entry?.Text);

    private void UpdateView()
    {
        try
        {
            // The final values are set directly and m_isShifted is left as is.
            if (GetShouldBeShifted())
            {
                m_label.TextColor = ShiftedPlaceholderColor;
                m_label.Scale = ShiftedPlaceholderScale;
                m_label.TranslationY = ShiftedPosition.Y;
                m_label.TranslationX = ShiftedPosition.X;
            }
            else
            {
                m_label.TextColor = PlaceholderColor;
                m_label.Scale = 1.0;
                m_label.TranslationY = m_labelDownY;
                m_label.TranslationX = m_entry?.Padding.Left ?? 0;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update view in floating entry placeholder");
        }
    }
}
