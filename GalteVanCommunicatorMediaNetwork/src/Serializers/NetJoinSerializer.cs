/*
 * Writes a NetJoin as connection info, reserved bytes, the call id to join and the transfer-mode
 * flag, and gives its fixed size. Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetJoinSerializer : INetMessageSerializer<NetJoin>
{
    private readonly ILogger m_logger;
    
    public NetJoinSerializer(ILogger<NetJoinSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetJoin Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        m_logger?.LogError($"{GetType().Name}.{nameof(Deserialize)} not implemented");
        return null;
    }
    
    public int GetSize(NetJoin message)
    {
        // Always 16 + 16 + 8 + 1 = 41 bytes, because the sum reads no field of the message.
        return 16 + // ConnectionInfo
               16 + // Reserved
               8 + // JoinCallId
               1; // IsTransferMode
    }

    public int Serialize(NetJoin message, Span<byte> buffer)
    {
        try
        {
            var serializer = new Serializer(buffer);
            // The order of the Write calls is the wire order and must match the widths summed in
            // GetSize. On any exception the error is logged and 0 is returned.
            var buf = serializer
                .Write(message.ConnectionInfo)
                .Write(message.Reserved)
                .Write(message.JoinCallId)
                .Write(message.IsTransferMode);
            return buf.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed serialization of {nameof(NetJoin)}");
        }
        return 0;
    }
}
