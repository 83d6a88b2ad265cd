/*
 * Builds the login-page menu: the same items as the common menu except Logout. Options, Journals,
 * About and Exit forward to the injected PageNavigator, and Help opens a web page in the system
 * browser.
 */
using GalteVan.Communicator.Pages;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.Menu;

public class LoginPageMenuViewModel : MenuViewModel
{
    private readonly PageNavigator m_pageNavigator;
    public LoginPageMenuViewModel(PageNavigator pageNavigator) :
        base(null)
    {
        MenuItemViewModels =
        [
            new MenuItemViewModel { Image = "settings.svg", Text = "Options", ItemCommand = new Command(GoToSettings) },
            new MenuItemViewModel { Image = "folder.svg", Text = "Journals", ItemCommand = new Command(GoToJournal) },
            new MenuItemViewModel { Image = "help.svg", Text = "Help", ItemCommand = new Command(OpenHelp) },
            new MenuItemViewModel { Image = "galtevan.svg", Text = "About", ItemCommand = new Command(OpenAbout) },
            new MenuItemViewModel { Image = "exit.svg", Text = "Exit", ItemCommand = new Command(ExitApp) },
        ];
        // The navigator is stored after the item list is built; this works because the commands
        // read the field only when they are invoked, not during construction.
        m_pageNavigator = pageNavigator;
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
}
