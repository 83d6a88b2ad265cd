/*
 * Supplies MAUI with image-source services from a fixed choice: stream sources get a standard
 * stream service, file sources get CustomFileImageSourceService, and any other source type is
 * logged and gets null. Both services are created once in the constructor and shared by every
 * lookup; other service requests go to the host container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using System;
using System.Collections.Concurrent;


namespace GalteVan.Communicator.BusinessLogic.Images
{
    internal class CustomImageSourceServiceProvider : IImageSourceServiceProvider
    {
        private static readonly Type ImageSourceServiceType = typeof(IImageSourceService<>);

        private readonly IServiceProvider m_services;
        private readonly ILogger m_logger;
        /// <summary>
        /// Caches the closed IImageSourceService&lt;T&gt; type per source type; GetOrAdd may run
        /// the factory twice under contention but keeps one result.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Type> m_serviceCache;
        private readonly StreamImageSourceService m_streamImageSourceService;
        private readonly CustomFileImageSourceService m_fileImageSourceService;

        public CustomImageSourceServiceProvider(IServiceProvider services)
        {
            m_services = services;
            m_logger = m_services.GetService<ILogger<CustomImageSourceServiceProvider>>()!;
            m_serviceCache = new();
            m_streamImageSourceService = new StreamImageSourceService(m_services.GetService<ILogger<StreamImageSourceService>>());
            m_fileImageSourceService = new CustomFileImageSourceService(m_services);
        }

        public IServiceProvider HostServiceProvider => m_services;

        public IImageSourceService? GetImageSourceService(Type imageSource)
        {
            // Types are compared exactly, so a subclass of StreamImageSource or FileImageSource,
            // or a UriImageSource, takes the error branch.
            if (imageSource == typeof(Microsoft.Maui.Controls.StreamImageSource))
                return m_streamImageSourceService;
            else if (imageSource == typeof(Microsoft.Maui.Controls.FileImageSource))
                return m_fileImageSourceService;
            else
            {
                m_logger.LogError($"Image source not implemented for {imageSource.FullName}");
                return null;
            }
        }

        public Type? GetImageSourceServiceType(Type imageSource) => m_serviceCache.GetOrAdd(imageSource, type => ImageSourceServiceType.MakeGenericType(type));

        /// <summary>
        /// Returns IImageSource for every argument.
        /// </summary>
        public Type? GetImageSourceType(Type imageSource) => typeof(IImageSource);

        public object? GetService(Type serviceType) => HostServiceProvider.GetService(serviceType);
    }
}
