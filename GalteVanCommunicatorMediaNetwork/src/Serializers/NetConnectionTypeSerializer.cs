/*
 * Writes a NetConnectionType as connection info, then reserved bytes, then the IsP2PMode flag, and
 * returns the bytes written. It returns 0 if an exception was caught and logged. GetSize reports a
 * fixed 33 for every message. Deserialize only logs an error and returns null with index 0.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using System;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetConnectionTypeSerializer : INetMessageSerializer<NetConnectionType>
	{
		private readonly ILogger m_logger;

		public NetConnectionTypeSerializer(ILogger<NetConnectionTypeSerializer> logger)
		{
			m_logger = logger;
		}

		public NetConnectionType Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;
			m_logger?.LogError($"{nameof(NetConnectionTypeSerializer)}.{nameof(Deserialize)} not implemented");
			return null;
		}

		public int GetSize(NetConnectionType message) => 33;

		public int Serialize(NetConnectionType message, Span<byte> buffer)
		{
			try
			{
				var serializer = new Serializer(buffer);
				// The flag comes after Reserved, so the order of the chained calls is the field
				// order on the wire.
				return serializer.Write(message.ConnectionInfo).Write(message.Reserved).Write(message.IsP2PMode).Index;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed serialization of {nameof(NetConnectionType)}");
			}

			return 0;
		}
	}
}
