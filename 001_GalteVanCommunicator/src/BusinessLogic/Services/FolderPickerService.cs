using System.Diagnostics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class FolderPickerService
{
#if WINDOWS
    public async Task<string> PickFolderAsync(string initialPath)
    {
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
    }

    public string GetDownloadsFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
#endif
}
