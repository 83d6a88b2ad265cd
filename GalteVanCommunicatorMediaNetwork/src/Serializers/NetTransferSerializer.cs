/*
 * Writes a NetTransfer into a caller-supplied span as connection info, reserved block, request id
 * and number string, in that order. GetSize adds two bytes per character of the number string to a
 * fixed part. Serialize returns the bytes written, or 0 after logging an exception.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetTransferSerializer :
        INetMessageSerializer<NetTransfer>
    {
        private readonly ILogger m_logger;

        public NetTransferSerializer(ILogger<NetTransferSerializer> logger)
        {
            m_logger = logger;
        }

        public NetTransfer Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            m_logger?.LogError($"{nameof(NetTransferSerializer)}.Deserialize not implemented");
            return null;
        }

        public int GetSize(NetTransfer message)
        {
            // Example: a 10-character number gives 43 + 10 * 2 = 63 bytes.
            return 43 + message.NumberString.Length * 2;
        }

        public int Serialize(NetTransfer message, Span<byte> buffer)
        {
            try
            {
                // The number string is written last, so it is the only part whose length varies
                // with the message.
                return new Serializer(buffer)
                    .Write(message.ConnectionInfo)
                    .Write(message.Reserved)
                    .Write(message.RequestId)
                    .Write(message.NumberString)
                 .Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetTransfer");
            }
            return 0;
        }
    }
}
