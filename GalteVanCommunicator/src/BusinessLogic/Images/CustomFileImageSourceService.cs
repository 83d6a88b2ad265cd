using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace GalteVan.Communicator.BusinessLogic.Images
{
#pragma warning disable IL2026
    /// <summary>
    /// Sends FileImageSource values to the SVG loader when the file ends in ".svg", and to the
    /// standard file loader otherwise.
    /// </summary>
    internal class CustomFileImageSourceService : ImageSourceService, IImageSourceService<IFileImageSource>
    {
        private readonly ILogger m_logger;
        private readonly FileImageSourceService m_fileImageSourceService;
        private readonly SvgSourceService m_svgSourceService;

        public CustomFileImageSourceService(IServiceProvider services)
            : base(null)
        {
            m_logger = services.GetService<ILogger<CustomFileImageSourceService>>()!;
            m_fileImageSourceService = new FileImageSourceService(services.GetService<ILogger<FileImageSourceService>>());
            m_svgSourceService = new SvgSourceService(services.GetService<ILogger<SvgSourceService>>()!);
        }

#if WINDOWS
        public override Task<IImageSourceServiceResult<Microsoft.UI.Xaml.Media.ImageSource>?> GetImageSourceAsync(Microsoft.Maui.IImageSource imageSource, float scale = 1, CancellationToken cancellationToken = default)
        {
            if (imageSource is Microsoft.Maui.Controls.FileImageSource fileImageSource)
            {
                // The match is case-sensitive, so ".SVG" goes to the bitmap loader.
                if (fileImageSource.File?.EndsWith(".svg") == true)
                {
                    return m_svgSourceService.GetImageSourceAsync(imageSource, scale, cancellationToken);
                }
                else
                {
                    return m_fileImageSourceService.GetImageSourceAsync(imageSource, scale, cancellationToken);
                }
            }

            // Sources of any other type are logged and produce a null result instead of an
            // exception.
            m_logger.LogError($"Incorrect image file type '{imageSource.GetType().Name}'");

            return Task.FromResult<IImageSourceServiceResult<Microsoft.UI.Xaml.Media.ImageSource>?>(null);
        }
#endif
    }
#pragma warning restore IL2026
}
