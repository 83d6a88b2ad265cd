using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Svg.Skia;
using System;
using System.Reflection;
using System.Reflection.Metadata;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.Controls.Converters;
using Microsoft.Maui.Controls;
using static System.Math;


namespace GalteVan.Communicator.BusinessLogic.Images
{

#pragma warning disable IL2026
    /// <summary>
    /// Renders an SVG file to a stream at the size of its parent view minus padding, then hands it
    /// to the stream loader.
    /// </summary>
    internal class SvgSourceService : StreamImageSourceService
    {
        private static readonly Assembly m_assembly = typeof(SvgSourceService).Assembly;

        private readonly ILogger m_logger;

        public SvgSourceService(ILogger<SvgSourceService> logger)
        {
            m_logger = logger;
        }

#if WINDOWS
        public override Task<IImageSourceServiceResult<Microsoft.UI.Xaml.Media.ImageSource>?> GetImageSourceAsync(Microsoft.Maui.IImageSource imageSource, float scale = 1, CancellationToken cancellationToken = default)
        {
            if (imageSource is not Microsoft.Maui.Controls.FileImageSource fileImageSource)
            {
                m_logger.LogError($"Incorrect svg file type '{imageSource.GetType().Name}'");
                return Task.FromResult<IImageSourceServiceResult<Microsoft.UI.Xaml.Media.ImageSource>?>(null);
            }

            try
            {
                // Without an IView parent, width and height are 0, and that is what the converter
                // receives.
                var parentView = fileImageSource.Parent as Microsoft.Maui.IView;
                double width = parentView?.Width ?? 0;
                double height = parentView?.Height ?? 0;

                var padding = (fileImageSource.Parent as IPaddingElement)?.Padding ?? Thickness.Zero;
                // Padding is subtracted and clamped at zero. For example, a width of 100 with left
                // and right padding of 10 gives 80.
                width = Max(0, width - padding.Left - padding.Right);
                height = Max(0, height - padding.Top - padding.Bottom);

                var source = SvgConverter.Get(fileImageSource.File!, width, height, scale);
                return base.GetImageSourceAsync((Microsoft.Maui.IImageSource)source, scale, cancellationToken);
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, $"Failed to load image '{fileImageSource.File}'");
                return Task.FromResult<IImageSourceServiceResult<Microsoft.UI.Xaml.Media.ImageSource>?>(null);
            }
        }
#endif
    }
#pragma warning restore IL2026
}
