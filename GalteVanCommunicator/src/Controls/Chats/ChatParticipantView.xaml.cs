/*
 * Code-behind for a Border-based view whose content is declared in its companion XAML markup.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatParticipantView : Border
{
    public ChatParticipantView()
    {
		// Loads the XAML content; named elements are null until this call finishes.
		InitializeComponent();
	}
}
