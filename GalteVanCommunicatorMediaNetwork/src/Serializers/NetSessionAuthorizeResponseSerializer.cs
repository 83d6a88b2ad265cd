/*
 * Converts a NetSessionAuthorizeResponse to and from bytes. The layout is a result code byte, an
 * encrypted test block, the client version, an operating-system byte and a reserved block. A
 * one-byte count follows, then that many address entries, each a port and an IP as unsigned 32-bit
 * values. Serialize and Deserialize use the same field order, and GetSize grows with the number of
 * addresses. Failures give null or 0, with exceptions logged.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetSessionAuthorizeResponseSerializer :
        INetMessageSerializer<NetSessionAuthorizeResponse>
    {
        private readonly ILogger m_logger;

        public NetSessionAuthorizeResponseSerializer(ILogger<NetSessionAuthorizeResponseSerializer> logger)
        {
            m_logger = logger;
        }

        public NetSessionAuthorizeResponse Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetSessionAuthorizeResponse();
                var deserializer = new Deserializer(buffer);
                message.ResultCode = (NetResult)deserializer.GetByte();
                deserializer.CopyToFixedSize(message.TestEncrypted);
                message.CommunicatorVersion = deserializer.GetUshort();
                message.OperationSystem = deserializer.GetByte();
                deserializer.CopyToFixedSize(message.Reserved);

                // The count is one byte, so at most 255 addresses are read.
                byte count = deserializer.GetByte();
                // The list is emptied first so that it ends up holding exactly the entries read
                // here.
                message.IpAddresses.Clear();
                for (int i = 0; i < count; i++)
                {
                    var ip = new NetIpAddress();
                    // Port comes before Ip on the wire, matching the order in which Serialize
                    // writes them.
                    ip.Port = deserializer.GetUint();
                    ip.Ip = deserializer.GetUint();
                    message.IpAddresses.Add(ip);
                }

                // check valid read
                if (deserializer.IsValid)
                {
                    index = deserializer.Index;
                    return message;
                }
                // index remains 0 here, as it does on the exception path.
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetSessionAuthorizeResponse");
            }
            return null;
        }

        public int GetSize(NetSessionAuthorizeResponse message)
        {
            // Each address adds two 4-byte values; for example, 3 addresses give 33 + 3 * 8 = 57
            // bytes.
            return 33 + message.IpAddresses.Count * 4 * 2;
        }

        public int Serialize(NetSessionAuthorizeResponse message, Span<byte> buffer)
        {
            try
            {
                // The address count is written as a single byte, the same width Deserialize reads
                // it back with.
                var serializer = new Serializer(buffer)
                    .Write((byte)message.ResultCode)
                    .Write(message.TestEncrypted)
                    .Write(message.CommunicatorVersion)
                    .Write(message.OperationSystem)
                    .Write(message.Reserved)
                    .Write((byte)message.IpAddresses.Count);

                foreach (var ip in message.IpAddresses)
                {
                    serializer
                    .Write(ip.Port)
                    .Write(ip.Ip);
                }

                // Index after the last address is the total number of bytes written.
                return serializer.Index;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed serialization of NetSessionAuthorizeResponse");
            }
            return 0;
        }
    }
}
