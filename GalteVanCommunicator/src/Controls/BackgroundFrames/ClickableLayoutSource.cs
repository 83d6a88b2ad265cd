/*
 * A bindable IsShown flag shows or hides the clickable layer of the nearest enclosing
 * GridWithClickableLayout, passing this control and a click callback to that layer. When the layer
 * reports a click, the bound ClickedCommand runs with a null parameter. The control starts hidden
 * and never changes its own IsVisible.
 */
namespace GalteVan.Communicator.Controls.BackgroundFrames;

/// <summary>
/// Представляет источник отображения кликабельного слоя.
/// </summary>
public class ClickableLayoutSource : ContentView
{
    public ClickableLayoutSource()
    {
        // Visibility is driven only through the layer's Show and Hide calls, never through
        // IsVisible.
        IsVisible = false;
    }

    public static readonly BindableProperty IsShownProperty =
        BindableProperty.Create(nameof(IsShown),
                                typeof(bool),
                                typeof(ClickableLayoutSource),
                                defaultValue: false,
                                defaultBindingMode: BindingMode.OneWay,
                                propertyChanged: IsShownChanged);

    public static readonly BindableProperty ClickedCommandProperty =
        BindableProperty.Create(nameof(ClickedCommand),
                                typeof(System.Windows.Input.ICommand),
                                typeof(ClickableLayoutSource),
                                defaultBindingMode: BindingMode.OneWay);

    public System.Windows.Input.ICommand ClickedCommand
    {
        get => (System.Windows.Input.ICommand)GetValue(ClickedCommandProperty);
        set => SetValue(ClickedCommandProperty, value);
    }

    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        set => SetValue(IsShownProperty, value);
    }

    /// <summary>
    /// Values that are not bool are ignored.
    /// </summary>
    private static void IsShownChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var instance = bindable as ClickableLayoutSource;
        if (instance is not null && newValue is bool newBool)
        {
            instance.UpdateVisibility(newBool);
        }
    }

    private void UpdateVisibility(bool show)
    {
        // If IsShown changes while no GridWithClickableLayout ancestor exists, for example before
        // the control is attached, the change has no effect and this class does not apply it
        // later.
        var clickableLayout = GetClickableBackground();
        if (clickableLayout is null)
        {
            return; // Элемент должен быть в GridWithClickableLayout.
        }

        if (show)
        {
            clickableLayout.Show(this, OnBackgroundClicked);
        }
        else
        {
            clickableLayout.Hide();
        }
    }

    /// <summary>
    /// With a null ClickedCommand a click does nothing, and CanExecute is not checked before
    /// Execute.
    /// </summary>
    private void OnBackgroundClicked()
    {
        ClickedCommand?.Execute(null);
    }

    /// <summary>
    /// Walks up the Parent chain and returns the layer of the nearest matching grid, or null once
    /// it passes the root.
    /// </summary>
    private ClickableLayout? GetClickableBackground()
    {
        Element? parent = Parent;
        while (parent is not null)
        {
            if (parent is GridWithClickableLayout gridWithClickableBackground)
            {
                return gridWithClickableBackground.ClickableLayout;
            }
            parent = parent.Parent;
        }
        return null;
    }
}
