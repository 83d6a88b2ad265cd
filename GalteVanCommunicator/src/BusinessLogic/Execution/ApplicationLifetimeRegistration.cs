using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.VirtualWindows;
using GalteVan.Communicator.VirtualWindows;
#endif

namespace GalteVan.Communicator.BusinessLogic.Execution
{
    /// <summary>
    /// Registers the lifetime singletons and connects them to the Windows lifecycle events.
    /// </summary>
    public static class ApplicationLifetimeRegistration
    {
        public static MauiAppBuilder AddApplicationLifetime(this MauiAppBuilder builder)
        {
            builder.Services.AddSingleton<ApplicationTokens>();
            builder.Services.AddSingleton<ApplicationLifetime>();
#if WINDOWS
            // TryAdd keeps any ILifecycleEventService that is already registered. The service
            // gathers every LifecycleEventRegistration, including the one added below.
            builder.Services.TryAddSingleton<ILifecycleEventService>
                (sp => new LifecycleEventService(sp.GetServices<LifecycleEventRegistration>()));
            builder.Services.AddSingleton<LifecycleEventRegistration>(sp => new LifecycleEventRegistration(events =>
                {
                    // The services are resolved lazily when the events are built, not at
                    // registration time.
                    RegisterEvents(sp.GetService<ApplicationLifetime>(), sp.GetService<WindowMessageReceiver>(), events);
                }));
#endif
            return builder;
        }

#if WINDOWS
        private static void RegisterEvents(ApplicationLifetime applicationLifetime, WindowMessageReceiver windowMessageReceiver, ILifecycleBuilder events)
        {
            events.AddWindows(windows =>
            {
                windows.OnWindowCreated(window =>
                {
                    windowMessageReceiver.SetWindowProc(window);
                });
                windows.OnLaunching((app, args) =>
                {
                    applicationLifetime.Start();
                });
                windows.OnClosed((window, args) =>
                {
                    // Only closing the main window stops the application. Other windows close
                    // without triggering a shutdown.
                    if (window.GetWindow() is MainWindow)
                        applicationLifetime.Stop();
                });
                windows.OnPlatformMessage(windowMessageReceiver.OnMessage);
            });
        }
#endif
    }
}
