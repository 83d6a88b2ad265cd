using Microsoft.Maui.Controls;
using IM = GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.Chats;

public class OpenedChatListItemViewModel
{
    public OpenedChatListItemViewModel()
    {
        LastMessage = "Бла-бла-бла";
        IsNew = false;
        IsHovered = false;
        IsSelected = true;
        IsLighted = true;
        // The command passes the ChatInfo it is invoked with to the empty handler, so executing it
        // has no effect.
        CloseChatCommand = new Command<IM::Chats.ChatInfo>(CloseChatCommand_OnExecuted);
    }

    public void CloseChatCommand_OnExecuted(IM::Chats.ChatInfo chatInfo)
    {
    }

    public Command<IM::Chats.ChatInfo> CloseChatCommand { get; }

    public string LastMessage { get; set; }

    /// <summary>
    /// Never assigned, so this and UserPhotoViewModel always stay null in this class.
    /// </summary>
    public ChatOrganizationViewModel ChatOrganizationViewModel { get; }

    public bool IsSecondUserPhotoVisible { get; set; }

    public Users.UserPhotoViewModel UserPhotoViewModel { get; }

    public bool IsNew { get; set; }

    public bool IsHovered { get; set; }

    public bool IsSelected { get; set; }

    public bool IsLighted { get; set; }
}
