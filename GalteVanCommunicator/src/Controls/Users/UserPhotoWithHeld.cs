/*
 * Stacks a UserPhoto and a small hold icon in the same grid cell, the icon drawn on top, and shows
 * the icon only while the bound UserPhotoWithHeldViewModel reports IsHeld. On a BindingContext
 * change the control moves its PropertyChanged subscription from the old view model to the new one
 * and refreshes the icon; later IsHeld changes are posted to the main thread. Each size change is
 * copied onto the inner UserPhoto so it fills the grid.
 */
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Users;

internal class UserPhotoWithHeld : Microsoft.Maui.Controls.Grid
{
    private readonly Microsoft.Maui.Controls.Image m_heldImage;

    private UserPhotoWithHeldViewModel m_viewModel;

    public UserPhotoWithHeld()
    {
        UserPhoto = new UserPhoto();
        Add(UserPhoto);

        m_heldImage = new Microsoft.Maui.Controls.Image
        {
            Source = "call_hold.svg",
            HeightRequest = 14,
            WidthRequest = 10,
            IsVisible = false
        };

        Add(m_heldImage);

        SizeChanged += OnSizeChanged;
    }

    public UserPhoto UserPhoto { get; }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Unsubscribing first stops a replaced view model from still toggling this icon.
        if (m_viewModel != null)
            m_viewModel.PropertyChanged -= OnViewModelChanged;

        // Any other context type leaves m_viewModel null, and the refresh below then hides the
        // icon.
        m_viewModel = BindingContext as UserPhotoWithHeldViewModel;

        if (m_viewModel != null)
            m_viewModel.PropertyChanged += OnViewModelChanged;

        UpdateHeldImageIsVisible();
    }

    private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            // Other property names are ignored; IsHeld is posted because the view model may raise
            // it from a background thread.
            if (e.PropertyName == nameof(UserPhotoWithHeldViewModel.IsHeld))
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(UpdateHeldImageIsVisible);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on view model change in UserPhotoWithHeld");
        }
    }

    private void UpdateHeldImageIsVisible()
    {
        try
        {
            m_heldImage.IsVisible = m_viewModel?.IsHeld ?? false;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update held image visibility in UserPhotoWithHeld");
        }
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        try
        {
            UserPhoto.WidthRequest = Width;
            UserPhoto.HeightRequest = Height;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on size changed in user photo with held");
        }
    }
}
