/*
 * Converts a NetSessionAuthorize to and from bytes as a fixed sequence: protocol version, user id,
 * test block, client version, operating-system byte and reserved block. Deserialize reads these
 * fields in exactly the order Serialize writes them, so both methods must change together. GetSize
 * is a constant 42, and failures give null or 0 with exceptions logged.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetSessionAuthorizeSerializer : 
        INetMessageSerializer<NetSessionAuthorize>
    {
        private readonly ILogger m_logger;

        public NetSessionAuthorizeSerializer(ILogger<NetSessionAuthorizeSerializer> logger)
        {
            m_logger = logger;
        }

        public NetSessionAuthorize Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetSessionAuthorize();
                var deserializer = new Deserializer(buffer);
                message.ProtocolVersion = deserializer.GetUshort();
                message.UserId = deserializer.GetLong();
                // Test and Reserved are copied into arrays the message already owns rather than
                // replaced.
                deserializer.CopyToFixedSize(message.Test);
                message.CommunicatorVersion = deserializer.GetUshort();
                message.OperationSystem = deserializer.GetByte();
                deserializer.CopyToFixedSize(message.Reserved);

                // check valid read
                if (deserializer.IsValid)
                {
                    // On success index is the number of bytes consumed; on failure it stays 0.
                    index = deserializer.Index;
                    return message;
                }
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetSessionAuthorize");
            }
            return null;
        }

        public int GetSize(NetSessionAuthorize message)
        {
            // The size does not depend on the message's contents.
            return 42;
        }

        public int Serialize(NetSessionAuthorize message, Span<byte> buffer)
        {
            try
            {
                // Returns the serializer's position after the reserved block, which is the number
                // of bytes written.
                return new Serializer(buffer)
                    .Write(message.ProtocolVersion)
                    .Write(message.UserId)
                    .Write(message.Test)
                    .Write(message.CommunicatorVersion)
                    .Write(message.OperationSystem)
                    .Write(message.Reserved)
                 .Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetSessionAuthorize");
            }
            return 0;
        }
    }
}
