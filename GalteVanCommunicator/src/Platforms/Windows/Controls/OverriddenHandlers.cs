/*
 * Replaces the default Windows handlers for MAUI images and buttons. The image handler swaps a
 * photo's stream source for its own cached source, whose stream callback asks a PhotoThumbnail for
 * a copy sized to the image's current width and height. When the size changes, or PhotoThumbnail
 * invokes the reload callback, the cached source is mapped again so a new copy is fetched. That
 * swap only happens while the image sits inside a UserPhoto; otherwise the default mapping
 * applies. The button handler runs the stock background and stroke-thickness mappings only once a
 * native control exists.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using IImage = Microsoft.Maui.IImage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Converters;
using GalteVan.Communicator.Controls.Users;
using GalteVan.Communicator.Platforms.Windows.Images;

namespace GalteVan.Communicator.Platforms.Windows.Controls
{
    class OverriddenImageHandler : ImageHandler
    {
        #region Private data

        /// <summary>
        /// The single replacement source, created lazily and kept for the handler's lifetime so
        /// that reference comparisons against it can tell whether the swap has already happened.
        /// </summary>
        private StreamImageSource m_resizedPhotoSource = null;
        /// <summary>
        /// Exists only between ConnectHandler and DisconnectHandler, and only when the image's
        /// parent is a UserPhoto; while it is null every source goes through the default mapping.
        /// </summary>
        private PhotoThumbnail m_photoThumbnail = null;

        #endregion Private data

        #region Public static methods

        /// <summary>
        /// Built on ImageHandler.Mapper, so every property other than these three keeps its stock
        /// mapping.
        /// </summary>
        public static IPropertyMapper<IImage, IImageHandler> Mapper = new PropertyMapper<IImage, IImageHandler>(ImageHandler.Mapper)
        {
            [nameof(IImage.Source)] = MapSourceOverridden,
            [nameof(IImage.Width)] = MapWidthOverridden,
            [nameof(IImage.Height)] = MapHeightOverridden
        };

        #endregion Public static methods

        #region Public methods

        public OverriddenImageHandler() : base(Mapper, ImageHandler.CommandMapper)
        {
        }

        public static void MapSourceOverridden(IImageHandler handler, IImage image)
        {
            // The task is discarded, so the mapper returns before loading finishes; failures are
            // handled inside the async method.
            _ = MapSourceOverriddenAsync(handler, image);
        }

        #endregion Public methods

        #region Protected methods

        protected override void ConnectHandler(Microsoft.UI.Xaml.Controls.Image platformView)
        {
            base.ConnectHandler(platformView);
            if (VirtualView.Parent is UserPhoto owner)
            {
                // ReloadPhoto is handed over as the callback, so PhotoThumbnail can request a
                // fresh load.
                m_photoThumbnail = new PhotoThumbnail(platformView, owner, ReloadPhoto);
            }
        }

        protected override void DisconnectHandler(Microsoft.UI.Xaml.Controls.Image platformView)
        {
            // The thumbnail is released before the base disconnect, and the field is cleared so
            // later size or source mappings fall back to the default path.
            m_photoThumbnail?.Dispose();
            m_photoThumbnail = null;
            base.DisconnectHandler(platformView);
        }

        #endregion Protected methods

        #region Private static methods

        private static void MapWidthOverridden(IImageHandler handler, IImage image)
        {
            // After the stock width mapping, a reload requests a thumbnail for the new size;
            // height is handled the same way.
            MapWidth(handler, image);
            (handler as OverriddenImageHandler)?.ReloadPhoto();
        }

        private static void MapHeightOverridden(IImageHandler handler, IImage image)
        {
            MapHeight(handler, image);
            (handler as OverriddenImageHandler)?.ReloadPhoto();
        }

        private static async Task MapSourceOverriddenAsync(IImageHandler handler, IImage image)
        {
            try
            {
                // The swap applies only to a stream source that is not already the cached one.
                // Assigning the cached source causes another Source mapping, which then fails this
                // test and takes the else branch to load it.
                if ((handler is OverriddenImageHandler overridenHandler) && (overridenHandler.m_photoThumbnail != null) &&
                    (image is Microsoft.Maui.Controls.Image) && (image.Source is IStreamImageSource streamImageSource) && (image.Source != overridenHandler.m_resizedPhotoSource))
                {
                    overridenHandler.m_resizedPhotoSource ??= new StreamImageSource()
                    {
                        Stream = overridenHandler.GetPhotoStreamAsync
                    };
                    (image as Microsoft.Maui.Controls.Image).Source = overridenHandler.m_resizedPhotoSource;
                }
                else
                {
                    // Loading the cached source through the base mapper is what ends up calling
                    // GetPhotoStreamAsync.
                    await ImageHandler.MapSourceAsync(handler, image);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                try
                {
                    StringBuilder sb = new StringBuilder(1024);
                    // Appends the parent chain to the message, e.g. an Image inside UserPhoto
                    // inside Grid gives "In MapSourceOverridden for Image -> UserPhoto -> Grid".
                    for(IElement element = image.Parent; element != null; element = element.Parent)
                    {
                        sb.Append(" -> ");
                        sb.Append(element.GetType().Name);
                    }
                    UILogger.LogError(exception, "In MapSourceOverridden for " + image.GetType().Name + sb.ToString());
                }
                catch
                {
                }
            }
        }

        #endregion Private static methods

        #region Private methods

        private void ReloadPhoto()
        {
            // Does nothing until the swap has happened, so size changes on other images, or before
            // the first source mapping, trigger no load.
            if ((m_resizedPhotoSource != null) && (VirtualView?.Source == m_resizedPhotoSource))
            {
                MapSourceOverridden(this, VirtualView);
            }
        }

        private async Task<Stream> GetPhotoStreamAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IImage image = VirtualView;
            // The original photo is read from the UserPhoto's ImageSource, because the Image's own
            // Source now holds the cached replacement.
            if ((image?.Parent is UserPhoto userPhoto) && (userPhoto.ImageSource is IStreamImageSource streamImageSource) && (m_photoThumbnail != null))
            {
                Stream photoStream = await m_photoThumbnail.GetStreamAsync(streamImageSource, image.Width, image.Height, cancellationToken);
                if (photoStream != null)
                {
                    return photoStream;
                }
            }
            // Any missing piece, or a null result from the thumbnail, yields an empty photo stream
            // instead of null.
            return PhotoThumbnail.CreateEmptyPhotoStream();
        }

        #endregion Private methods
    }

    class OverriddenButtonHandler : ButtonHandler
    {
        #region Public static methods

        /// <summary>
        /// Only Background and StrokeThickness are replaced; the other entries come from
        /// ButtonHandler.Mapper unchanged.
        /// </summary>
        public static IPropertyMapper<IButton, IButtonHandler> Mapper = new PropertyMapper<IButton, IButtonHandler>(ButtonHandler.Mapper)
        {
            [nameof(IButton.Background)] = MapBackgroundOverridden,
            [nameof(IButton.StrokeThickness)] = MapStrokeThicknessOverridden
        };

        #endregion Public static methods

        #region Public methods

        public OverriddenButtonHandler() : base(Mapper)
        {
        }

        #endregion Public methods

        #region Private static methods

        private static void MapBackgroundOverridden(IViewHandler handler, IView view)
        {
            if (handler.PlatformView is not null)
            {
                // ButtonHandler.Mapper itself is never modified here, so this lookup returns the
                // stock background mapping rather than this method.
                ButtonHandler.Mapper.GetProperty(nameof(IView.Background))?.Invoke(handler, view);
            }
        }

        private static void MapStrokeThicknessOverridden(IButtonHandler handler, IButton button)
        {
            try
            {
                if (((handler as ViewHandler)?.PlatformView != null))
                {
                    ButtonHandler.Mapper.GetProperty(nameof(IButton.StrokeThickness))?.Invoke(handler, button);
                }
            }
            catch (Exception ex)
            {
                // A failed stroke mapping is logged and swallowed instead of propagating out of
                // the mapper.
                UILogger.LogError(ex, "Failed to map button's StrokeThickness");
            }
        }

        #endregion Private static methods
    }
}
