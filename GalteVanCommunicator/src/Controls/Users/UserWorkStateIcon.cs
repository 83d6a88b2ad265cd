/*
 * Image that shows an icon for a user's work state and hides itself when there is none. Setting
 * the bindable WorkState maps the new value to an SVG file name, then loads the image and sets
 * IsVisible to match. Vacation, BusinessTrip and Ill have icons, the same three states
 * UserPreviewViewModel checks in IsWorkStateIconVisible. Exceptions in the handler are logged
 * rather than thrown.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.Users;

public class UserWorkStateIcon : Image
{
    public UserWorkStateIcon()
    {
        HorizontalOptions = LayoutOptions.Start;
        IsVisible = false;
        Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base");
    }

    /// <summary>
    /// The default is Unknown, and the change callback runs only when the value really changes.
    /// That is why the constructor hides the icon itself instead of relying on the callback.
    /// </summary>
    public static readonly BindableProperty WorkStateProperty = BindableProperty.Create(nameof(WorkState),
                                                                                        typeof(WorkState),
                                                                                        typeof(UserWorkStateIcon),
                                                                                        WorkState.Unknown,
                                                                                        BindingMode.OneWay,
                                                                                        propertyChanged: OnWorkStateChanged);

    public WorkState WorkState
    {
        get => (WorkState)GetValue(WorkStateProperty);
        set => SetValue(WorkStateProperty, value);
    }

    private static void OnWorkStateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            var icon = (UserWorkStateIcon)bindable;
            var source = GetSource((WorkState)newValue);
            icon.Source = source is null ? null : ImageSource.FromFile(source);
            icon.IsVisible = source is not null;
        }
        catch (Exception ex)
        {
            // Logging here stops a bad cast or a failed image load from escaping a binding update.
            UILogger.LogError(ex, "Failed on work state changed in user work state icon");
        }
    }

    /// <summary>
    /// Any state other than the three listed gives null, which clears the image and hides the
    /// control.
    /// </summary>
    private static string GetSource(WorkState workState)
    {
        return workState switch
        {
            WorkState.Vacation => "status_working.svg",
            WorkState.BusinessTrip => "status_business_trip.svg",
            WorkState.Ill => "status_sick.svg",
            _ => null
        };
    }
}
