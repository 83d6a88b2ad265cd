using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

public class TelephonySerializerTests
{
    private readonly NetMessagesSerializerFactory m_factory = new(NullLoggerFactory.Instance);

    [Fact]
    public void InviteFromClientKeepsItsLayout()
    {
        var serializer = m_factory.Get<NetInvite>();
        var invite = new NetInvite { RequestId = 7, ConferenceMode = 1, NumberString = "#5, #7" };

        var buffer = new byte[serializer.GetSize(invite)];
        var length = serializer.Serialize(invite, buffer);

        // q RequestId, B ConferenceMode, 15 B reserved, then B byteLength + UTF-16LE + 2 terminator bytes.
        Assert.Equal(buffer.Length, length);
        Assert.Equal(7, BitConverter.ToInt64(buffer, 0));
        Assert.Equal(1, buffer[8]);
        Assert.Equal(2 * invite.NumberString.Length, buffer[24]);
        Assert.Equal(invite.NumberString, System.Text.Encoding.Unicode.GetString(buffer, 25, buffer[24]));
    }

    [Fact]
    public void InviteResponseFromServerCarriesItsParticipants()
    {
        var buffer = new byte[256];
        var writer = new Serializer(buffer)
            .Write(new NetConnectionInfo { CallId = 11, ConnectionId = 1001 })
            .Write(new byte[16])
            .Write(7L)
            .Write((byte)NetResult.Ok)
            .Write((int)EnTelephonyCloseResult.Busy)
            .Write(new byte[16])
            .Write((byte)1)
            // ParticipantInfo: H length, 16 B reserved, q ConnectionId, B State, B AudioOff, B Type, i ModuleId, q Id,
            // i ModuleIdExt, q IdExt, i InviteGroup and five strings.
            .Write((ushort)0)
            .Write(new byte[16])
            .Write(1002L)
            .Write((byte)NetConnState.Active)
            .Write(false)
            .Write((byte)EnTelephonyParticipant.User)
            .Write(0)
            .Write(5L)
            .Write(0)
            .Write(0L)
            .Write(0)
            .Write("Anna")
            .Write("")
            .Write("")
            .Write("")
            .Write("");
        var length = writer.Index;

        var read = m_factory.Get<NetInviteResponse>().Deserialize(buffer.AsSpan(0, length), out _);

        Assert.Equal(11, read.ConnectionInfo.CallId);
        Assert.Equal(1001, read.ConnectionInfo.ConnectionId);
        Assert.Equal(7, read.RequestId);
        Assert.Equal(EnTelephonyCloseResult.Busy, read.CloseResult);
        var participant = Assert.Single(read.Participants);
        Assert.Equal(1002, participant.ConnectionId);
        Assert.Equal(5, participant.Id);
        Assert.Equal("Anna", participant.Name);
    }

    [Fact]
    public void AuthorizeResponsesCutShortAreNotRead()
    {
        // The server's answer is 41 bytes; the client's ends with a count of 2 addresses but holds one.
        Assert.Null(m_factory.Get<NetSessionAuthorizeServerResponse>().Deserialize(new byte[20], out var index));
        Assert.Equal(0, index);
        var response = new byte[34 + 8];
        response[33] = 2;
        Assert.Null(m_factory.Get<NetSessionAuthorizeResponse>().Deserialize(response, out _));
    }
}
