#if WINDOWS
using System.Diagnostics;
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif

namespace GalteVan.Communicator.BusinessLogic.Services;

public class FolderPickerService
{
    public async Task<string> PickFolderAsync(string initialPath)
    {
#if WINDOWS
        FolderPicker folderPicker = new()
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
        };

        InitializeWithWindow.Initialize(folderPicker, Process.GetCurrentProcess().MainWindowHandle);
        folderPicker.FileTypeFilter.Add("*");

        global::Windows.Storage.StorageFolder folder = await folderPicker.PickSingleFolderAsync()
                                                                 .AsTask()
                                                                 .ConfigureAwait(false);
        return folder?.Path;
#else
        // There is no folder picker off Windows: the pick ends as a cancelled one.
        return await Task.FromResult<string>(null).ConfigureAwait(false);
#endif
    }

    public string GetDownloadsFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
