/*
 * Reads one participant record as it appears inside messages such as NetInviteResponse. The record
 * holds a length field, reserved bytes, ids, state, an audio flag, the participant type, module
 * and extended ids, an invite group and five strings. Because the strings vary in length, the
 * consumed size is known only after reading. It is reported through index so the caller can step
 * to the next record. GetSize and Serialize only log an error and return 0.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

internal class NetParticipantInfoSerializer : INetMessageSerializer<NetParticipantInfo>
{
    private readonly ILogger m_logger;
    
    public NetParticipantInfoSerializer(ILogger<NetParticipantInfoSerializer> logger)
    {
        m_logger = logger;
    }
    
    public NetParticipantInfo Deserialize(Span<byte> buffer, out int index)
    {
        index = 0;
        try
        {
            var header = new NetParticipantInfo();
            var deserializer = new Deserializer(buffer);
            
            // Length is stored as read. The size reported through index comes from the bytes the
            // Deserializer actually consumed, not from this field.
            header.Length = deserializer.GetUshort();
            deserializer.CopyToFixedSize(header.Reserved);
            header.ConnectionId = deserializer.GetLong();
            header.State = (NetConnState)deserializer.GetByte();
            header.AudioOff = deserializer.GetBool();
            header.Type = (EnTelephonyParticipant)deserializer.GetByte();
            header.ModuleId = deserializer.GetInt();
            header.Id = deserializer.GetLong();
            header.ModuleIdExt = deserializer.GetInt();
            header.IdExt = deserializer.GetLong();
            header.InviteGroup = deserializer.GetInt();
            // The five strings are read in a fixed order, and where each one ends determines where
            // the next field starts.
            header.Name = deserializer.GetString();
            header.Number = deserializer.GetString();
            header.Url = deserializer.GetString();
            header.NameExt = deserializer.GetString();
            header.UrlExt = deserializer.GetString();
            if (deserializer.IsValid)
            {
                index = deserializer.Index;
                return header;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed deserialization of {nameof(NetInvite)}");
        }

        // index is still 0 here, because it is set only on the success path.
        return null;
    }
    
    public int GetSize(NetParticipantInfo message)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(GetSize)} not implemented");
        return 0;
    }
    
    public int Serialize(NetParticipantInfo message, Span<byte> buffer)
    {
        m_logger?.LogError($"{GetType().Name}.{nameof(Serialize)} not implemented");
        return 0;
    }
}
