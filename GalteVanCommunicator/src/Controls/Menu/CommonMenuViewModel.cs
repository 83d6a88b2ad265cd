/*
 * Builds the main app menu: a fixed list of six items, each pairing an icon file and label with a
 * command. Every handler except Help forwards to the injected PageNavigator. Help opens a web page
 * in the system browser. The base class is given null, and the items are assigned afterward, so
 * the list exists once construction ends.
 */
using GalteVan.Communicator.Pages;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.Menu;

public class CommonMenuViewModel : MenuViewModel
{
    private readonly PageNavigator m_pageNavigator;
    public CommonMenuViewModel(PageNavigator pageNavigator) :
        base(null)
    {
        m_pageNavigator = pageNavigator;
        // Each Command passes its parameter to a handler that discards it, so every item behaves
        // the same whatever the view binds as its parameter.
        MenuItemViewModels =
        [
            new MenuItemViewModel { Image = "settings.svg", Text = "Options", ItemCommand = new Command(GoToSettings) },
            new MenuItemViewModel { Image = "folder.svg", Text = "Journals", ItemCommand = new Command(GoToJournal) },
            new MenuItemViewModel { Image = "help.svg", Text = "Help", ItemCommand = new Command(OpenHelp) },
            new MenuItemViewModel { Image = "galtevan.svg", Text = "About", ItemCommand = new Command(OpenAbout) },
            new MenuItemViewModel { Image = "logout.svg", Text = "Logout", ItemCommand = new Command(Logout) },
            new MenuItemViewModel { Image = "exit.svg", Text = "Exit", ItemCommand = new Command(ExitApp) }
        ];
    }

    private void GoToSettings(object _)
    {
        m_pageNavigator.OpenSettings();
    }

    private void GoToJournal(object _)
    {
        m_pageNavigator.OpenJournal();
    }

    private void ExitApp(object _)
    {
        m_pageNavigator.Exit();
    }

    private void OpenHelp(object _)
    {
        Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync("https://help.example/en/communicator/index");
    }

    private void OpenAbout(object _)
    {
        m_pageNavigator.OpenAbout();
    }

    private void Logout(object _)
    {
        m_pageNavigator.Logout();
    }
}
