/*
 * Reads a NetParticipantAddResponse: connection info, reserved bytes, the request id it answers, a
 * one-byte result code and an int close result. On success, index is the number of bytes consumed.
 * On invalid data or an exception, index is 0 and null is returned. GetSize and Serialize only log
 * an error and return 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetParticipantAddResponseSerializer : INetMessageSerializer<NetParticipantAddResponse>
{
    private readonly ILogger m_logger;
    
    public NetParticipantAddResponseSerializer(ILogger<NetParticipantAddResponseSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetParticipantAddResponse Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        try
        {
            var header = new NetParticipantAddResponse();
            var deserializer = new Deserializer(buffer);
            
            header.ConnectionInfo = deserializer.GetConnectionInfo();
            deserializer.CopyToFixedSize(header.Reserved);
            header.RequestId = deserializer.GetLong();
            // Enum values come from unchecked casts, so codes outside the enum's named members
            // pass through unchanged.
            header.Code = (NetResult)deserializer.GetByte();
            header.CloseResult = (EnTelephonyCloseResult)deserializer.GetInt();
            // As in the other readers, IsValid is consulted and index reports the consumed length
            // on success.
            if (!deserializer.IsValid)
            {
                // index was already set to 0 at the top, so this early return still reports no
                // bytes consumed.
                return null;
            }

            index = deserializer.Index;
            return header;
        }
        catch (Exception ex)
        {
            // A null logger silences this message, but the method still returns null.
            m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetParticipantAddResponse)}");
        }

        index = 0;
        return null;
    }
    
    public int GetSize(NetParticipantAddResponse message)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(GetSize)} not implemented");
        return 0;
    }
    
    public int Serialize(NetParticipantAddResponse message, Span<byte> buffer)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(Serialize)} not implemented");
        return 0;
    }
}
