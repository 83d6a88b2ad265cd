// Stands in for the Windows API (Windows.Devices.Enumeration) on net10.0, doing only what UsbPhonesManager,
// the USB phone search services and DeviceService need. The devices are those in DeviceInformation.Attached:
// none, unless a ScriptedHeadset is plugged in (with GALTEVAN_USB_HEADSET=1 one is at start). A device's
// properties carry the Windows property keys that the AQS filters name. Plugging a device in or out raises
// the started DeviceWatchers' Added, Updated and Removed events, as Windows does.
#nullable disable
using System.Collections.ObjectModel;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceClass
{
    AudioCapture = 1,
    AudioRender = 2,
}

public enum DeviceInformationKind
{
    Unknown = 0,
    DeviceInterface = 1,
}

public enum DeviceWatcherStatus
{
    Created = 0,
    Started = 1,
    EnumerationCompleted = 2,
    Stopping = 3,
    Stopped = 4,
    Aborted = 5,
}

/// <summary>
/// A device interface attached to this machine.
/// </summary>
public class DeviceInformation
{
    /// <summary>
    /// The device interfaces attached to this machine (lock it to read it); an unplugged one stays, disabled.
    /// </summary>
    internal static readonly List<DeviceInformation> Attached = new();

    static DeviceInformation()
    {
        GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices.ScriptedHeadset.PlugInFromEnvironment();
    }

    public string Id { get; init; }

    public string Name { get; init; }

    public DeviceInformationKind Kind { get; init; } = DeviceInformationKind.DeviceInterface;

    public bool IsEnabled { get; init; } = true;

    public IReadOnlyDictionary<string, object> Properties { get; init; } = new Dictionary<string, object>();

    /// <summary>
    /// Opens the device as a HID device (HidDevice.FromIdAsync); null for a device that is not one.
    /// </summary>
    internal Func<Windows.Storage.FileAccessMode, HumanInterfaceDevice.HidDevice> OpenHidDevice { get; init; }

    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass) =>
        FindAllAsync(GetSelector(deviceClass), null);

    /// <summary>
    /// The attached devices that match an AQS filter of "key:=value" terms joined by AND.
    /// </summary>
    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties) =>
        new AsyncOperation<DeviceInformationCollection>(Task.FromResult(new DeviceInformationCollection(Find(aqsFilter))));

    public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
    {
        lock (Attached)
            return new AsyncOperation<DeviceInformation>(Task.FromResult(Attached.FirstOrDefault(d => d.Id == deviceId)));
    }

    public static DeviceWatcher CreateWatcher(string aqsFilter) => new(aqsFilter);

    public static DeviceWatcher CreateWatcher(DeviceClass deviceClass) => new(GetSelector(deviceClass));

    internal static List<DeviceInformation> Find(string aqsFilter)
    {
        lock (Attached)
            return Attached.Where(device => Matches(device, aqsFilter)).ToList();
    }

    internal static bool Matches(DeviceInformation device, string aqsFilter) =>
        aqsFilter.Split(" AND ").All(term => MatchesTerm(device, term));

    /// <summary>
    /// Puts the device in place of the interface with its id (plugged in, or enabled or disabled) and tells the
    /// started watchers: Added where it now matches the filter, Removed where it no longer does, else Updated.
    /// </summary>
    internal static void Update(DeviceInformation device)
    {
        lock (Attached)
        {
            var index = Attached.FindIndex(d => d.Id == device.Id);
            var previous = index >= 0 ? Attached[index] : null;
            if (index >= 0)
                Attached[index] = device;
            else
                Attached.Add(device);
            DeviceWatcher.OnDeviceChanged(previous, device);
        }
    }

    private static bool MatchesTerm(DeviceInformation device, string term)
    {
        var keyValue = term.Split(":=", 2);
        var value = keyValue[1].Trim().Trim('"').Replace("System.StructuredQueryType.Boolean#", "");
        if (!device.Properties.TryGetValue(keyValue[0].Trim(), out var property))
            return false;
        return Guid.TryParse(value, out var guid) && Guid.TryParse(property?.ToString(), out var propertyGuid)
            ? guid == propertyGuid
            : string.Equals(property?.ToString(), value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The audio endpoint interface classes, as Windows selects the audio devices.
    /// </summary>
    private static string GetSelector(DeviceClass deviceClass) =>
        "System.Devices.InterfaceClassGuid:=\"" + (deviceClass == DeviceClass.AudioRender
            ? "{E6327CAD-DCEC-4949-AE8A-991E976A79D2}"
            : "{2EEF81BE-33FA-4800-9670-1CD474972C3F}") + "\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
}

public sealed class DeviceInformationCollection(IList<DeviceInformation> devices) : ReadOnlyCollection<DeviceInformation>(devices);

/// <summary>
/// The changed properties of a device that a DeviceWatcher reports.
/// </summary>
public class DeviceInformationUpdate
{
    public string Id { get; init; }

    public DeviceInformationKind Kind { get; init; } = DeviceInformationKind.DeviceInterface;

    public IReadOnlyDictionary<string, object> Properties { get; init; } = new Dictionary<string, object>();
}

/// <summary>
/// Reports the attached devices that match its filter (Added), then EnumerationCompleted, then the changes of
/// the devices until it is stopped.
/// </summary>
public class DeviceWatcher
{
    /// <summary>
    /// The started watchers (under the lock of DeviceInformation.Attached).
    /// </summary>
    private static readonly List<DeviceWatcher> m_started = new();

    /// <summary>
    /// The events of all watchers, raised in order on a thread of their own, as Windows raises them on its callback thread.
    /// </summary>
    private static Task m_events = Task.CompletedTask;

    private readonly string m_aqsFilter;

    internal DeviceWatcher(string aqsFilter)
    {
        m_aqsFilter = aqsFilter;
    }

    public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
    public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

    public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

    public void Start()
    {
        Status = DeviceWatcherStatus.Started;
        lock (DeviceInformation.Attached)
        {
            var devices = DeviceInformation.Find(m_aqsFilter);
            m_started.Add(this);
            Raise(() =>
            {
                foreach (var device in devices)
                {
                    if (Status == DeviceWatcherStatus.Started)
                        Added?.Invoke(this, device);
                }
                if (Status != DeviceWatcherStatus.Started)
                    return;
                Status = DeviceWatcherStatus.EnumerationCompleted;
                EnumerationCompleted?.Invoke(this, null);
            });
        }
    }

    public void Stop()
    {
        Status = DeviceWatcherStatus.Stopped;
        lock (DeviceInformation.Attached)
            m_started.Remove(this);
    }

    /// <summary>
    /// Called under the lock of DeviceInformation.Attached when a device is put in place of previous (null: new).
    /// </summary>
    internal static void OnDeviceChanged(DeviceInformation previous, DeviceInformation device)
    {
        foreach (var watcher in m_started)
        {
            var matched = previous != null && DeviceInformation.Matches(previous, watcher.m_aqsFilter);
            var matches = DeviceInformation.Matches(device, watcher.m_aqsFilter);
            var update = new DeviceInformationUpdate { Id = device.Id, Kind = device.Kind, Properties = device.Properties };
            if (matches || matched)
                Raise(() =>
                {
                    if (watcher.Status is not (DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted))
                        return;
                    if (!matched)
                        watcher.Added?.Invoke(watcher, device);
                    else if (!matches)
                        watcher.Removed?.Invoke(watcher, update);
                    else
                        watcher.Updated?.Invoke(watcher, update);
                });
        }
    }

    private static void Raise(Action raise) =>
        m_events = m_events.ContinueWith(_ => raise(), TaskScheduler.Default);
}
