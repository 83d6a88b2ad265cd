/*
 * Builds the application's main window: each CreateWindow call wraps a new empty ContentPage in a
 * MainWindow, passing the stored settings service and a MainWindow logger from the factory.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.VirtualWindows
{
    public class WindowCreator : IWindowCreator
    {
        private readonly SettingsService m_settingsService;
        private readonly ILoggerFactory m_loggerFactory;

        public WindowCreator(SettingsService settingsService, ILoggerFactory loggerFactory)
        {
            m_settingsService = settingsService;
            m_loggerFactory = loggerFactory;
        }

        public Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.Controls.Application app, Microsoft.Maui.IActivationState activationState)
        {
            // MainWindow's constructor reads the saved window bounds from this settings service.
            return new MainWindow(new ContentPage(), m_settingsService, m_loggerFactory.CreateLogger<MainWindow>());
        }
    }
}
