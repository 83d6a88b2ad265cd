using System;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.VirtualWindows
{
    public abstract class BaseWindow : Window
    {
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(WindowPosition), typeof(BaseWindow));
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(WindowSize), typeof(BaseWindow));
        public static readonly BindableProperty MaximumSizeProperty = BindableProperty.Create(nameof(MaximumSize), typeof(WindowSize), typeof(BaseWindow));
        public static readonly BindableProperty MinimumSizeProperty = BindableProperty.Create(nameof(MinimumSize), typeof(WindowSize), typeof(BaseWindow));

        private bool m_isActive = false;

        public readonly ILogger Logger;

        public BaseWindow(Page page, ILogger logger)
        {
            Page = page;
            Logger = logger;

            // Initialize is virtual and runs inside the base constructor, so overrides run before
            // any derived constructor body.
            Initialize();
        }

        public WindowPosition Position
        {
            get => (WindowPosition)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public WindowSize Size
        {
            get => (WindowSize)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public WindowSize MaximumSize
        {
            get => (WindowSize)GetValue(MaximumSizeProperty);
            set => SetValue(MaximumSizeProperty, value);
        }

        public WindowSize MinimumSize
        {
            get => (WindowSize)GetValue(MinimumSizeProperty);
            set => SetValue(MinimumSizeProperty, value);
        }

        internal event Action<bool> IsActiveChanged;

        internal bool IsActive => m_isActive;

        internal void SetIsActive(bool isActive)
        {
            // Repeated calls with the same state raise no event, so IsActiveChanged fires only on
            // a real change.
            if (m_isActive == isActive)
                return;

            m_isActive = isActive;
            IsActiveChanged?.Invoke(isActive);
        }

        /// <summary>
        /// Clamps a requested position and size so the window lands on the visible monitors. The
        /// returned size keeps the original requested X and Y along with the density at the final
        /// position. When the monitors report a zero-sized total bound, the input is returned
        /// unchanged.
        /// </summary>
        public (WindowPosition Position, WindowSize Size) GetBounds(WindowPosition position, WindowSize size, string logSuffix)
        {
            var displayInfo = DisplayHelper.GetInfo();
            var totalBound = displayInfo.TotalBound;
            if (totalBound.Width == 0 || totalBound.Height == 0)
            {
                Logger?.LogDebug("InitializeBounds " + logSuffix + ": no monitors");
                return (position, size);
            }

            double x = position.X;
            double y = position.Y;
            // Only the left and top edges are clamped against the total bound here. This keeps the
            // point inside the desktop so the monitor lookup below finds the monitor under it.
            if (x < totalBound.Left)
            {
                x = totalBound.Left;
                Logger?.LogDebug($"InitializeBounds {logSuffix}: x = {x}, was x < totalBound.Left");
            }

            if (y < totalBound.Top)
            {
                y = totalBound.Top;
                Logger?.LogDebug($"InitializeBounds {logSuffix}: y = {y}, was y < totalBound.Top");
            }

            var monitorInfo = displayInfo.GetMonitorInfo(new Microsoft.Maui.Graphics.Point(x, y));
            double density = monitorInfo.Scale;
            var monitorBounds = monitorInfo.Bounds;
            Logger?.LogDebug($"InitializeBounds {logSuffix}: density = {density}");

            // The size is converted to pixels with the scale of the monitor under the clamped
            // top-left corner. At scale 1.5, for example, a stored width of 800 gives 1200.
            int width = size.GetWidth(density);
            int height = size.GetHeight(density);
            // Width and height are shrunk to the monitor before the right and bottom edges are
            // checked. That makes x = Right - width land on or after the monitor's left edge.
            if (width > monitorBounds.Width)
            {
                width = (int)Math.Round(monitorBounds.Width);
                Logger?.LogDebug($"InitializeBounds {logSuffix}: width = {width}, was width > monitorBounds.Width");
            }

            if (height > monitorBounds.Height)
            {
                height = (int)Math.Round(monitorBounds.Height);
                Logger?.LogDebug($"InitializeBounds {logSuffix}: height = {height}, was height > monitorBounds.Height");
            }

            // The window is shifted back rather than shrunk. For example, x 1800 with width 400 on
            // a monitor whose right edge is 1920 moves x to 1520.
            if (x + width > monitorBounds.Right)
            {
                var oldX = x;
                x = monitorBounds.Right - width;
                Logger?.LogDebug($"InitializeBounds {logSuffix}: x = {x}, was x({oldX}) + width({width}) > monitorBounds.Right({monitorBounds.Right})");
            }

            if (y + height > monitorBounds.Bottom)
            {
                var oldY = y;
                y = monitorBounds.Bottom - height;
                Logger?.LogDebug($"InitializeBounds {logSuffix}: y = {y}, was y({oldY}) + height({height}) > monitorBounds.Bottom({monitorBounds.Bottom})");
            }

            // The density is read again because moving x or y may have put the corner on another
            // monitor.
            density = displayInfo.GetDensity(new Microsoft.Maui.Graphics.Point(x, y));
            return (new(x, y), new(width, height, density, (int)position.X, (int)position.Y));
        }

        public void InitializeBounds(string logSuffix)
        {
            InitializeBounds(Position, Size, logSuffix);
        }

        public void InitializeBounds(WindowPosition position, WindowSize size, string logSuffix)
        {
            var (newPosition, newSize) = GetBounds(position, size, logSuffix);
            Position = newPosition;
            Size = newSize;
        }

        public bool CanSavePosition => GetCanSavePosition();

        public WindowPosition GetCenter()
        {
            var density = DisplayHelper.GetInfo().GetDensity(new Microsoft.Maui.Graphics.Point(Position.X, Position.Y));
            // The centre uses pixel width and height at the density of the top-left corner.
            // Integer halving drops an odd pixel.
            var x = Position.X + Size.GetWidth(density) / 2;
            var y = Position.Y + Size.GetHeight(density) / 2;
            return new WindowPosition(x, y);
        }

        private bool GetCanSavePosition()
        {
            // Saving is allowed only for a WinUI window with an overlapped presenter in the
            // restored state. Maximized, minimized, unhandled or other presenter windows return
            // false.
#if WINDOWS
            if (Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow &&
                nativeWindow.AppWindow?.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                return presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Restored;
            }
#endif
            return false;
        }

        protected virtual void Initialize()
        {
        }
    }
}
