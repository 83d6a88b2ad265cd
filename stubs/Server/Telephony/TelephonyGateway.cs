// Stand-in server: the telephony gateway's routing: who is connected, the calls and their legs, and what each client
// message makes the gateway send to whom.
using System.Security.Cryptography;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Server.Telephony;

/// <summary>
/// Routes the gateway's messages between the connected users: authorisation with the key of the user's login
/// session, pings, calls (invite, accept, voice, audio switch, reject, DTMF, transfer, add participant), the users'
/// online status and a calls journal entry per call. One lock keeps the state and the order of what is sent.
/// </summary>
internal sealed class TelephonyGateway(ServerState state, CallsJournal journal, GatewayMessages messages,
    ILogger<TelephonyGateway> logger, CancellationToken stopping)
{
    // The client pings every PingTimeout ms and reconnects when no ping came back for PingTimeout + PingReceiveTimeout ms.
    private const uint PingTimeoutMs = 5000, PingReceiveTimeoutMs = 15000;

    private readonly SemaphoreSlim m_lock = new(1, 1);
    private readonly Dictionary<long, GatewayConnection> m_connections = [];
    private readonly Dictionary<long, Call> m_calls = [];
    private long m_lastId = 1000;

    /// <summary>One user's part in a call, under its own connection id.</summary>
    private sealed class Leg(long connectionId, SeedUser user, GatewayConnection connection)
    {
        public long ConnectionId { get; } = connectionId;
        public SeedUser User { get; } = user;
        public GatewayConnection Connection { get; } = connection;
        public bool IsAccepted { get; set; }
        public bool IsAudioOff { get; set; }
    }

    /// <summary>A call: its legs now, everyone who took part (the caller first) and when it was made and answered.</summary>
    private sealed class Call(long id)
    {
        public long Id { get; } = id;
        public Leg? Caller { get; set; }
        public List<Leg> Legs { get; } = [];
        public List<SeedUser> Users { get; } = [];
        public DateTime RegisteredAt { get; } = DateTime.UtcNow;
        public DateTime? StartedAt { get; set; }
    }

    /// <summary>Serves one client's POST /telephony/gateway until the client or the server ends it.</summary>
    public async Task ServeAsync(HttpContext context)
    {
        var connection = new GatewayConnection(context, messages, logger);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
        try
        {
            await connection.StartAsync().ConfigureAwait(false);
            while (await connection.ReadAsync(cancellation.Token).ConfigureAwait(false) is { } packet)
                await HandleAsync(connection, packet.Type, packet.Body).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogInformation("User #{UserId}: gateway connection closed: {Error}", connection.User?.Id, e.Message);
        }
        finally
        {
            await DisconnectedAsync(connection).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(GatewayConnection connection, TelephonyMessageType type, byte[] body)
    {
        await m_lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (connection.User == null && type != TelephonyMessageType.SessionAuthorize)
            {
                logger.LogWarning("Received '{Type}' before 'SESSION AUTHORIZE', dropped", type);
                return;
            }

            switch (type)
            {
                case TelephonyMessageType.SessionAuthorize:
                    await AuthorizeAsync(connection, messages.ReadSessionAuthorize(body)).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.SessionPing:
                    await connection.SendAsync(new NetSessionPing()).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.Invite:
                    await InviteAsync(connection, GatewayMessages.ReadInvite(body)).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.Accept:
                    await AcceptAsync(connection, GatewayMessages.ReadAccept(body)).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.VoiceData:
                    await RelayVoiceAsync(connection, messages.ReadVoiceData(body)).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.AudioSwitch:
                    await SwitchAudioAsync(connection, GatewayMessages.ReadAudioSwitch(body)).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.Reject:
                    var reject = GatewayMessages.ReadReject(body);
                    if (Find(connection, reject.ConnectionInfo) is ({ } call, { } leg))
                        await LeaveAsync(call, leg, reject.CloseResult).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantDtmf:
                    var dtmf = GatewayMessages.ReadParticipantDtmf(body);
                    logger.LogInformation("Call #{CallId}/{ConnectionId}: DTMF '{Key}'", dtmf.ConnectionInfo.CallId, dtmf.ConnectionInfo.ConnectionId, dtmf.Key);
                    break;
                case TelephonyMessageType.Transfer:
                    var transfer = GatewayMessages.ReadTransfer(body);
                    await AddUserAsync(connection, transfer.ConnectionInfo, transfer.RequestId, transfer.NumberString, true).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantAdd:
                    var add = GatewayMessages.ReadParticipantAdd(body);
                    await AddUserAsync(connection, add.ConnectionInfo, add.RequestId, add.NumberString, false).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantInviteResponse:
                case TelephonyMessageType.ConnectionType:
                    // The client's acknowledgements (ringing; voice through the server): nothing to answer.
                    break;
                default:
                    logger.LogWarning("User #{UserId}: no handler for '{Type}'", connection.User?.Id, type);
                    break;
            }
        }
        catch (InvalidDataException e)
        {
            logger.LogWarning("User #{UserId}: malformed '{Message}', dropped", connection.User?.Id, e.Message);
        }
        finally
        {
            m_lock.Release();
        }
    }

    /// <summary>
    /// The client names its user; the answer is its Test encrypted with the key that request_session gave that
    /// user's login session (AES-ECB), which the client checks. Without a session the client asks for a new key.
    /// </summary>
    private async Task AuthorizeAsync(GatewayConnection connection, NetSessionAuthorize message)
    {
        var session = state.Sessions.Where(s => s.User.Id == message.UserId && state.Find(s.Cookie) != null).MaxBy(s => s.CreatedAt);
        var response = new NetSessionAuthorizeServerResponse
        {
            ResultCode = session == null ? NetResult.SessionNotFound : NetResult.Ok,
            PingTimeout = PingTimeoutMs,
            PingReceiveTimeout = PingReceiveTimeoutMs
        };
        if (session != null)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromHexString(session.TelephonyKey);
            aes.EncryptEcb(message.Test, PaddingMode.Zeros).CopyTo(response.TestCrypted, 0);
        }

        await connection.SendAsync(response).ConfigureAwait(false);
        if (session == null)
        {
            logger.LogWarning("User #{UserId}: no login session, telephony session not found", message.UserId);
            return;
        }

        connection.User = session.User;
        m_connections[session.User.Id] = connection;
        logger.LogInformation("User #{UserId}: authorised on the gateway", session.User.Id);
        var online = m_connections.Keys.ToArray();
        await SendUsersStatusAsync(new NetUsersStatusUpdate { IsFullUpdate = true, UserCount = online.Length, OnlineUserCount = online.Length, UserIds = online })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A call to "#id", "#id, #id" or a user's phone number: the caller gets the callees that are online, each of them
    /// an invite. When none is online the caller gets an error and the callees a missed call in the journal.
    /// </summary>
    private async Task InviteAsync(GatewayConnection connection, NetInvite invite)
    {
        var callees = FindUsers(invite.NumberString).Where(u => u.Id != connection.User!.Id).Distinct().ToList();
        var call = new Call(++m_lastId);
        call.Caller = AddLeg(call, connection.User!, connection);
        call.Caller.IsAccepted = true;
        var legs = callees.Where(u => m_connections.ContainsKey(u.Id)).Select(u => AddLeg(call, u, m_connections[u.Id])).ToList();
        var response = new NetInviteResponse
        {
            ConnectionInfo = Info(call, call.Caller),
            RequestId = invite.RequestId,
            ParticipantCount = (byte)legs.Count,
            Participants = legs.Select(Participant).ToArray()
        };
        logger.LogInformation("Call #{CallId}: user #{UserId} calls '{Number}', {Count} online", call.Id, connection.User!.Id, invite.NumberString, legs.Count);
        if (legs.Count == 0)
        {
            response.Code = NetResult.Error;
            response.CloseResult = callees.Count == 0 ? EnTelephonyCloseResult.NotFound : EnTelephonyCloseResult.Offline;
            await connection.SendAsync(response).ConfigureAwait(false);
            call.Users.AddRange(callees);
            if (callees.Count > 0)
                await AddToJournalAsync(call, response.CloseResult).ConfigureAwait(false);
            return;
        }

        m_calls[call.Id] = call;
        await connection.SendAsync(response).ConfigureAwait(false);
        foreach (var leg in legs)
            await InviteLegAsync(call, leg, call.Caller).ConfigureAwait(false);
    }

    /// <summary>The acceptor gets AcceptResponse, the other legs ParticipantAccept: from then on voice flows both ways.</summary>
    private async Task AcceptAsync(GatewayConnection connection, NetAccept accept)
    {
        if (Find(connection, accept.ConnectionInfo) is not ({ } call, { } leg))
            return;

        leg.IsAccepted = true;
        call.StartedAt ??= DateTime.UtcNow;
        await connection.SendAsync(new NetAcceptResponse { ConnectionInfo = accept.ConnectionInfo, IpAddresses = [] }).ConfigureAwait(false);
        foreach (var other in call.Legs.Where(l => l != leg))
        {
            await other.Connection.SendAsync(new NetParticipantAccept
            {
                ConnectionInfo = Info(call, other),
                ParticipantConnectionId = leg.ConnectionId,
                IpAddresses = []
            }).ConfigureAwait(false);
        }
    }

    /// <summary>Each voice packet goes to the call's other accepted legs, under their connection ids (not mixed).</summary>
    private async Task RelayVoiceAsync(GatewayConnection connection, NetVoiceData voice)
    {
        using (voice)
        {
            if (Find(connection, voice.ConnectionInfo) is not ({ } call, { } leg))
                return;

            foreach (var other in call.Legs.Where(l => l != leg && l.IsAccepted))
            {
                voice.ConnectionInfo = Info(call, other);
                await other.Connection.SendAsync(voice).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Hold and resume: the other legs see the participant's audio switched off or on.</summary>
    private async Task SwitchAudioAsync(GatewayConnection connection, NetAudioSwitch audioSwitch)
    {
        if (Find(connection, audioSwitch.ConnectionInfo) is not ({ } call, { } leg))
            return;

        leg.IsAudioOff = audioSwitch.IsAudioOff;
        foreach (var other in call.Legs.Where(l => l != leg))
            await other.Connection.SendAsync(StateUpdate(call, other, leg)).ConfigureAwait(false);
    }

    /// <summary>
    /// Transfer (the call goes on with the user in the transferring leg's place) or add participant (the user joins):
    /// the sender gets the response, the others see the new participant, the user gets the invite.
    /// </summary>
    private async Task AddUserAsync(GatewayConnection connection, NetConnectionInfo info, long requestId, string? number, bool isTransfer)
    {
        if (Find(connection, info) is not ({ } call, { } leg))
            return;

        var user = FindUsers(number).FirstOrDefault();
        var closeResult = user == null ? EnTelephonyCloseResult.NotFound
            : !m_connections.ContainsKey(user.Id) ? EnTelephonyCloseResult.Offline
            : call.Legs.Any(l => l.User.Id == user.Id) ? EnTelephonyCloseResult.Busy
            : EnTelephonyCloseResult.ByUser;
        var code = closeResult == EnTelephonyCloseResult.ByUser ? NetResult.Ok : NetResult.Error;
        logger.LogInformation("Call #{CallId}: user #{UserId} {Action} '{Number}': {Code}", call.Id, leg.User.Id, isTransfer ? "transfers to" : "adds", number, code);
        await connection.SendAsync(isTransfer
            ? new NetTransferResponse { ConnectionInfo = info, RequestId = requestId, Code = code, CloseResult = closeResult }
            : new NetParticipantAddResponse { ConnectionInfo = info, RequestId = requestId, Code = code, CloseResult = closeResult }).ConfigureAwait(false);
        if (code != NetResult.Ok)
            return;

        var added = AddLeg(call, user!, m_connections[user!.Id]);
        foreach (var other in call.Legs.Where(l => l != added && !(isTransfer && l == leg)))
            await other.Connection.SendAsync(new NetParticipantUpdate { ConnectionInfo = Info(call, other), Participant = Participant(added) }).ConfigureAwait(false);
        if (isTransfer)
        {
            await connection.SendAsync(new NetFinish { ConnectionInfo = info, CallDuration = Duration(call), CloseResult = EnTelephonyCloseResult.Transferred })
                .ConfigureAwait(false);
            await LeaveAsync(call, leg, EnTelephonyCloseResult.Transferred).ConfigureAwait(false);
        }

        await InviteLegAsync(call, added, leg).ConfigureAwait(false);
    }

    /// <summary>
    /// A leg leaves (reject or lost connection). The call ends when one leg is left or the caller leaves before an
    /// answer: answered legs get Finish with the close result, ringing ones Cancel. Otherwise the others see it go.
    /// </summary>
    private async Task LeaveAsync(Call call, Leg leg, EnTelephonyCloseResult closeResult)
    {
        call.Legs.Remove(leg);
        logger.LogInformation("Call #{CallId}: user #{UserId} left ({CloseResult})", call.Id, leg.User.Id, closeResult);
        if (call.Legs.Count > 1 && (call.StartedAt != null || leg != call.Caller))
        {
            foreach (var other in call.Legs)
                await other.Connection.SendAsync(StateUpdate(call, other, leg, NetConnState.Closed)).ConfigureAwait(false);
            return;
        }

        m_calls.Remove(call.Id);
        foreach (var other in call.Legs)
        {
            await other.Connection.SendAsync(other.IsAccepted
                ? new NetFinish { ConnectionInfo = Info(call, other), CallDuration = Duration(call), CloseResult = closeResult }
                : new NetCancel { ConnectionInfo = Info(call, other) }).ConfigureAwait(false);
        }

        call.Legs.Clear();
        await AddToJournalAsync(call, closeResult).ConfigureAwait(false);
    }

    /// <summary>The connection's legs leave their calls; its user goes offline unless the user has connected again.</summary>
    private async Task DisconnectedAsync(GatewayConnection connection)
    {
        await m_lock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var call in m_calls.Values.ToList())
            {
                foreach (var leg in call.Legs.Where(l => l.Connection == connection).ToList())
                {
                    if (call.Legs.Contains(leg))
                        await LeaveAsync(call, leg, EnTelephonyCloseResult.ConnectionClose).ConfigureAwait(false);
                }
            }

            if (connection.User != null && m_connections.GetValueOrDefault(connection.User.Id) == connection)
            {
                m_connections.Remove(connection.User.Id);
                logger.LogInformation("User #{UserId}: left the gateway", connection.User.Id);
                await SendUsersStatusAsync(new NetUsersStatusUpdate { UserCount = 1, UserIds = [connection.User.Id] }).ConfigureAwait(false);
            }
        }
        finally
        {
            m_lock.Release();
        }
    }

    private async Task AddToJournalAsync(Call call, EnTelephonyCloseResult closeResult)
    {
        var entry = journal.Add(call.Id, closeResult, call.RegisteredAt, call.StartedAt, call.Users);
        foreach (var user in call.Users)
        {
            if (m_connections.TryGetValue(user.Id, out var connection))
                await connection.SendAsync(new NetHistoryUpdate { DateTime = entry.EndedAt, CallId = call.Id }).ConfigureAwait(false);
        }
    }

    private async Task SendUsersStatusAsync(NetUsersStatusUpdate message)
    {
        foreach (var connection in m_connections.Values)
            await connection.SendAsync(message).ConfigureAwait(false);
    }

    /// <summary>Invites the leg's user; the participants listed are the call's other legs, the inviter first.</summary>
    private Task InviteLegAsync(Call call, Leg leg, Leg inviter)
    {
        var participants = call.Legs.Where(l => l != leg).OrderBy(l => l != inviter).Select(Participant).ToArray();
        return leg.Connection.SendAsync(new NetParticipantInvite
        {
            ConnectionInfo = Info(call, leg),
            ParticipantsCount = (byte)participants.Length,
            Participants = participants
        });
    }

    private Leg AddLeg(Call call, SeedUser user, GatewayConnection connection)
    {
        var leg = new Leg(++m_lastId, user, connection);
        call.Legs.Add(leg);
        if (!call.Users.Contains(user))
            call.Users.Add(user);
        return leg;
    }

    /// <summary>The call and the leg that the connection info names, if that leg is this connection's.</summary>
    private (Call?, Leg?) Find(GatewayConnection connection, NetConnectionInfo info)
    {
        var call = m_calls.GetValueOrDefault(info.CallId);
        var leg = call?.Legs.FirstOrDefault(l => l.ConnectionId == info.ConnectionId && l.Connection == connection);
        if (leg == null)
            logger.LogDebug("Call #{CallId}/{ConnectionId}: no such leg of user #{UserId}", info.CallId, info.ConnectionId, connection.User?.Id);
        return (call, leg);
    }

    /// <summary>The users a number names: "#id" parts separated by commas, or a user's phone number.</summary>
    private IEnumerable<SeedUser> FindUsers(string? number) =>
        (number ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => state.Seed.Users.FirstOrDefault(u => part.StartsWith('#') ? long.TryParse(part[1..], out var id) && u.Id == id : u.Phone == part))
            .OfType<SeedUser>();

    private static NetConnectionInfo Info(Call call, Leg leg) => new() { CallId = call.Id, ConnectionId = leg.ConnectionId };

    private static long Duration(Call call) => call.StartedAt == null ? 0 : (long)(DateTime.UtcNow - call.StartedAt.Value).TotalSeconds;

    private static NetParticipantInfo Participant(Leg leg) => new()
    {
        ConnectionId = leg.ConnectionId,
        State = leg.IsAccepted ? NetConnState.Active : NetConnState.New,
        AudioOff = leg.IsAudioOff,
        Type = EnTelephonyParticipant.User,
        Id = leg.User.Id,
        Name = leg.User.Name,
        Number = leg.User.Phone,
        Url = "",
        NameExt = "",
        UrlExt = ""
    };

    /// <summary>Tells the recipient leg the participant leg's state (by default: connected if it accepted) and audio.</summary>
    private static NetParticipantUpdateState StateUpdate(Call call, Leg recipient, Leg participant, NetConnState? connState = null) => new()
    {
        ConnectionInfo = Info(call, recipient),
        ParticipantConnectionId = participant.ConnectionId,
        State = connState ?? (participant.IsAccepted ? NetConnState.Active : NetConnState.New),
        IsAudioOff = participant.IsAudioOff
    };
}
