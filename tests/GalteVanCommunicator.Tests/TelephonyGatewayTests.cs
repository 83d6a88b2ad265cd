using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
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
        using var anna = await Client.ConnectAsync(port, 1, "anna");
        using var boris = await Client.ConnectAsync(port, 2, "boris");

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
        using var anna = await Client.ConnectAsync(port, 1, "anna");
        using var boris = await Client.ConnectAsync(port, 2, "boris");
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

    /// <summary>A protocol manager for a seed user that logs in for its key and records what the gateway sends.</summary>
    private sealed class Client : ITelephonyCallHandler, ITelephonyVoicePacketHandler, ITelephonyMessageHandler, ITelephonySessionKeyAccessor, IDisposable
    {
        private readonly Channel<object> m_received = Channel.CreateUnbounded<object>();
        private readonly HttpClient m_http;
        private readonly string m_login;

        private Client(int port, string login)
        {
            var options = new TelephonyOptions(16384, 6, port);
            m_http = new HttpClient { BaseAddress = new Uri($"https://localhost:{port}/") };
            m_login = login;
            Manager = new TelephonyProtocolManager(new NetMessagesSerializerFactory(NullLoggerFactory.Instance), NullLogger<TelephonyProtocolManager>.Instance,
                NullLoggerFactory.Instance, new TelephonySessionAuthenticator(NullLogger<TelephonySessionAuthenticator>.Instance, this, options),
                new TelephonySessionPinger(NullLogger<TelephonySessionPinger>.Instance), options);
        }

        public TelephonyProtocolManager Manager { get; }

        public static async Task<Client> ConnectAsync(int port, long userId, string login)
        {
            var client = new Client(port, login);
            var connected = new TaskCompletionSource();
            client.Manager.StateChanged += state => { if (state == TelephonyState.Connected) connected.TrySetResult(); };
            await client.Manager.ConnectAsync("localhost", userId, 1, client, client, client, CancellationToken.None);
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));
            return client;
        }

        /// <summary>The next message of that type, skipping the others.</summary>
        public async Task<T> Next<T>()
        {
            while (true)
            {
                if (await m_received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)) is T message)
                    return message;
            }
        }

        public async Task<string?> GetTelephonySessionKeyAsync(CancellationToken cancellationToken)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = m_login, ["password"] = m_login + "-pass" });
            (await m_http.PostAsync("server/login", form, cancellationToken)).EnsureSuccessStatusCode();
            return (await m_http.GetFromJsonAsync<JsonElement>("telephony/request_session", cancellationToken)).GetProperty("key").GetString();
        }

        public Task ReceiveVoicePacketAsync(NetVoiceData model) => Record((model.ConnectionInfo, model.Data.ToArray()));
        public Task HandleNetUsersStatusUpdateAsync(NetUsersStatusUpdate message) => Record(message);
        public Task HandleNetCancelAsync(NetCancel message) => Record(message);
        public Task HandleNetFinishAsync(NetFinish message) => Record(message);
        public Task HandleNetParticipantAcceptAsync(NetParticipantAccept message) => Record(message);
        public Task HandleNetParticipantAddResponseAsync(NetParticipantAddResponse message) => Record(message);
        public Task HandleNetParticipantInviteAsync(NetParticipantInvite message) => Record(message);
        public Task HandleNetInviteResponseAsync(NetInviteResponse message) => Record(message);
        public Task HandleNetParticipantUpdateAsync(NetParticipantUpdate message) => Record(message);
        public Task HandleNetParticipantUpdateStateAsync(NetParticipantUpdateState message) => Record(message);
        public Task HandleNetHistoryUpdateAsync(NetHistoryUpdate message) => Record(message);
        public Task HandleNetTransferResponseAsync(NetTransferResponse message) => Record(message);
        public Task HandleDisconnectionAsync() => Task.CompletedTask;

        public void Dispose()
        {
            Manager.Disconnect();
            m_http.Dispose();
        }

        private Task Record(object message)
        {
            m_received.Writer.TryWrite(message);
            return Task.CompletedTask;
        }
    }
}
