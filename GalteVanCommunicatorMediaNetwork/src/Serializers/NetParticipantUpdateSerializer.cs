/*
 * Reads a NetParticipantUpdate from a byte span: call and connection identifiers, a reserved
 * block, then one participant record. That record is handed to the injected
 * NetParticipantInfoSerializer on the slice that follows the header. The out index is the header
 * length plus the record's length. It is set only when the header reads are valid and the record
 * decoded; otherwise the result is null with index 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetParticipantUpdateSerializer :
        INetMessageSerializer<NetParticipantUpdate>
    {
        private readonly ILogger m_logger;
        private readonly NetParticipantInfoSerializer m_participantSerializer;
        public NetParticipantUpdateSerializer(
            ILogger<NetParticipantUpdateSerializer> logger,
            NetParticipantInfoSerializer participantSerializer
            )
        {
            m_logger = logger;
            m_participantSerializer = participantSerializer;
        }

        public NetParticipantUpdate Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetParticipantUpdate();
                var deserializer = new Deserializer(buffer);
                // CallId is read before ConnectionId because object initializer members are
                // evaluated in the order written, which fixes the wire order.
                message.ConnectionInfo = new NetConnectionInfo()
                {
                    CallId = deserializer.GetLong(),
                    ConnectionId = deserializer.GetLong()
                };
                deserializer.CopyToFixedSize(message.Reserved);
                // The slice starts at the header's end, so participantSize counts only the
                // record's own bytes.
                message.Participant = m_participantSerializer.Deserialize(buffer.Slice(deserializer.Index), out var participantSize);
                // check valid read
                if (deserializer.IsValid && message.Participant != null)
                {
                    // Example: a 30-byte header and a 20-byte record give an index of 50.
                    index = deserializer.Index + participantSize;
                    return message;
                }
                // index is still 0 from the start of the method here.
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetParticipantUpdate");
            }
            index = 0;
            return null;
        }

        public int GetSize(NetParticipantUpdate message)
        {
            m_logger?.LogError($"{nameof(NetParticipantUpdateSerializer)}.GetSize not implemented");
            return 0;
        }

        public int Serialize(NetParticipantUpdate message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetParticipantUpdateSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
