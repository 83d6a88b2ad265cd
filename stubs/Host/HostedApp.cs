// Stand-in for the WinUI host (Platforms/Windows/Program.Main, WinUI/App as MauiWinUIApplication, and MAUI's Windows
// application and window handlers): on its own main thread it builds the app with MauiProgram.CreateMauiApp(), runs
// what the Windows lifecycle events run (launching: ApplicationLifetime.Start; main window closed:
// ApplicationLifetime.Stop), creates the App's windows as MAUI's window creation does and activates them, so pages
// appear. It renders nothing: it writes to the console which page each window shows.
using System.ComponentModel;
using System.Reflection;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.VirtualWindows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Window = Microsoft.Maui.Controls.Window;

namespace GalteVan.Communicator.Host;

/// <summary>
/// Starts and stops the app in-process as the WinUI host does; the console program and the tests use it.
/// </summary>
public sealed class HostedApp : IPlatformApplication, IElementHandler
{
    private readonly HostDispatcher m_dispatcher = new();
    private readonly HashSet<Window> m_openWindows = new();
    private Window? m_activeWindow;
    private IMauiContext? m_mauiContext;
    private Microsoft.Maui.Controls.Application? m_application;

    public IServiceProvider Services => m_mauiContext?.Services ?? throw new InvalidOperationException("The app is not started.");

    public IApplication Application => m_application ?? throw new InvalidOperationException("The app is not started.");

    /// <summary>The page that each open window shows, main window first.</summary>
    public IReadOnlyList<Page?> Pages => m_application?.Windows.Select(window => window.Page).ToArray() ?? [];

    /// <summary>Raised on the main thread whenever a window is given a page.</summary>
    public event Action<Window, Page?>? PageShown;

    public HostDispatcher Dispatcher => m_dispatcher;

    /// <summary>
    /// Program.Main and MauiWinUIApplication.OnLaunched: the main thread and its dispatcher, the Essentials, the app
    /// built, the launching event, the App and its main window. Returns once the main window is activated.
    /// </summary>
    public void Start()
    {
        DispatcherProvider.SetCurrent(m_dispatcher);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [() => !m_dispatcher.IsDispatchRequired, (Action<Action>)(action => m_dispatcher.Dispatch(action))]);
        HostEssentials.Install(typeof(MauiProgram).Assembly);
        IPlatformApplication.Current = this;

        RunOnMainThread(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            m_mauiContext = new MauiContext(mauiApp.Services);
            // WindowsLifecycle.OnLaunching, which ApplicationLifetimeRegistration hooks on Windows.
            Services.GetRequiredService<ApplicationLifetime>().Start();
            m_application = (Microsoft.Maui.Controls.Application)Services.GetRequiredService<IApplication>();
            m_application.Handler = this;
            CreateWindow(null);
            return Task.CompletedTask;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ctrl+C or the end of input: the main window closes (ApplicationLifetime.Stop, then the App closes the other
    /// windows), and the main thread ends once its queued work has run.
    /// </summary>
    public void Stop()
    {
        if (!m_dispatcher.Exited.IsCompleted)
        {
            RunOnMainThread(() =>
            {
                if (m_application?.Windows.FirstOrDefault() is { } mainWindow)
                {
                    CloseWindow(mainWindow);
                }
                return Task.CompletedTask;
            }).GetAwaiter().GetResult();
        }
        m_dispatcher.Shutdown();
    }

    public Task RunOnMainThread(Func<Task> work) => MainThread.InvokeOnMainThreadAsync(work);

    public Task<T> RunOnMainThread<T>(Func<Task<T>> work) => MainThread.InvokeOnMainThreadAsync(work);

    /// <summary>
    /// MAUI's CreatePlatformWindow: the App creates (or hands over the requested) window through
    /// IApplication.CreateWindow, which adds it to the App's windows; the platform window is then created and activated.
    /// </summary>
    private void CreateWindow(IPersistedState? state)
    {
        var activationState = state is null ? new ActivationState(m_mauiContext!) : new ActivationState(m_mauiContext!, state);
        var window = (Window)Application.CreateWindow(activationState);
        window.Handler = new HostWindowHandler(window, m_mauiContext!);
        m_openWindows.Add(window);
        Console.WriteLine($"host: window {Describe(window)} opens showing {window.Page?.GetType().Name ?? "no page"}");
        Arrange(window);
        PageShown?.Invoke(window, window.Page);
        window.PropertyChanged += OnWindowPropertyChanged;
        ((IWindow)window).Created();
        Activate(window);
    }

    /// <summary>
    /// The platform window's Closed: WindowsLifecycle.OnClosed (ApplicationLifetime.Stop for the main window, as
    /// ApplicationLifetimeRegistration hooks it on Windows), then MAUI's window destruction.
    /// </summary>
    private void CloseWindow(Window window)
    {
        // As closing a closed platform window, a second close while the window is destroyed does nothing.
        if (!m_openWindows.Remove(window))
        {
            return;
        }
        Console.WriteLine($"host: window {Describe(window)} closes");
        window.PropertyChanged -= OnWindowPropertyChanged;
        Deactivate(window);
        if (window is MainWindow)
        {
            Services.GetRequiredService<ApplicationLifetime>().Stop();
        }
        ((IWindow)window).Destroying();
    }

    /// <summary>
    /// A click on the window: the platform window's activation, which MAUI's window and BaseWindowHandler (IsActive) are
    /// told of; the window active before is deactivated.
    /// </summary>
    public void Activate(Window window)
    {
        if (m_activeWindow == window)
        {
            return;
        }
        if (m_activeWindow != null)
        {
            Deactivate(m_activeWindow);
        }
        // The state first: a handler of the activation may give it to another window.
        m_activeWindow = window;
        SetIsActive(window, true);
        ((IWindow)window).Activated();
    }

    /// <summary>A click outside the active window: its deactivation, as <see cref="Activate"/> tells of it.</summary>
    public void Deactivate(Window window)
    {
        if (m_activeWindow != window)
        {
            return;
        }
        m_activeWindow = null;
        SetIsActive(window, false);
        ((IWindow)window).Deactivated();
    }

    private static void SetIsActive(Window window, bool isActive)
    {
        if (window is BaseWindow)
        {
            typeof(BaseWindow).GetMethod("SetIsActive", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [isActive]);
        }
    }

    private void OnWindowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Window.Page) && sender is Window window)
        {
            Console.WriteLine($"host: window {Describe(window)} shows {window.Page?.GetType().Name ?? "no page"}");
            Arrange(window);
            PageShown?.Invoke(window, window.Page);
        }
        else if (e.PropertyName is nameof(Window.Width) or nameof(Window.Height) && sender is Window resized)
        {
            Arrange(resized);
        }
    }

    /// <summary>The platform window's layout pass: the page gets the window's size (the display's until the window has one).</summary>
    private static void Arrange(Window window)
    {
        var display = DeviceDisplay.Current.MainDisplayInfo;
        window.Page?.Layout(new Rect(0, 0, window.Width > 0 ? window.Width : display.Width / display.Density,
            window.Height > 0 ? window.Height : display.Height / display.Density));
    }

    private static string Describe(Window window) => $"{window.GetType().Name} '{window.Title}'";

    #region IElementHandler: the App's handler, as MAUI's ApplicationHandler on Windows answers the App's requests

    object? IElementHandler.PlatformView => this;

    IElement? IElementHandler.VirtualView => m_application;

    IMauiContext? IElementHandler.MauiContext => m_mauiContext;

    void IElementHandler.SetMauiContext(IMauiContext mauiContext) { }

    void IElementHandler.SetVirtualView(IElement view) { }

    void IElementHandler.UpdateValue(string property) { }

    void IElementHandler.Invoke(string command, object? args)
    {
        switch (command)
        {
            case nameof(IApplication.OpenWindow):
                CreateWindow((args as OpenWindowRequest)?.State);
                break;
            case nameof(IApplication.CloseWindow) when args is Window window:
                CloseWindow(window);
                break;
            case nameof(IApplication.ActivateWindow) when args is Window window:
                Activate(window);
                break;
            case "Terminate":
                // Application.Exit: the main thread ends once its queued work has run.
                m_dispatcher.Shutdown();
                break;
        }
    }

    void IElementHandler.DisconnectHandler() { }

    #endregion

    /// <summary>
    /// A window's handler, as MAUI's WindowHandler on Windows with its platform window: it renders nothing and answers
    /// the display density from DeviceDisplay.
    /// </summary>
    private sealed class HostWindowHandler(Window window, IMauiContext mauiContext) : IElementHandler
    {
        public object? PlatformView => this;
        public IElement? VirtualView => window;
        public IMauiContext? MauiContext => mauiContext;
        public void SetMauiContext(IMauiContext context) { }
        public void SetVirtualView(IElement view) { }
        public void UpdateValue(string property) { }
        public void DisconnectHandler() { }

        public void Invoke(string command, object? args)
        {
            if (args is RetrievePlatformValueRequest<float> density)
            {
                density.TrySetResult((float)DeviceDisplay.Current.MainDisplayInfo.Density);
            }
        }
    }
}
