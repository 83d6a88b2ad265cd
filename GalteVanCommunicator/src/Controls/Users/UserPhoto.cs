/*
 * Shows a user's picture inside a 36 by 36 bordered box with slightly rounded corners, taking it
 * from ImageSource, which the constructor binds to a UserPhotoViewModel's ImageSource. Each change
 * to that property is queued onto the main thread, where UpdateImageSource creates the inner Image
 * on first use and points it at the source, or removes the Image when the source becomes null.
 * UpdateSizes keeps the inner Image inset by the border stroke on each side and runs both when the
 * Image is added and on every SizeChanged.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using Rectangle = Microsoft.Maui.Controls.Shapes.Rectangle;
using Application = Microsoft.Maui.Controls.Application;
using Image = Microsoft.Maui.Controls.Image;
using MainThread = Microsoft.Maui.ApplicationModel.MainThread;
using BindableProperty = Microsoft.Maui.Controls.BindableProperty;
using Border = Microsoft.Maui.Controls.Border;
using BindableObject = Microsoft.Maui.Controls.BindableObject;
using ImageSource = Microsoft.Maui.Controls.ImageSource;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.Users;

public class UserPhoto : Border
{
    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(UserPhoto), null,
            propertyChanged: OnImageSourceChanged);

    private Image m_userPhotoImage;

    public UserPhoto()
    {
        BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainSelectedArea");
        Stroke = Application.Current!.Resources.TryGetOrDefault<Color>("MainSelectedArea");
        Rectangle rectangle = new Rectangle() 
        {
            RadiusX = 2,
            RadiusY = 2
        };
        rectangle.StrokeThickness = 0;
        StrokeShape = rectangle;
        StrokeThickness = 1;
        Padding = new Microsoft.Maui.Thickness(0);
        Shadow = null;
        WidthRequest = 36;
        HeightRequest = 36;

        // The path is resolved against whatever BindingContext the control receives, so it only
        // yields a picture when that context is a UserPhotoViewModel.
        this.SetBinding(ImageSourceProperty, static (UserPhotoViewModel viewModel) => viewModel.ImageSource);

        // No inner Image exists yet, so this returns at once; real sizing happens in
        // AddUserPhotoImage and OnSizeChanged.
        UpdateSizes();
        SizeChanged += OnSizeChanged;
    }

    public ImageSource ImageSource
    {
        get => (ImageSource)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        UpdateSizes();
    }

    private static void OnImageSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Posted rather than run inline because UserPhotoViewModel sets ImageSource after
        // ConfigureAwait(false) awaits, so the change can arrive on a background thread.
        if (bindable is UserPhoto userPhoto)
            MainThread.BeginInvokeOnMainThread(userPhoto.UpdateImageSource);
    }

    private void UpdateImageSource()
    {
        if (ImageSource == null)
        {
            RemoveUserPhotoImage();

            return;
        }

        if (m_userPhotoImage == null)
            AddUserPhotoImage();

        m_userPhotoImage.Source = ImageSource;
    }

    private void AddUserPhotoImage()
    {
        // The guard makes a repeated call leave the existing Image in place.
        if (m_userPhotoImage != null)
            return;

        m_userPhotoImage = new Image
        {
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
        };

        UpdateSizes();

        base.Content = m_userPhotoImage;
    }

    private void RemoveUserPhotoImage()
    {
        if (m_userPhotoImage == null)
            return;

        // The next non-null source after this builds a fresh Image through AddUserPhotoImage.
        m_userPhotoImage.Source = null;
        base.Content = null;
        m_userPhotoImage = null;
    }

    private void UpdateSizes()
    {
        if (m_userPhotoImage == null)
            return;

        // Before the first layout Width and Height are negative, so the requested size stands in;
        // with the 36 request and stroke thickness 1 the Image asks for 36 - 2 = 34 on each side.
        double width = Width;

        if (width < 0 && WidthRequest > 0)
            width = WidthRequest;

        double height = Height;

        if (height < 0 && HeightRequest > 0)
            height = HeightRequest;

        m_userPhotoImage.WidthRequest = width - (StrokeThickness * 2);
        m_userPhotoImage.HeightRequest = height - (StrokeThickness * 2);
    }
}
