// Stand-in for the Windows implementations of the MAUI Essentials that the app calls (on plain net10.0 MAUI's own throw
// "not implemented in reference assembly"). Each does the plain thing on Linux: AppInfo from the app's assembly,
// DeviceInfo from this machine, Connectivity online, Browser/Launcher log and record what they open, an in-memory
// Clipboard, a FilePicker that picks the files listed in GALTEVAN_PICK_FILES, a FileSystem under GALTEVAN_HOST_DIR
// (default ~/.local/share/GalteVan/Host) and a display for the host's screen. They are set through MAUI's own internal
// SetCurrent/SetDefault.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace GalteVan.Communicator.Host;

/// <summary>
/// Sets the host's Essentials into MAUI's static entry points (AppInfo.Current, Browser.Default...).
/// </summary>
public static class HostEssentials
{
    /// <summary>What Browser and Launcher were asked to open (URIs and file paths), in order.</summary>
    public static ConcurrentQueue<string> Opened { get; } = new();

    public static void Install(Assembly appAssembly)
    {
        var launcher = new HostLauncher();
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(appAssembly));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(Browser), "SetDefault", launcher);
        Set(typeof(Launcher), "SetDefault", launcher);
        Set(typeof(Clipboard), "SetDefault", new HostClipboard());
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker());
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem());
        Set(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
    }

    private static void Set(Type essential, string method, object implementation) =>
        essential.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>The app's name and version, read from its assembly as an unpackaged Windows app's are.</summary>
    private sealed class HostAppInfo(Assembly assembly) : IAppInfo
    {
        public string PackageName => assembly.GetName().Name!;
        public string Name => assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? PackageName;
        public string VersionString => Version.ToString();
        public Version Version => Version.TryParse(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var version) ? version : assembly.GetName().Version!;
        public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? LayoutDirection.RightToLeft : LayoutDirection.LeftToRight;
        public void ShowSettingsUI() => throw new NotSupportedException("The host has no settings UI.");
    }

    /// <summary>This machine, as a desktop.</summary>
    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => ReadDmi("product_name");
        public string Manufacturer => ReadDmi("sys_vendor");
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create("Linux");
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;

        private static string ReadDmi(string name)
        {
            var path = Path.Combine("/sys/class/dmi/id", name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }

    /// <summary>Always online: the host has no network monitor, so it never raises ConnectivityChanged.</summary>
    private sealed class HostConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>Opens nothing: writes what the browser or the shell would open to the console and to Opened.</summary>
    private sealed class HostLauncher : IBrowser, ILauncher
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open("browser", uri.ToString(), true);
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);
        public Task<bool> OpenAsync(Uri uri) => Open("launcher", uri.ToString(), uri.IsAbsoluteUri);
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
        public Task<bool> OpenAsync(OpenFileRequest request) => Open("launcher", request.File?.FullPath ?? string.Empty, File.Exists(request.File?.FullPath));

        private static Task<bool> Open(string by, string what, bool opened)
        {
            if (opened)
            {
                Opened.Enqueue(what);
                Console.WriteLine($"host: {by} opens {what}");
            }
            return Task.FromResult(opened);
        }
    }

    /// <summary>The text clipboard, kept in memory.</summary>
    private sealed class HostClipboard : IClipboard
    {
        private string? m_text;

        public bool HasText => !string.IsNullOrEmpty(m_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? text)
        {
            m_text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(m_text);
    }

    /// <summary>
    /// Picks the existing files listed in GALTEVAN_PICK_FILES (separated by the path separator); none when it is unset.
    /// Each has its content type, as the Windows picker's StorageFile gives it: here from the system's /etc/mime.types.
    /// </summary>
    private sealed class HostFilePicker : IFilePicker
    {
        private static readonly Lazy<Dictionary<string, string>> s_contentTypes = new(() => (File.Exists("/etc/mime.types") ? File.ReadLines("/etc/mime.types") : [])
            .Select(line => line.Split((char[])['\t', ' '], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length > 1 && !parts[0].StartsWith('#'))
            .SelectMany(parts => parts.Skip(1).Select(extension => (Extension: extension, Type: parts[0])))
            .DistinctBy(e => e.Extension, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(e => e.Extension, e => e.Type, StringComparer.OrdinalIgnoreCase));


        public async Task<FileResult?> PickAsync(PickOptions? options) => (await PickMultipleAsync(options))!.FirstOrDefault();

        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options) => Task.FromResult<IEnumerable<FileResult>?>(
            (Environment.GetEnvironmentVariable("GALTEVAN_PICK_FILES") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(File.Exists)
                .Select(path => new FileResult(Path.GetFullPath(path),
                    s_contentTypes.Value.GetValueOrDefault(Path.GetExtension(path).TrimStart('.'), "application/octet-stream")))
                .ToList());
    }

    /// <summary>The app's data and cache folders under one folder, and its package files beside the program.</summary>
    private sealed class HostFileSystem : IFileSystem
    {
        private static readonly string s_root = Environment.GetEnvironmentVariable("GALTEVAN_HOST_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "Host");

        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(s_root, "Cache")).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(s_root, "Data")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>The host's screen: it renders nothing, so it stands for one 1920x1080 screen at density 1.</summary>
    private sealed class HostDeviceDisplay : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);

        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }
}
