/*
 * Reads a NetParticipantUpdateState as a fixed sequence of fields from the start of the span. The
 * fields are call and connection identifiers, a reserved block, the affected participant's
 * connection id, a one-byte state and an audio-off flag. The message and the bytes consumed are
 * returned only if the reader reports a valid read; otherwise the result is null with index 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetParticipantUpdateStateSerializer :
        INetMessageSerializer<NetParticipantUpdateState>
    {
        private readonly ILogger m_logger;

        public NetParticipantUpdateStateSerializer(ILogger<NetParticipantUpdateStateSerializer> logger)
        {
            m_logger = logger;
        }

        public NetParticipantUpdateState Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetParticipantUpdateState();
                var deserializer = new Deserializer(buffer);
                // CallId is taken before ConnectionId because initializer members are evaluated in
                // the order written.
                message.ConnectionInfo = new NetConnectionInfo()
                {
                    CallId = deserializer.GetLong(),
                    ConnectionId = deserializer.GetLong()
                };
                deserializer.CopyToFixedSize(message.Reserved);
                message.ParticipantConnectionId = deserializer.GetLong();
                // The byte is cast to NetConnState with no range check, so a value outside the
                // enum is kept as it is.
                message.State = (NetConnState)deserializer.GetByte();
                message.IsAudioOff = deserializer.GetBool();
                // check valid read
                if (deserializer.IsValid)
                {
                    // index counts only the bytes read, leaving any trailing bytes in the span for
                    // the caller.
                    index = deserializer.Index;
                    return message;
                }
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetParticipantUpdateState");
            }
            index = 0;
            return null;
        }

        public int GetSize(NetParticipantUpdateState message)
        {
            m_logger?.LogError($"{nameof(NetParticipantUpdateStateSerializer)}.GetSize not implemented");
            return 0;
        }

        public int Serialize(NetParticipantUpdateState message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetParticipantUpdateStateSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
