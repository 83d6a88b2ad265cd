/*
 * Turns an accept-response buffer into a NetAcceptResponse by reading its fields in order with a
 * Deserializer. It reads the connection info, the reserved block, an unused long, a one-byte
 * address count and then that many addresses. A short buffer or an exception gives null with index
 * 0. Serializing and sizing are not supported: those methods log an error and return 0.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using System;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetAcceptResponseSerializer : INetMessageSerializer<NetAcceptResponse>
	{
		private readonly ILogger m_logger;

		public NetAcceptResponseSerializer(ILogger<NetAcceptResponseSerializer> logger)
		{
			m_logger = logger;
		}

		public NetAcceptResponse Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;

			try
			{
				var message = new NetAcceptResponse();
				var deserializer = new Deserializer(buffer);

				message.ConnectionInfo = deserializer.GetConnectionInfo();
				// Reads as many bytes as the message's Reserved array holds.
				deserializer.CopyToFixedSize(message.Reserved);
				message.NotUsed = deserializer.GetLong();
				// The count is one byte, so there are at most 255 addresses; each takes 8 more
				// bytes, so a count of 2 needs 16 bytes after the count.
				message.IpCount = deserializer.GetByte();
				message.IpAddresses = new NetIpAddress[message.IpCount];
				for (int i = 0; i < message.IpAddresses.Length; i++)
				{
					message.IpAddresses[i] = deserializer.GetIpAddress();
				}

				if (deserializer.IsValid)
				{
					// On success, index is the number of bytes used, so the caller can move on to
					// the data that follows.
					index = deserializer.Index;
					return message;
				}

				return null;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetAcceptResponse)}");
			}

			index = 0;
			return null;
		}

		public int GetSize(NetAcceptResponse message)
		{
			m_logger?.LogError($"{nameof(NetAcceptResponseSerializer)}.{nameof(GetSize)} not implemented");
			return 0;
		}

		public int Serialize(NetAcceptResponse message, Span<byte> buffer)
		{
			m_logger?.LogError($"{nameof(NetAcceptResponseSerializer)}.{nameof(Serialize)} not implemented");
			return 0;
		}
	}
}
