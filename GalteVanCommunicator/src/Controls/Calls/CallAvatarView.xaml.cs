/*
 * A MAUI Grid whose content is declared in the paired XAML and built by InitializeComponent. It
 * exposes three bindable properties that callers, styles or bindings can set: whether the status
 * message is hidden, whether the call is on hold, and the title font size.
 */
using Microsoft.Maui.Controls.Shapes;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Calls;

public partial class CallAvatarView : Grid
{
    public CallAvatarView()
    {
        InitializeComponent();
    }

    public bool IsStatusMessageHidden
    {
        // The cast succeeds because the property is registered with type bool.
        get => (bool)GetValue(IsStatusMessageHiddenProperty);
        set => SetValue(IsStatusMessageHiddenProperty, value);
    }

    public bool IsOnHold
    {
        get => (bool)GetValue(IsOnHoldProperty);
        set => SetValue(IsOnHoldProperty, value);
    }

    public double TitleFontSize
    {
        get => (double)GetValue(TitleFontSizeProperty);
        set => SetValue(TitleFontSizeProperty, value);
    }

    public static readonly BindableProperty IsStatusMessageHiddenProperty = BindableProperty.Create(
        nameof(IsStatusMessageHidden),
        typeof(bool),
        typeof(CallAvatarView),
        false);

    /// <summary>
    /// Here `default` resolves to 0.0 for double, so TitleFontSize reads 0 until something assigns
    /// it.
    /// </summary>
    public static readonly BindableProperty TitleFontSizeProperty = BindableProperty.Create(
        nameof(TitleFontSize),
        typeof(double),
        typeof(CallAvatarView),
        default);

    /// <summary>
    /// Defaults to false, so the view starts in the not-on-hold state.
    /// </summary>
    public static readonly BindableProperty IsOnHoldProperty = BindableProperty.Create(
        nameof(IsOnHold),
        typeof(bool),
        typeof(CallAvatarView),
        false);
}
