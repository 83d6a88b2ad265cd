// Stand-in server: the telephony gateway's side of 002's message layouts. 002's serializers implement the client's
// direction; the gateway reads and writes the other one here with 002's own Serializer and Deserializer.
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

namespace GalteVan.Server.Telephony;

/// <summary>
/// Reads the messages a client sends and writes the gateway's as packets (B type, H body length, body), in 002's
/// layouts; where 002's serializer already does a direction the gateway needs, it is used.
/// </summary>
internal sealed class GatewayMessages(NetMessagesSerializerFactory serializers)
{
    /// <summary>The longest chunk the client reads (002's TelephonyOptions.MaxPacketLength), so the longest packet.</summary>
    public const int MaxPacketLength = 16384;

    public NetSessionAuthorize ReadSessionAuthorize(Span<byte> body) =>
        serializers.Get<NetSessionAuthorize>().Deserialize(body, out _) ?? throw new InvalidDataException(nameof(NetSessionAuthorize));

    public NetVoiceData ReadVoiceData(Span<byte> body) =>
        serializers.Get<NetVoiceData>().Deserialize(body, out _) ?? throw new InvalidDataException(nameof(NetVoiceData));

    public static NetInvite ReadInvite(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetInvite { RequestId = reader.GetLong(), ConferenceMode = reader.GetByte() };
        reader.CopyToFixedSize(message.Reserved);
        message.NumberString = reader.GetString();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetInvite));
    }

    public static NetAccept ReadAccept(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetAccept { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetAccept));
    }

    public static NetReject ReadReject(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetReject { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        message.MaxLatency = reader.GetInt();
        message.CloseResult = (EnTelephonyCloseResult)reader.GetInt();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetReject));
    }

    public static NetAudioSwitch ReadAudioSwitch(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetAudioSwitch { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        message.IsAudioOff = reader.GetBool();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetAudioSwitch));
    }

    public static NetParticipantDtmf ReadParticipantDtmf(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetParticipantDtmf { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        message.Key = (char)reader.GetByte();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetParticipantDtmf));
    }

    public static NetTransfer ReadTransfer(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetTransfer { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        message.RequestId = reader.GetLong();
        message.NumberString = reader.GetString();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetTransfer));
    }

    public static NetParticipantAdd ReadParticipantAdd(Span<byte> body)
    {
        var reader = new Deserializer(body);
        var message = new NetParticipantAdd { ConnectionInfo = reader.GetConnectionInfo() };
        reader.CopyToFixedSize(message.Reserved);
        message.RequestId = reader.GetLong();
        message.NumberString = reader.GetString();
        return reader.IsValid ? message : throw new InvalidDataException(nameof(NetParticipantAdd));
    }

    /// <summary>Writes the message as one packet into the buffer; returns its length, 0 if it doesn't fit.</summary>
    public int WritePacket(INetMessage message, Span<byte> packet)
    {
        var body = packet[3..];
        var (type, length) = message switch
        {
            NetSessionAuthorizeServerResponse m => (TelephonyMessageType.SessionAuthorizeServerResponse, new Serializer(body)
                .Write((byte)m.ResultCode).Write(m.TestCrypted).Write(unchecked((int)m.PingTimeout)).Write(unchecked((int)m.PingReceiveTimeout))
                .Write(m.Reserved).Index),
            NetSessionPing m => (TelephonyMessageType.SessionPing, serializers.Get<NetSessionPing>().Serialize(m, body)),
            NetInviteResponse m => (TelephonyMessageType.InviteResponse, Write(new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.RequestId).Write((byte)m.Code).Write(m.CloseResult).Write(m.CallKey)
                .Write(m.ParticipantCount), m.Participants).Index),
            NetParticipantInvite m => (TelephonyMessageType.ParticipantInvite, Write(new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.CallCryptoKey).Write(m.InviteGroup).Write(m.ParticipantsCount),
                m.Participants).Index),
            NetAcceptResponse m => (TelephonyMessageType.AcceptResponse, new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.NotUsed).Write(m.IpCount).Index),
            NetParticipantAccept m => (TelephonyMessageType.ParticipantAccept, serializers.Get<NetParticipantAccept>().Serialize(m, body)),
            NetVoiceData m => (TelephonyMessageType.VoiceData, serializers.Get<NetVoiceData>().Serialize(m, body)),
            NetParticipantUpdate m => (TelephonyMessageType.ParticipantUpdate, Write(new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved), [m.Participant]).Index),
            NetParticipantUpdateState m => (TelephonyMessageType.ParticipantUpdateState, new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.ParticipantConnectionId).Write((byte)m.State).Write(m.IsAudioOff).Index),
            NetFinish m => (TelephonyMessageType.Finish, new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.CallDuration).Write(m.Reserved).Write(m.CloseResult).Index),
            NetCancel m => (TelephonyMessageType.Cancel, new Serializer(body).Write(m.ConnectionInfo).Write(m.Reserved).Index),
            NetTransferResponse m => (TelephonyMessageType.TransferResponse, new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.RequestId).Write((byte)m.Code).Write(m.CloseResult).Index),
            NetParticipantAddResponse m => (TelephonyMessageType.ParticipantAddResponse, new Serializer(body)
                .Write(m.ConnectionInfo).Write(m.Reserved).Write(m.RequestId).Write((byte)m.Code).Write(m.CloseResult).Index),
            NetHistoryUpdate m => (TelephonyMessageType.HistoryUpdate, new Serializer(body)
                .Write(m.DateTime.ToFileTimeUtc()).Write(m.CallId).Write(m.Reserved).Index),
            NetUsersStatusUpdate m => (TelephonyMessageType.UsersStatusUpdate, Write(new Serializer(body)
                .Write(m.IsFullUpdate).Write(m.UserCount).Write(m.OnlineUserCount), m.UserIds).Index),
            _ => throw new ArgumentException($"The gateway doesn't send {message.GetType().Name}", nameof(message))
        };
        packet[0] = (byte)type;
        BitConverter.TryWriteBytes(packet[1..3], (ushort)length);
        return length == 0 ? 0 : 3 + length;
    }

    private static Serializer Write(Serializer writer, IEnumerable<long> values)
    {
        foreach (var value in values)
            writer = writer.Write(value);
        return writer;
    }

    /// <summary>Participant records as NetParticipantInfoSerializer reads them; Length is the record's size.</summary>
    private static Serializer Write(Serializer writer, IEnumerable<NetParticipantInfo> participants)
    {
        foreach (var p in participants)
        {
            string[] texts = [p.Name, p.Number, p.Url, p.NameExt, p.UrlExt];
            writer = writer.Write((ushort)(57 + texts.Sum(text => 3 + 2 * text.Length))).Write(p.Reserved).Write(p.ConnectionId)
                .Write((byte)p.State).Write(p.AudioOff).Write((byte)p.Type).Write(p.ModuleId).Write(p.Id).Write(p.ModuleIdExt)
                .Write(p.IdExt).Write(p.InviteGroup).Write(p.Name).Write(p.Number).Write(p.Url).Write(p.NameExt).Write(p.UrlExt);
        }
        return writer;
    }
}
