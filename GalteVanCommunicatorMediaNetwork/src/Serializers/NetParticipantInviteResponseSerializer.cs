/*
 * Writes a NetParticipantInviteResponse into a caller-supplied span as its connection info
 * followed by its reserved block. Serialize returns the serializer's position after the last write
 * as the byte count. If any write throws, it logs the exception and returns 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetParticipantInviteResponseSerializer :
        INetMessageSerializer<NetParticipantInviteResponse>
    {
        private readonly ILogger m_logger;

        public NetParticipantInviteResponseSerializer(ILogger<NetParticipantInviteResponseSerializer> logger)
        {
            m_logger = logger;
        }
        public NetParticipantInviteResponse Deserialize(Span<byte> buffer, out int index)
        {
            m_logger?.LogError($"{nameof(NetParticipantInviteResponseSerializer)}.Deserialize not implemented");
            index = 0;
            return null;
        }

        public int GetSize(NetParticipantInviteResponse message)
        {
            // The size is a constant and does not depend on the message's contents.
            return 32;
        }

        public int Serialize(NetParticipantInviteResponse message, Span<byte> buffer)
        {
            try
            {
                // The write order is the wire order, and Index after the reserved block is the
                // total number of bytes written.
                return new Serializer(buffer)
                    .Write(message.ConnectionInfo)
                    .Write(message.Reserved)
                 .Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetParticipantInviteResponse");
            }
            return 0;
        }
    }
}
