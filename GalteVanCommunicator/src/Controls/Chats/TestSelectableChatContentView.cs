/*
 * An empty ContentView subclass with no members or behaviour of its own.
 */
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Chats;

public class TestSelectableChatContentView : ContentView
{
}
