using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.Controls.Users;
using GalteVan.Communicator.Host;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.Pages;
using GalteVan.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Tests;

[Collection("App")]
public class ContactsJobTests(AppFixture app)
{
    /// <summary>Anna's list: the seed's other users by department.</summary>
    private const string All = "Sales: Boris Lind | Support: Clara Holm, David Ek";

    [Fact]
    public async Task TheListShowsTheUsersByDepartmentWithFavouritesAndOnlineMarks()
    {
        using var anna = await SessionAsync("anna");
        await PostAsync(anna, "server/users/settings/update", ("favorites", "2"));
        var list = (await app.LogInAsync("anna", "anna-pass")).ContactsListViewModel;
        await app.WaitFor(() => Groups(list) == "Favorites: Boris Lind | " + All);
        // The users-status message as the telephony gateway sends it (the app dials the gateway on port 443 only).
        await app.Get<ITelephonyMessageHandler>().HandleNetUsersStatusUpdateAsync(new() { IsFullUpdate = true, UserCount = 1, OnlineUserCount = 1, UserIds = [3] });
        await app.WaitFor(() => Contact(list, 3).UserPreviewViewModel.IsOnline && !Contact(list, 2).UserPreviewViewModel.IsOnline);
        await PostAsync(anna, "server/users/settings/update", ("favorites", ""));
        await app.WaitFor(() => Groups(list) == All);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TheFilterNarrowsClearingRestoresAndANumberOffersTheKeypad()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        var list = main.ContactsListViewModel;
        await app.WaitFor(() => Groups(list) == All);
        foreach (var (text, groups) in new[] { ("cla", "Support: Clara Holm"), ("team", "Support: David Ek"), ("", All) })
        {
            await app.OnMainThread(() => list.FilterPanelViewModel.Text = text);
            await app.WaitFor(() => Groups(list) == groups);
        }
        await app.OnMainThread(() => list.FilterPanelViewModel.Text = "+1555");
        await app.WaitFor(() => main.CallKeypadViewModel is { IsOpened: true, Number: "+1555" });
        await app.LogOutAsync();
    }

    [Fact]
    public async Task FavouritesAreKeptOnTheServerAndFollowAnotherSession()
    {
        var list = (await app.LogInAsync("anna", "anna-pass")).ContactsListViewModel;
        using var anna = await SessionAsync("anna");
        await app.WaitFor(() => Groups(list) == All);
        await ClickAsync(list, Contact(list, 3), "To Favorites");
        await app.WaitFor(() => Groups(list) == "Favorites: Clara Holm | " + All);
        await ServerFavouritesAre(anna, "3");
        await PostAsync(anna, "server/users/settings/update", ("favorites", "3,4"));
        await app.WaitFor(() => Groups(list) == "Favorites: Clara Holm, David Ek | " + All);
        await ClickAsync(list, Contact(list, 4, favorite: true), "Remove");
        await ClickAsync(list, Contact(list, 3, favorite: true), "Remove");
        await app.WaitFor(() => Groups(list) == All);
        await ServerFavouritesAre(anna, "");
        await app.LogOutAsync();
    }

    [Fact]
    public async Task HiddenContactsOfflineAndCollapsedGroupsAreKeptAcrossARestart()
    {
        var list = (await app.LogInAsync("anna", "anna-pass")).ContactsListViewModel;
        await app.WaitFor(() => Groups(list) == All);
        await ClickAsync(list, Contact(list, 2), "Hide");
        await app.OnMainThread(() => list.ContactGroupViewModels.First(g => g.GroupId == 101).GroupTitleClickedCommand.Execute(101L));
        await app.WaitFor(() => Groups(list) == "Support: ");
        await ClickAsync(list, null, "Hide Offline");
        await app.WaitFor(() => Groups(list) == "");
        await SavedAre("2/101/True");

        await app.LogOutAsync();
        list = (await app.LogInAsync("anna", "anna-pass")).ContactsListViewModel;
        await ClickAsync(list, null, "Show Offline");
        await app.WaitFor(() => Groups(list) == "Support: ");
        await ClickAsync(list, null, "Unhide All");
        await ClickAsync(list, null, "Uncollapse All");
        await app.WaitFor(() => Groups(list) == All);
        await SavedAre("//False");
        await app.LogOutAsync();
    }

    [Fact]
    public async Task PhotosAreCachedEncryptedTheHeaderShowsTheUserAndAnUpdateRefreshesAUser()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        var list = main.ContactsListViewModel;
        await app.WaitFor(() => main.CurrentUserViewModel.Name == "Anna Berg" && Groups(list) == All);
        Assert.Equal(SeedPhoto(1), await PhotoAsync(main.CurrentUserViewModel.UserPhotoViewModel));
        Assert.Equal(SeedPhoto(2), await PhotoAsync(Contact(list, 2).UserPreviewViewModel.UserPhotoViewModel));

        using var clara = await SessionAsync("clara");
        await PostAsync(clara, "server/users/profile/update", ("status_message", "At lunch"), ("photo", Convert.ToBase64String(SeedPhoto(1))));
        await app.WaitFor(() => Contact(list, 3).UserPreviewViewModel.DisplayStatus == "At lunch");
        Assert.Equal(SeedPhoto(1), await PhotoAsync(Contact(list, 3).UserPreviewViewModel.UserPhotoViewModel));
        var user = app.Get<UserService>().GetUser(3)!;
        Assert.Equal("+15550003", user.MobileNumber);
        Assert.Equal(SeedPhoto(1), await CachedPhotoAsync(user.PhotoId));
        Assert.DoesNotContain(Convert.ToHexString(SeedPhoto(1)), Convert.ToHexString(File.ReadAllBytes(Path.Combine(DirectoryHelper.AppDataDirectory, "users.dat"))));
        await PostAsync(clara, "server/users/profile/update", ("status_message", ""), ("photo", ""));
        await app.LogOutAsync();
    }

    [Fact]
    public async Task TheContextMenuOpensLinksCopiesAndHandsCallsAndChatsOver()
    {
        var list = (await app.LogInAsync("anna", "anna-pass")).ContactsListViewModel;
        await app.WaitFor(() => Groups(list) == All);
        var (urls, calls, chats) = (app.Get<GaltevanUrlService>(), app.Get<CallsService>(), app.Get<ChatService>());
        var (called, opened) = (new List<long>(), new List<OpeningChatRequest>());
        void OnCall() => called.AddRange(calls.MainCall?.GetParticipants().Select(p => p.ParticipantId) ?? []);
        calls.MainCallChanged += OnCall;
        chats.OpeningChatRequested += opened.Add;
        foreach (var item in new[] { "Task", "Profile", "Copy", "Call", "Chat" })
            await ClickAsync(list, Contact(list, 2), item);
        await app.WaitFor(() => HostEssentials.Opened.Contains(urls.GetNewTaskLink(2)) && HostEssentials.Opened.Contains(urls.GetProfileLink(2))
            && called.Contains(2) && opened.Any(c => c.ChatInfo.ParticipantIds.SequenceEqual([2L])));
        Assert.Equal("Boris Lind Sales/Account manager", await Clipboard.Default.GetTextAsync());
        calls.MainCallChanged -= OnCall;
        chats.OpeningChatRequested -= opened.Add;
        await app.LogOutAsync();
    }

    /// <summary>The list as the user sees it: "group: names | group: names".</summary>
    private static string Groups(ContactsListViewModel list) =>
        string.Join(" | ", list.ContactGroupViewModels.Select(g => g.GroupName + ": " + string.Join(", ", g.Select(c => c.UserPreviewViewModel.Name))));

    private static ContactViewModel Contact(ContactsListViewModel list, long userId, bool favorite = false) =>
        list.ContactGroupViewModels.Where(g => g.GroupId == -1 == favorite).SelectMany(g => g).First(c => c.UserId == userId);

    /// <summary>Right-clicks the contact (or opens the main menu's "Contacts" item) and clicks the visible item.</summary>
    private Task ClickAsync(ContactsListViewModel list, ContactViewModel? contact, string item) => app.OnMainThread(() =>
    {
        contact?.OpenContextMenu(null);
        var items = contact != null ? list.ContextMenuViewModel.MenuItemViewModels
            : list.FilterPanelViewModel.CommonMenuViewModel.MenuItemViewModels.First(i => i.Text == "Contacts").SubItems;
        items.First(i => i.Text == item && i.IsVisible).ClickedCommand.Execute(null);
    });

    /// <summary>Waits for the contact-list settings that a restart reads from the settings file: hidden/collapsed/only online.</summary>
    private async Task SavedAre(string expected)
    {
        var settings = ActivatorUtilities.CreateInstance<SettingsService>(app.App.Services);
        await app.WaitFor(() =>
        {
            settings.Initialize();
            var saved = settings.ContactListSettings;
            return $"{string.Join(',', saved.HiddenContactIds)}/{string.Join(',', saved.CollapsedContactIds)}/{saved.IsOnlyOnlineShown}" == expected;
        });
    }

    private byte[] SeedPhoto(long userId) =>
        Convert.FromBase64String(app.Server.Services.GetRequiredService<ServerState>().Seed.Users.First(u => u.Id == userId).Photo!);

    private async Task<byte[]> PhotoAsync(UserPhotoViewModel photo)
    {
        await app.WaitFor(() => photo.ImageSource is StreamImageSource);
        using var stream = await ((StreamImageSource)photo.ImageSource).Stream(CancellationToken.None);
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);
        return bytes.ToArray();
    }

    /// <summary>The photo as a restarted app reads it from the encrypted users store.</summary>
    private async Task<byte[]?> CachedPhotoAsync(long photoId)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(200))
        {
            using var photos = ActivatorUtilities.CreateInstance<PhotoService>(app.App.Services);
            photos.OnLogin();
            var photo = await photos.GetCachedPhotoAsync(photoId);
            if (photo != null || DateTime.UtcNow > until)
                return photo;
        }
    }

    /// <summary>A second session of a seed user, a plain client of the server.</summary>
    private async Task<HttpClient> SessionAsync(string login)
    {
        var http = new HttpClient { BaseAddress = new Uri($"https://{app.Host}/") };
        await PostAsync(http, "server/login", ("login", login), ("password", login + "-pass"));
        return http;
    }

    private static async Task PostAsync(HttpClient http, string url, params (string Key, string Value)[] form) =>
        (await http.PostAsync(url, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Key, f.Value))))).EnsureSuccessStatusCode();

    private static async Task ServerFavouritesAre(HttpClient http, string ids)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); await http.GetStringAsync("server/users/settings") != $"{{\"favorites\":[{ids}]}}"; await Task.Delay(100))
            Assert.True(DateTime.UtcNow < until, "the server's favourites are not " + ids);
    }
}
