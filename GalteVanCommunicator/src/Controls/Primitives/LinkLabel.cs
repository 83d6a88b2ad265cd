/*
 * A label shown in the MainBlue resource color that runs a bindable command when tapped. It owns
 * one TapGestureRecognizer, created in the constructor. The two property callbacks copy TapCommand
 * and TapCommandParameter onto that recognizer as they change, so the recognizer is never replaced
 * or rebound.
 */
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Extensions;

namespace GalteVan.Communicator.Controls.Primitives;

public class LinkLabel : Label
{
    public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(LinkLabel), propertyChanged: OnTapCommandChanged, defaultBindingMode: BindingMode.TwoWay);
    public static readonly BindableProperty TapCommandParameterProperty = BindableProperty.Create(nameof(TapCommandParameter), typeof(object), typeof(LinkLabel), propertyChanged: OnTapCommandParameterChanged, defaultBindingMode: BindingMode.TwoWay);

    private readonly TapGestureRecognizer m_tapGestureRecognizer;

    public LinkLabel()
    {
        TextColor = Microsoft.Maui.Controls.Application.Current.Resources.TryGetOrDefault<Color>("MainBlue");
        m_tapGestureRecognizer = new TapGestureRecognizer();
        GestureRecognizers.Add(m_tapGestureRecognizer);
    }

    public ICommand TapCommand
    {
        get => (ICommand)GetValue(TapCommandProperty);
        set => SetValue(TapCommandProperty, value);
    }

    public object TapCommandParameter
    {
        get => GetValue(TapCommandParameterProperty);
        set => SetValue(TapCommandParameterProperty, value);
    }

    private static void OnTapCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is LinkLabel label)
        {
            // A value that isn't an ICommand becomes null, leaving taps with no command to run.
            label.m_tapGestureRecognizer.Command = newValue as ICommand;
        }
    }

    private static void OnTapCommandParameterChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is LinkLabel label)
        {
            // The parameter passes through unchanged, null included, and reaches the command on
            // the next tap.
            label.m_tapGestureRecognizer.CommandParameter = newValue;
        }
    }
}
