/*
 * Builds a four-entry menu for one chat and runs the chosen action against whichever chat was last
 * passed to SetChatInfo. Each entry's command reads the stored chat and returns quietly if none is
 * set. It then either closes the chat directly or hands an already started task (call start,
 * clipboard write, browser launch) to Jobs, under a name built from the class and handler. Errors
 * raised while starting that work are logged rather than propagated, so a failing menu action does
 * not escape the UI command.
 */
using System;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Menu;

using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Chats
{
    public class ChatMenuViewModel : MenuViewModel
    {
        readonly ChatService m_chatService;
        readonly CallsService m_callsService;
        readonly ClipboardService m_clipboardService;
        readonly Jobs m_jobs;
        readonly ILogger m_logger;
        readonly GaltevanUrlService m_galtevanUrlService;
        readonly MenuItemViewModel m_hideChatMenuItem;
        readonly MenuItemViewModel m_startCallMenuItem;
        readonly MenuItemViewModel m_copyChatLinkMenuItem;
        readonly MenuItemViewModel m_openChatInBrowser;
        /// <summary>
        /// Target of every command; it stays null until SetChatInfo runs, and each handler treats
        /// null as nothing to do.
        /// </summary>
        ChatInfo? m_chatInfo;

        public ChatMenuViewModel(CallsService callsService, ChatService chatService, ClipboardService clipboardService,
            Jobs jobs, ILogger<ChatMenuViewModel> logger, GaltevanUrlService galtevanUrlService)
            : base(null)
        {
            m_callsService    = callsService;
            m_chatService     = chatService;
            m_clipboardService = clipboardService;
            m_jobs            = jobs;
            m_logger          = logger;
            m_galtevanUrlService = galtevanUrlService;

            m_hideChatMenuItem = new MenuItemViewModel
            {
                HasBorder   = true,
                Image       = "hide.svg",
                Text        = "Hide chat",
                ItemCommand = new Command(OnCloseChatCommand)
            };

            m_startCallMenuItem = new MenuItemViewModel
            {
                Image       = "call_blue.svg",
                Text        = "Conference call",
                ItemCommand = new Command(OnStartCallCommand)
            };

            m_copyChatLinkMenuItem = new MenuItemViewModel
            {
                HasBorder   = true,
                Image       = "link.svg",
                Text        = "Copy link",
                ItemCommand = new Command(OnCopyChatLinkCommand)
            };

            m_openChatInBrowser = new MenuItemViewModel
            {
                Image       = "open_in_browser.svg",
                Text        = "Open in browser",
                ItemCommand = new Command(OnOpenChatLinkCommand)
            };

            // The entries are kept in this fixed order; HasBorder is set only on the first and
            // third.
            MenuItemViewModels = new[]
            {
                m_hideChatMenuItem,
                m_startCallMenuItem,
                m_copyChatLinkMenuItem,
                m_openChatInBrowser
            };
        }

        /// <summary>
        /// Calling this again points the same menu at another chat, and the next command uses the
        /// latest value because the handlers read the field when they run.
        /// </summary>
        public void SetChatInfo(ChatInfo chatInfo)
        {
            m_chatInfo = chatInfo;
        }

        void OnCloseChatCommand()
        {
            try
            {
                if (m_chatInfo is null)
                    return;

                // CloseChat is called synchronously, so anything it throws is caught and logged
                // below.
                m_chatService.CloseChat(m_chatInfo.Id);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error processing closing chat command in '{nameof(ChatMenuViewModel)}': {ex.Message}");
            }
        }

        void OnStartCallCommand()
        {
            try
            {
                if (m_chatInfo is null)
                    return;

                // StartCallAsync is invoked before Add, so the call work begins here; the
                // try/catch only sees exceptions thrown before the task is returned, and later
                // failures belong to the task Jobs receives.
                m_jobs.Add($"{nameof(ChatMenuViewModel)}.{nameof(OnStartCallCommand)}", m_callsService.StartCallAsync(m_chatInfo.ParticipantIds));
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error processing closing chat command in '{nameof(ChatMenuViewModel)}': {ex.Message}");
            }
        }

        void OnCopyChatLinkCommand()
        {
            try
            {
                if (m_chatInfo is null)
                    return;

                // Both link handlers derive the same link from the chat Id; only where it goes
                // differs.
                string chatLink = m_galtevanUrlService.GetChatLink(chatId: m_chatInfo.Id);
                m_jobs.Add($"{nameof(ChatMenuViewModel)}.{nameof(OnCopyChatLinkCommand)}",  m_clipboardService.SetTextAsync(chatLink));
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error processing coping chat link in '{nameof(ChatMenuViewModel)}': {ex.Message}");
            }
        }

        void OnOpenChatLinkCommand()
        {
            try
            {
                if (m_chatInfo is null)
                    return;

                string chatLink = m_galtevanUrlService.GetChatLink(chatId: m_chatInfo.Id);
                // The open runs as a job, so this handler returns before the browser has finished
                // launching.
                m_jobs.Add($"{nameof(ChatHeaderViewModel)}.{nameof(OnOpenChatLinkCommand)}", Browser.Default.OpenAsync(chatLink));
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error opening chat link in '{nameof(ChatMenuViewModel)}': {ex.Message}");
            }
        }
    }
}
