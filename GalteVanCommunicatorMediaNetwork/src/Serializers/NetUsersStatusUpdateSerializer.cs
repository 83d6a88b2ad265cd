/*
 * Reads a NetUsersStatusUpdate: a full-update flag, a user count, an online count, then that many
 * 64-bit user ids. Before the id array is allocated, the count is checked against the bytes left
 * in the span. This means a corrupt count cannot request more ids than the buffer could hold. The
 * message and bytes consumed are returned only after a valid read; otherwise the result is null
 * with index 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
    internal class NetUsersStatusUpdateSerializer :
        INetMessageSerializer<NetUsersStatusUpdate>
    {
        private readonly ILogger m_logger;

        public NetUsersStatusUpdateSerializer(ILogger<NetUsersStatusUpdateSerializer> logger)
        {
            m_logger = logger;
        }

        public NetUsersStatusUpdate Deserialize(Span<byte> buffer, out int index)
        {
            index = 0;
            try
            {
                var message = new NetUsersStatusUpdate();
                var deserializer = new Deserializer(buffer);
                message.IsFullUpdate = deserializer.GetBool();
                message.UserCount = deserializer.GetInt();
                message.OnlineUserCount = deserializer.GetInt();
                // Example: with 9 bytes read from a 100-byte span, (100 - 9) / 8 = 11, so a count
                // of 12 or more, or any negative count, is rejected and logged.
                if (message.UserCount < 0 ||
                    message.UserCount > (buffer.Length - deserializer.Index) / sizeof(long))
                {
                    m_logger?.LogError($"Invalid user count {message.UserCount} in NetUsersStatusUpdate");
                    index = 0;
                    return null;
                }
                message.UserIds = new long[message.UserCount];
                for (int i = 0; i < message.UserIds.Length; i++)
                {
                    // Ids are read in order into an array sized by the count checked above.
                    message.UserIds[i] = deserializer.GetLong();
                }

                // check valid read
                if (deserializer.IsValid)
                {
                    // index is the number of bytes consumed, including every id read.
                    index = deserializer.Index;
                    return message;
                }
                // index is still 0 here from the start of the method.
                return null;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed deserialization of NetUsersStatusUpdate");
            }
            index = 0;
            return null;
        }

        public int GetSize(NetUsersStatusUpdate message)
        {
            m_logger?.LogError($"{nameof(NetUsersStatusUpdateSerializer)}.GetSize not implemented");
            return 0;
        }

        public int Serialize(NetUsersStatusUpdate message, Span<byte> buffer)
        {
            m_logger?.LogError($"{nameof(NetUsersStatusUpdateSerializer)}.Serialize not implemented");
            return 0;
        }
    }
}
