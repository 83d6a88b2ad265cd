/*
 * Writes a NetSessionPing, whose only payload is its reserved block, into a caller-supplied span.
 * Serialize returns the bytes written, or 0 after logging a thrown exception. GetSize reports a
 * fixed 16.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetSessionPingSerializer :
        INetMessageSerializer<NetSessionPing>
    {
        private readonly ILogger m_logger;

        public NetSessionPingSerializer(ILogger<NetSessionPingSerializer> logger)
        {
            m_logger = logger;
        }

        public NetSessionPing Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            m_logger?.LogError($"{nameof(NetSessionPingSerializer)}.Deserialize not implemented");
            return null;
        }

        public int GetSize(NetSessionPing message)
        {
            return 16;
        }

        public int Serialize(NetSessionPing message, Span<byte> buffer)
        {
            try
            {
                // No field other than Reserved goes on the wire.
                return new Serializer(buffer)
                    .Write(message.Reserved)
                 .Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetSessionPing");
            }
            return 0;
        }
    }
}
