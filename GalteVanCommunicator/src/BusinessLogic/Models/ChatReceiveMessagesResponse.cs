using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    /// <summary>
    /// One batch of chat messages returned by the server, with the chat state needed to show it.
    /// </summary>
    public class ChatReceiveMessagesResponse
    {
        /// <summary>
        /// id of the chat, where the messages take place
        /// </summary>
        public long Id { get; init; }
        /// <summary>
        /// archive, private, conference - as named
        /// </summary>
        public ChatStatus Status { get; init; }
        /// <summary>
        /// id of the last message in dialog
        /// </summary>
        [JsonPropertyName("last_tid")]
        public long LastTid { get; init; }
        /// <summary>
        /// The count of displayed messages
        /// </summary>
        public long Count { get; init; }
        /// <summary>
        /// messages in chat
        /// </summary>
        public ChatMessage[] Messages { get; init; }
        /// <summary> 
        /// whether user has joined the chat
        /// </summary>
        public bool Joined { get; init; }
        /// <summary>
        /// whether the chat is allowed to transfer files
        /// </summary>
        [JsonPropertyName("transfer_files")]
        public bool TransferFiles { get; init; }
    }
}
