/*
 * Converts NetParticipantAccept messages in both directions. The layout is connection info,
 * reserved bytes, the participant connection id, an address count and then that many IP addresses.
 * Reading and writing use the same field order, and GetSize derives the length from the address
 * count.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetParticipantAcceptSerializer : INetMessageSerializer<NetParticipantAccept>
{
    private readonly ILogger m_logger;
    
    public NetParticipantAcceptSerializer(ILogger<NetParticipantAcceptSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetParticipantAccept Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        try
        {
            var header = new NetParticipantAccept();
            var deserializer = new Deserializer(buffer);
            
            header.ConnectionInfo = deserializer.GetConnectionInfo();
            deserializer.CopyToFixedSize(header.Reserved);
            header.ParticipantConnectionId = deserializer.GetLong();
            header.IpCount = deserializer.GetByte();
            // The array is sized from the count read just before it, so a count of 0 gives an
            // empty array and no address reads. The header is still discarded if IsValid is false.
            header.IpAddresses = new NetIpAddress[header.IpCount];
            for (int i = 0; i < header.IpAddresses.Length; i++)
                header.IpAddresses[i] = deserializer.GetIpAddress();

            if (deserializer.IsValid)
            {
                index = deserializer.Index;
                return header;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetParticipantAccept)}");
        }

        index = 0;
        return null;
    }
    
    public int GetSize(NetParticipantAccept message)
    {
        // Each address counts as 2 * 4 = 8 bytes, so with IpCount 2 the size is 16 + 16 + 8 + 1 +
        // 16 = 57.
        return 16 + // ConnectionInfo
               16 + // Reserved
               8 + // ParticipantConnectionId
               1 + message.IpCount * 2 * 4; 
    }

    public int Serialize(NetParticipantAccept message, Span<byte> buffer)
    {
        try
        {
            var serializer = new Serializer(buffer);
            var buf = serializer
                .Write(message.ConnectionInfo)
                .Write(message.Reserved)
                .Write(message.ParticipantConnectionId)
                .Write(message.IpCount);
            // IpCount is written as stored, but the loop writes every element of IpAddresses. The
            // two must agree, because the reader loops IpCount times. A null array throws, which
            // leads to the logged 0 result.
            foreach (var ipAddress in message.IpAddresses)
            {
                buf.Write(ipAddress);
            }
            return buf.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed serialization of {nameof(NetParticipantAccept)}");
        }
        return 0;
    }
}
