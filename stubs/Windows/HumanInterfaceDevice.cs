// Stands in for the Windows API (Windows.Devices.HumanInterfaceDevice, and the Windows.Devices.Usb namespace that
// UsbPhoneSkype imports) on net10.0, doing only what the USB
// phone code needs. A HidDevice is opened from an attached device (DeviceInformation.Attached): none, unless a
// ScriptedHeadset is plugged in, whose opened interfaces (ScriptedHidDevice) answer the reports.
#nullable disable
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.HumanInterfaceDevice
{
    public enum HidReportType
    {
        Input = 0,
        Output = 1,
        Feature = 2,
    }

    /// <summary>
    /// An opened HID interface: its reports go to and come from the device behind it.
    /// </summary>
    public abstract class HidDevice : IDisposable
    {
        public ushort VendorId { get; init; }

        public ushort ProductId { get; init; }

        public ushort UsagePage { get; init; }

        public ushort UsageId { get; init; }

        public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> InputReportReceived;

        /// <summary>
        /// The AQS filter of the enabled HID interfaces with that usage page and usage id.
        /// </summary>
        public static string GetDeviceSelector(ushort usagePage, ushort usageId) =>
            $"System.Devices.InterfaceClassGuid:=\"{{4D1E55B2-F16F-11CF-88CB-001111000030}}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True"
            + $" AND System.DeviceInterface.Hid.UsagePage:={usagePage} AND System.DeviceInterface.Hid.UsageId:={usageId}";

        /// <summary>
        /// Opens the enabled attached HID interface with that id; null when there is none.
        /// </summary>
        public static IAsyncOperation<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            DeviceInformation device;
            lock (DeviceInformation.Attached)
                device = DeviceInformation.Attached.FirstOrDefault(d => d.Id == deviceId && d.IsEnabled);
            return new AsyncOperation<HidDevice>(Task.FromResult(device?.OpenHidDevice?.Invoke(accessMode)));
        }

        public abstract HidOutputReport CreateOutputReport();

        public abstract HidFeatureReport CreateFeatureReport();

        public abstract IAsyncOperation<uint> SendOutputReportAsync(HidOutputReport outputReport);

        public abstract IAsyncOperation<uint> SendFeatureReportAsync(HidFeatureReport featureReport);

        public abstract IAsyncOperation<HidFeatureReport> GetFeatureReportAsync(ushort reportId);

        public abstract IAsyncOperation<HidInputReport> GetInputReportAsync(ushort reportId);

        public abstract IReadOnlyList<HidBooleanControlDescription> GetBooleanControlDescriptions(HidReportType reportType, ushort usagePage, ushort usageId);

        public virtual void Dispose()
        {
            InputReportReceived = null;
        }

        /// <summary>
        /// Raises InputReportReceived: the device sent an input report.
        /// </summary>
        protected void OnInputReportReceived(HidInputReport report) =>
            InputReportReceived?.Invoke(this, new HidInputReportReceivedEventArgs { Report = report });
    }

    public class HidOutputReport
    {
        public IBuffer Data { get; set; }
    }

    public class HidFeatureReport
    {
        public IBuffer Data { get; set; }
    }

    public class HidInputReport
    {
        public ushort Id { get; init; }

        public IBuffer Data { get; init; }

        /// <summary>
        /// The boolean controls that are on in this report.
        /// </summary>
        public IReadOnlyList<HidBooleanControl> ActivatedBooleanControls { get; init; } = Array.Empty<HidBooleanControl>();

        /// <summary>
        /// The control that the description names, on or off; null when the description is of another report.
        /// </summary>
        public HidBooleanControl GetBooleanControlByDescription(HidBooleanControlDescription controlDescription) =>
            controlDescription.ReportId != Id
                ? null
                : ActivatedBooleanControls.FirstOrDefault(c => c.UsagePage == controlDescription.UsagePage && c.UsageId == controlDescription.UsageId)
                    ?? new HidBooleanControl { UsagePage = controlDescription.UsagePage, UsageId = controlDescription.UsageId, IsActive = false };
    }

    public class HidInputReportReceivedEventArgs
    {
        public HidInputReport Report { get; init; }
    }

    public class HidBooleanControl
    {
        public ushort UsagePage { get; init; }

        public ushort UsageId { get; init; }

        public bool IsActive { get; init; } = true;
    }

    public class HidBooleanControlDescription
    {
        public ushort ReportId { get; init; }

        public ushort UsagePage { get; init; }

        public ushort UsageId { get; init; }
    }
}

namespace Windows.Devices.Usb
{
}
