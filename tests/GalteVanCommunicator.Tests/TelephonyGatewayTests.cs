using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// Two of 002's protocol managers, each logged in to the stand-in server, calling each other through its gateway.
/// </summary>
public class TelephonyGatewayTests
{
    [Fact]
    public async Task CallCarriesVoiceToTheCalleeAndEndsForBoth()
    {
        var port = FreePort();
        await using var server = ServerHost.Start(port, Path.Combine(ServerDirectory(), "certs"), Path.Combine(ServerDirectory(), "seed.json"));
        using var anna = await TelephonyClient.ConnectAsync(port, 1, "anna");
        using var boris = await TelephonyClient.ConnectAsync(port, 2, "boris");

        await anna.Manager.StartCallAsync(1, [new ParticipantModel { Id = 2 }], false);
        var call = (await anna.Next<NetInviteResponse>()).ConnectionInfo;
        var ringing = await boris.Next<NetParticipantInvite>();
        Assert.Equal(1, Assert.Single(ringing.Participants).Id);

        await boris.Manager.AcceptIncomingCallAsync(ringing.ConnectionInfo.CallId, ringing.ConnectionInfo.ConnectionId);
        Assert.Equal(ringing.ConnectionInfo.ConnectionId, (await anna.Next<NetParticipantAccept>()).ParticipantConnectionId);

        await anna.Manager.SendVoiceDataAsync(call.CallId, call.ConnectionId, [1, 2, 3, 4, 5], 5);
        var (voiceCall, voice) = await boris.Next<(NetConnectionInfo, byte[])>();
        Assert.Equal((ringing.ConnectionInfo, "1,2,3,4,5"), (voiceCall, string.Join(',', voice)));

        await anna.Manager.RejectCallAsync(call.CallId, call.ConnectionId, EnTelephonyCloseResult.ByUser, 0);
        var finish = await boris.Next<NetFinish>();
        Assert.Equal((ringing.ConnectionInfo, EnTelephonyCloseResult.ByUser), (finish.ConnectionInfo, finish.CloseResult));
    }

    [Fact]
    public async Task CallServiceTurnsACallIntoTheGatewaysMessages()
    {
        var port = FreePort();
        await using var server = ServerHost.Start(port, Path.Combine(ServerDirectory(), "certs"), Path.Combine(ServerDirectory(), "seed.json"));
        using var anna = await TelephonyClient.ConnectAsync(port, 1, "anna");
        using var boris = await TelephonyClient.ConnectAsync(port, 2, "boris");
        var annaCalls = new TelephonyCallService(anna.Manager, NullLogger<TelephonyCallService>.Instance);
        var borisCalls = new TelephonyCallService(boris.Manager, NullLogger<TelephonyCallService>.Instance);

        Assert.True((await annaCalls.StartCallAsync(1, [2])).IsSuccess);
        var ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        var borisCall = new CallInfo(ringing.CallId, ringing.ConnectionId);
        Assert.True((await borisCalls.AcceptIncomingCallAsync(borisCall)).IsSuccess);
        Assert.Equal(ringing.ConnectionId, (await anna.Next<NetParticipantAccept>()).ParticipantConnectionId);
        await borisCalls.FinishCallAsync(borisCall, true, CallState.Active);
        Assert.Equal(EnTelephonyCloseResult.ByUser, (await anna.Next<NetFinish>()).CloseResult);

        // An incoming call put down while it rings is declined.
        await annaCalls.StartCallAsync(2, [2]);
        ringing = (await boris.Next<NetParticipantInvite>()).ConnectionInfo;
        await borisCalls.FinishCallAsync(new CallInfo(ringing.CallId, ringing.ConnectionId), true, CallState.RingingIn);
        Assert.Equal(EnTelephonyCloseResult.Decline, (await anna.Next<NetFinish>()).CloseResult);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string ServerDirectory([CallerFilePath] string file = "") =>
        Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs", "Server");
}
