using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Platforms.Windows.UsbPhones;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// A USB phone on the scripted headset, through UsbPhonesManager as DeviceService starts it (shared mode).
/// </summary>
public class UsbPhoneTests
{
    [Fact]
    public async Task HeadsetIsStartedItsHookReachesTheManagerAndAnIncomingCallRingsIt()
    {
        var headset = new ScriptedHeadset();
        headset.PlugIn();
        var logs = NullLoggerFactory.Instance;
        var manager = new UsbPhonesManager(new HidHandleCommandService(logs.CreateLogger<HidHandleCommandService>()), new Jobs(logs.CreateLogger<Jobs>()),
            logs.CreateLogger<UsbPhonesManager>(), new UsbPhoneSharedSearchService(logs.CreateLogger<UsbPhoneSharedSearchService>()),
            new UsbPhoneExclusiveSearchService(logs.CreateLogger<UsbPhoneExclusiveSearchService>()));
        var pressed = new TaskCompletionSource<UsbPhoneButton>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.ButtonPressed += (_, e) => pressed.TrySetResult(e.Button);
        try
        {
            Assert.True(manager.Start(useSharedMode: true, CancellationToken.None));
            var phone = Assert.Single(await manager.GetPhonesAsync(), p => p.ContainerId == headset.ContainerId);
            Assert.Equal(UsbPhoneType.Skype, phone.Type);
            Assert.True(await manager.StartPhoneAsync(phone.Id, CancellationToken.None));

            // Taking the handset into use is the manager's HookOn, which DeviceService maps to CallAccepted.
            headset.Press(UsbPhoneButton.HookOn);
            Assert.Equal(UsbPhoneButton.HookOn, await pressed.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            Assert.True(await manager.SwitchScreenToIncomingCallAsync("Bob Jones"));
            for (int i = 0; i < 100 && headset.Texts.GetValueOrDefault("OtherPartyName") != "Bob Jones"; i++)
                await Task.Delay(50);
            Assert.True(headset.IsRinging);
            Assert.Equal("Bob Jones", headset.Texts["OtherPartyName"]);
        }
        finally
        {
            manager.Stop();
            headset.Unplug();
        }
    }
}
