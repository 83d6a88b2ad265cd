using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using GalteVan.Communicator.MediaNetwork;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

/// <summary>A protocol manager for a seed user that logs in for its key and records what the gateway sends.</summary>
internal sealed class TelephonyClient : ITelephonyCallHandler, ITelephonyVoicePacketHandler, ITelephonyMessageHandler, ITelephonySessionKeyAccessor, IDisposable
{
    private readonly Channel<object> m_received = Channel.CreateUnbounded<object>();
    private readonly HttpClient m_http;
    private readonly string m_login;

    private TelephonyClient(int port, string login)
    {
        var options = new TelephonyOptions(16384, 6, port);
        m_http = new HttpClient { BaseAddress = new Uri($"https://localhost:{port}/") };
        m_login = login;
        Manager = new TelephonyProtocolManager(new NetMessagesSerializerFactory(NullLoggerFactory.Instance), NullLogger<TelephonyProtocolManager>.Instance,
            NullLoggerFactory.Instance, new TelephonySessionAuthenticator(NullLogger<TelephonySessionAuthenticator>.Instance, this, options),
            new TelephonySessionPinger(NullLogger<TelephonySessionPinger>.Instance), options);
    }

    public TelephonyProtocolManager Manager { get; }

    public static async Task<TelephonyClient> ConnectAsync(int port, long userId, string login)
    {
        var client = new TelephonyClient(port, login);
        var connected = new TaskCompletionSource();
        client.Manager.StateChanged += state => { if (state == TelephonyState.Connected) connected.TrySetResult(); };
        await client.Manager.ConnectAsync("localhost", userId, 1, client, client, client, CancellationToken.None);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return client;
    }

    /// <summary>The next message of that type (that matches), skipping the others.</summary>
    public async Task<T> Next<T>(Func<T, bool>? match = null)
    {
        while (true)
        {
            if (await m_received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)) is T message && (match == null || match(message)))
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
