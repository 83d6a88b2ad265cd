/*
 * Writes a NetReject into a caller-supplied span as connection info, reserved block, maximum
 * latency and close result, in that order. Serialize returns the bytes written, or logs and
 * returns 0 if a write throws. GetSize returns a fixed 40 whatever the message holds.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetRejectSerializer :
        INetMessageSerializer<NetReject>
    {
        private readonly ILogger m_logger;

        public NetRejectSerializer(ILogger<NetRejectSerializer> logger)
        {
            m_logger = logger;
        }

        public NetReject Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            m_logger?.LogError($"{nameof(NetRejectSerializer)}.Deserialize not implemented");
            return null;
        }

        public int GetSize(NetReject message)
        {
            return 40;
        }

        public int Serialize(NetReject message, Span<byte> buffer)
        {
            try
            {
                // The call order is the wire order; reordering these writes changes the layout the
                // receiver reads.
                return new Serializer(buffer)
                    .Write(message.ConnectionInfo)
                    .Write(message.Reserved)
                    .Write(message.MaxLatency)
                    .Write(message.CloseResult)
                 .Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetReject");
            }
            return 0;
        }
    }
}
