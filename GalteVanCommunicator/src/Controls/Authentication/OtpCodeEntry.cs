/*
 * Shows a one-time code as a row of separate digit cells, while one hidden entry takes the actual
 * input. The entry spans the whole grid with transparent text and borders, and the bordered labels
 * drawn above it let touches pass through to it. Text, the entry's text and the cells are kept in
 * step: typing updates Text, which coercion normalizes and writes back to the entry. Any change of
 * text, focus or cursor position redraws the cells.
 */
using Microsoft.Maui.Controls.Shapes;

using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Authentication;

public class OtpCodeEntry : ContentView
{
    /// <summary>
    /// Every value assigned to Text passes through OtpCode.Normalize first, whether it comes from
    /// code, a binding or the entry, so the property and its two-way binding only hold the
    /// normalized form.
    /// </summary>
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text),
        typeof(string),
        typeof(OtpCodeEntry),
        string.Empty,
        BindingMode.TwoWay,
        coerceValue: static (_, value) => OtpCode.Normalize((string?)value),
        propertyChanged: OnTextPropertyChanged);

    public string? Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public OtpEntry Input { get; }

    private const int CELL_SPACING = 16;
    private readonly Border[] m_cells = new Border[OtpCode.LENGTH];
    private readonly Label[] m_digits = new Label[OtpCode.LENGTH];

    public OtpCodeEntry()
    {
        HeightRequest = 60;
        // Fixed left-to-right so the first digit always lands in the leftmost cell, also under
        // right-to-left cultures.
        FlowDirection = FlowDirection.LeftToRight;

        Input = new OtpEntry
        {
            TextColor = Colors.Transparent,
            BackgroundColor = Colors.Transparent,
            BorderColor = Colors.Transparent,
            FocusedBorderColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = 0,
            FontSize = 22,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        // The entry is the element exposed to accessibility, so it carries the spoken description,
        // bound to OtpLabel of the inherited binding context.
        Input.SetBinding(SemanticProperties.DescriptionProperty, nameof(LoginPageViewModel.OtpLabel));
        Input.TextChanged += OnInputTextChanged;
        Input.PropertyChanged += OnInputPropertyChanged;
        Input.HandlerChanged += OnInputHandlerChanged;

        var overlayGrid = new Grid { ColumnSpacing = CELL_SPACING };
        overlayGrid.Add(Input);
        // Spanning every column lets a tap on any cell reach the entry.
        Grid.SetColumnSpan(Input, OtpCode.LENGTH);

        var cellFont = Application.Current.Resources.TryGetOrDefault<string>("TextMediumFontFamily");
        var textColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlack");

        // Each pass adds one equal star column and fills it with a bordered label. Cells are added
        // after the entry so they draw over it, and InputTransparent lets touches fall through to
        // it.
        for (var digitIndex = 0; digitIndex < OtpCode.LENGTH; digitIndex++)
        {
            overlayGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            m_digits[digitIndex] = new Label
            {
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                FontFamily = cellFont,
                TextColor = textColor,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_cells[digitIndex] = new Border
            {
                Content = m_digits[digitIndex],
                StrokeShape = new RoundRectangle { CornerRadius = 4 },
                StrokeThickness = 1.5,
                InputTransparent = true
            };
            // Cells are hidden from screen readers, and the entry's description stands in for
            // them.
            AutomationProperties.SetIsInAccessibleTree(m_cells[digitIndex], false);
            overlayGrid.Add(m_cells[digitIndex], digitIndex);
        }

        Content = overlayGrid;
        // Draws the initial empty state, because the default Text value raises no change callback.
        UpdateCells();
    }

    /// <summary>
    /// Runs after coercion with the normalized value. Pushing it into the entry may raise
    /// TextChanged again, which writes the same value back to Text and so causes no further change.
    /// </summary>
    private static void OnTextPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var control = (OtpCodeEntry)bindable;
        control.Input.Text = (string?)newValue;
        control.UpdateCells();
    }

    private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
    {
        Text = Input.Text;
    }

    /// <summary>
    /// Moving the cursor or changing focus changes which cell is highlighted without changing the
    /// text, so these events also trigger a redraw.
    /// </summary>
    private void OnInputPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VisualElement.IsFocused) or nameof(OtpEntry.CursorPosition))
        {
            UpdateCells();
        }
    }

    private void OnInputHandlerChanged(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Rebuilds every cell from Text, the entry's focus and its cursor position, and reads the
    /// colors from application resources on each call.
    /// </summary>
    private void UpdateCells()
    {
        var code = Text ?? string.Empty;
        // The cursor index is clamped to the range 0 through 5, so a cursor at 8 highlights the
        // cell at index 5.
        var cursor = Math.Clamp(Input.CursorPosition, 0, 5);
        var grayColor = Application.Current.Resources.TryGetOrDefault<Color>("IconsGray");
        var lightGrayColor = Application.Current.Resources.TryGetOrDefault<Color>("LightGray");
        var mainBlue = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue");
        var grayBrush = new SolidColorBrush(grayColor);
        var lightGrayBrush = new SolidColorBrush(lightGrayColor);
        var blueBrush = new SolidColorBrush(mainBlue);

        for (var index = 0; index < OtpCode.LENGTH; index++)
        {
            if (m_cells[index] is not null)
            {
                var hasDigit = index < code.Length;
                // At most one cell is in the editing state, and only while the entry has focus.
                var isEditing = Input.IsFocused && index == cursor;
                m_digits[index].Text = hasDigit ? code[index].ToString() : string.Empty;
                // Example: code "12", entry focused, cursor 2. Cells 0 and 1 show their digits on
                // white with a gray stroke. Cell 2 is white with a blue stroke. The remaining
                // cells are light gray with a light gray stroke.
                m_cells[index].BackgroundColor = hasDigit || isEditing ? Colors.White : lightGrayColor;
                m_cells[index].Stroke = isEditing ? blueBrush : hasDigit ? grayBrush : lightGrayBrush;
            }
        }
    }
}
