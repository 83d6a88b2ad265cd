using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Primitives;

internal class GaltevanEditorHandler : EditorHandler
{
    public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
#if WINDOWS
        try
        {
            if (PlatformView is not null)
            {
                // Only auto-growing editors without an explicit width are pinned, and only to a
                // finite, non-negative constraint.
                if (VirtualView is Editor editor
                    && editor.AutoSize == EditorAutoSizeOption.TextChanges
                    && editor.WidthRequest < 0 && double.IsFinite(widthConstraint) && widthConstraint >= 0)
                {
                    // Workaround for wrong calculation of the desired size between WinUI and Maui:
                    // Measure() in WinUI ignores constraint if WidthRequest and Width are not specified.
                    PlatformView.Width = widthConstraint;
                }
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to get desired size in Galtevan editor handler");
        }
#endif

        // Runs even if the workaround failed, so measuring never depends on it.
        return base.GetDesiredSize(widthConstraint, heightConstraint);
    }

    public GaltevanEditorHandler() : base(Mapper)
    {
    }

#if WINDOWS
    protected override void ConnectHandler(TextBox platformView)
    {
        base.ConnectHandler(platformView);

        try
        {
            platformView.SelectionChanged += OnSelectionChanged;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to connect a handler for GaltevanEditor");
        }
    }

    protected override void DisconnectHandler(TextBox platformView)
    {
        try
        {
            platformView.SelectionChanged -= OnSelectionChanged;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to disconnect a handler from GaltevanEditor");
        }

        // Unsubscribes before the base disconnect so no selection event reaches a handler that is
        // being torn down.
        base.DisconnectHandler(platformView);
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PlatformView != null && string.IsNullOrEmpty(PlatformView.SelectedText))
            {
                // Reassigning the same color when the selection becomes empty forces WinUI to
                // refresh the selection highlight.
                PlatformView.SelectionHighlightColor = PlatformView.SelectionHighlightColor;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on GaltevanEditor selection change");
        }
    }
#endif
}
