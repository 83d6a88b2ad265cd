/*
 * Contract for receiving voice packets one NetVoiceData at a time, asynchronously.
 */
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

public interface ITelephonyVoicePacketHandler
{
    Task ReceiveVoicePacketAsync(NetVoiceData model);
}
