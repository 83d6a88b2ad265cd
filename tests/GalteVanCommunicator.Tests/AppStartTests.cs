using System.Reflection;
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.VirtualWindows;

namespace GalteVan.Communicator.Tests;

[Collection("App")]
public class AppStartTests(AppFixture app)
{
    [Fact]
    public async Task StartsOnLoginPageAndOpensEveryPageAJobUses()
    {
        await app.ResetAsync();
        var (exceptions, bindingErrors) = (app.App.Dispatcher.UnhandledExceptions.Count, app.BindingErrors.Count);

        var navigator = app.Get<PageNavigator>();
        await app.OnMainThread(navigator.OpenMainPage);
        await app.WaitFor(() => app.MainWindowPage is MainPage);
        await app.WaitFor(() => DesktopPage("m_chatWindowPage") is ChatWindowPage
            && DesktopPage("m_incomingCallPage") is IncomingCallPage && DesktopPage("m_notificationsPage") is NotificationsPage);
        await app.OnMainThread(navigator.OpenSettings);
        await app.OnMainThread(navigator.OpenAbout);
        await app.WaitFor(() => app.App.Pages.OfType<SettingsWindowPage>().Any() && app.App.Pages.OfType<AboutWindowPage>().Any());

        Assert.Empty(app.App.Dispatcher.UnhandledExceptions.Skip(exceptions));
        Assert.Empty(app.BindingErrors.Skip(bindingErrors));

        // Logs out through the menu, which also closes the windows and ends the pages' scope, for the next test.
        await app.ResetAsync();
    }

    private object? DesktopPage(string field) =>
        typeof(PageNavigator).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Get<PageNavigator>());
}
