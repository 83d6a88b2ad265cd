using System.ComponentModel.DataAnnotations;

namespace GalteVan.Communicator.MediaNetwork.Telephony;

/// <summary>
/// Телефония: параметры.
/// </summary>
/// <param name="MaxPacketLength"> Наибольшая длина передаваемого пакета. </param>
/// <param name="ProtocolVersion"> Версия протокола. </param>
/// <param name="Port"> Порт. </param>
public record TelephonyOptions(ushort MaxPacketLength, byte ProtocolVersion, int Port);
