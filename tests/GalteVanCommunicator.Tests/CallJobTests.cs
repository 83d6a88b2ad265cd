using System.Buffers.Binary;
using System.Runtime.InteropServices;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Calendar;
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.Controls.CallsJournal;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Storage;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// The call jobs from the app as a user drives them, against the server's telephony gateway on port 443; the other
/// side is a seed user's 002 protocol manager in the test.
/// </summary>
[Collection("App")]
public class CallJobTests(AppFixture app)
{
    private const int SampleRate = 32000, FrameBytes = 1280;

    [Fact]
    public async Task ACallToAContactCarriesTheVoiceBothWaysAndEndsForBothWhenTheCalleeHangsUp()
    {
        var microphone = Path.Combine(app.Root, "sound", "microphones", "microphone.wav");
        WriteTone(microphone, 10);
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        var rings = Waves();
        await app.OnMainThread(() => Contact(main, 2)!.CallCommand.Execute(2L));

        var invite = await boris.Next<NetParticipantInvite>();
        Assert.Equal(1, Assert.Single(invite.Participants).Id);
        var mainCall = main.CallsContainerViewModel.MainCallViewModel;
        // The caller hears the ringback while the callee's phone rings.
        await app.WaitFor(() => mainCall.IsVisible && mainCall.CallAvatarViewModel.Title == "Boris Lind" && Waves() > rings);
        var call = invite.ConnectionInfo;
        await boris.Manager.AcceptIncomingCallAsync(call.CallId, call.ConnectionId);
        await app.WaitFor(() => mainCall.IsActionsEnabled);

        // Anna's microphone reaches Boris as Speex packets.
        using var decoder = app.Get<ICodecFactory>().CreateDecoder(SampleRate);
        var heard = new List<byte>();
        var pcm = new byte[decoder.MaxDataBytes];
        while (heard.Count < SampleRate * 2)
            heard.AddRange(pcm.AsSpan(0, decoder.Decode((await boris.Next<(NetConnectionInfo, byte[])>()).Item2, pcm)).ToArray());
        AssertTone(heard.ToArray());

        // Boris's voice reaches Anna's speaker.
        using var encoder = app.Get<ICodecFactory>().CreateEncoder(SampleRate, 2);
        var tone = Tone(1);
        var packet = new byte[FrameBytes];
        for (var frame = 0; frame < tone.Length / FrameBytes; frame++, await Task.Delay(20))
            await boris.Manager.SendVoiceDataAsync(call.CallId, call.ConnectionId, packet, encoder.Encode(tone.AsSpan(frame * FrameBytes, FrameBytes), packet));

        await boris.Manager.RejectCallAsync(call.CallId, call.ConnectionId, EnTelephonyCloseResult.ByUser, 0);
        await app.WaitFor(() => !mainCall.IsVisible && app.Get<CallsService>().GetCalls().Count == 0);
        var speaker = new DirectoryInfo(Path.Combine(app.Root, "sound", "speakers", "speaker")).GetFiles("call-*.wav").MaxBy(f => f.LastWriteTimeUtc)!;
        AssertTone(File.ReadAllBytes(speaker.FullName)[WaveHeader.Size..]);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task AnIncomingCallRingsOnTheIncomingCallPageAndDecliningItTellsTheCaller()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        var rings = Waves();
        await boris.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
        var call = (await boris.Next<NetInviteResponse>()).ConnectionInfo;
        var incoming = main.CallsContainerViewModel.IncomingCallListViewModel;
        // The ringtone is the settings' call ringtone (call.wav unless chosen otherwise).
        await app.WaitFor(() => app.App.Pages.OfType<IncomingCallPage>().Any() && incoming.IncomingCalls is [{ CallAvatarViewModel.Title: "Boris Lind" }]
            && Waves() > rings && AppFixture.Played(Path.Combine(app.Root, "sound", "speakers", "speaker"), "call.wav"));
        await app.OnMainThread(() => incoming.IncomingCalls[0].FinishCallCommand.Execute(null));
        var finish = await boris.Next<NetFinish>();
        Assert.Equal((call.CallId, EnTelephonyCloseResult.Decline), (finish.ConnectionInfo.CallId, finish.CloseResult));
        await app.WaitFor(() => !incoming.IsVisible && !app.App.Pages.OfType<IncomingCallPage>().Any() && app.Get<CallsService>().GetCalls().Count == 0);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TheCallerCancelsBeforeTheAnswerAndHangsUpAfterIt()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        var mainCall = main.CallsContainerViewModel.MainCallViewModel;
        await app.OnMainThread(() => Contact(main, 2)!.CallCommand.Execute(2L));
        var ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        await app.WaitFor(() => mainCall.IsVisible);
        // While it rings, the call view's mode buttons stay off, also in the conference mode that a contact's "add to call" starts.
        await app.OnMainThread(() => mainCall.MainCallActionsViewModel.SwitchMainCallActionModeCommand.Execute(MainCallViewType.Conference));
        Assert.All(app.MainWindowPage!.GetVisualTreeDescendants().OfType<MainCallView>().Single().GetVisualTreeDescendants().OfType<Button>()
            .Where(b => b.Text is "Conference" or "Transfer"), b => Assert.Null(b.Command));
        await app.OnMainThread(() => mainCall.FinishCallCommand.Execute(null));
        Assert.Equal(ringing.CallId, (await boris.Next<NetCancel>()).ConnectionInfo.CallId);
        await app.WaitFor(() => !mainCall.IsVisible && app.Get<CallsService>().GetCalls().Count == 0);

        await app.OnMainThread(() => Contact(main, 2)!.CallCommand.Execute(2L));
        ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        await boris.Manager.AcceptIncomingCallAsync(ringing.CallId, ringing.ConnectionId);
        await app.WaitFor(() => mainCall.IsActionsEnabled);
        await app.OnMainThread(() => mainCall.FinishCallCommand.Execute(null));
        var finish = await boris.Next<NetFinish>();
        Assert.Equal((ringing.CallId, EnTelephonyCloseResult.ByUser), (finish.ConnectionInfo.CallId, finish.CloseResult));
        await app.WaitFor(() => !mainCall.IsVisible && app.Get<CallsService>().GetCalls().Count == 0);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TheJournalListsTheCallsMarksTheMissedOneFiltersByTextAndDateAndItsMenuCallsBackAndStartsAChat()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        // Boris gives up before Anna answers: a missed call. Anna calls Clara, who is offline.
        await MissedCallAsync(main, boris);
        await app.OnMainThread(() => Contact(main, 3)!.CallCommand.Execute(3L));

        var (journal, tabs) = (main.CallsJournalViewModel, main.TabsViewModel);
        await app.WaitFor(() => tabs.CallsViewModel.HasUpdates && app.Get<CallsService>().GetCalls().Count == 0
            && Journal(journal).StartsWith($"{DateTime.Now:dd.MM.yyyy}: Clara Holm OutgoingRejected, Boris Lind IncomingRejected"));
        var missed = journal.CallsJournalGroups[0][1];
        Assert.InRange(missed.TimeStart, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

        var chats = new List<OpeningChatRequest>();
        app.Get<ChatService>().OpeningChatRequested += chats.Add;
        try
        {
            foreach (var item in new[] { "Call", "Chat" })
                await app.OnMainThread(() =>
                {
                    missed.OpenContextMenu(null);
                    journal.ContextMenuViewModel.MenuItemViewModels.First(i => i.Text == item && i.IsVisible).ClickedCommand.Execute(null);
                });
            Assert.Equal(1, Assert.Single((await boris.Next<NetParticipantInvite>()).Participants).Id);
            await app.WaitFor(() => chats.Any(c => c.ChatInfo.ParticipantIds.SequenceEqual([2L])));
        }
        finally
        {
            app.Get<ChatService>().OpeningChatRequested -= chats.Add;
        }
        await app.OnMainThread(() => main.CallsContainerViewModel.MainCallViewModel.FinishCallCommand.Execute(null));
        await app.WaitFor(() => Journal(journal).StartsWith($"{DateTime.Now:dd.MM.yyyy}: Boris Lind OutgoingTimeout, Clara Holm"));

        // Opening the calls tab clears the mark, and a call missed while it is open sets none; its filter narrows the journal.
        await app.OnMainThread(() => tabs.CallsViewModel.TabsClickedCommand.Execute(tabs.CallsViewModel));
        await app.WaitFor(() => journal.IsVisible && !tabs.CallsViewModel.HasUpdates);
        await MissedCallAsync(main, boris);
        await app.WaitFor(() => Journal(journal).StartsWith($"{DateTime.Now:dd.MM.yyyy}: Boris Lind IncomingRejected, Boris Lind OutgoingTimeout"));
        await app.OnMainThread(() => main.FilterPanelViewModel.Text = "clara");
        await app.WaitFor(() => Journal(journal).StartsWith($"{DateTime.Now:dd.MM.yyyy}: Clara Holm OutgoingRejected") && !Journal(journal).Contains("Boris"));
        Assert.False(tabs.CallsViewModel.HasUpdates);

        // The newest day's header opens the calendar: the day before lists none of today's calls, today lists them again.
        await app.OnMainThread(() => main.FilterPanelViewModel.Text = "");
        await app.WaitFor(() => Journal(journal).Contains("Boris"));
        await app.OnMainThread(() => journal.CallsJournalGroups[0].OpenCalendarCommand.Execute(new ClickWithPositionArgument { Parameter = journal.CallsJournalGroups[0].Date }));
        Assert.True(journal.IsCalendarOpened);
        await app.OnMainThread(() => journal.DateSelectedCommand.Execute(DateOnly.FromDateTime(DateTime.Now.AddDays(-1))));
        await app.WaitFor(() => !journal.IsCalendarOpened && journal.CallsJournalGroups.Count == 0);
        await app.OnMainThread(() => journal.DateSelectedCommand.Execute(DateOnly.FromDateTime(DateTime.Now)));
        await app.WaitFor(() => Journal(journal).StartsWith($"{DateTime.Now:dd.MM.yyyy}: Boris Lind IncomingRejected, Boris Lind OutgoingTimeout"));

        // Its menu's "Call mobile" dials the contact's mobile number.
        BusinessLogic.Models.Calls.CallParticipant[]? dialled = null;
        await app.OnMainThread(() =>
        {
            journal.CallsJournalGroups[0][0].OpenContextMenu(null);
            journal.ContextMenuViewModel.MenuItemViewModels.First(i => i.Text == "Call mobile" && i.IsVisible).ClickedCommand.Execute(null);
            dialled = app.Get<CallsService>().MainCall?.GetParticipants();
        });
        Assert.Equal("+15550002", Assert.Single(dialled!).PhoneNumber);
        await app.OnMainThread(() => main.CallsContainerViewModel.MainCallViewModel.FinishCallCommand.Execute(null));
        await app.WaitFor(() => app.Get<CallsService>().GetCalls().Count == 0);
        await app.OnMainThread(() => tabs.ContactsViewModel.TabsClickedCommand.Execute(tabs.ContactsViewModel));
        await app.LogOutAsync();
    }

    [Fact]
    public void TheJournalsCalendarPagedBackAYearAndADecadeOpensThatYearAndThatDecade()
    {
        var calendar = new CalendarViewModel();
        for (int i = 0; i < calendar.Today.Month; i++)
            calendar.CalendarMonthViewModel.NavigationViewModel.MoveLeftCommand.Execute(null);
        calendar.CalendarMonthViewModel.NavigationViewModel.ChangeViewCommand.Execute(null);
        Assert.Equal($"{calendar.Today.Year - 1}", calendar.CalendarYearViewModel.NavigationViewModel.ViewDateString);

        for (int i = 0; i < 10; i++)
            calendar.CalendarYearViewModel.NavigationViewModel.MoveLeftCommand.Execute(null);
        calendar.CalendarYearViewModel.NavigationViewModel.ChangeViewCommand.Execute(null);
        var decade = (calendar.Today.Year - 11) / 10 * 10;
        Assert.Equal($"{decade}-{decade + 9}", calendar.CalendarYearsRangeViewModel.NavigationViewModel.ViewDateString);
    }

    [Fact]
    public async Task ContactsShowWhoIsOnlineOnTheGateway()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        Assert.False(Contact(main, 3)!.UserPreviewViewModel.IsOnline);
        boris.Dispose();
        await app.WaitFor(() => !Contact(main, 2)!.UserPreviewViewModel.IsOnline);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task HoldResumeAndSwitchingBetweenTwoCallsTellTheOtherSides()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        using var clara = await TelephonyClient.ConnectAsync(app.Port, 3, "clara");
        var mainCall = main.CallsContainerViewModel.MainCallViewModel;
        var withBoris = await AnsweredCallAsync(main, boris);
        foreach (var held in new[] { true, false })
        {
            await app.OnMainThread(() => mainCall.SwitchHoldCommand.Execute(null));
            await boris.Next<NetParticipantUpdateState>(u => u.IsAudioOff == held);
            await app.WaitFor(() => mainCall.IsHeld == held && mainCall.CallAvatarViewModel.StatusMessage.StartsWith("Hold (") == held);
        }
        await boris.Manager.SwitchAudioAsync(withBoris.CallId, withBoris.ConnectionId, true);
        await app.WaitFor(() => mainCall.CallAvatarViewModel.StatusMessage.StartsWith("Hold out ("));
        await boris.Manager.SwitchAudioAsync(withBoris.CallId, withBoris.ConnectionId, false);

        // Answering Clara's call puts Boris's on hold; clicking Boris's call swaps them back.
        await clara.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
        var incoming = main.CallsContainerViewModel.IncomingCallListViewModel;
        await app.WaitFor(() => incoming.IncomingCalls.Length == 1);
        await app.OnMainThread(() => incoming.IncomingCalls[0].AcceptCallCommand.Execute(null));
        await clara.Next<NetParticipantAccept>();
        await boris.Next<NetParticipantUpdateState>(u => u.IsAudioOff);
        await app.WaitFor(() => main.CallsContainerViewModel.CallViewModels is [{ CallAvatarViewModel.Title: "Boris Lind" }] && mainCall.CallAvatarViewModel.Title == "Clara Holm");
        await app.OnMainThread(() => main.CallsContainerViewModel.CallViewModels[0].ClickedCommand.Execute(main.CallsContainerViewModel.CallViewModels[0].BaseCall));
        await boris.Next<NetParticipantUpdateState>(u => !u.IsAudioOff);
        await clara.Next<NetParticipantUpdateState>(u => u.IsAudioOff);
        await app.WaitFor(() => mainCall.CallAvatarViewModel.Title == "Boris Lind");
        await EndCallsAsync(main);
    }

    [Fact]
    public async Task TheKeypadRefusesAnInvalidNumberDialsAValidOneAndSendsDigitsDuringTheCallAsDtmf()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        var log = new ServerLog();
        app.Server.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        var keypad = main.CallKeypadViewModel;
        await PressAsync(main, "12");
        await app.OnMainThread(() => keypad.CallCommand.Execute(null));
        Assert.True(keypad.IsOpened && app.Get<CallsService>().GetCalls().Count == 0);

        await app.OnMainThread(() => { keypad.BackspaceCommand.Execute(null); keypad.BackspaceCommand.Execute(null); });
        await PressAsync(main, "+15550002");
        await app.OnMainThread(() => keypad.CallCommand.Execute(null));
        var ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        await boris.Manager.AcceptIncomingCallAsync(ringing.CallId, ringing.ConnectionId);
        await app.WaitFor(() => !keypad.IsOpened && main.CallsContainerViewModel.MainCallViewModel.IsActionsEnabled);

        await PressAsync(main, "5*");
        var anna = app.Get<CallsService>().MainCall!.CallInfo;
        await app.WaitFor(() => log.Has($"Call #{anna.CallId}/{anna.ConnectionId}: DTMF '5'") && log.Has($"Call #{anna.CallId}/{anna.ConnectionId}: DTMF '*'"));
        await EndCallsAsync(main);
    }

    [Fact]
    public async Task AParticipantAddedFromTheContactsJoinsTheCall()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        using var clara = await TelephonyClient.ConnectAsync(app.Port, 3, "clara");
        await AnsweredCallAsync(main, boris);
        var contact = Contact(main, 3)!;
        await app.OnMainThread(() =>
        {
            contact.MainCallActionsViewModel.SwitchMainCallActionModeCommand.Execute(MainCallViewType.Conference);
            contact.SetSelectedCommand.Execute(null);
        });
        await app.WaitFor(() => contact.IsAddToCallButtonVisible);
        await app.OnMainThread(() => contact.MainCallActionsViewModel.AddToMainCallCommand.Execute(3L));

        var invite = await clara.Next<NetParticipantInvite>();
        Assert.Equal([1L, 2L], invite.Participants.Select(p => p.Id));
        Assert.Equal(3, (await boris.Next<NetParticipantUpdate>()).Participant.Id);
        await clara.Manager.AcceptIncomingCallAsync(invite.ConnectionInfo.CallId, invite.ConnectionInfo.ConnectionId);
        Assert.Equal(invite.ConnectionInfo.ConnectionId, (await boris.Next<NetParticipantAccept>()).ParticipantConnectionId);
        await app.WaitFor(() => string.Join(", ", main.CallsContainerViewModel.MainCallViewModel.CallParticipantsViewModel.CallParticipantViewModels
            .Select(p => $"{p.Name} {p.CallParticipant.IsAccepted}")) == "Boris Lind True, Clara Holm True");
        await EndCallsAsync(main);
    }

    [Fact]
    public async Task ACallTransferredToANumberGoesOnBetweenTheOthers()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        using var clara = await TelephonyClient.ConnectAsync(app.Port, 3, "clara");
        await AnsweredCallAsync(main, boris);
        var mainCall = main.CallsContainerViewModel.MainCallViewModel;
        await app.OnMainThread(() =>
        {
            mainCall.MainCallActionsViewModel.SwitchMainCallActionModeCommand.Execute(MainCallViewType.Transfer);
            mainCall.Number = "+15550003";
            mainCall.TransferCallToNumberCommand.Execute(null);
        });

        var invite = await clara.Next<NetParticipantInvite>();
        Assert.Equal(2, Assert.Single(invite.Participants).Id);
        await app.WaitFor(() => app.Get<CallsService>().GetCalls().Count == 0);
        await clara.Manager.AcceptIncomingCallAsync(invite.ConnectionInfo.CallId, invite.ConnectionInfo.ConnectionId);
        Assert.Equal(invite.ConnectionInfo.ConnectionId, (await boris.Next<NetParticipantAccept>()).ParticipantConnectionId);
        await clara.Manager.RejectCallAsync(invite.ConnectionInfo.CallId, invite.ConnectionInfo.ConnectionId, EnTelephonyCloseResult.ByUser, 0);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task RecordingStartsAndPausesTheCallRecordersFile()
    {
        var (main, boris) = await LogInWithBorisOnlineAsync();
        using var _ = boris;
        var call = await AnsweredCallAsync(main, boris);
        var mainCall = main.CallsContainerViewModel.MainCallViewModel;
        await app.OnMainThread(() => mainCall.SwitchRecordingCommand.Execute(null));
        await app.WaitFor(() => mainCall.IsRecording);
        var record = Assert.Single(Directory.GetFiles(Path.Combine(FileSystem.CacheDirectory, "Records"), $"* - {call.CallId}.wav"));
        Assert.Throws<IOException>(() => File.OpenWrite(record).Dispose());
        await app.OnMainThread(() => mainCall.SwitchRecordingCommand.Execute(null));
        await app.WaitFor(() => !mainCall.IsRecording);
        await EndCallsAsync(main);
        // The recorder finishes with the call and lets the file go.
        File.OpenWrite(record).Dispose();
    }

    /// <summary>Anna logs in through the app; Boris connects to the gateway, and Anna's contacts show him online.</summary>
    private async Task<(MainPageViewModel, TelephonyClient)> LogInWithBorisOnlineAsync()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        var boris = await TelephonyClient.ConnectAsync(app.Port, 2, "boris");
        // The app dials the gateway again 2 s or more after its last connection (002's reconnect delay).
        await app.WaitFor(() => Contact(main, 2)?.UserPreviewViewModel.IsOnline == true, 40);
        return (main, boris);
    }

    /// <summary>Boris calls Anna and hangs up while her phone rings.</summary>
    private async Task MissedCallAsync(MainPageViewModel main, TelephonyClient boris)
    {
        await boris.Manager.StartCallAsync(1, [new ParticipantModel { Id = 1 }], false);
        var call = (await boris.Next<NetInviteResponse>()).ConnectionInfo;
        await app.WaitFor(() => main.CallsContainerViewModel.IncomingCallListViewModel.IncomingCalls.Length == 1);
        await boris.Manager.RejectCallAsync(call.CallId, call.ConnectionId, EnTelephonyCloseResult.Cancel, 0);
        await app.WaitFor(() => app.Get<CallsService>().GetCalls().Count == 0);
    }

    /// <summary>Anna calls Boris from the contacts and he answers; the call as Boris knows it.</summary>
    private async Task<NetConnectionInfo> AnsweredCallAsync(MainPageViewModel main, TelephonyClient boris)
    {
        await app.OnMainThread(() => Contact(main, 2)!.CallCommand.Execute(2L));
        var ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        await boris.Manager.AcceptIncomingCallAsync(ringing.CallId, ringing.ConnectionId);
        await app.WaitFor(() => main.CallsContainerViewModel.MainCallViewModel.IsActionsEnabled);
        return ringing;
    }

    /// <summary>Hangs up the main call and each call in the calls list, as their end buttons do, and logs out.</summary>
    private async Task EndCallsAsync(MainPageViewModel main)
    {
        await app.OnMainThread(() =>
        {
            main.CallsContainerViewModel.MainCallViewModel.FinishCallCommand.Execute(null);
            foreach (var call in main.CallsContainerViewModel.CallViewModels)
                call.FinishCallCommand.Execute(null);
        });
        await app.WaitFor(() => app.Get<CallsService>().GetCalls().Count == 0);
        await app.LogOutAsync();
    }

    /// <summary>Opens the keypad from the filter panel, as its keypad icon does, and presses the keys.</summary>
    private async Task PressAsync(MainPageViewModel main, string keys)
    {
        // The keypad's view comes with the main page's minor views, a moment after the page shows.
        await app.WaitFor(() => ((IVisualTreeElement)app.MainWindowPage!).GetVisualTreeDescendants().OfType<DesktopCallKeypadView>().Any());
        await app.OnMainThread(() =>
        {
            if (!main.CallKeypadViewModel.IsOpened)
                main.FilterPanelViewModel.OpenKeypadCommand.Execute(null);
            foreach (var key in keys)
                main.CallKeypadViewModel.Symbols.First(s => s.Symbol == key).Command.Execute(key);
        });
    }

    /// <summary>The journal as the user sees it: "date: title icon, ..." per day.</summary>
    private static string Journal(CallsJournalViewModel journal) =>
        string.Join(" | ", journal.CallsJournalGroups.Select(g => g.Title + ": " + string.Join(", ", g.Select(i => $"{i.Title} {i.IconType}"))));

    /// <summary>How many sounds (ringtones, ringback) the app has played into the speaker.</summary>
    private int Waves() => Directory.CreateDirectory(Path.Combine(app.Root, "sound", "speakers", "speaker")).GetFiles("wave-*.wav").Length;

    private static ContactViewModel? Contact(MainPageViewModel main, long userId) =>
        main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).FirstOrDefault(c => c.UserId == userId);

    /// <summary>A 1 kHz tone at a third of full scale, as 32 kHz 16-bit mono PCM.</summary>
    private static byte[] Tone(int seconds)
    {
        var tone = new byte[SampleRate * 2 * seconds];
        for (var i = 0; i < tone.Length / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 2), (short)(10000 * Math.Sin(2 * Math.PI * 1000 * i / SampleRate)));
        return tone;
    }

    /// <summary>Makes the WAV file a microphone of the sound stand-in that says the tone.</summary>
    private static void WriteTone(string path, int seconds)
    {
        var tone = Tone(seconds);
        var header = WaveHeader.Create(SampleRate, 1, 16, (uint)tone.Length);
        File.WriteAllBytes(path, [.. MemoryMarshal.AsBytes(new ReadOnlySpan<WaveHeader>(ref header)), .. tone]);
    }

    /// <summary>The 1 kHz tone stands out of the PCM (Goertzel powers, as SoundManagerTests measures).</summary>
    private static void AssertTone(byte[] pcm)
    {
        var samples = MemoryMarshal.Cast<byte, short>(pcm.AsSpan(0, pcm.Length & ~1)).ToArray();
        var tonePower = Goertzel(samples, 1000);
        foreach (var other in new[] { 250, 500, 1500, 3000 })
            Assert.True(tonePower > 100 * Goertzel(samples, other), $"1000 Hz: {tonePower:E2}, {other} Hz: {Goertzel(samples, other):E2}");
        // Silence around the voice and the codec's DTX (a steady tone turns to comfort noise) leave a few % of the tone's 10000.
        Assert.True(Math.Sqrt(tonePower) / samples.Length * 2 > 100, $"1000 Hz amplitude {Math.Sqrt(tonePower) / samples.Length * 2:F0}");
    }

    private static double Goertzel(short[] samples, double frequency)
    {
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / SampleRate);
        double previous = 0, beforePrevious = 0;
        foreach (var sample in samples)
            (previous, beforePrevious) = (sample + coefficient * previous - beforePrevious, previous);
        return previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious;
    }

    /// <summary>The server's log lines, as a logger provider added to it.</summary>
    private sealed class ServerLog : ILoggerProvider, ILogger
    {
        private readonly List<string> m_lines = [];

        public bool Has(string text)
        {
            lock (m_lines)
                return m_lines.Any(l => l.Contains(text));
        }

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (m_lines)
                m_lines.Add(formatter(state, exception));
        }
    }
}


