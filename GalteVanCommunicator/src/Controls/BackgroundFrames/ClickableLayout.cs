/*
 * Shows a full-span overlay in a parent grid. While it is visible, the overlay holds the content
 * of a ClickableLayoutSource, and it hands that content back when hidden. Show moves the content
 * in and stretches the overlay across the grid. A tap, a secondary-button tap or a later resize
 * calls Hide, which fires the stored callback once and then either restores the content at once or
 * fades out first. Fades happen only after EnableAnimation and run as tasks handed to the Jobs
 * object. A show counter lets an earlier fade-out skip its teardown once a newer Show has run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.BackgroundFrames;

public class ClickableLayout : ContentView
{
    private readonly GridWithClickableLayout m_parent;
    private ClickableLayoutSource m_currentSourceView;
    private Action m_layoutClicked;
    private double m_previousWidth;
    private double m_previousHeight;
    private double m_targetOpacity;
    private Jobs m_jobs;
    private bool m_isAnimated;
    private bool m_isHiding;
    private int m_showCount;
    private uint m_animationDuration;

    public ClickableLayout(GridWithClickableLayout parent)
    {
        m_parent = parent;
        IsVisible = false;

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += OnTapped;
        GestureRecognizers.Add(tapGesture);

        // Secondary-button taps, such as a right click, also dismiss the overlay.
        var rightTapGesture = new TapGestureRecognizer
        {
            Buttons = ButtonsMask.Secondary
        };
        rightTapGesture.Tapped += OnTapped;

        GestureRecognizers.Add(rightTapGesture);
        SizeChanged += OnSizeChanged;
    }

    public void Show(ClickableLayoutSource backgroundSource,
        Action backgroundClicked)
    {
        // When replacing an overlay that is still up, its callback fires and its content returns
        // to its source at once, before the new source's content is taken.
        if (m_currentSourceView != null)
        {
            Hide();
            this.CancelAnimations();
            HideInternal();
        }

        // Bumped on every Show so that a fade-out started earlier can tell the overlay was shown
        // again.
        m_showCount++;

        // Span all rows and columns, using 1 when the grid defines none.
        Grid.SetRowSpan(this, m_parent.RowDefinitions.Count > 0 ? m_parent.RowDefinitions.Count : 1);
        Grid.SetColumnSpan(this, m_parent.ColumnDefinitions.Count > 0 ? m_parent.ColumnDefinitions.Count : 1);

        m_currentSourceView = backgroundSource;
        m_layoutClicked = backgroundClicked;
        if (m_currentSourceView != null)
        {
            var content = m_currentSourceView.Content;
            // The content is detached from the source first so it is never attached to both views
            // at once.
            m_currentSourceView.Content = null;
            Content = content;
        }

        if (m_isAnimated)
        {
            // Start transparent and fade up to the target opacity given to EnableAnimation.
            Opacity = 0;
            IsVisible = true;
            m_jobs?.Add($"{nameof(ClickableLayout)}.ShowWithAnimationAsync",
                this.OpacityTo(m_targetOpacity, m_animationDuration));
        }
        else
        {
            IsVisible = true;
        }
    }

    public void EnableAnimation(double targetOpacity, uint animationDuration, Jobs jobs)
    {
        m_jobs = jobs;
        m_animationDuration = animationDuration;
        m_targetOpacity = targetOpacity;
        m_isAnimated = true;
    }

    public void Hide()
    {
        try
        {
            // The callback is cleared before it runs, so a reentrant or repeated Hide invokes it
            // at most once.
            var layoutClicked = m_layoutClicked;
            m_layoutClicked = null;
            layoutClicked?.Invoke();

            if (m_isAnimated)
            {
                this.CancelAnimations();

                m_jobs.Add($"{nameof(ClickableLayout)}.{nameof(HideWithAnimationAsync)}",
                    HideWithAnimationAsync());
            }
            else
            {
                HideInternal();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to hide clickable layout");
        }
    }

    private async Task HideWithAnimationAsync()
    {
        // Only one fade-out runs at a time; a call made while one is in progress returns at once.
        if (Interlocked.Exchange(ref m_isHiding, true)) { return; }

        var showCount = m_showCount;
        try
        {
            this.CancelAnimations();
            await this.OpacityTo(0, m_animationDuration);
            // If Show ran during the fade (count captured as 3, now 4), the newer content stays
            // up.
            if (showCount == m_showCount)
            {
                HideInternal();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to hide clickable layout with animation");
        }
        finally
        {
            m_isHiding = false;
        }
    }

    public void HideInternal()
    {
        try
        {
            if (m_currentSourceView != null)
            {
                var content = Content;
                Content = null;
                m_currentSourceView.Content = content;
                m_currentSourceView = null;
            }

            m_layoutClicked = null;
            // Zeroed so the next first size change is taken as the new baseline rather than a
            // resize.
            m_previousHeight = 0;
            m_previousWidth = 0;
            IsVisible = false;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to hide internal clickable layout");
        }
    }

    private void OnTapped(object sender, TappedEventArgs e)
    {
        Hide();
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        try
        {
            // The first size change after showing only records the size; a later change, once both
            // recorded values are positive, dismisses the overlay.
            if (m_previousHeight > 0 && m_previousWidth > 0)
            {
                Hide();
            }
            else
            {
                m_previousWidth = Width;
                m_previousHeight = Height;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on size change in ClickableLayout");
        }
    }
}
