using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.Host;
using GalteVan.Communicator.Pages;
using GalteVan.Server;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVan.Communicator.Tests;

/// <summary>The chat jobs, as a user does them in the app, with a second user as a plain client of the server.</summary>
[Collection("App")]
public class ChatJobTests(AppFixture app)
{
    [Fact]
    public async Task StartsAChatWithAContactThatTheWindowOpensAndTheJournalFindsAndReopens()
    {
        var main = await LogIn();
        var chat = await OpenChatWith(main, 2);
        Assert.Equal("Boris Lind", ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.UsersString);
        await app.OnMainThread(() => ChatWindow().OpenedChatListViewModel.CloseChatCommand.Execute(chat));
        await app.WaitFor(() => !ChatWindow().IsVisible);

        var journal = main.ChatJournalViewModel;
        ChatJournalItemViewModel? Item() => journal.ChatJournalGroups.SelectMany(g => g).FirstOrDefault(i => i.ChatId == chat.Id);
        await app.OnMainThread(() => journal.FilterPanelViewModel.TextChangedCommand.Execute(journal.FilterPanelViewModel.Text = "Boris"));
        await app.WaitFor(() => Item() != null);
        await app.OnMainThread(() => Item()!.OpenChatCommand.Execute(chat.Id));
        await app.WaitFor(() => ChatWindow().IsVisible && ChatWindow().ActiveChatViewModel.ActiveChat == chat);
        await app.OnMainThread(() => journal.DateSelectedCommand.Execute(DateOnly.FromDateTime(DateTime.Now.AddDays(-1))));
        await app.WaitFor(() => Item() == null);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task SendsATextAndReceivesTheAnswerThatStaysUnreadUntilTheWindowIsActiveWithTheChatSound()
    {
        var main = await LogIn();
        var boris = await Peer.LogInAsync(app, "boris");
        var chat = await OpenChatWith(main, 2);
        var form = ChatWindow().ActiveChatViewModel.ChatMessageFormViewModel;

        await app.OnMainThread(() => { form.MessageText = "Hello Boris "; form.SendMessageCommand.Execute(null); });
        await app.WaitFor(() => form.MessageText == "");
        var sent = (await boris.Get($"chat/receive?dialog_tid={chat.Id}_0"))[0];
        Assert.Equal("Hello Boris", sent.GetProperty("messages").EnumerateArray().Last()[7].GetString());
        await app.OnMainThread(() => { form.MessageText = " \n"; form.SendMessageCommand.Execute(null); });
        await app.WaitFor(() => form.MessageText == "");
        Assert.Equal(sent.GetProperty("count").GetInt32(), (await boris.Get($"chat/receive?dialog_tid={chat.Id}_0"))[0].GetProperty("count").GetInt32());

        var window = ChatWindowPage()!.Window;
        var sounds = Sounds();
        await app.OnMainThread(() => app.App.Deactivate(window));
        await boris.Post("chat/send", ("dialog_id", chat.Id.ToString()), ("message", "Hi Anna"), ("last_tid", "0"));
        await app.WaitFor(() => ChatWindow().ActiveChatViewModel.ChatMessagesViewModel.Groups.SelectMany(g => g.Messages)
            .Any(m => m.TextFragments.Any(f => f.Text == "Hi Anna")));
        Assert.True(chat.HasNewMessages);
        await app.WaitFor(() => Sounds() > sounds);
        await app.OnMainThread(() => app.App.Activate(window));
        await app.WaitFor(() => !chat.HasNewMessages);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task SendsPickedFilesAndDownloadsAndOpensAReceivedImage()
    {
        var main = await LogIn();
        var clara = await Peer.LogInAsync(app, "clara");
        var chat = await OpenChatWith(main, 3);
        var files = Directory.CreateDirectory(Path.Combine(app.Root, "pick"));
        File.WriteAllText(Path.Combine(files.FullName, "notes.txt"), "notes");
        File.WriteAllBytes(Path.Combine(files.FullName, "dot.png"), Png);
        Environment.SetEnvironmentVariable("GALTEVAN_PICK_FILES", string.Join(Path.PathSeparator, files.GetFiles().Select(f => f.FullName)));
        await app.OnMainThread(() => ChatWindow().ActiveChatViewModel.ChatMessageFormViewModel.OpenFilePickerCommand.Execute(null));
        await app.WaitFor(() => Attachments().Count() == 2);
        Environment.SetEnvironmentVariable("GALTEVAN_PICK_FILES", null);
        var sent = (await clara.Get($"chat/receive?dialog_tid={chat.Id}_0"))[0].GetProperty("messages").EnumerateArray().Last()[8];
        Assert.Equal(["dot.png", "notes.txt"], sent.EnumerateArray().Select(a => a.GetProperty("name").GetString()).Order());

        var downloads = Path.Combine(app.Root, "downloads");
        app.Get<SettingsService>().UpdateCommonSettings(s => s with { Application = s.Application with { DownloadFolder = downloads } });
        var content = new MultipartFormDataContent { { new StringContent(chat.Id.ToString()), "dialog_id" }, { new StringContent("0"), "last_tid" },
            { new ByteArrayContent(Png) { Headers = { ContentType = new("image/png") } }, "attachments", "photo.png" } };
        (await clara.Http.PostAsync("chat/send", content)).EnsureSuccessStatusCode();
        var photoId = (await clara.Get($"chat/receive?dialog_tid={chat.Id}_0"))[0].GetProperty("messages").EnumerateArray().Last()[8][0].GetProperty("id").GetInt64();
        await app.WaitFor(() => Attachments().Any(a => a.FileName == "photo.png" && a.PreviewImageSource != null));
        await app.OnMainThread(() => Attachments().First(a => a.FileName == "photo.png").DownloadCommand.Execute(null));
        await app.WaitFor(() => HostEssentials.Opened.Contains(Path.Combine(downloads, photoId.ToString(), "photo.png")));
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(downloads, photoId.ToString(), "photo.png")));
        await app.LogOutAsync();
    }

    [Fact]
    public async Task AnAttachmentThatAnEarlierRunDownloadedIsDownloadedAtTheStartAndNotCopiedAgain()
    {
        var main = await LogIn();
        await OpenChatWith(main, 4);
        ChatMessagesAttachmentViewModel? Report() => Attachments().FirstOrDefault(a => a.FileName == "report.txt");
        await app.WaitFor(() => Report() is { IsDownloaded: true });
        await app.OnMainThread(() => Report()!.DownloadCommand.Execute(null));
        await app.WaitFor(() => !Report()!.IsDownloading);
        Assert.Equal(["report.txt"], Directory.GetFiles(Path.Combine(app.Root, "Downloads", app.EarlierDownload.Id.ToString())).Select(Path.GetFileName));
        await app.LogOutAsync();
    }

    [Fact]
    public async Task AnOnlineOperatorGetsAVisitorsPublicChatWithItsOrganizationEmailAndPhone()
    {
        await LogIn();
        await OpenVisitorChat();
        var header = ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.PublicChatHeaderViewModel;
        await app.WaitFor(() => header.IsVisible && header.Phone == "+15559999" && header.ChatOrganizationViewModel.Organization == "Client Ltd");
        await app.OnMainThread(() => header.EmailClickedCommand.Execute(null));
        await app.WaitFor(() => HostEssentials.Opened.Any(o => o.Contains("eva@client.example")));
        Assert.Contains("15559999", await CallStartedBy(() => header.PhoneClickedCommand.Execute(null)));
        await SwitchOnline(false);

        // Two status items that reach the app together still switch it, though the second repeats the first.
        for (int i = 0; i < 2; i++)
            app.Server.Services.GetRequiredService<ServerState>().AddHistory([1], ChatStore.ChatModule, ChatStore.HistoryOnline, "1", []);
        await app.WaitFor(() => app.Get<PublicChatOnlineStatusSwitcherViewModel>().IsOnline);
        await SwitchOnline(false);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task APickedFastPhraseLandsInTheEditorWithItsPlaceholdersFilled()
    {
        await LogIn();
        await OpenVisitorChat();
        var chat = ChatWindow().ActiveChatViewModel;
        await app.OnMainThread(() => chat.ChatMessageFormViewModel.FastPhrasesClickedCommand.Execute(new Point()));
        await app.WaitFor(() => chat.FastPhrasesViewModel.Phrases.Count == 2);
        await app.OnMainThread(() => chat.FastPhrasesViewModel.Phrases[0].ClickPhraseCommand.Execute(chat.FastPhrasesViewModel.Phrases[0].Text));
        Assert.Equal("Hello, Anna Berg! How can I help you?", chat.ChatMessageFormViewModel.MessageText);
        Assert.False(chat.FastPhrasesViewModel.IsOpened);
        await SwitchOnline(false);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TranslatesAMessageIntoThePickedLanguage()
    {
        var main = await LogIn();
        var boris = await Peer.LogInAsync(app, "boris");
        var chat = await OpenChatWith(main, 2);
        await boris.Post("chat/send", ("dialog_id", chat.Id.ToString()), ("message", "Good morning Anna"), ("last_tid", "0"));
        var messages = ChatWindow().ActiveChatViewModel.ChatMessagesViewModel;
        ChatMessagesGroupViewModel? Group() => messages.Groups.LastOrDefault(g => g.Messages.Any(m => m.GetOriginalTextFragments().Any(f => f.Text == "Good morning Anna")));
        await app.WaitFor(() => Group() != null);
        await app.OnMainThread(() => Group()!.TranslateExpandCommand.Execute((Group()!, new Point())));
        Assert.True(messages.TranslationLanguageChoiceViewModel.IsOpened);
        await app.OnMainThread(() => messages.TranslationLanguageChoiceViewModel.ItemClickedCommand.Execute(
            messages.TranslationLanguageChoiceViewModel.Items.First(i => i.LanguageCode == "de")));
        await app.WaitFor(() => Group()!.IsTranslated && Group()!.Messages.Any(m => m.TextFragments.Any(f => f.Text == "[3] Anna morning Good")));
        await app.LogOutAsync();
    }

    [Fact]
    public async Task StartsAChatWithSeveralAndAddsAndRemovesParticipants()
    {
        await LogIn();
        var boris = await Peer.LogInAsync(app, "boris");
        var form = ChatWindow().DesktopAddChatParticipantsViewModel.ChatAddParticipantsViewModel;
        await app.OnMainThread(() =>
        {
            ChatWindow().OpenedChatListViewModel.OpenCreatingChatFormCommand.Execute(null);
            form.SwitchParticipantCommand.Execute(2L);
            form.SwitchParticipantCommand.Execute(3L);
            form.ApplyCommand.Execute(null);
        });
        await app.WaitFor(() => ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.UsersString == "Boris Lind, Clara Holm"
            && !ChatWindow().DesktopAddChatParticipantsViewModel.IsVisible);
        var chatId = ChatWindow().ActiveChatViewModel.ActiveChat!.Id;

        await app.OnMainThread(() =>
        {
            ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.OpenAddParticipantsViewCommand.Execute(null);
            form.ParticipantListViewModel.ParticipantViewModels.First(p => p.UserId == 3).RemoveCommand.Execute(3L);
            form.SwitchParticipantCommand.Execute(4L);
            form.ApplyCommand.Execute(null);
        });
        await app.WaitFor(() => ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.UsersString == "Boris Lind, David Ek");
        var assigned = (await boris.Get($"chat/dialog/info?dialog_id={chatId}&tid=0")).GetProperty("assigned");
        Assert.Equal([2L, 4L], assigned.EnumerateArray().Select(a => a.GetProperty("id").GetInt64()).Order());
        await app.LogOutAsync();
    }

    [Fact]
    public async Task CopiesAndOpensTheChatsLinkCallsItsParticipantsAndClosesTheDialog()
    {
        var main = await LogIn();
        var boris = await Peer.LogInAsync(app, "boris");
        var chat = await OpenChatWith(main, 2);
        var link = $"https://{app.Host}/chat/link/{chat.Id}";
        var menu = ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.ChatMenuViewModel.MenuItemViewModels;
        await app.OnMainThread(() => menu.First(i => i.Text == "Copy link").ItemCommand.Execute(null));
        await app.WaitFor(() => Clipboard.Default.GetTextAsync().Result == link);
        await app.OnMainThread(() => ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.OpenChatLink.Execute(null));
        await app.WaitFor(() => HostEssentials.Opened.Contains(link));
        Assert.Equal("#2", await CallStartedBy(() => menu.First(i => i.Text == "Conference call").ItemCommand.Execute(null)));

        await app.OnMainThread(() => ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.CompleteChatCommand.Execute(null));
        await app.WaitFor(() => chat.IsClosed && !ChatWindow().ActiveChatViewModel.ChatMessageFormViewModel.IsEnabled);
        Assert.Equal(4, (await boris.Get($"chat/dialog/info?dialog_id={chat.Id}&tid=0")).GetProperty("status").GetInt32());
        await app.LogOutAsync();
    }

    [Fact]
    public async Task KeepsTheOpenChatsInChatsDatForTheNextStart()
    {
        var main = await LogIn();
        var boris = await OpenChatWith(main, 2);
        var clara = await OpenChatWith(main, 3);
        var file = Path.Combine(DirectoryHelper.AppDataDirectory, "chats.dat");
        ChatStorage? Stored() => app.Get<SafeFileService>().Deserialize(file, AppJsonSerializerContext.Default.ChatStorage);
        await app.WaitFor(() => Stored() is { } stored && stored.OpenedChatIds.Order().SequenceEqual(new[] { boris.Id, clara.Id }.Order())
            && stored.LastOpenedChatId == clara.Id);
        // A log-out leaves none for the next log-in.
        await app.LogOutAsync();
        await app.WaitFor(() => Stored() is { OpenedChatIds.Count: 0, LastOpenedChatId: 0 });
    }

    /// <summary>Logs in as anna, waiting for the chat window of this login.</summary>
    private async Task<MainPageViewModel> LogIn()
    {
        var before = ChatWindowPage();
        var main = await app.LogInAsync("anna", "anna-pass");
        await app.WaitFor(() => ChatWindowPage() is { } page && page != before);
        return main;
    }

    /// <summary>Switches the public chat operator status on and has a site visitor start a public chat, which the chat window opens.</summary>
    private async Task OpenVisitorChat()
    {
        await SwitchOnline(true);
        var visitor = new Peer(new HttpClient { BaseAddress = new Uri($"https://{app.Host}/") });
        var chatId = (await visitor.Post("chat/visitor", ("name", "Eva Visitor"), ("email", "eva@client.example"), ("phone", "+15559999"),
            ("company", "Client Ltd"), ("message", "Hello?"))).GetProperty("dialog_id").GetInt64();
        await app.WaitFor(() => ChatWindow().OpenedChatListViewModel.ChatListGroups.SelectMany(g => g).Any(c => c.ChatId == chatId));
        await app.OnMainThread(() => ChatWindow().OpenedChatListViewModel.OpenChatCommand.Execute(
            ChatWindow().OpenedChatListViewModel.ChatListGroups.SelectMany(g => g).First(c => c.ChatId == chatId).ActiveChat));
        await app.WaitFor(() => ChatWindow().ActiveChatViewModel.ActiveChat?.Id == chatId);
    }

    private async Task SwitchOnline(bool online)
    {
        var switcher = app.Get<PublicChatOnlineStatusSwitcherViewModel>();
        await switcher.InitializeAsync();
        Assert.True(switcher.IsEnabled);
        if (switcher.IsOnline != online)
            await app.OnMainThread(() => switcher.PublicChatMessageToggleCommand.Execute(null));
        await app.WaitFor(() => switcher.IsOnline == online);
    }

    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR4nGM4ERCAFTEMLQkASNVaAfP6DR8AAAAASUVORK5CYII=");

    private IEnumerable<ChatMessagesAttachmentViewModel> Attachments() =>
        ChatWindow().ActiveChatViewModel.ChatMessagesViewModel.Groups.SelectMany(g => g.Messages).SelectMany(m => m.Attachments);

    private async Task<ChatInfo> OpenChatWith(MainPageViewModel main, long userId)
    {
        await app.WaitFor(() => main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).Any(c => c.UserId == userId));
        await app.OnMainThread(() => main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).First(c => c.UserId == userId).ChatCommand.Execute(userId));
        await app.WaitFor(() => ChatWindow().IsVisible && ChatWindow().ActiveChatViewModel.ActiveChat?.ParticipantIds.SequenceEqual([userId]) == true
            && ChatWindow().ActiveChatViewModel.ChatHeaderViewModel.UsersString != null);
        return ChatWindow().ActiveChatViewModel.ActiveChat!;
    }

    /// <summary>Clicks as a user does; the participants of the call that CallsService starts (numbers, else #user id), then ends it.</summary>
    private async Task<string> CallStartedBy(Action click)
    {
        var calls = app.Get<CallsService>();
        var started = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Changed()
        {
            if (calls.MainCall?.GetParticipants() is { Length: > 0 } participants)
                started.TrySetResult(string.Join(", ", participants.Select(p => p.PhoneNumber is { Length: > 0 } number ? number : $"#{p.ParticipantId}")));
        }
        calls.MainCallChanged += Changed;
        try
        {
            await app.OnMainThread(click);
            return await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            calls.MainCallChanged -= Changed;
            if (calls.MainCall is { } call)
                await call.FinishCallAsync();
            await app.WaitFor(() => calls.GetCalls().Count == 0);
        }
    }

    private int Sounds() => Directory.Exists(Path.Combine(app.Root, "sound", "speakers", "speaker"))
        ? Directory.GetFiles(Path.Combine(app.Root, "sound", "speakers", "speaker"), "wave-*.wav").Length : 0;

    private ChatWindowPage? ChatWindowPage() => (ChatWindowPage?)typeof(PageNavigator)
        .GetField("m_chatWindowPage", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Get<PageNavigator>());

    private ChatWindowPageViewModel ChatWindow() => (ChatWindowPageViewModel)ChatWindowPage()!.BindingContext;

    /// <summary>The other user: a plain client of the server with its own session cookie.</summary>
    private sealed class Peer(HttpClient http)
    {
        public HttpClient Http => http;

        public static async Task<Peer> LogInAsync(AppFixture app, string login)
        {
            var http = new HttpClient { BaseAddress = new Uri($"https://{app.Host}/") };
            (await http.PostAsync("server/login", Form(("login", login), ("password", login + "-pass")))).EnsureSuccessStatusCode();
            return new Peer(http);
        }

        public async Task<JsonElement> Get(string uri) => await http.GetFromJsonAsync<JsonElement>(uri);

        public async Task<JsonElement> Post(string uri, params (string, string)[] form)
        {
            var response = await http.PostAsync(uri, Form(form));
            return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        }

        private static FormUrlEncodedContent Form(params (string Key, string Value)[] form) =>
            new(form.Select(f => KeyValuePair.Create(f.Key, f.Value)));
    }
}
