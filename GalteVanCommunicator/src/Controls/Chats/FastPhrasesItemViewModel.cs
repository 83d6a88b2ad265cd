/*
 * Holds one rendered phrase together with the command a tap runs with that text. Both values are
 * fixed when the item is built.
 */
namespace GalteVan.Communicator.Controls.Chats
{
	public class FastPhrasesItemViewModel
	{
		public FastPhrasesItemViewModel(string text, Microsoft.Maui.Controls.Command<string> clickPhraseCommand)
		{
			Text = text;
			ClickPhraseCommand = clickPhraseCommand;
		}

		public string Text { get; }
		public Microsoft.Maui.Controls.Command<string> ClickPhraseCommand { get; }
	}
}
