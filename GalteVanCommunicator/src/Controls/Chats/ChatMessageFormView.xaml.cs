using Microsoft.Maui.Controls;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatMessageFormView : Grid
{
	#region Constructors

	public ChatMessageFormView()
	{
		InitializeComponent();

		AddKeyboardAcceleratorBehaviors();
	}

	#endregion

	#region Properties

	internal GaltevanEditor MessageEditor => messageEditor;

	#endregion

	#region Public Methods

	public void PasteText(string text)
	{
		// Does nothing until the editor has a WinUI TextBox, so before the handler is attached or
		// on other platforms the paste is dropped.
#if WINDOWS
		if (messageEditor?.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.TextBox textBox)
			return;

		// The caret index is read before Text is replaced, because assigning Text resets the
		// caret; with it the caret lands just after the pasted text, e.g. caret 4 plus 5
		// characters gives 9.
		int selectionStart = textBox.SelectionStart;
		textBox.Text = textBox.Text.Insert(selectionStart, text);
		textBox.SelectionStart = selectionStart + text.Length;
#endif
	}

	#endregion

	#region Private Methods

	private void PhraseButtonClicked(object sender, EventArgs e)
	{
		// Exceptions are logged, not rethrown, so a failing command cannot escape the click
		// handler.
		try
		{
			if (BindingContext is ChatMessageFormViewModel viewModel)
			{
				// The x position is the form's right edge measured in the grandparent's
				// coordinates when there is one, or the form's own width otherwise.
				double messagesViewRightBorder = Parent?.Parent is View probablyMessagesView
					? probablyMessagesView.Bounds.X + Bounds.X + Bounds.Width
					: Bounds.Width;
				// The point is offset 32 left of that edge and 7 below the form's top, e.g. edge
				// 800 and top 500 give (768, 507).
				double x = messagesViewRightBorder - 32;
				double y = Bounds.Y + 7;

				viewModel.FastPhrasesClickedCommand.Execute(new Point(x, y));
			}
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed on phrase button click in chat message form view");
		}
	}

	private void OnAttachmentButtonClicked(object sender, EventArgs e)
	{
		try
		{
			if (BindingContext is ChatMessageFormViewModel viewModel
				&& sender is View element)
			{
				viewModel.OpenFilePickerCommand.Execute(null);
			}
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed on attachment button click in chat message form view");
		}
	}

	private void AddKeyboardAcceleratorBehaviors()
	{
		// Ctrl + Enter
		KeyboardAcceleratorBehavior sendMessageKeyboardHandlerBehavior = new KeyboardAcceleratorBehavior
		{
			KeyboardAccelerator = new KeyboardAccelerator
			{
				Key = "Enter",
				Modifiers = Microsoft.Maui.KeyboardAcceleratorModifiers.Ctrl
			}
		};
		// Each behavior takes the form's BindingContext so its command binding resolves against
		// the same view model as the form.
		sendMessageKeyboardHandlerBehavior.SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: this));
		sendMessageKeyboardHandlerBehavior.SetBinding(
			KeyboardAcceleratorBehavior.CommandProperty,
			new Binding(nameof(ChatMessageFormViewModel.SendMessageCommand)));
		// The accelerators are added to the editor, so they fire only while the message box has
		// focus.
		messageEditor.Behaviors.Add(sendMessageKeyboardHandlerBehavior);

		// Ctrl + Tab
		KeyboardAcceleratorBehavior ctrlTabKeyboardHandlerBehavior = new KeyboardAcceleratorBehavior
		{
			KeyboardAccelerator = new KeyboardAccelerator
			{
				Key = "Tab",
				Modifiers = Microsoft.Maui.KeyboardAcceleratorModifiers.Ctrl
			}
		};
		ctrlTabKeyboardHandlerBehavior.SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: this));
		ctrlTabKeyboardHandlerBehavior.SetBinding(
			KeyboardAcceleratorBehavior.CommandProperty,
			new Binding(nameof(ChatMessageFormViewModel.OnCtrlTabCommand)));
		messageEditor.Behaviors.Add(ctrlTabKeyboardHandlerBehavior);

		// Ctrl + Shift + Tab
		KeyboardAcceleratorBehavior ctrlShiftTabKeyboardHandlerBehavior = new KeyboardAcceleratorBehavior
		{
			KeyboardAccelerator = new KeyboardAccelerator
			{
				Key = "Tab",
				Modifiers = Microsoft.Maui.KeyboardAcceleratorModifiers.Ctrl | Microsoft.Maui.KeyboardAcceleratorModifiers.Shift
			}
		};
		ctrlShiftTabKeyboardHandlerBehavior.SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: this));
		ctrlShiftTabKeyboardHandlerBehavior.SetBinding(
			KeyboardAcceleratorBehavior.CommandProperty,
			new Binding(nameof(ChatMessageFormViewModel.OnCtrlShiftTabCommand)));
		messageEditor.Behaviors.Add(ctrlShiftTabKeyboardHandlerBehavior);
	}

	#endregion
}
