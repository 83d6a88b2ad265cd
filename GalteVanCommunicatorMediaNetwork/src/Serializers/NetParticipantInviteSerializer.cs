/*
 * Reads a NetParticipantInvite from a byte span. A fixed header comes first: connection info,
 * reserved bytes, a call key, an invite group and a one-byte participant count. That many
 * participant records follow, decoded one after another by the injected
 * NetParticipantInfoSerializer. Each record is read from a slice that starts where the previous
 * one ended, and the running offset becomes the out index. Any failure yields null with index 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetParticipantInviteSerializer :
        INetMessageSerializer<NetParticipantInvite>
    {
        private readonly ILogger m_logger;
        private readonly NetParticipantInfoSerializer m_participantSerializer;

        public NetParticipantInviteSerializer(
            ILogger<NetParticipantInviteSerializer> logger,
            NetParticipantInfoSerializer participantSerializer
            )
        {
            m_logger = logger;
            m_participantSerializer = participantSerializer;
        }

        public NetParticipantInvite Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetParticipantInvite();
                var deserializer = new Deserializer(buffer);

                message.ConnectionInfo = deserializer.GetConnectionInfo();
                // Reserved and CallCryptoKey are filled in place rather than reassigned, so their
                // arrays must already exist when the message is constructed.
                deserializer.CopyToFixedSize(message.Reserved);
                deserializer.CopyToFixedSize(message.CallCryptoKey);
                message.InviteGroup = deserializer.GetInt();
                message.ParticipantsCount = deserializer.GetByte();

                // The count is a single byte, so at most 255 records are read.
                message.Participants = new NetParticipantInfo[message.ParticipantsCount];
                // Participant records start right after the header; the header deserializer is not
                // advanced past this point.
                index = deserializer.Index;
                for (int i = 0; i < message.Participants.Length; i++)
                {
                    message.Participants[i] = m_participantSerializer.Deserialize(buffer.Slice(index), out var participantInviteSize);
                    if (message.Participants[i] == null)
                    {
                        // One unreadable record discards the whole message, not just that
                        // participant.
                        index = 0;
                        return null;
                    }
                    // Example: a header ending at 40 with records of 20 and 25 bytes gives slices
                    // at 40 and 60 and a final index of 85.
                    index += participantInviteSize;
                }
                // check valid read
                if (deserializer.IsValid)
                {
                    // IsValid covers only the header reads, since each record's success was
                    // already checked by its null test.
                    return message;
                }
                index = 0;
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetParticipantInvite");
            }
            index = 0;
            return null;
        }

        public int GetSize(NetParticipantInvite message)
        {
            m_logger?.LogError($"{nameof(NetParticipantInviteSerializer)}.GetSize not implemented");
            return 0;
        }

        public int Serialize(NetParticipantInvite message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetParticipantInviteSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
