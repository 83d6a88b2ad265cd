/*
 * Writes a NetParticipantAdd as connection info, reserved bytes, request id and number string, and
 * computes the size of that layout. Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetParticipantAddSerializer : INetMessageSerializer<NetParticipantAdd>
{
    private readonly ILogger m_logger;
    
    public NetParticipantAddSerializer(ILogger<NetParticipantAddSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetParticipantAdd Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        m_logger?.LogError($"{GetType().Name}.{nameof(Deserialize)} not implemented");
        return null;
    }
    
    public int GetSize(NetParticipantAdd message)
    {
        // A fixed 43 bytes plus two per NumberString character, so a five-character number gives
        // 43 + 10 = 53. A null NumberString throws, because GetSize has no try block.
        return 43 +
               message.NumberString.Length * 2; // 2 * strlen(NumberString)
    }

    public int Serialize(NetParticipantAdd message, Span<byte> buffer)
    {
        try
        {
            var serializer = new Serializer(buffer);
            var buf = serializer
                .Write(message.ConnectionInfo)
                .Write(message.Reserved)
                .Write(message.RequestId)
                .Write(message.NumberString);
            // The Index after the last Write is the byte count. Any exception while writing is
            // logged and reported as 0.
            return buf.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed serialization of {nameof(NetParticipantAdd)}");
        }
        return 0;
    }
}
