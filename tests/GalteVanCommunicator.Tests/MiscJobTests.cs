using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Host;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Pages;
using GalteVan.Server;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// Events, the notifications popup, settings, about and updates, crash reports, twx:/tel: links and logs, from the app's
/// start against the server stand-in (seed.json's events; no newer build on its update CDN until a test publishes one).
/// </summary>
[Collection("App")]
public class MiscJobTests(AppFixture app)
{
    [Fact]
    public async Task HistoryEventsFillTheEventsTabMarkedNewUntilSeenAndOpenTheirUrl()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        var items = main.EventsViewModel.EventItems.First();
        var tabs = main.TabsViewModel;
        await app.WaitFor(() => items.Count(i => i.IsNew) >= 3 && tabs.EventsViewModel.HasUpdates);
        var task = items.Single(i => i.Title == "Prepare the quarterly sales report");

        // Seen: the events tab is opened, then left.
        await app.OnMainThread(() => tabs.EventsViewModel.TabsClickedCommand.Execute(tabs.EventsViewModel));
        await app.OnMainThread(() => tabs.ContactsViewModel.TabsClickedCommand.Execute(tabs.ContactsViewModel));
        await app.WaitFor(() => items.All(i => !i.IsNew) && !tabs.EventsViewModel.HasUpdates);

        await app.OnMainThread(() => task.ClickedCommand.Execute(null));
        await app.WaitFor(() => HostEssentials.Opened.Contains($"https://{app.Host}/tasks/view/101"));
        Assert.True(File.Exists(Path.Combine(DirectoryHelper.AppDataDirectory, "events.dat")));
        await app.LogOutAsync();
    }

    [Fact]
    public async Task NotificationsPopupShowsNewEventsAndMissedCallsAsTheEventsSettingsSayAndItsRowsOpenTheirTabs()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        await app.WaitFor(() => DesktopPage("m_notificationsPage") != null);
        var popup = (NotificationsPageViewModel)DesktopPage("m_notificationsPage")!.BindingContext;
        var rows = popup.NotificationItems.First();
        // A calendar event that the server makes now, so it is new whatever earlier tests have seen.
        app.Server.Services.GetRequiredService<ServerState>().AddHistory([1], 12, "1", "302",
            new() { ["title"] = "Planning at 14:00", ["url"] = "calendar/view/302" });
        await app.WaitFor(() => popup.IsVisible && rows.Any(r => r.Title == "Planning at 14:00"));
        await app.OnMainThread(() => rows.First(r => r.Title == "Planning at 14:00").ClickedCommand.Execute(null));
        await app.WaitFor(() => HostEssentials.Opened.Contains($"https://{app.Host}/calendar/view/302"));

        // More than three new events: the "more..." row opens the events tab, and the popup drops its events.
        for (var i = 1; i <= 3; i++)
            app.Server.Services.GetRequiredService<ServerState>().AddHistory([1], 12, "1", $"{302 + i}",
                new() { ["title"] = $"Review {i}", ["url"] = $"calendar/view/{302 + i}" });
        await app.WaitFor(() => popup.IsVisible && rows.Any(r => r.Title == "more..."));
        await app.OnMainThread(() => rows.First(r => r.Title == "more...").ClickedCommand.Execute(null));
        await app.WaitFor(() => main.TabsViewModel.EventsViewModel.Selected && (!popup.IsVisible || rows.All(r => r.EventItem == null)));

        // A call that Boris gives up before Anna answers: its row opens the calls tab, and with nothing left the popup closes.
        using (var boris = await TelephonyClient.ConnectAsync(app.Port, 2, "boris"))
        {
            await app.WaitFor(() => main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).Any(c => c is { UserId: 2, UserPreviewViewModel.IsOnline: true }), 40);
            await boris.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
            var call = (await boris.Next<NetInviteResponse>()).ConnectionInfo;
            await app.WaitFor(() => main.CallsContainerViewModel.IncomingCallListViewModel.IncomingCalls.Length == 1);
            await boris.Manager.RejectCallAsync(call.CallId, call.ConnectionId, EnTelephonyCloseResult.Cancel, 0);
        }
        await app.WaitFor(() => popup.IsVisible && rows.Any(r => r is { CallsJournalItem: not null, Title: "Boris Lind" }));
        await app.OnMainThread(() => rows.First(r => r.CallsJournalItem != null).ClickedCommand.Execute(null));
        await app.WaitFor(() => main.TabsViewModel.CallsViewModel.Selected && !popup.IsVisible);
        await app.OnMainThread(() => main.TabsViewModel.ContactsViewModel.TabsClickedCommand.Execute(main.TabsViewModel.ContactsViewModel));

        // Notifications off in the settings' events tab: the popup drops its events.
        await SaveSettingsAsync(await OpenSettingsAsync(main), s => s.EventsSettingsViewModel.Notifications = (int)NotificationsType.None);
        await app.WaitFor(() => !popup.IsVisible || rows.All(r => r.EventItem == null));
        await SaveSettingsAsync(await OpenSettingsAsync(main), s => s.EventsSettingsViewModel.Notifications = (int)NotificationsType.All);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task ANewEventPlaysTheEventSoundChosenInTheSettings()
    {
        var main = await app.LogInAsync("boris", "boris-pass");
        await SaveSettingsAsync(await OpenSettingsAsync(main), s =>
        {
            s.EventsSettingsViewModel.SoundsEnabled = true;
            s.EventsSettingsViewModel.EventRingtoneSettingsViewModel.RingtoneType = (int)WaveFileType.Hold;
        });
        var speaker = Path.ChangeExtension((await app.Get<DeviceService>().GetSelectedDevicesAsync()).RingingId, null);
        // A task event that the server makes now, for Boris.
        app.Server.Services.GetRequiredService<ServerState>().AddHistory([2], 4, "1", "205",
            new() { ["title"] = "Check the new price list", ["url"] = "tasks/view/205" });
        await app.WaitFor(() => Directory.Exists(speaker) && AppFixture.Played(speaker, "hold.wav"));

        // A task changed twice at once is listed once, as it is now.
        var state = app.Server.Services.GetRequiredService<ServerState>();
        state.AddHistory([2], 4, "1", "206", new() { ["title"] = "Draft the offer", ["url"] = "tasks/view/206" });
        state.AddHistory([2], 4, "1", "206", new() { ["title"] = "Send the offer", ["url"] = "tasks/view/206" });
        var items = main.EventsViewModel.EventItems.First();
        await app.WaitFor(() => items.Any(i => i.Title == "Send the offer"));
        Assert.Single(items, i => i.EventItem.RecordId == 206);

        await SaveSettingsAsync(await OpenSettingsAsync(main), s => s.EventsSettingsViewModel.EventRingtoneSettingsViewModel.RingtoneType = (int)WaveFileType.Event);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task SettingsTabsAreSavedInConfigAndTheRunningAppUsesThem()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        var settings = await OpenSettingsAsync(main);
        // A headset among the sound stand-in's files, next to the devices there.
        var sound = Environment.GetEnvironmentVariable("GALTEVAN_SOUND_DIR")!;
        string Headset(string kind) => Path.GetFullPath(Path.Combine(sound, kind, "headset.wav"));
        foreach (var kind in new[] { "microphones", "speakers" })
            File.Copy(settings.SettingsViewModel.AudioSettingsViewModel.Microphones![0].Id, Headset(kind), true);
        await app.OnMainThread(() => settings.CloseCommand.Execute(null));
        settings = await OpenSettingsAsync(main);
        var (common, audio) = (settings.SettingsViewModel.AuthenticationSettingsViewModel, settings.SettingsViewModel.AudioSettingsViewModel);
        var (microphone, speaker, ringing) = (audio.SelectedMicrophone?.Id, audio.SelectedSpeaker?.Id, audio.SelectedRinging?.Id);
        Assert.Equal(app.Host, common.GaltevanHost);
        Assert.Equal("User downloads folder", common.DownloadFolderViewModel.Items[common.DownloadFolderViewModel.SelectedIndex]);

        await SaveSettingsAsync(settings, s =>
        {
            common.ShowTitle = false;
            audio.SelectedMicrophone = audio.Microphones!.Single(d => d.Id == Headset("microphones"));
            audio.SelectedSpeaker = audio.SelectedRinging = audio.Speakers!.Single(d => d.Id == Headset("speakers"));
            audio.UseWasapi = false;
            s.EventsSettingsViewModel.ChatMessageRingtoneSettingsViewModel.RingtoneType = (int)WaveFileType.Busy;
        });
        await app.WaitFor(() => !main.CurrentUserViewModel.IsVisible);
        var devices = await app.Get<DeviceService>().GetSelectedDevicesAsync();
        Assert.Equal((Headset("microphones"), Headset("speakers")), (devices.MicrophoneId, devices.SpeakerId));
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(DirectoryHelper.AppDataDirectory, "config.dat")))!;
        Assert.EndsWith(Headset("microphones"), (string)config["Audio"]!["MicrophoneId"]!);
        Assert.False((bool)config["Audio"]!["UseWasapi"]!);
        Assert.Equal((int)WaveFileType.Busy, (int)config["Events"]!["ChatMessageRingtone"]!);

        // A chat message plays the chosen sound into the chosen ringing device.
        await app.Get<NotificationSoundService>().PlayChatMessageAsync();
        await app.WaitFor(() => Directory.Exists(Path.ChangeExtension(Headset("speakers"), null))
            && AppFixture.Played(Path.ChangeExtension(Headset("speakers"), null), "busy.wav"));

        await SaveSettingsAsync(await OpenSettingsAsync(main), s =>
        {
            common.ShowTitle = audio.UseWasapi = true;
            (audio.SelectedMicrophone, audio.SelectedSpeaker) = (audio.Microphones!.First(d => d.Id == microphone), audio.Speakers!.First(d => d.Id == speaker));
            audio.SelectedRinging = audio.Speakers!.First(d => d.Id == ringing);
            s.EventsSettingsViewModel.ChatMessageRingtoneSettingsViewModel.RingtoneType = (int)WaveFileType.ChatMessage;
        });
        await app.WaitFor(() => main.CurrentUserViewModel.IsVisible);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task AboutWindowShowsVersionAndBuildIsUpToDateAndDownloadsAndUnpacksANewerBuild()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        const string noUpdates = "Windows update check returned no usable package information";
        var checks = (await LogAsync()).Split(noUpdates).Length;
        await ClickMenu(main, "About");
        var about = main.AboutWindowPageViewModel;
        var info = app.Get<IApplicationInformation>();
        Assert.Equal($"version {info.Version} build {info.Build}", about.Version);
        for (var i = 0; (await LogAsync()).Split(noUpdates).Length == checks; i++, await Task.Delay(100))
            Assert.True(i < 200, "The about window checked for no updates");
        await app.WaitFor(() => about.IsVisible && about.IsShownUpToDate);
        Assert.False(app.Get<UpdateService>().HasDownloadedUpdate());
        await app.OnMainThread(() => about.CloseCommand.Execute(null));

        // The CDN serves a newer build: showing the window again downloads it, checks and unpacks it, and the background
        // monitor marks the menu's About item.
        var updates = Path.Combine(DirectoryHelper.AppDataDirectory, "updates");
        UpdateEndpoints.Publish(info.Build + 1);
        try
        {
            await app.WaitFor(() => !about.IsVisible);
            await ClickMenu(main, "About");
            await app.WaitFor(() => about.IsVisible && about.IsShownUpdateLink && about.UpdateText == $"New build {info.Build + 1}");
            var unpacked = Path.Combine(updates, $"{info.Build + 1}", "temp", "update.txt");
            Assert.StartsWith($"GalteVan Communicator update, build {info.Build + 1}", File.ReadAllText(unpacked));
            Assert.True(app.Get<UpdateMonitorService>().HasAvailableUpdate);
            var menu = main.FilterPanelViewModel.CommonMenuViewModel;
            await app.OnMainThread(() => menu.OpenMenu(null));
            Assert.True(menu.MenuItemViewModels.Single(i => i.Text == "About").HasUpdate);
            await app.OnMainThread(menu.CloseMenu);

            // The Update button writes the script that moves the unpacked files into the app's folder (run on Windows only).
            await app.OnMainThread(() => about.UpdateLink.Execute(null));
            Assert.Contains($"move \"{Path.GetDirectoryName(unpacked)}\\*.*\" \"{DirectoryHelper.BinaryDirectory}\"",
                File.ReadAllText(Path.Combine(updates, "update.bat")));
            await app.OnMainThread(() => about.CloseCommand.Execute(null));
        }
        finally
        {
            UpdateEndpoints.Publish(0);
            Directory.Delete(updates, true);
        }
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TodaysLogIsReadByLogReaderAndLogFilesCleanerKeepsTheNewestFourteen()
    {
        var reader = (LogReader)app.Get<ILogReader>();
        Assert.Contains(reader.GetFiles(), f => f.name == $"{DateTime.Now:yyyy-MM-dd}.log");
        Assert.Contains("Application initialized", await LogAsync());

        var old = Enumerable.Range(1, 15).Select(day => Path.Combine(reader.Directory, $"2001-01-{day:D2}.log")).ToArray();
        foreach (var file in old)
            File.WriteAllText(file, "");
        app.Get<LogFilesCleaner>().DeleteOldFiles(); // as the app's start runs it
        Assert.Equal(old[2..], old.Where(File.Exists));
        Array.ForEach(old, File.Delete);
    }

    [Fact]
    public async Task UnhandledExceptionIsSavedByCrashServiceAndUploadedAtTheNextStart()
    {
        // An exception that nothing observes (the WinUI hook that the "/crash" filter command reaches is Windows-only).
        var key = Guid.NewGuid().ToString();
        Unobserved(key);
        var crashlogs = Path.Combine(DirectoryHelper.AppDataDirectory, "crashlogs");
        string? crash = null;
        await app.WaitFor(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return (crash = Directory.GetFiles(crashlogs, "managed-*.txt").FirstOrDefault(f => File.ReadAllText(f).Contains(key))) != null;
        });
        Assert.NotEmpty(JsonNode.Parse(File.ReadAllText(crash!))!["LogLines"]!.AsArray()); // the log's last lines

        // The crash server (updates.example) is on port 443: the fixture's server when it has that port.
        if (app.Port != 443)
            return;
        await app.Get<CrashDumpSenderService>().ProcessCrashLogs(LogReader.LogsDirectory, crashlogs, CancellationToken.None); // as the start runs it
        Assert.False(File.Exists(crash), "The crash server took the crash's archive");
    }

    [Fact]
    public async Task TwxAndTelLinksBecomeCallsThroughCallsService()
    {
        await app.LogInAsync("anna", "anna-pass");
        var calls = app.Get<CallsService>();
        var dialled = new List<(long, string?)>();
        void OnMainCallChanged() { if (calls.MainCall?.GetParticipants() is [var p, ..]) dialled.Add((p.ParticipantId, p.PhoneNumber)); }
        calls.MainCallChanged += OnMainCallChanged;
        foreach (var link in new[] { "twx:##2", "twx:##0", "tel:+15550002" })
        {
            // From ApplicationStartParameters on, as WindowMessageReceiver hands over a second instance's link.
            var (schema, userId, phone) = ApplicationStartParameters.Parse(link);
            if (schema == ApplicationOpenLinkSchema.GalteVan && userId > 0)
                await calls.StartCallAsync([userId]);
            else if (schema == ApplicationOpenLinkSchema.Telephone)
                await calls.StartCallAsync(phone!);
            await (calls.MainCall?.FinishCallAsync(ignoreDelay: true) ?? Task.CompletedTask);
        }
        calls.MainCallChanged -= OnMainCallChanged;
        Assert.Equal([(2L, null), (0L, "+15550002")], dialled.Distinct());
        await app.WaitFor(() => calls.MainCall == null);
        await app.LogOutAsync();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Unobserved(string key) => _ = Task.Run(() => throw new TestException("Test crash from the tests: ", key));

    private async Task<string> LogAsync()
    {
        var reader = (LogReader)app.Get<ILogReader>();
        return reader.ToString(await reader.ReadFileAsync($"{DateTime.Now:yyyy-MM-dd}.log"));
    }

    private Task ClickMenu(MainPageViewModel main, string item) => app.OnMainThread(() =>
        main.FilterPanelViewModel.CommonMenuViewModel.MenuItemViewModels.First(i => i.Text == item).ClickedCommand.Execute(null));

    /// <summary>Opens the settings window from the menu's "Options", once its audio tab has listed the devices again.</summary>
    private async Task<SettingsWindowPageViewModel> OpenSettingsAsync(MainPageViewModel main)
    {
        var (audio, listed) = (app.Get<Controls.Settings.AudioSettingsViewModel>(), app.Get<Controls.Settings.AudioSettingsViewModel>().Microphones);
        await ClickMenu(main, "Options");
        SettingsWindowPageViewModel? settings = null;
        await app.WaitFor(() => (settings = app.App.Pages.Select(p => p?.BindingContext).OfType<SettingsWindowPageViewModel>().FirstOrDefault(s => s.IsVisible))
            != null && !ReferenceEquals(audio.Microphones, listed));
        return settings!;
    }

    /// <summary>Changes the open settings window's tabs as a user does, clicks Save and waits for the devices to be listed again.</summary>
    private async Task SaveSettingsAsync(SettingsWindowPageViewModel settings, Action<Controls.Settings.SettingsViewModel> change)
    {
        var listed = settings.SettingsViewModel.AudioSettingsViewModel.Microphones;
        await app.OnMainThread(() => { change(settings.SettingsViewModel); settings.SaveCommand.Execute(null); });
        await app.WaitFor(() => !ReferenceEquals(settings.SettingsViewModel.AudioSettingsViewModel.Microphones, listed));
    }

    private Page? DesktopPage(string field) =>
        (Page?)typeof(PageNavigator).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Get<PageNavigator>());
}
