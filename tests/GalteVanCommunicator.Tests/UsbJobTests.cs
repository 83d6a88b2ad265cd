using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// The scripted USB headset chosen in the audio settings (shared mode), driven through DeviceService as the app joins it.
/// </summary>
[Collection("App")]
public class UsbJobTests(AppFixture app)
{
    [Fact]
    public async Task ChosenHeadsetShowsIdleDialsThroughTheKeypadAndRestartsWhenPluggedBack()
    {
        var headset = new ScriptedHeadset();
        headset.PlugIn();
        var main = await app.LogInAsync("anna", "anna-pass");
        var manager = app.Get<UsbPhonesManager>();
        try
        {
            await ChooseAsync(p => p.ContainerId == headset.ContainerId);
            await app.WaitFor(() => manager.HasActivePhone && headset.Screen == "Home"
                && headset.Texts.Values.Any(t => t.StartsWith("Anna Berg\n")));

            var dialed = new List<string?>();
            var calls = app.Get<CallsService>();
            calls.MainCallChanged += () => dialed.Add(calls.MainCall?.GetParticipants().FirstOrDefault()?.PhoneNumber);
            // The keypad's view comes with the main page's minor views, a moment after the page shows.
            await app.WaitFor(() => ((IVisualTreeElement)app.MainWindowPage!).GetVisualTreeDescendants().OfType<DesktopCallKeypadView>().Any());
            headset.Press(UsbPhoneButton.HookOn); // the handset taken up: its keys dial
            // Key by key as a user sees each digit (the keypad's entry writes its text back on the main thread: keys faster
            // than that lose digits).
            for (var i = 1; i <= 7; i++)
            {
                headset.Key("5551239"[(i - 1)..i]);
                await app.WaitFor(() => main.CallKeypadViewModel.Number == "5551239"[..i]);
            }
            foreach (var button in new[] { UsbPhoneButton.Mute, UsbPhoneButton.Flash, UsbPhoneButton.Redial, UsbPhoneButton.Speaker, UsbPhoneButton.Flash, UsbPhoneButton.Clear })
                headset.Press(button);
            await app.WaitFor(() => main.CallKeypadViewModel is { IsOpened: true, Number: "555123" });
            Assert.Empty(dialed);
            headset.Press(UsbPhoneButton.Dial);
            await app.WaitFor(() => dialed.FirstOrDefault() != null);
            Assert.Contains("555123", dialed[0]);
            headset.Press(UsbPhoneButton.HookOff);

            headset.Unplug();
            await app.WaitFor(() => !manager.HasActivePhone);
            var sent = headset.Reports.Count;
            headset.PlugIn();
            await app.WaitFor(() => manager.HasActivePhone && headset.Reports.Count > sent && headset.Screen == "Home", 30);
        }
        finally
        {
            await ChooseAsync(p => p.Id == "none");
            await app.LogOutAsync();
            headset.Unplug();
        }
    }

    [Fact]
    public async Task AnIncomingCallRingsOnTheHeadsetItsHookAnswersAndEndsItAndAMissedOneLightsTheMailIcon()
    {
        var headset = new ScriptedHeadset();
        headset.PlugIn();
        var main = await app.LogInAsync("anna", "anna-pass");
        using var boris = await TelephonyClient.ConnectAsync(app.Port, 2, "boris");
        var calls = app.Get<CallsService>();
        try
        {
            await ChooseAsync(p => p.ContainerId == headset.ContainerId);
            // DeviceService refreshes the devices 1 s after the device list last changed, and the phone shows Home again.
            await Task.Delay(1500);
            // Boris shows online once the app is on the gateway (002's reconnect delay is 2 s or more).
            await app.WaitFor(() => app.Get<UsbPhonesManager>().HasActivePhone && headset.Screen == "Home"
                && main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).Any(c => c is { UserId: 2, UserPreviewViewModel.IsOnline: true }), 40);
            await boris.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
            var call = (await boris.Next<NetInviteResponse>()).ConnectionInfo;
            await app.WaitFor(() => headset.IsRinging && headset.Texts.Values.Any(t => t.Contains("Boris Lind")));

            headset.Press(UsbPhoneButton.HookOn);
            await boris.Next<NetParticipantAccept>();
            await app.WaitFor(() => headset.Screen == "Call" && main.CallsContainerViewModel.MainCallViewModel.IsActionsEnabled);
            headset.Press(UsbPhoneButton.HookOff);
            Assert.Equal(call.CallId, (await boris.Next<NetFinish>()).ConnectionInfo.CallId);
            await app.WaitFor(() => headset.Screen == "Home" && calls.GetCalls().Count == 0);
            // Viewing the calls journal clears the missed calls of the tests before.
            var tabs = main.TabsViewModel;
            await app.OnMainThread(() => tabs.CallsViewModel.TabsClickedCommand.Execute(tabs.CallsViewModel));
            await app.WaitFor(() => main.CallsJournalViewModel.IsVisible && !headset.IsMailIconOn);
            await app.OnMainThread(() => tabs.ContactsViewModel.TabsClickedCommand.Execute(tabs.ContactsViewModel));

            // Boris gives up before Anna answers: the journal's missed call lights the mail icon.
            await boris.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
            call = (await boris.Next<NetInviteResponse>()).ConnectionInfo;
            await app.WaitFor(() => headset.IsRinging);
            await boris.Manager.RejectCallAsync(call.CallId, call.ConnectionId, EnTelephonyCloseResult.Cancel, 0);
            await app.WaitFor(() => headset.IsMailIconOn && headset.Screen == "Home");
        }
        finally
        {
            await ChooseAsync(p => p.Id == "none");
            await app.LogOutAsync();
            headset.Unplug();
        }
    }

    /// <summary>Opens the settings, picks the USB phone in the audio tab's list (shared mode) and saves, as a user does.</summary>
    private async Task ChooseAsync(Func<UsbPhoneInfo, bool> phone)
    {
        await app.OnMainThread(app.Get<PageNavigator>().OpenSettings);
        SettingsWindowPageViewModel? settings = null;
        await app.WaitFor(() => (settings = app.App.Pages.OfType<SettingsWindowPage>().FirstOrDefault()?.BindingContext as SettingsWindowPageViewModel)
            is { IsVisible: true, SettingsViewModel.AudioSettingsViewModel.UsbPhones: { } phones } && phones.Any(phone));
        await app.OnMainThread(() =>
        {
            var audio = settings!.SettingsViewModel.AudioSettingsViewModel;
            audio.SelectedUsbPhone = audio.UsbPhones!.First(phone);
            audio.UsePhoneSharedMode = true;
            settings.SaveCommand.Execute(null);
        });
        await app.WaitFor(() => app.Get<SettingsService>().AudioSettings.PhoneId == settings!.SettingsViewModel.AudioSettingsViewModel.SelectedUsbPhone!.Id);
    }
}
