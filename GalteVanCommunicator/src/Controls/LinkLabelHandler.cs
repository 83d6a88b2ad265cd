using GalteVan.Communicator.BusinessLogic.Logging;
using LabelHandler = Microsoft.Maui.Handlers.LabelHandler;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
using Microsoft.UI.Xaml.Controls;
#endif

namespace GalteVan.Communicator.Controls;

public class LinkLabelHandler : LabelHandler
{
#if WINDOWS
    protected override TextBlock CreatePlatformView()
    {
        TextBlock textBlock = base.CreatePlatformView();

        try
        {
            // Catching here keeps a cursor failure from breaking view creation, since the plain
            // TextBlock is still returned and works as a label without the hand cursor.
            textBlock.SetHandCursor();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to create LinkLabelHandler");
        }

        return textBlock;
    }
#endif
}
