/*
 * Reads a NetSessionAuthorizeServerResponse from the start of a byte span. The fields are a result
 * code byte, an encrypted test block, two unsigned 32-bit ping timeouts and a reserved block. All
 * of them are read in that fixed order by a single Deserializer, whose validity is checked once
 * after the last read.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetSessionAuthorizeServerResponseSerializer :
        INetMessageSerializer<NetSessionAuthorizeServerResponse>
    {
        private readonly ILogger m_logger;

        public NetSessionAuthorizeServerResponseSerializer(ILogger<NetSessionAuthorizeServerResponseSerializer> logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// Null is returned when the read fails validation or an exception is thrown, and index is
        /// set only when the read passes validation.
        /// </summary>
        public NetSessionAuthorizeServerResponse Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetSessionAuthorizeServerResponse();
                var deserializer = new Deserializer(buffer);
                // The result byte is cast to NetResult without checking that it names a defined
                // member.
                message.ResultCode = (NetResult)deserializer.GetByte();
                // TestCrypted is filled in place, so its array must already exist when the message
                // is constructed.
                deserializer.CopyToFixedSize(message.TestCrypted);
                // PingTimeout precedes PingReceiveTimeout. Both have the same width, so swapping
                // these reads would silently exchange the two values.
                message.PingTimeout = deserializer.GetUint();
                message.PingReceiveTimeout = deserializer.GetUint();
                deserializer.CopyToFixedSize(message.Reserved);
                
                // check valid read
                if (deserializer.IsValid)
                {
                    // index is the count of bytes consumed, which lets a caller find where any
                    // following data begins.
                    index = deserializer.Index;
                    return message;
                }
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetSessionAuthorizeServerResponse");
            }
            return null;
        }

        public int GetSize(NetSessionAuthorizeServerResponse message)
        {
            m_logger?.LogError($"{nameof(NetSessionAuthorizeServerResponseSerializer)}.Serialize not implemented");
            return 0;
        }

        public int Serialize(NetSessionAuthorizeServerResponse message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetSessionAuthorizeServerResponseSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
