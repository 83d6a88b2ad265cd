using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Behaviors;

/// <summary>
/// Routes typing on a page to TargetEditor (or else TargetEntry) while no text field has the focus: the
/// target takes the focus and gets the typed character after its text. The page's key input comes from
/// WinUI, so off Windows the behavior only holds its targets.
/// </summary>
public class TypingFocusBehavior : Behavior<Page>
{
	public Entry TargetEntry { get; set; }

	public Editor TargetEditor { get; set; }

	/// <inheritdoc />
	protected override void OnAttachedTo(Page page)
	{
		try
		{
			base.OnAttachedTo(page);
			m_page = page;
#if WINDOWS
			// The platform view changes with the handler, so the key hook follows it.
			page.HandlerChanged += OnHandlerChanged;
			SetEventHandlers();
#endif
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach to a page in {nameof(TypingFocusBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(Page page)
	{
		try
		{
#if WINDOWS
			page.HandlerChanged -= OnHandlerChanged;
			RemoveEventHandlers();
#endif
			m_page = null;
			base.OnDetachingFrom(page);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach from a page in {nameof(TypingFocusBehavior)}");
		}
	}

	/// <summary>
	/// Control characters (Enter, Tab, Backspace, Esc) are left to the page.
	/// </summary>
	private bool TypeIntoTarget(char character)
	{
		InputView target = (InputView)TargetEditor ?? TargetEntry;
		if (target is null || !target.IsEnabled || char.IsControl(character))
			return false;

		target.Focus();
		target.Text += character;
		target.CursorPosition = target.Text.Length;
		return true;
	}

#if WINDOWS
	private void OnHandlerChanged(object sender, System.EventArgs e)
	{
		RemoveEventHandlers();
		SetEventHandlers();
	}

	private void SetEventHandlers()
	{
		m_platformView = m_page?.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
		if (m_platformView is not null)
			m_platformView.CharacterReceived += OnCharacterReceived;
	}

	private void RemoveEventHandlers()
	{
		if (m_platformView is not null)
			m_platformView.CharacterReceived -= OnCharacterReceived;
		m_platformView = null;
	}

	private void OnCharacterReceived(Microsoft.UI.Xaml.UIElement sender, Microsoft.UI.Xaml.Input.CharacterReceivedRoutedEventArgs e)
	{
		try
		{
			// Typing into a text field stays there.
			if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(sender.XamlRoot) is Microsoft.UI.Xaml.Controls.TextBox)
				return;

			e.Handled = TypeIntoTarget(e.Character);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on character received in {nameof(TypingFocusBehavior)}");
		}
	}

	private Microsoft.UI.Xaml.UIElement m_platformView;
#endif

	private Page m_page;
}
