namespace GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

/// <summary>
/// Marker of a telephony message that a serializer writes or reads.
/// </summary>
public interface INetMessage
{
}
