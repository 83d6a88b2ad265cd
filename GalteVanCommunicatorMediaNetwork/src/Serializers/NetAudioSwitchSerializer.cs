/*
 * Writes a NetAudioSwitch as connection info, then reserved bytes, then the IsAudioOff flag. The
 * result is the number of bytes written, or 0 after a logged exception. GetSize reports a fixed
 * 33, and Deserialize only logs an error and returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	internal class NetAudioSwitchSerializer : INetMessageSerializer<NetAudioSwitch>
	{
		private readonly ILogger m_logger;

		public NetAudioSwitchSerializer(ILogger<NetAudioSwitchSerializer> logger)
		{
			m_logger = logger;
		}

		public NetAudioSwitch Deserialize(Span<byte> buffer, out int index)
		{
			index = 0;
			m_logger?.LogError($"{nameof(NetAudioSwitchSerializer)}.{nameof(Deserialize)} not implemented");
			return null;
		}

		public int GetSize(NetAudioSwitch message) => 33;

		public int Serialize(NetAudioSwitch message, Span<byte> buffer)
		{
			try
			{
				var serializer = new Serializer(buffer);
				// IsAudioOff is written last, after Reserved; a reader must keep this order.
				return serializer.Write(message.ConnectionInfo).Write(message.Reserved).Write(message.IsAudioOff).Index;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed serialization of {nameof(NetAudioSwitch)}");
			}

			return 0;
		}
	}
}
