/*
 * Turns a received byte buffer into a NetHistoryUpdate by reading a timestamp, a call id and a
 * reserved block, in that order. It reports the number of bytes consumed through index. GetSize
 * and Serialize only log an error and return 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetHistoryUpdateSerializer : INetMessageSerializer<NetHistoryUpdate>
{
    /// <summary>
    /// May be null; every log call goes through ?., so a missing logger only silences messages.
    /// </summary>
    private readonly ILogger m_logger;
    
    public NetHistoryUpdateSerializer(ILogger<NetHistoryUpdateSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetHistoryUpdate Deserialize(Span<byte> buffer, out int index)
    {
        // index stays 0 on every failure path: invalid data, a thrown exception, or the
        // fall-through at the end.
        index = 0;
        try
        {
            var header = new NetHistoryUpdate();
            var deserializer = new Deserializer(buffer);
            
            header.DateTime = deserializer.GetDateTime();
            header.CallId = deserializer.GetLong();
            deserializer.CopyToFixedSize(header.Reserved);
            
            // All three fields are read unconditionally. The result is accepted only if the
            // Deserializer still reports IsValid afterwards, and index then gives the message's
            // byte length.
            if (deserializer.IsValid)
            {
                index = deserializer.Index;
                return header; 
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetHistoryUpdate)}");
        }

        index = 0;
        return null;
    }
    
    public int GetSize(NetHistoryUpdate message)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(GetSize)} not implemented");
        return 0;
    }
    
    public int Serialize(NetHistoryUpdate message, Span<byte> buffer)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(Serialize)} not implemented");
        return 0;
    }
}
