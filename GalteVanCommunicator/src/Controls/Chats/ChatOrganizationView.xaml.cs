using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml.Controls;
#endif
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Converters;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
#endif

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Label showing a public chat's organization; it turns blue with a hand cursor only after the
/// pointer rests on it for DELAY_MS, and only then does a tap open the organization page.
/// </summary>
public class ChatOrganizationView : Label
{
    private const int DELAY_MS = 500;

    /// <summary>
    /// Set only by MakeLink and cleared by ResetLink; taps are ignored while false, so a quick
    /// click before the delay ends does nothing.
    /// </summary>
    private bool m_isLinkHighlighted;
    /// <summary>
    /// Holds the pending hover delay; replaced on each enter and cancelled on exit so a stale delay
    /// cannot highlight the label after the pointer has left.
    /// </summary>
    private CancellationTokenSource m_cancellationTokenSource;

    public ChatOrganizationView()
    {
        try
        {
            // Hidden when Organization is null, so non-public chats show no label.
            this.SetBinding(TextProperty, nameof(ChatOrganizationViewModel.Organization));
            this.SetBinding(IsVisibleProperty, nameof(ChatOrganizationViewModel.Organization), converter: new NotNullValueConverter());

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnTapped;
            GestureRecognizers.Add(tapGestureRecognizer);

            var pointerGestureRecognizer = new PointerGestureRecognizer();
            pointerGestureRecognizer.PointerEntered += OnPointerEntered;
            pointerGestureRecognizer.PointerExited += OnPointerExited;
            GestureRecognizers.Add(pointerGestureRecognizer);

            // При переиспользовании на Desktop контрола могут не срабатывать события наведения/ухода курсора.
            // Исправление - сбрасывать цвет здесь.
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlack");
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to construct chat organization view");
        }
    }

    private void OnTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (m_isLinkHighlighted && BindingContext is ChatOrganizationViewModel viewModel)
                viewModel.OpenOrganizationCommand.Execute(null);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on tapped in chat organization view");
        }
    }

    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is ChatOrganizationViewModel viewModel &&
                viewModel.IsOrganizationClickable)
            {
                // The delay task is handed to Jobs rather than awaited, so the pointer handler
                // returns at once; if no window, handler or Jobs service is available, no link is
                // ever made.
                Application.Current.Windows.FirstOrDefault()?.Handler?.MauiContext?.Services
                    .GetService<Jobs>().Add($"{nameof(ChatOrganizationView)}.{nameof(OnPointerEntered)}", MakeLinkWithDelayAsync());
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer entered in chat organization view");
        }
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        try
        {
            if (BindingContext is ChatOrganizationViewModel viewModel &&
                viewModel.IsOrganizationClickable)
            {
                // Reset is queued to the main thread so it runs in order after any MakeLink
                // already queued by a delay that finished just before exit.
                MainThread.BeginInvokeOnMainThread(ResetLink);
                m_cancellationTokenSource?.Cancel();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer exited in chat organization view");
        }
    }

    private async Task MakeLinkWithDelayAsync()
    {
        try
        {
            // Cancels an earlier delay still running, so repeated enters leave only one pending
            // timer.
            m_cancellationTokenSource?.Cancel();
            m_cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = m_cancellationTokenSource.Token;

            await Task.Delay(DELAY_MS, cancellationToken)
                      .ConfigureAwait(false);

            // Guards the case where cancellation arrives after Task.Delay has completed but before
            // the link is made.
            if (cancellationToken.IsCancellationRequested)
                return;

            // ConfigureAwait(false) means this may resume off the UI thread, so the color and
            // cursor change is marshalled back.
            MainThread.BeginInvokeOnMainThread(MakeLink);
        }
        catch (OperationCanceledException)
        {
            // We just exit gracefully
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to make link with delay in chat organization view");
        }
    }

    private void MakeLink()
    {
        try
        {
            m_isLinkHighlighted = true;
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue");

            // Cursor changes need the WinUI TextBlock behind the label; on other platforms only
            // the color changes.
#if WINDOWS
            if (Handler?.PlatformView is TextBlock textBlock)
                textBlock.SetHandCursor();
#endif
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to make link in chat organization view");
        }
    }

    private void ResetLink()
    {
        try
        {
            m_isLinkHighlighted = false;
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlack");

#if WINDOWS
            if (Handler?.PlatformView is TextBlock textBlock)
                textBlock.SetCursor(null);
#endif
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to reset link in chat organization view");
        }
    }
}
