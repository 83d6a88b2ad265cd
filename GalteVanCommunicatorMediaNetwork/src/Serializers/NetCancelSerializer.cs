/*
 * Reads a NetCancel from a buffer as two longs for the connection info, followed by the reserved
 * block. The message is returned only if every read fit in the buffer. Otherwise, or after a
 * logged exception, the result is null and index is 0. GetSize and Serialize only log an error and
 * return 0.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using System;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetCancelSerializer : INetMessageSerializer<NetCancel>
	{
		private readonly ILogger m_logger;

		public NetCancelSerializer(ILogger<NetCancelSerializer> logger)
		{
			m_logger = logger;
		}

		public NetCancel Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;

			try
			{
				var message = new NetCancel();
				var deserializer = new Deserializer(buffer);

				// Object initializers run in written order, so CallId is read before ConnectionId,
				// the same order GetConnectionInfo uses.
				message.ConnectionInfo = new NetConnectionInfo
				{
					CallId = deserializer.GetLong(),
					ConnectionId = deserializer.GetLong()
				};

				// The number of bytes read is the length of the message's own Reserved array.
				deserializer.CopyToFixedSize(message.Reserved);

				if (deserializer.IsValid)
				{
					// Index is the number of bytes used, so the caller can go on to any data that
					// follows.
					index = deserializer.Index;
					return message;
				}

				return null;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetCancel)}");
			}

			index = 0;
			return null;
		}

		public int GetSize(NetCancel message)
		{
			m_logger?.LogError($"{nameof(NetCancelSerializer)}.{nameof(GetSize)} not implemented");
			return 0;
		}

		public int Serialize(NetCancel message, Span<byte> buffer)
		{
			m_logger?.LogError($"{nameof(NetCancelSerializer)}.{nameof(Serialize)} not implemented");
			return 0;
		}
	}
}
