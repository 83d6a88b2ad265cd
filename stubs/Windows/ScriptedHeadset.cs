// Stands in for a USB phone on net10.0: a scripted Skype-certified HID telephony headset with a display, which
// DeviceInformation.Attached lists and HidDevice.FromIdAsync opens. A test or a run presses its buttons (input
// reports as UsbPhoneSkype and UsbPhoneSkypeShared read them) and reads what the app wrote to it (the output
// and feature reports, and the screen, texts and icons they set). Plugging it in and out raises the started
// DeviceWatchers' events. With GALTEVAN_USB_HEADSET=1 one is plugged in at start; then each line of the file or
// FIFO named by GALTEVAN_USB_HEADSET_INPUT presses buttons, and GALTEVAN_USB_HEADSET_OUTPUT names a file that
// gets a line for each change of its display.
#nullable disable
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

/// <summary>
/// A scripted USB HID headset (telephony usage page 0x0B, usage 0x05) with the display of the Skype HID protocol.
/// Its input report 1 holds two 8-bit telephony usages: the hook state it holds (0x97 while its handset is in use,
/// which the code reads alone as HookOn; 0x20 while on the hook, read alone as HookOff) and the button pressed.
/// </summary>
public sealed class ScriptedHeadset
{
    public const ushort VendorId = 0x1209;
    public const ushort ProductId = 0x0001;
    public const ushort UsagePage = 0x0B;
    public const ushort UsageId = 0x05;
    private const ushort UsageInUse = 0x97;
    private const ushort UsageOnHook = 0x20;
    private const int OutputReportLength = 18;

    private static readonly Dictionary<UsbPhoneButton, ushort> m_buttonUsages = new()
    {
        [UsbPhoneButton.B0] = 0xB0, [UsbPhoneButton.B1] = 0xB1, [UsbPhoneButton.B2] = 0xB2, [UsbPhoneButton.B3] = 0xB3,
        [UsbPhoneButton.B4] = 0xB4, [UsbPhoneButton.B5] = 0xB5, [UsbPhoneButton.B6] = 0xB6, [UsbPhoneButton.B7] = 0xB7,
        [UsbPhoneButton.B8] = 0xB8, [UsbPhoneButton.B9] = 0xB9, [UsbPhoneButton.Star] = 0xBA, [UsbPhoneButton.Pound] = 0xBB,
        [UsbPhoneButton.Clear] = 0x07, [UsbPhoneButton.Flash] = 0x21, [UsbPhoneButton.Redial] = 0x24,
        [UsbPhoneButton.Speaker] = 0x2B, [UsbPhoneButton.Mute] = 0x2F, [UsbPhoneButton.Dial] = UsageOnHook,
    };

    /// <summary>
    /// The screens of DisplaySet (its bits 3-7) and the fields of TextPrepare (its byte 1), by number.
    /// </summary>
    private static readonly string[] m_screens = ["NoChange", "Home", "ReadyToCall", "OutgoingCall", "IncomingCall", "Call", "HoldCall", "EndCall"];
    private static readonly string[] m_fields = [null, "LocalUserName", "LocalUserStatus", "Date", "Time", "CallStatus", "OtherPartyName",
        "OtherPartyTitle", "Subject", "Duration", "Number", "OtherPartyNumber", "ConversationId"];

    private readonly object m_sync = new();
    private readonly object m_inputSync = new();
    private readonly List<ScriptedHidDevice> m_opened = new();
    private readonly List<(HidReportType Type, byte[] Data)> m_reports = new();
    private readonly Dictionary<string, string> m_texts = new();
    private readonly List<byte> m_text = new();
    private readonly string m_outputPath;
    private string m_textField;
    private bool m_isInUse;
    private bool m_isFlashOn;
    private bool m_isPluggedIn;

    public ScriptedHeadset(string name = "Scripted USB Headset", Guid? containerId = null, string outputPath = null)
    {
        Name = name;
        ContainerId = containerId ?? Guid.NewGuid();
        Id = $@"\\?\HID#VID_{VendorId:X4}&PID_{ProductId:X4}#{ContainerId:N}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}";
        m_outputPath = outputPath;
    }

    public string Id { get; }

    public string Name { get; }

    public Guid ContainerId { get; }

    /// <summary>
    /// The screen the app last set (DisplaySet): Home, OutgoingCall, IncomingCall, Call, HoldCall, EndCall...
    /// </summary>
    public string Screen { get; private set; } = "NoChange";

    /// <summary>
    /// The headset rings while it shows the incoming call screen.
    /// </summary>
    public bool IsRinging => Screen == "IncomingCall";

    public bool IsBacklightOn { get; private set; }

    /// <summary>
    /// The presence icon (IconsSet byte 1), and the mail (missed calls) and mute icons.
    /// </summary>
    public byte PresenceIcon { get; private set; }

    public bool IsMailIconOn { get; private set; }

    public bool IsMuteIconOn { get; private set; }

    /// <summary>
    /// The texts of the display's fields (LocalUserName, Date, OtherPartyName...) since the screen was last cleared.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts
    {
        get { lock (m_sync) return new Dictionary<string, string>(m_texts); }
    }

    /// <summary>
    /// The output and feature reports the app sent, in order.
    /// </summary>
    public IReadOnlyList<(HidReportType Type, byte[] Data)> Reports
    {
        get { lock (m_sync) return m_reports.ToList(); }
    }

    public void PlugIn() => SetPluggedIn(true);

    /// <summary>
    /// Its interface stays, disabled, as Windows keeps it; the opened ones fail from now on.
    /// </summary>
    public void Unplug() => SetPluggedIn(false);

    /// <summary>
    /// Sends the input reports of a press: the held hook state with the button, then the held state again (the
    /// confirmation that the code skips) except after Clear, Dial and the Flash that releases it. HookOn takes the
    /// handset into use and HookOff puts it back on the hook, each one report, HookOn then confirmed.
    /// </summary>
    public void Press(UsbPhoneButton button)
    {
        lock (m_inputSync)
        {
            bool isConfirmed;
            if (button is UsbPhoneButton.HookOn or UsbPhoneButton.HookOff)
            {
                m_isInUse = button == UsbPhoneButton.HookOn;
                SendInputReport(HeldUsage);
                isConfirmed = m_isInUse;
            }
            else
            {
                if (!m_buttonUsages.TryGetValue(button, out var usage))
                    throw new ArgumentException($"The headset has no button {button}", nameof(button));
                SendInputReport(HeldUsage, usage);
                isConfirmed = button switch
                {
                    UsbPhoneButton.Clear or UsbPhoneButton.Dial => false,
                    UsbPhoneButton.Flash => m_isFlashOn = !m_isFlashOn,
                    _ => true,
                };
            }
            if (isConfirmed)
                SendInputReport(HeldUsage);
        }
    }

    /// <summary>
    /// Presses the keys of a number: 0-9, * and #.
    /// </summary>
    public void Key(string keys)
    {
        foreach (var key in keys)
            Press(key switch { '*' => UsbPhoneButton.Star, '#' => UsbPhoneButton.Pound, _ => UsbPhoneButton.B0 + (key - '0') });
    }

    /// <summary>
    /// With GALTEVAN_USB_HEADSET=1, plugs a headset in (the same container id, so the phone id, on every run) and
    /// presses what GALTEVAN_USB_HEADSET_INPUT's lines say.
    /// </summary>
    internal static void PlugInFromEnvironment()
    {
        if (Environment.GetEnvironmentVariable("GALTEVAN_USB_HEADSET") != "1")
            return;
        var headset = new ScriptedHeadset(containerId: new Guid("12090001-5c4e-4d1e-a5e7-000000000001"),
            outputPath: Environment.GetEnvironmentVariable("GALTEVAN_USB_HEADSET_OUTPUT"));
        headset.PlugIn();
        var inputPath = Environment.GetEnvironmentVariable("GALTEVAN_USB_HEADSET_INPUT");
        if (!string.IsNullOrEmpty(inputPath))
            new Thread(() => headset.ReadInput(inputPath)) { IsBackground = true, Name = "Scripted USB headset" }.Start();
    }

    /// <summary>
    /// Follows the file (or FIFO) as it grows: each line is a UsbPhoneButton's name (HookOn, HookOff, Dial, Mute...),
    /// keys (0-9, *, #), "unplug" or "plug".
    /// </summary>
    private void ReadInput(string path)
    {
        try
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            while (true)
            {
                var line = reader.ReadLine()?.Trim();
                if (line == null)
                    Thread.Sleep(100);
                else if (line == "unplug" || line == "plug")
                    SetPluggedIn(line == "plug");
                else if (line.Length > 0 && line.All(c => char.IsAsciiDigit(c) || c == '*' || c == '#'))
                    Key(line);
                else if (Enum.TryParse<UsbPhoneButton>(line, true, out var button))
                    Press(button);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Scripted USB headset: failed to read '{path}': {e.Message}");
        }
    }

    private ushort HeldUsage => m_isInUse ? UsageInUse : UsageOnHook;

    private void SetPluggedIn(bool isPluggedIn)
    {
        lock (m_sync)
        {
            if (m_isPluggedIn == isPluggedIn)
                return;
            m_isPluggedIn = isPluggedIn;
            m_opened.ForEach(device => device.IsRemoved = true);
            m_opened.Clear();
        }
        DeviceInformation.Update(new DeviceInformation
        {
            Id = Id,
            Name = Name,
            IsEnabled = isPluggedIn,
            Properties = new Dictionary<string, object>
            {
                ["System.Devices.InterfaceClassGuid"] = "{4d1e55b2-f16f-11cf-88cb-001111000030}",
                ["System.Devices.InterfaceEnabled"] = isPluggedIn,
                ["System.Devices.ContainerId"] = ContainerId,
                ["System.DeviceInterface.Hid.UsagePage"] = UsagePage,
                ["System.DeviceInterface.Hid.UsageId"] = UsageId,
            },
            OpenHidDevice = Open,
        });
    }

    private ScriptedHidDevice Open(FileAccessMode accessMode)
    {
        var device = new ScriptedHidDevice(this) { VendorId = VendorId, ProductId = ProductId, UsagePage = UsagePage, UsageId = UsageId };
        lock (m_sync)
        {
            if (!m_isPluggedIn)
                return null;
            m_opened.Add(device);
        }
        return device;
    }

    internal void Close(ScriptedHidDevice device)
    {
        lock (m_sync)
            m_opened.Remove(device);
    }

    internal static HidInputReport CreateInputReport(params ushort[] usages) => new()
    {
        Id = 1,
        Data = new byte[] { 1, (byte)usages.ElementAtOrDefault(0), (byte)usages.ElementAtOrDefault(1) }.AsBuffer(),
        ActivatedBooleanControls = usages.Select(usage => new HidBooleanControl { UsagePage = UsagePage, UsageId = usage }).ToArray(),
    };

    internal HidInputReport CreateHeldInputReport() => CreateInputReport(HeldUsage);

    private void SendInputReport(params ushort[] usages)
    {
        ScriptedHidDevice[] opened;
        lock (m_sync)
            opened = m_opened.ToArray();
        var report = CreateInputReport(usages);
        foreach (var device in opened)
            device.Receive(report);
    }

    /// <summary>
    /// The vendor extension (17: vendor id, display protocol version 1) and display attributes (18: 2 rows of 20
    /// columns, all 12 fields); other feature reports are unknown to the headset.
    /// </summary>
    internal IBuffer GetFeatureReport(ScriptedHidDevice device, ushort reportId)
    {
        lock (m_sync)
        {
            if (device.IsRemoved)
                throw new IOException("The device is not connected.");
        }
        return reportId switch
        {
            17 => new byte[] { 17, VendorId & 0xFF, VendorId >> 8, 0, 1 }.AsBuffer(),
            18 => new byte[] { 18, 2, 20, 0xFF, 0x0F }.AsBuffer(),
            _ => throw new ArgumentException($"The headset has no feature report {reportId}", nameof(reportId)),
        };
    }

    /// <summary>
    /// Records a report the app sent and shows it: DisplaySet (19), TextPrepare (20), TextSet (21), IconsSet (22).
    /// </summary>
    internal uint Write(ScriptedHidDevice device, HidReportType type, IBuffer buffer)
    {
        using var reader = DataReader.FromBuffer(buffer);
        var data = new byte[buffer.Length];
        reader.ReadBytes(data);
        string change = null;
        lock (m_sync)
        {
            if (device.IsRemoved)
                throw new IOException("The device is not connected.");
            m_reports.Add((type, data));
            if (type == HidReportType.Output && data.Length == OutputReportLength)
            {
                switch (data[0])
                {
                    case 19:
                        var screen = m_screens.ElementAtOrDefault(data[1] >> 3) ?? "NoChange";
                        if ((data[1] & 2) != 0)
                            m_texts.Clear();
                        if (screen != "NoChange")
                            Screen = screen;
                        IsBacklightOn = (data[1] & 4) != 0;
                        change = screen == "NoChange" ? null : $"screen {Screen}";
                        break;
                    case 20:
                        m_textField = m_fields.ElementAtOrDefault(data[1]);
                        m_text.Clear();
                        break;
                    case 21:
                        m_text.AddRange(data[2..]);
                        if ((data[1] & 0x80) != 0 && m_textField != null)
                        {
                            m_texts[m_textField] = Encoding.Unicode.GetString(m_text.ToArray()).TrimEnd('\0');
                            change = $"text {m_textField}: {m_texts[m_textField].Replace("\n", " / ")}";
                        }
                        break;
                    case 22:
                        PresenceIcon = data[1];
                        if ((data[2] & 1 << 3) != 0)
                            IsMailIconOn = (data[2] & 1 << 1) != 0;
                        if ((data[2] & 1 << 4) != 0)
                            IsMuteIconOn = (data[2] & 1 << 5) != 0;
                        change = $"icons presence={PresenceIcon} mail={IsMailIconOn} mute={IsMuteIconOn}";
                        break;
                }
            }
            if (change != null && m_outputPath != null)
                File.AppendAllText(m_outputPath, change + Environment.NewLine);
        }
        return (uint)data.Length;
    }
}

/// <summary>
/// An opened interface of a ScriptedHeadset: its reports go to the headset; it stops working when unplugged.
/// </summary>
public sealed class ScriptedHidDevice : HidDevice
{
    private readonly ScriptedHeadset m_headset;

    internal ScriptedHidDevice(ScriptedHeadset headset)
    {
        m_headset = headset;
    }

    internal bool IsRemoved { get; set; }

    public override HidOutputReport CreateOutputReport() => new() { Data = new byte[18].AsBuffer() };

    public override HidFeatureReport CreateFeatureReport() => new() { Data = new byte[18].AsBuffer() };

    public override IAsyncOperation<uint> SendOutputReportAsync(HidOutputReport outputReport) =>
        Run(() => m_headset.Write(this, HidReportType.Output, outputReport.Data));

    public override IAsyncOperation<uint> SendFeatureReportAsync(HidFeatureReport featureReport) =>
        Run(() => m_headset.Write(this, HidReportType.Feature, featureReport.Data));

    public override IAsyncOperation<HidFeatureReport> GetFeatureReportAsync(ushort reportId) =>
        Run(() => new HidFeatureReport { Data = m_headset.GetFeatureReport(this, reportId) });

    public override IAsyncOperation<HidInputReport> GetInputReportAsync(ushort reportId) =>
        Run(() => IsRemoved ? throw new IOException("The device is not connected.") : m_headset.CreateHeldInputReport());

    public override IReadOnlyList<HidBooleanControlDescription> GetBooleanControlDescriptions(HidReportType reportType, ushort usagePage, ushort usageId) =>
        reportType == HidReportType.Input && usagePage == UsagePage
            ? [new HidBooleanControlDescription { ReportId = 1, UsagePage = usagePage, UsageId = usageId }]
            : [];

    public override void Dispose()
    {
        m_headset.Close(this);
        base.Dispose();
    }

    internal void Receive(HidInputReport report) => OnInputReportReceived(report);

    private static IAsyncOperation<T> Run<T>(Func<T> operation)
    {
        try
        {
            return new AsyncOperation<T>(Task.FromResult(operation()));
        }
        catch (Exception e)
        {
            return new AsyncOperation<T>(Task.FromException<T>(e));
        }
    }
}
