/*
 * Writes a NetAccept as its connection info followed by its reserved bytes. The returned count is
 * the serializer's position after the writes, or 0 if an exception was logged. GetSize always
 * reports 32, whatever the message holds. Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetAcceptSerializer : INetMessageSerializer<NetAccept>
	{
		private readonly ILogger m_logger;

		public NetAcceptSerializer(ILogger<NetAcceptSerializer> logger)
		{
			m_logger = logger;
		}

		public NetAccept Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;
			m_logger?.LogError($"{nameof(NetAcceptSerializer)}.{nameof(Deserialize)} not implemented");
			return null;
		}

		public int GetSize(NetAccept message) => 32;

		public int Serialize(NetAccept message, Span<byte> buffer)
		{
			try
			{
				var serializer = new Serializer(buffer);
				// The order of the chained writes sets the wire layout.
				return serializer.Write(message.ConnectionInfo).Write(message.Reserved).Index;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed serialization of {nameof(NetAccept)}");
			}

			return 0;
		}
	}
}
