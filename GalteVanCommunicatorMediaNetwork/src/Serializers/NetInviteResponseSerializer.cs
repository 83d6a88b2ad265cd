/*
 * Reads a NetInviteResponse in two stages: a fixed header, then a variable number of participant
 * records. The header holds connection info, reserved bytes, the request id, a result code, a
 * close result, a call key and a participant count. After the header is read and found valid, each
 * participant record goes to the injected NetParticipantInfoSerializer on a slice that starts at
 * the running index. The size each record reports moves the index forward. An invalid header, any
 * failed participant or an exception yields null with index 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetInviteResponseSerializer : INetMessageSerializer<NetInviteResponse>
{
    private readonly ILogger m_logger;
    /// <summary>
    /// The factory passes in a separate instance of its own; it is used only to read the embedded
    /// participant records.
    /// </summary>
    private readonly NetParticipantInfoSerializer m_participantSerializer;
    
    public NetInviteResponseSerializer(ILogger<NetInviteResponseSerializer> logger, NetParticipantInfoSerializer participantSerializer)
    {
        m_logger = logger;
        m_participantSerializer = participantSerializer;
    }
    
    public NetInviteResponse Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        try
        {
            var header = new NetInviteResponse();
            var deserializer = new Deserializer(buffer);
            
            header.ConnectionInfo = deserializer.GetConnectionInfo();
            deserializer.CopyToFixedSize(header.Reserved);
            header.RequestId = deserializer.GetLong();
            // Both enums are set by plain casts, so an unknown wire value is kept as an unnamed
            // enum value rather than rejected.
            header.Code = (NetResult)deserializer.GetByte();
            header.CloseResult = (EnTelephonyCloseResult)deserializer.GetInt();
            deserializer.CopyToFixedSize(header.CallKey);
            header.ParticipantCount = deserializer.GetByte();
            
            if (deserializer.IsValid)
            {
                index = deserializer.Index;
                
                // With a count of 0 the array is empty and index stays at the header length.
                header.Participants = new NetParticipantInfo[header.ParticipantCount];
                for (int i = 0; i < header.ParticipantCount; i++)
                {
                    int size;
                    // Each slice starts where the previous record ended. For example, after an
                    // H-byte header, records of 50 and 60 bytes are read at H and at H+50, and
                    // index ends at H+110.
                    var participant = m_participantSerializer.Deserialize(buffer.Slice(index), out size);
                    if (participant == null)
                    {
                        // One unreadable participant discards the whole message, including any
                        // records already read.
                        index = 0;
                        return null;
                    }

                    index += size;
                    header.Participants[i] = participant;
                }
                
                return header;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetInviteResponse)}");
        }

        index = 0;
        return null;
    }
    
    public int GetSize(NetInviteResponse message)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(GetSize)} not implemented");
        return 0;
    }
    
    public int Serialize(NetInviteResponse message, Span<byte> buffer)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(Serialize)} not implemented");
        return 0;
    }
}
