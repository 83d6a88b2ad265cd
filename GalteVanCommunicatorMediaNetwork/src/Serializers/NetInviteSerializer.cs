/*
 * Writes a NetInvite as request id, conference mode, reserved bytes and number string, in that
 * order, and computes the size of that layout. Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetInviteSerializer : INetMessageSerializer<NetInvite>
{
    private readonly ILogger m_logger;
    
    public NetInviteSerializer(ILogger<NetInviteSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetInvite Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        m_logger?.LogError($"{GetType().Name}.{nameof(Deserialize)} not implemented");
        return null;
    }
    
    public int GetSize(NetInvite message)
    {
        // Grows by two bytes per character of NumberString, so a three-character number gives 27 +
        // 6 = 33. A null NumberString throws here, because GetSize has no try block.
        return 27 +
               message.NumberString.Length * 2; // 2 * strlen(NumberString)
    }

    public int Serialize(NetInvite message, Span<byte> buffer)
    {
        try
        {
            var serializer = new Serializer(buffer);
            // The Index reached after the last chained Write is returned as the byte count. Any
            // exception while writing is logged instead, and 0 is returned.
            var buf = serializer
                .Write(message.RequestId)
                .Write(message.ConferenceMode)
                .Write(message.Reserved)
                .Write(message.NumberString);
            return buf.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed serialization of {nameof(NetInvite)}");
        }
        return 0;
    }
}
