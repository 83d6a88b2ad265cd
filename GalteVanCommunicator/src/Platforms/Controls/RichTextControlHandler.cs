// WinUI handler: the Windows build alone compiles it (MauiProgram registers it under #if WINDOWS).
#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Platforms.Controls
{
    internal class RichTextControlHandler : ViewHandler<RichTextControl, RichTextBlock>
    {
        /// <summary>
        /// Starts from the base ViewMapper and adds no RichTextControl-specific mappings.
        /// </summary>
        public RichTextControlHandler() : base(new PropertyMapper<RichTextControl, RichTextControlHandler>(ViewMapper))
        {
        }

        protected override RichTextBlock CreatePlatformView()
        {
            // The platform view is an empty RichTextBlock, since no properties are mapped onto it.
            return new RichTextBlock();
        }
    }
}
#endif
