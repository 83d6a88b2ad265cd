/*
 * Reads a NetFinish from a buffer in this order: CallId, ConnectionId, CallDuration, the reserved
 * block and a 4-byte close result. The result is returned only if all reads fit. A short buffer or
 * a caught exception gives null with index 0. GetSize and Serialize log an error and return 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetFinishSerializer : INetMessageSerializer<NetFinish>
	{
		private readonly ILogger m_logger;

		public NetFinishSerializer(ILogger<NetFinishSerializer> logger)
		{
			m_logger = logger;
		}

		public NetFinish Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;

			try
			{
				var message = new NetFinish();
				var deserializer = new Deserializer(buffer);

				message.ConnectionInfo = new NetConnectionInfo
				{
					CallId = deserializer.GetLong(),
					ConnectionId = deserializer.GetLong()
				};
				// CallDuration sits between the connection info and Reserved; moving this line
				// would shift every later field.
				message.CallDuration = deserializer.GetLong();
				deserializer.CopyToFixedSize(message.Reserved);
				// The int is cast straight to the enum, so a value with no named member still gets
				// through.
				message.CloseResult = (NetMessages.Enums.EnTelephonyCloseResult)deserializer.GetInt();

				// One validity check covers all the reads above, because a failed read makes every
				// later read a no-op.
				if (deserializer.IsValid)
				{
					index = deserializer.Index;
					return message;
				}

				return null;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetFinish)}");
			}

			index = 0;
			return null;
		}

		public int GetSize(NetFinish message)
		{
			m_logger?.LogError($"{nameof(NetFinishSerializer)}.{nameof(GetSize)} not implemented");
			return 0;
		}

		public int Serialize(NetFinish message, Span<byte> buffer)
		{
			m_logger?.LogError($"{nameof(NetFinishSerializer)}.{nameof(Serialize)} not implemented");
			return 0;
		}
	}
}
