using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Controls.Calls;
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
            Assert.False(headset.IsMailIconOn); // an empty calls journal: no missed calls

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
