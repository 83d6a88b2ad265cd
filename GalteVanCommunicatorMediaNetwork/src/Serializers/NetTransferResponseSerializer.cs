/*
 * Reads a NetTransferResponse from the start of a byte span. The fields are connection info, a
 * reserved block, the request id, a one-byte result code and a 32-bit close result. The reader's
 * validity is checked once after all the fields, and the message is returned only if it passes;
 * exceptions are logged and also give null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetTransferResponseSerializer :
        INetMessageSerializer<NetTransferResponse>
    {
        private readonly ILogger m_logger;

        public NetTransferResponseSerializer(ILogger<NetTransferResponseSerializer> logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// On success, index is the number of bytes read; a cut-short message gives null.
        /// </summary>
        public NetTransferResponse Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetTransferResponse();
                var deserializer = new Deserializer(buffer);
                message.ConnectionInfo = deserializer.GetConnectionInfo();
                deserializer.CopyToFixedSize(message.Reserved);
                message.RequestId = deserializer.GetLong();
                // Code is a single byte cast to NetResult, while CloseResult is read as an int;
                // because the widths differ, these reads must stay in this order.
                message.Code = (NetResult)deserializer.GetByte();
                message.CloseResult = (EnTelephonyCloseResult)deserializer.GetInt();
                if (!deserializer.IsValid)
                {
                    // A failed read leaves index at 0, as set on entry to the method.
                    return null;
                }

                index = deserializer.Index;
                return message;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetTransferResponse");
            }
            index = 0;
            return null;
        }

        public int GetSize(NetTransferResponse message)
        {
            m_logger?.LogError($"{nameof(NetTransferResponseSerializer)}.GetSize not implemented");
            return 0;
        }

        public int Serialize(NetTransferResponse message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetTransferResponseSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
