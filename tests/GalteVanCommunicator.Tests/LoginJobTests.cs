using System.Net;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.Pages;
using GalteVan.Server;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;

namespace GalteVan.Communicator.Tests;

[Collection("App")]
public class LoginJobTests(AppFixture app)
{
    [Fact]
    public async Task LogsInAndFillsTheContactsListFromTheServer()
    {
        var main = await app.LogInAsync("anna", "anna-pass");
        await app.WaitFor(() => main.ContactsListViewModel.ContactGroupViewModels.SelectMany(g => g).Select(c => c.UserId).ToHashSet().IsSupersetOf([2, 3, 4]));
        Assert.Contains(main.ContactsListViewModel.ContactGroupViewModels, g => g.GroupName == "Support");
        await app.LogOutAsync();
    }

    [Fact]
    public async Task AWrongPasswordShowsTheServersError()
    {
        var vm = await Type("anna", "wrong");
        await app.WaitFor(() => vm.ErrorMessage == "Wrong login or password");
        Assert.IsType<LoginPage>(app.MainWindowPage);
    }

    [Fact]
    public async Task AnEmptyFieldIsRefusedBeforeAnyRequest()
    {
        var vm = await Type("", "anna-pass");
        await app.WaitFor(() => vm.ConnectCommand.CanExecute(null));
        // A request would have replaced the message with the server's answer.
        Assert.Equal("Username is required", vm.ErrorMessage);
    }

    [Fact]
    public async Task TheUserWithASecretIsAskedForTheCodeAndOnlyTheRightOneLogsIn()
    {
        var vm = await Type("david", "david-pass");
        await app.WaitFor(() => vm.IsOtpRequired && vm.ErrorMessage == null && app.MainWindowPage!.FindByName<View>("otpEntry").IsVisible);
        var code = new Totp(Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP")).ComputeTotp();
        await app.OnMainThread(() => { vm.Otp = ((int.Parse(code) + 500000) % 1000000).ToString("D6"); vm.ConnectCommand.Execute(null); });
        await app.WaitFor(() => vm.ErrorMessage == "Wrong one-time code" && vm.IsOtpRequired);
        await app.OnMainThread(() => { vm.Otp = code; vm.ConnectCommand.Execute(null); });
        await app.MainPageStarted();
        await app.LogOutAsync();
    }

    [Fact]
    public async Task ARestartWithTheSavedSessionSkipsLogin()
    {
        await app.LogInAsync("anna", "anna-pass");
        // What a restart runs before App.InitAsync picks the page: settings read from user.dat, then the stored-session attempt.
        var services = app.App.Services;
        var settings = ActivatorUtilities.CreateInstance<SettingsService>(services);
        await app.WaitFor(() => { settings.Initialize(); return settings.AuthenticationSettings.AuthCookie is { Length: > 0 }; });
        var http = ActivatorUtilities.CreateInstance<GalteVanHttpClient>(services);
        var telephony = ActivatorUtilities.CreateInstance<TelephonyProtocolManager>(services);
        var authentication = ActivatorUtilities.CreateInstance<AuthenticationService>(services, settings, http, telephony);
        authentication.Initialize(null!);
        Assert.True(await authentication.IsAuthenticatedAsync());
        telephony.Disconnect();
        Assert.True((await http.GetUsersAsync(CancellationToken.None)).IsSuccess);
        await app.LogOutAsync();
    }

    [Fact]
    public async Task LogOutReturnsToLoginAndTheServerForgetsTheCookie()
    {
        await app.LogInAsync("anna", "anna-pass");
        await app.WaitFor(() => app.Get<SettingsService>().AuthenticationSettings.AuthCookie is { Length: > 0 });
        var cookie = app.Get<SettingsService>().AuthenticationSettings.AuthCookie;
        await app.LogOutAsync();

        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Cookie", "LLT=" + cookie);
        var until = DateTime.UtcNow.AddSeconds(10);
        while ((await client.GetAsync($"https://{app.Host}/server/users/list")).StatusCode != HttpStatusCode.Unauthorized)
        {
            Assert.True(DateTime.UtcNow < until, "the server still takes the logged-out cookie");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task WhenTheServerDropsTheSessionTheHistoryPollBringsLoginBack()
    {
        await app.LogInAsync("anna", "anna-pass");
        app.Server.Services.GetRequiredService<ServerState>().Expire(1);
        await app.WaitFor(() => app.MainWindowPage is LoginPage);
        // Logging in again starts a new history poll.
        await app.LogInAsync("anna", "anna-pass");
        await app.LogOutAsync();
    }

    [Fact]
    public async Task WithoutRememberMeNoSessionIsSavedForARestart()
    {
        var vm = await app.LoginPageViewModel();
        await app.OnMainThread(() => { if (vm.RememberMe) vm.SwitchRememberMeCommand.Execute(null); });
        await Type("anna", "anna-pass");
        var settings = ActivatorUtilities.CreateInstance<SettingsService>(app.App.Services);
        await app.WaitFor(() => { settings.Initialize(); return settings.AuthenticationSettings.UserId == 1; });
        Assert.Equal(("", ""), (settings.AuthenticationSettings.AuthCookie, settings.AuthenticationSettings.Password));
        await app.MainPageStarted();
        await app.LogOutAsync();
    }

    /// <summary>Types host, login and password on LoginPage and clicks Connect.</summary>
    private async Task<LoginPageViewModel> Type(string login, string password)
    {
        var vm = await app.LoginPageViewModel();
        await app.OnMainThread(() => { (vm.GaltevanHost, vm.Login, vm.Password) = (app.Host, login, password); vm.ConnectCommand.Execute(null); });
        return vm;
    }
}
