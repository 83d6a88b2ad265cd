#if WINDOWS
using Microsoft.Extensions.Logging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using UIColors = Microsoft.UI.Colors;
using Window = Microsoft.UI.Xaml.Window;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.VirtualWindows
{
    public abstract class BaseWindowHandler : Microsoft.Maui.Handlers.WindowHandler
    {
        protected override Window CreatePlatformElement()
        {
            var window = base.CreatePlatformElement();

            // Failures while styling the title bar are logged rather than thrown, so the window is
            // still returned and shown with default buttons.
            try
            {
                var appWindow = window.GetAppWindow();
                appWindow.Changed += OnAppWindowChanged;

                appWindow.TitleBar.ButtonBackgroundColor = UIColors.Transparent;
                appWindow.TitleBar.ButtonForegroundColor = UIColors.Black;

                appWindow.TitleBar.ButtonHoverBackgroundColor = UIColors.LightGray;
                appWindow.TitleBar.ButtonHoverForegroundColor = UIColors.Black;

                appWindow.TitleBar.ButtonInactiveBackgroundColor = UIColors.Transparent;
                appWindow.TitleBar.ButtonInactiveForegroundColor = UIColors.Gray;

                appWindow.TitleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 224, 224, 224);
                appWindow.TitleBar.ButtonPressedForegroundColor = UIColors.Black;
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed to create platform element in BaseWindowHandler");
            }

            return window;
        }

        protected override void ConnectHandler(Window platformView)
        {
            try
            {
                var view = this.VirtualView as BaseWindow;
                var appWindow = platformView.AppWindow;

                if (view != null && appWindow != null)
                {
                    var position = view.Position;
                    // Stored coordinates are doubles, but AppWindow.Move takes integers, so they
                    // are rounded; for example, 100.6 becomes 101.
                    int left = (int)Math.Round(position.X);
                    int top = (int)Math.Round(position.Y);

                    // The window is resized before it is moved, using the density stored with the
                    // saved size rather than the density of the current display.
                    appWindow.Resize(new(view.Size.GetWidth(view.Size.Density), view.Size.GetHeight(view.Size.Density)));
                    appWindow.Move(new(left, top));
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed to connect handler in BaseWindowHandler");
            }

            // Activated is attached even when no saved placement was applied, or applying it
            // failed, so IsActive is still reported for every window.
            platformView.Activated += OnPlatformWindowActivated;

            base.ConnectHandler(platformView);
        }

        protected override void DisconnectHandler(Window platformView)
        {
            platformView.Activated -= OnPlatformWindowActivated;

            var virtualView = this.VirtualView as BaseWindow;
            // The view is marked inactive on disconnect because no Deactivated event arrives once
            // the handler has unsubscribed.
            virtualView?.SetIsActive(false);
            base.DisconnectHandler(platformView);
        }

        private void OnPlatformWindowActivated(object sender, WindowActivatedEventArgs e)
        {
            var virtualView = this.VirtualView as BaseWindow;
            // CodeActivated and PointerActivated both count as active; only Deactivated clears the
            // flag.
            virtualView?.SetIsActive(e.WindowActivationState != WindowActivationState.Deactivated);
        }

        protected virtual void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            try
            {
                // Position and size are written back to the view only while the window is visible
                // and in the restored state, so a maximized, minimized or hidden window never
                // overwrites the saved normal placement.
                if (this.PlatformView is not Window window)
                {
                    return;
                }

                if (this.VirtualView is not BaseWindow view)
                {
                    return;
                }

                var appWindow = window.AppWindow;
                if (appWindow == null)
                {
                    return;
                }

                if (args.DidPositionChange && appWindow.IsVisible)
                {
                    var presenter = (appWindow?.Presenter as OverlappedPresenter);
                    if (presenter != null && presenter.State == OverlappedPresenterState.Restored)
                    {
                        var position = appWindow.Position;

                        // Writing the view only when a coordinate differs keeps the Position
                        // mapper from calling Move again with the same value, which would
                        // otherwise feed back into this handler.
                        if (view.Position.X != position.X ||
                            view.Position.Y != position.Y)
                        {
                            view.Position = new(position.X, position.Y);
                        }
                    }
                }

                if (args.DidSizeChange && appWindow.IsVisible)
                {
                    var presenter = (appWindow?.Presenter as OverlappedPresenter);
                    if (presenter != null && presenter.State == OverlappedPresenterState.Restored)
                    {
                        var size = appWindow.Size;
                        // The size is compared in the current display's density, so a monitor
                        // change that leaves the pixel size equal to the stored size at that
                        // density causes no write.
                        var density = window.GetDisplayDensity();

                        if (view.Size.GetWidth(density) != size.Width ||
                            view.Size.GetHeight(density) != size.Height)
                        {
                            // The stored size also records the density and the window position at
                            // the time of the resize, next to the pixel width and height.
                            view.Size = new(size.Width, size.Height, density, appWindow.Position.X, appWindow.Position.Y);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on app window change in base window handler");
            }
        }

        public BaseWindowHandler() : base(Mapper, CommandMapper)
        {
        }

        /// <summary>
        /// The mapper extends the base WindowHandler mapper, so the stock window properties still
        /// map alongside Position and Size.
        /// </summary>
        public static IPropertyMapper<BaseWindow, BaseWindowHandler> Mapper = new PropertyMapper<BaseWindow, BaseWindowHandler>(WindowHandler.Mapper)
        {
            [nameof(BaseWindow.Position)] = MapPosition,
            [nameof(BaseWindow.Size)] = MapSize,
        };

        private void MapPosition(BaseWindow window)
        {
            var platformWindow = this.PlatformView as Window;
            if (platformWindow == null) return;

            var appWindow = platformWindow.AppWindow;
            if (appWindow == null) return;

            var scaledX = Math.Round(window.Position.X);
            var scaledY = Math.Round(window.Position.Y);

            var newPosition = new Windows.Graphics.PointInt32((int)scaledX, (int)scaledY);

            if (appWindow.Position != newPosition)
            {
                appWindow.Move(newPosition);
            }
        }

        private void MapSize(BaseWindow window)
        {
            var platformWindow = this.PlatformView as Window;
            if (platformWindow == null) return;

            var appWindow = platformWindow.AppWindow;
            if (appWindow == null) return;

            var density = platformWindow.GetDisplayDensity();
            int targetWidthLogical = window.Size.GetWidth(density);
            int targetHeightLogical = window.Size.GetHeight(density);

            // Resize is skipped when the window already has the target size; this stops the
            // Changed handler and this mapper from calling each other in a loop.
            if (appWindow.Size.Width != targetWidthLogical ||
                appWindow.Size.Height != targetHeightLogical)
            {
                appWindow.Resize(new Windows.Graphics.SizeInt32(targetWidthLogical, targetHeightLogical));
            }
        }

        public static void MapPosition(BaseWindowHandler handler, BaseWindow view)
        {
            handler.MapPosition(view);
        }

        public static void MapSize(BaseWindowHandler handler, BaseWindow view)
        {
            handler.MapSize(view);
        }
    }
}
#endif
