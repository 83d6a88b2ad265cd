using Microsoft.Maui.Controls;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.VirtualWindows
{
    /// <summary>
    /// Represents a modal window.
    /// </summary>
    public class ModalWindow : BaseWindow
    {
        /// <summary>
        /// Default true. False strips the caption style when the handler creates the platform
        /// window.
        /// </summary>
        public static readonly BindableProperty IsTitleBarVisibleProperty =
            BindableProperty.Create(nameof(IsTitleBarVisible), typeof(bool), typeof(ModalWindow), defaultValue: true);

        /// <summary>
        /// Default true; the handler reads it after creation.
        /// </summary>
        public static readonly BindableProperty IsResizableProperty =
            BindableProperty.Create(nameof(IsResizable), typeof(bool), typeof(ModalWindow), defaultValue: true);

        /// <summary>
        /// Default true; controls whether the window shows in the taskbar and Alt+Tab.
        /// </summary>
        public static readonly BindableProperty IsShownInSwitchersProperty =
            BindableProperty.Create(nameof(IsShownInSwitchers), typeof(bool), typeof(ModalWindow), defaultValue: true);

        /// <summary>
        /// Default false; copied to the presenter's IsAlwaysOnTop.
        /// </summary>
        public static readonly BindableProperty IsAlwaysOnTopProperty =
            BindableProperty.Create(nameof(IsAlwaysOnTop), typeof(bool), typeof(ModalWindow), defaultValue: false);

        /// <summary>
        /// Default true. When false and MinimizeOnOpen is false, the window opens with NOACTIVATE
        /// until RestoreActivationAfterOpen runs.
        /// </summary>
        public static readonly BindableProperty FocusOnOpenProperty =
            BindableProperty.Create(nameof(FocusOnOpen), typeof(bool), typeof(ModalWindow), defaultValue: true);

        /// <summary>
        /// Default false. When true, focus suppression is skipped even if FocusOnOpen is false.
        /// </summary>
        public static readonly BindableProperty MinimizeOnOpenProperty =
            BindableProperty.Create(nameof(MinimizeOnOpen), typeof(bool), typeof(ModalWindow), defaultValue: false);

        /// <summary>
        /// Default false. When true, the main window is disabled while this window is open.
        /// </summary>
        public static readonly BindableProperty IsModalProperty =
            BindableProperty.Create(nameof(IsModal), typeof(bool), typeof(ModalWindow), defaultValue: false);


        public ModalWindow(Page page, ILogger logger) 
            : base(page, logger)
        {
        }

        /// <summary>
        /// Indicates whether title bar is visible or not.
        /// </summary>
        public bool IsTitleBarVisible
        {
            get => (bool)GetValue(IsTitleBarVisibleProperty);
            set => SetValue(IsTitleBarVisibleProperty, value);
        }

        /// <summary>
        /// Indicates whether window is resizable or not.
        /// </summary>
        public bool IsResizable
        {
            get => (bool)GetValue(IsResizableProperty);
            set => SetValue(IsResizableProperty, value);
        }

        /// <summary>
        /// Indicates whether window is visible in switchers or not.
        /// </summary>
        public bool IsShownInSwitchers
        {
            get => (bool)GetValue(IsShownInSwitchersProperty);
            set => SetValue(IsShownInSwitchersProperty, value);
        }

        /// <summary>
        /// Indicates whether window is always on top or not.
        /// </summary>
        public bool IsAlwaysOnTop
        {
            get => (bool)GetValue(IsAlwaysOnTopProperty);
            set => SetValue(IsAlwaysOnTopProperty, value);
        }

        /// <summary>
        /// Indicates whether window is focused on opening or not.
        /// </summary>
        public bool FocusOnOpen
        {
            get => (bool)GetValue(FocusOnOpenProperty);
            set => SetValue(FocusOnOpenProperty, value);
        }

        /// <summary>
        /// Indicates whether window is minimized on opening or not.
        /// </summary>
        public bool MinimizeOnOpen
        {
            get => (bool)GetValue(MinimizeOnOpenProperty);
            set => SetValue(MinimizeOnOpenProperty, value);
        }

        /// <summary>
        /// Indicates whether window is modal or not.
        /// </summary>
        public bool IsModal
        {
            get => (bool)GetValue(IsModalProperty);
            set => SetValue(IsModalProperty, value);
        }
    }
}
