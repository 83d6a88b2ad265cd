/*
 * Writes a NetParticipantDtmf as connection info, reserved bytes and a one-byte key, and gives its
 * fixed size. Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetParticipantDtmfSerializer : INetMessageSerializer<NetParticipantDtmf>
{
    private readonly ILogger m_logger;
    
    public NetParticipantDtmfSerializer(ILogger<NetParticipantDtmfSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetParticipantDtmf Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        m_logger?.LogError($"{GetType().Name}.{nameof(Deserialize)} not implemented");
        return null;
    }
    
    public int GetSize(NetParticipantDtmf message)
    {
        // Always 16 + 16 + 1 = 33 bytes, because the key is narrowed to one byte before it is
        // written.
        return 16 + // ConnectionInfo
               16 + // Reserved
               1; // Key
    }

    public int Serialize(NetParticipantDtmf message, Span<byte> buffer)
    {
        try
        {
            var serializer = new Serializer(buffer);
            // The (byte) cast selects the byte overload of Write. In the default unchecked context
            // only the low 8 bits of Key are kept, so a key value of 0x141 would be written as
            // 0x41.
            var buf = serializer
                .Write(message.ConnectionInfo)
                .Write(message.Reserved)
                .Write((byte)message.Key);
            return buf.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed serialization of {nameof(NetParticipantDtmf)}");
        }
        return 0;
    }
}
