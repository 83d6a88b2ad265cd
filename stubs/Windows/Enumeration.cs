// Stands in for the Windows API (Windows.Devices.Enumeration) on net10.0, doing only what UsbPhonesManager,
// the USB phone search services and DeviceService need. The devices are those in DeviceInformation.Attached,
// which is empty: nothing is attached here, so every search finds none and a DeviceWatcher enumerates
// nothing and completes. A device's properties carry the Windows property keys that the AQS filters name.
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
    /// The devices attached to this machine: none.
    /// </summary>
    internal static readonly List<DeviceInformation> Attached = new();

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

    public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId) =>
        new AsyncOperation<DeviceInformation>(Task.FromResult(Attached.FirstOrDefault(d => d.Id == deviceId)));

    public static DeviceWatcher CreateWatcher(string aqsFilter) => new(aqsFilter);

    public static DeviceWatcher CreateWatcher(DeviceClass deviceClass) => new(GetSelector(deviceClass));

    internal static List<DeviceInformation> Find(string aqsFilter) =>
        Attached.Where(device => aqsFilter.Split(" AND ").All(term => Matches(device, term))).ToList();

    private static bool Matches(DeviceInformation device, string term)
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
/// Reports the attached devices that match its filter (Added), then EnumerationCompleted.
/// </summary>
public class DeviceWatcher
{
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

    /// <summary>
    /// Enumerates on a thread of its own, as Windows raises the events on its callback thread.
    /// </summary>
    public void Start()
    {
        Status = DeviceWatcherStatus.Started;
        Task.Run(() =>
        {
            foreach (var device in DeviceInformation.Find(m_aqsFilter))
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

    public void Stop()
    {
        Status = DeviceWatcherStatus.Stopped;
    }
}
