using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteVan.Communicator.MediaNetwork.Telephony;

public class TelephonyProtocolManager
{
    /// <summary>
    /// Per-attempt limit. ReconnectAsync links a token source that cancels after 20,000 ms to each
    /// ConnectAsync call; when it fires, ConnectAsync logs a timeout warning and the loop tries
    /// again.
    /// </summary>
    private const int CONNECTION_TIMEOUT_MS = 20_000;
    /// <summary>
    /// Divisor used by ShouldLogVoiceData. With 1, every voice packet is logged, because any count
    /// modulo 1 is 0; with 50, only the 50th, 100th, ... packet in each direction would be logged.
    /// </summary>
    private const int VOICE_DATA_LOG_INTERVAL = 1;
    /// <summary>
    /// Accepts an optional '+' followed by one or more digits and nothing else: "+4412" and "12"
    /// match, while "", "+" and "12 34" do not. Used by the phone-number overloads of
    /// StartCallAsync and InviteToCallAsync.
    /// </summary>
    private static readonly Regex m_phoneNumberRegex = new("^\\+?\\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Incremented atomically for each outgoing message in SendMessageAsync. The value is logged as
    /// send_id and passed to the network client, so the prepare, send and result lines of one
    /// message can be matched.
    /// </summary>
    private long m_sendTraceIndex;

    private readonly NetMessagesSerializerFactory m_messagesSerializerFactory;
    private readonly ILogger m_logger;
    private readonly ILoggerFactory m_loggerFactory;
    private readonly TelephonySessionAuthenticator m_sessionAuthenticator;
    private readonly TelephonySessionPinger m_sessionPinger;
    /// <summary>
    /// Maps each outgoing message class to its wire type byte. SendMessageAsync rejects any type
    /// missing here, so a new outgoing message class needs an entry in this table as well as a
    /// serializer.
    /// </summary>
    private readonly Dictionary<Type, TelephonyMessageType> m_messageTypeToEnum;
    /// <summary>
    /// Holds packets cut from incoming chunks until the handling loop takes them. Each entry owns a
    /// buffer rented from ArrayPool, and ProcessMessagePacketAsync returns that buffer.
    /// </summary>
    private readonly ConcurrentQueue<MessagePacket> m_messages;
    /// <summary>
    /// Counts queued packets. ProcessChunks releases it once per Enqueue, and
    /// HandlingMessagesProcessAsync waits on it once per dequeue; it starts at zero, so the loop
    /// blocks until the first packet arrives.
    /// </summary>
    private readonly SemaphoreSlim m_messagesSemaphore;
    private readonly TelephonyOptions m_telephonyOptions;
    /// <summary>
    /// 0/1 flag swapped atomically in ReconnectAsync so only one retry loop runs at a time. It goes
    /// back to 0 when an attempt succeeds or when the loop ends.
    /// </summary>
    private int m_isConnecting;

    private string m_host;
    private long m_userId;
    /// <summary>
    /// Set only after the server's authorize response is accepted, and cleared at the start of
    /// every reconnect. While false, SendMessageAsync and ProcessMessagePacketAsync let through
    /// only the session authorization messages.
    /// </summary>
    private bool m_isAuthorized;
    /// <summary>
    /// Time of the last accepted authorization. ConnectDelayAsync uses it to make a reconnect that
    /// follows within 2 seconds wait.
    /// </summary>
    private DateTime? m_lastConnectionAt;
    /// <summary>
    /// Start of the current run of connection attempts, from which ConnectDelayAsync grows the
    /// delay. Cleared on authorization and by ResetCurrentConnectingAttempt.
    /// </summary>
    private DateTime? m_startedConnectionAt;

    /// <summary>
    /// Scope of one session. Cancelling it stops the read loop, the handling loop, sends in flight
    /// and the retry loop. ReconnectAsync replaces it each time, linked to m_connectionTokenSource.
    /// </summary>
    private CancellationTokenSource? m_processingTokenSource;
    /// <summary>
    /// Lifetime of the connection begun in ConnectAsync, linked to the caller's token. Disconnect
    /// cancels it, which also cancels the processing and attempt sources linked beneath it.
    /// </summary>
    private CancellationTokenSource? m_connectionTokenSource;
    /// <summary>
    /// Scope of a single attempt (delay plus connect), linked to the processing source. This lets
    /// ResetCurrentConnectingAttempt abort only the current attempt while the retry loop keeps
    /// going.
    /// </summary>
    private CancellationTokenSource? m_currentConnectingAttemptTokenSource;
    private TelephonyNetworkClient? m_networkClient;
    private ITelephonyCallHandler? m_telephonyCallHandler;
    private ITelephonyVoicePacketHandler? m_telephonyVoicePacketHandler;
    private ITelephonyMessageHandler? m_telephonyMessageHandler;
    /// <summary>
    /// Guard counter for HandlingMessagesProcessAsync. Only the call that raises it from 0 to 1
    /// runs the loop, and the loop sets it back to 0 when it ends.
    /// </summary>
    private int m_isMessagesProcessing;
    /// <summary>
    /// Sent-packet count fed to ShouldLogVoiceData; m_receivedVoiceDataCount does the same for
    /// incoming voice packets, so each direction is counted separately.
    /// </summary>
    private int m_sentVoiceDataCount;
    private int m_receivedVoiceDataCount;

    private ushort m_communicatorVersion;
    private TelephonyState m_currentState;
    public TelephonyState CurrentState => m_currentState;

    /// <summary>
    /// Raised through TriggerStateChanged after m_currentState has been assigned. It runs
    /// synchronously on whichever code changed the state, which can be a background read or
    /// handling loop or a reconnect.
    /// </summary>
    public event Action<TelephonyState>? StateChanged;

    public TelephonyProtocolManager(
        NetMessagesSerializerFactory messagesSerializerFactory,
        ILogger<TelephonyProtocolManager> logger,
        ILoggerFactory loggerFactory,
        TelephonySessionAuthenticator sessionAuthenticator,
        TelephonySessionPinger sessionPinger,
        TelephonyOptions telephonyOptions)
    {
        m_currentState = TelephonyState.Created;
        m_logger = logger;
        m_sessionAuthenticator = sessionAuthenticator;
        m_sessionPinger = sessionPinger;
        m_messagesSerializerFactory = messagesSerializerFactory;
        m_messagesSemaphore = new(0);
        m_loggerFactory = loggerFactory;
        m_telephonyOptions = telephonyOptions;
        // Only outgoing types appear here. Incoming types such as InviteResponse are decoded by
        // casting the received type byte in ProcessMessagePacketAsync.
        m_messageTypeToEnum = new Dictionary<Type, TelephonyMessageType>
        {
            { typeof(NetSessionAuthorize), TelephonyMessageType.SessionAuthorize },
            { typeof(NetSessionAuthorizeResponse), TelephonyMessageType.SessionAuthorizeResponse },
            { typeof(NetSessionAuthorizeServerResponse), TelephonyMessageType.SessionAuthorizeServerResponse },
            { typeof(NetSessionPing), TelephonyMessageType.SessionPing },
            { typeof(NetInvite), TelephonyMessageType.Invite },
            { typeof(NetReject), TelephonyMessageType.Reject },
            { typeof(NetConnectionType), TelephonyMessageType.ConnectionType },
            { typeof(NetVoiceData), TelephonyMessageType.VoiceData },
            { typeof(NetAudioSwitch), TelephonyMessageType.AudioSwitch },
            { typeof(NetParticipantAdd), TelephonyMessageType.ParticipantAdd },
            { typeof(NetParticipantInviteResponse), TelephonyMessageType.ParticipantInviteResponse },
            { typeof(NetAccept), TelephonyMessageType.Accept },
            { typeof(NetParticipantAccept), TelephonyMessageType.ParticipantAccept },
            { typeof(NetTransfer), TelephonyMessageType.Transfer },
            { typeof(NetJoin), TelephonyMessageType.Join },
            { typeof(NetParticipantDtmf), TelephonyMessageType.ParticipantDtmf },
        };
        m_messages = new();
    }

    /// <summary>
    /// Must be called before anything sends or reconnects, because ReconnectAsync links its
    /// processing token to the source created here. The handlers, host, user id and version are
    /// kept for every later reconnect. The returned task ends once an attempt has sent its
    /// authorize request, the retry loop is cancelled, or another reconnect is already running; it
    /// does not wait for authorization to complete.
    /// </summary>
    public Task ConnectAsync(string host, long userId, ushort communicatorVersion, ITelephonyCallHandler telephonyCallHandler, ITelephonyVoicePacketHandler telephonyVoicePacketHandler, ITelephonyMessageHandler telephonyMessageHandler, CancellationToken lifetimeCancellationToken)
    {
        m_telephonyCallHandler = telephonyCallHandler;
        m_telephonyVoicePacketHandler = telephonyVoicePacketHandler;
        m_telephonyMessageHandler = telephonyMessageHandler;
        // A fresh linked source on each call, so connecting again after Disconnect is not blocked
        // by the previously cancelled source.
        m_connectionTokenSource = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCancellationToken);
        m_communicatorVersion = communicatorVersion;

        m_host = host;
        m_userId = userId;

        return ReconnectAsync();
    }

    /// <summary>
    /// Each step has its own try, so a failure in one still lets the next run. Cancelling the
    /// connection source first also cancels the linked processing and attempt sources, which ends
    /// the read loop, the handling loop and the retry loop in ReconnectAsync.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            m_connectionTokenSource?.Cancel();
        }
        catch (Exception e)
        {
            m_logger.LogError($"Failed to cancel connection attempts to the telephony server. [{e.GetType()}] {e.Message}");
        }

        try
        {
            m_processingTokenSource?.Cancel();
        }
        catch (Exception e)
        {
            m_logger.LogError($"Failed to cancel telephony messages processing. [{e.GetType()}] {e.Message}");
        }

        try
        {
            m_networkClient?.Dispose();
            m_networkClient = null;
        }
        catch (Exception e)
        {
            m_logger.LogError($"Failed to dispose connection to the telephony server. [{e.GetType()}] {e.Message}");
        }

        // Queued packets are dropped and the handlers set to null, so a packet still being
        // processed finds no handler to call.
        m_messages.Clear();
        m_telephonyCallHandler = null;
        m_telephonyVoicePacketHandler = null;
        m_telephonyMessageHandler = null;
        // The state is set and the event raised unconditionally, even if the state was already
        // Disconnected.
        m_currentState = TelephonyState.Disconnected;
        TriggerStateChanged(TelephonyState.Disconnected);
    }

    /// <summary>
    /// Sends a Reject for one call leg with the close reason and the audio latency limit. Returns
    /// true only when the frame was sent; it returns false on a send failure or any exception.
    /// </summary>
    public async Task<bool> RejectCallAsync(
        long callId,
        long connectionId,
        EnTelephonyCloseResult closeResult,
        int maxLatency)
    {
        try
        {
            var netReject = new NetReject
            {
                ConnectionInfo = new()
                {
                    CallId = callId,
                    ConnectionId = connectionId
                },
                CloseResult = closeResult,
                MaxLatency = maxLatency,
            };

            var sendResult = await SendMessageAsync(netReject).ConfigureAwait(false);
            var closeResultText = GetCloseResultText(closeResult);
            if (sendResult)
            {
                m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'REJECT' with close result '{closeResultText}' (max latency of audio {netReject.MaxLatency} ms)");
            }

            if (sendResult)
            {
                return true;
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to reject call #{callId}");
        }

        return false;
    }

    /// <summary>
    /// The number is checked with m_phoneNumberRegex before anything is sent. An invalid number is
    /// logged and returns false without contacting the server.
    /// </summary>
    public async Task<bool> StartCallAsync(
        long requestId,
        string phoneNumber,
        bool isConference)
    {
        try
        {
            if (!m_phoneNumberRegex.IsMatch(phoneNumber))
            {
                m_logger?.LogError("Failed to start a call with invalid number. The number must contain only digits with an optional leading '+'.");

                return false;
            }

            m_logger?.LogInformation("Starting a call");

            return await InternalStartCallAsync(requestId, phoneNumber, isConference).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to start a new call");

            return false;
        }
    }

    /// <summary>
    /// Returns false for a null or empty participant list before building anything.
    /// </summary>
    public async Task<bool> StartCallAsync(long requestId, ICollection<ParticipantModel> participants, bool isConference)
    {
        try
        {
            if (participants == null || !participants.Any())
            {
                m_logger?.LogError("Failed to start a call with the empty list of members");

                return false;
            }

            // Builds the invite target as '#'-prefixed ids joined by ", ". For example,
            // participants with Id 7 and 9 give "#7, #9". The list was already checked to be
            // non-empty, so there is always a trailing ", " for the Remove call to cut.
            var sb = new StringBuilder();
            foreach (var participant in participants)
            {
                sb.Append('#').Append(participant.Id).Append(", ");
            }
            sb.Remove(sb.Length - 2, 2);

            m_logger?.LogInformation($"Starting a call with {participants.Count} {(participants.Count == 1 ? "user" : "users")}");

            return await InternalStartCallAsync(requestId, sb.ToString(), isConference).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to start a new call");

            return false;
        }
    }

    /// <summary>
    /// Participants are addressed as '#' plus their id, the same form StartCallAsync builds for
    /// participant lists; id 42 gives "#42".
    /// </summary>
    public async Task<bool> InviteToCallAsync(long callId, long connectionId, long participantId)
    {
        return await InternalInviteToCallAsync(callId, connectionId, $"#{participantId}").ConfigureAwait(false);
    }

    /// <summary>
    /// Validated with the same regex as StartCallAsync; a rejected number returns false before
    /// anything is sent.
    /// </summary>
    public async Task<bool> InviteToCallAsync(long callId, long connectionId, string phoneNumber)
    {
        try
        {
            if (!m_phoneNumberRegex.IsMatch(phoneNumber))
            {
                m_logger?.LogError("Failed to start a call with invalid number. Number must contain only digits with an optional leading '+'.");

                return false;
            }

            m_logger?.LogDebug("Call #{callId}/{connectionId}: join a participant by a number", callId, connectionId);

            return await InternalInviteToCallAsync(callId, connectionId, phoneNumber).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to start a new call");

            return false;
        }
    }

    /// <summary>
    /// Sends the first length bytes of data as one VoiceData frame. If length exceeds the array,
    /// AsSpan throws; the exception is caught and the method returns false.
    /// </summary>
    public async Task<bool> SendVoiceDataAsync(
        long callId,
        long connectionId,
        byte[] data,
        int length)
    {
        try
        {
            // One logging decision per packet, also passed to SendMessageAsync so its own trace
            // lines follow the same decision.
            var shouldLogVoiceData = ShouldLogVoiceData(ref m_sentVoiceDataCount);
            var netVoiceData = new NetVoiceData
            {
                ConnectionInfo = new NetConnectionInfo
                {
                    CallId = callId,
                    ConnectionId = connectionId
                },
                Data = data.AsSpan(0, length),
            };

            var sendResult = await SendMessageAsync(netVoiceData, shouldLogVoiceData).ConfigureAwait(false);
            if (shouldLogVoiceData)
            {
                m_logger?.LogDebug("Call #{0}/{1}: sent command 'VOICEDATA', length {2}", callId, connectionId, length);
            }

            return sendResult;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to send voice data with {length} bytes");
        }

        return false;
    }

    /// <summary>
    /// Tells the server to mute (isAudioOff true) or unmute this leg's audio. The debug line is
    /// written whether or not the send succeeded.
    /// </summary>
    public async Task<bool> SwitchAudioAsync(long callId, long connectionId, bool isAudioOff)
    {
        try
        {
            var netAudioSwitch = new NetAudioSwitch
            {
                ConnectionInfo = new NetConnectionInfo
                {
                    CallId = callId,
                    ConnectionId = connectionId
                },
                IsAudioOff = isAudioOff
            };

            var result = await SendMessageAsync(netAudioSwitch).ConfigureAwait(false);
            m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'AUDIO {(isAudioOff ? "OFF" : "ON")}'");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to switch audio to {(isAudioOff ? "OFF" : "ON")}");
        }

        return false;
    }

    /// <summary>
    /// Answers an incoming call leg. When an AcceptResponse later arrives,
    /// ProcessAcceptResponseMessageAsync replies with a server-relayed ConnectionType.
    /// </summary>
    public async Task<bool> AcceptIncomingCallAsync(long callId, long connectionId)
    {
        try
        {
            var netAccept = new NetAccept
            {
                ConnectionInfo = new NetConnectionInfo
                {
                    CallId = callId,
                    ConnectionId = connectionId
                }
            };

            var result = await SendMessageAsync(netAccept).ConfigureAwait(false);
            m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'ACCEPT'");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to send command 'ACCEPT'");
        }

        return false;
    }

    /// <summary>
    /// Sends one keypad character as given; the method does not check which characters are valid
    /// keys.
    /// </summary>
    public async Task<bool> SendDtmfKeyAsync(long callId, long connectionId, char key)
    {
        try
        {
            var netParticipantDtmf = new NetParticipantDtmf
            {
                ConnectionInfo = new NetConnectionInfo
                {
                    CallId = callId,
                    ConnectionId = connectionId
                },
                Key = key,
            };
            var result = await SendMessageAsync(netParticipantDtmf).ConfigureAwait(false);
            m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'DTMF' with key '{key}'");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to send 'DTMF' command with key '{key}'");
        }

        return false;
    }

    /// <summary>
    /// Uses the '#'-prefixed id form, as in InviteToCallAsync.
    /// </summary>
    public async Task<bool> TransferCallAsync(long callId, long connectionId, long participantId)
    {
        return await InternalTransferCallAsync(callId, connectionId, $"#{participantId}").ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the phone number through unchanged; this path does not apply m_phoneNumberRegex,
    /// unlike the invite and start overloads.
    /// </summary>
    public async Task<bool> TransferCallAsync(long callId, long connectionId, string phoneNumber)
    {
        return await InternalTransferCallAsync(callId, connectionId, phoneNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the server to join call callId with targetCallId. isTransferMode sets the flag on the
    /// message and adds " TRANSFER" to the log text.
    /// </summary>
    public async Task<bool> JoinWithCallAsync(long callId, long connectionId, long targetCallId, bool isTransferMode)
    {
        try
        {
            var netJoin = new NetJoin();
            netJoin.ConnectionInfo = new NetConnectionInfo
            {
                CallId = callId,
                ConnectionId = connectionId
            };
            netJoin.JoinCallId = targetCallId;
            netJoin.IsTransferMode = isTransferMode;

            var result = await SendMessageAsync(netJoin).ConfigureAwait(false);
            m_logger?.LogInformation($"Call #{callId}/{connectionId}: sent command 'JOIN{(isTransferMode ? " TRANSFER" : "")}' with call #{targetCallId}");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to transfer the call");
        }

        return false;
    }

    /// <summary>
    /// Sends any message to the telephony server.
    /// </summary>
    /// <param name="shouldLog">Whether to log send.</param>
    public async Task<bool> SendMessageAsync<T>(T message, bool shouldLog = true)
        where T : INetMessage, new()
    {
        // Declared outside the try so the finally can return the rented buffer on every path,
        // including early returns and exceptions.
        byte[]? packetBuffer = null;

        try
        {
            // A type missing from m_messageTypeToEnum has no wire type byte and cannot be framed.
            if (!m_messageTypeToEnum.TryGetValue(typeof(T), out var messageTypeEnum))
            {
                m_logger?.LogError($"Failed to find a value for type '{typeof(T)}");

                return false;
            }

            // Before authorization, only the three session authorize messages may go out. Anything
            // else, such as an Invite sent while reconnecting, is logged and returns false.
            if (!m_isAuthorized
                && messageTypeEnum != TelephonyMessageType.SessionAuthorize
                && messageTypeEnum != TelephonyMessageType.SessionAuthorizeResponse
                && messageTypeEnum != TelephonyMessageType.SessionAuthorizeServerResponse)
            {
                m_logger?.LogError($"Failed to send message '{messageTypeEnum}', connection isn't authorized");

                return false;
            }

            // A missing serializer returns false without logging.
            var serializer = m_messagesSerializerFactory.Get<T>();
            if (serializer == null)
            {
                return false;
            }

            // Create packet buffer from pool: 2bytes - total packet length, 1byte - type, n-bytes - message serialized
            var serializeMessageSize = serializer.GetSize(message);
            // Frame size is the payload size plus 3 header bytes, so a 40-byte payload makes a
            // 43-byte frame. Rent may return a larger array, so only packetBufferLength bytes are
            // sent. The length field is written with BitConverter in machine byte order.
            var packetBufferLength = serializeMessageSize + 2 + 1;
            packetBuffer = ArrayPool<byte>.Shared.Rent(packetBufferLength);

            // packet type (1 byte)
            packetBuffer[0] = (byte)messageTypeEnum;
            // datagram length without packet type and datagram length itself (2 bytes)
            BitConverter.TryWriteBytes(packetBuffer.AsSpan(1), (ushort)serializeMessageSize);

            // serializing
            var serializedLength = serializer.Serialize(message, packetBuffer.AsSpan(3));
            // Serialize writes the payload after the 3 header bytes, and a result of 0 counts as
            // failure. The header length and the number of bytes sent both come from GetSize, not
            // from this result.
            if (serializedLength == 0)
            {
                return false;
            }

            var sendId = Interlocked.Increment(ref m_sendTraceIndex);
            var readyTimestamp = Stopwatch.GetTimestamp();
            // The client is read once into a local so the log lines and the send use the same
            // instance, even if a reconnect replaces m_networkClient in the meantime. If it is
            // null, the send below throws, the exception is caught, and the method returns false.
            var client = m_networkClient;
            if (shouldLog)
            {
                // Timestamps are Stopwatch ticks converted to milliseconds: with Frequency
                // 10,000,000 and a timestamp of 25,000,000, the log shows 2500.000.
                m_logger?.LogDebug(
                    "[TelephonySend] Prepared command {Command}, length {Length} (socket #{SocketId}), send_id={SendId}, ready_clock_ms={ReadyMs:F3}",
                    messageTypeEnum,
                    serializedLength,
                    client?.SocketId ?? 0L,
                    sendId,
                    readyTimestamp * 1000d / Stopwatch.Frequency);
            }

            // The send is tied to the processing token, so a reconnect or Disconnect cancels a
            // send in flight. It is not tied to the per-attempt connect timeout.
            var result = await client!
                .SendBytesAsync(packetBuffer.AsMemory(0, packetBufferLength), m_processingTokenSource!.Token, sendId, shouldLog)
                .ConfigureAwait(false);
            // Failures are logged even when shouldLog is false, so failed voice sends still appear
            // in the log.
            if (shouldLog || !result)
            {
                m_logger?.LogDebug(
                    result
                        ? "[TelephonySend] Sent command {Command}, length {Length} (socket #{SocketId}), send_id={SendId}, success={Success}, ready_clock_ms={ReadyMs:F3}, result_clock_ms={ResultMs:F3}"
                        : "[TelephonySend] Failed to send command {Command}, length {Length} (socket #{SocketId}), send_id={SendId}, success={Success}, ready_clock_ms={ReadyMs:F3}, result_clock_ms={ResultMs:F3}",
                    messageTypeEnum,
                    serializedLength,
                    client?.SocketId ?? 0L,
                    sendId,
                    result,
                    readyTimestamp * 1000d / Stopwatch.Frequency,
                    Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
            }

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to send message for type '{typeof(T)}'");
        }
        finally
        {
            // Giving back buffer to the pool
            if (packetBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(packetBuffer);
            }
        }

        return false;
    }

    /// <summary>
    /// Background read loop for one session, started by ReconnectAsync after a successful connect.
    /// It reads chunks into one pooled buffer of MaxPacketLength bytes and hands each chunk to
    /// ProcessChunks. On an empty read or any exception it starts a reconnect, unless its token is
    /// cancelled, which means a reconnect or Disconnect has already ended the session.
    /// </summary>
    private async Task ReadingChunksProcessAsync()
    {
        byte[]? buffer = null;
        // Captured once so the loop keeps watching its own session's token even after
        // ReconnectAsync replaces m_processingTokenSource.
        var localCancellationToken = m_processingTokenSource!.Token;
        try
        {
            buffer = ArrayPool<byte>.Shared.Rent(m_telephonyOptions.MaxPacketLength);
            while (!localCancellationToken.IsCancellationRequested)
            {
                var bufSize = await m_networkClient!.ReadChunkAsync(buffer, localCancellationToken).ConfigureAwait(false);
                if (m_processingTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // A zero-length read is taken as the connection closing. ReconnectAsync is started
                // without awaiting and cancels this session's token first; the return also skips
                // the reconnect at the end of the method, so only one reconnect is started from
                // this path.
                if (bufSize == 0)
                {
                    m_logger.LogInformation($"Empty chunk buffer read from TelephonyNetworkClient, will reconnect, (socket #{m_networkClient?.SocketId}).");
                    ReconnectAsync();
                    return;
                }

                // ProcessChunks copies each payload into its own rented buffer, so clearing the
                // shared buffer afterwards leaves queued packets intact. A malformed chunk throws
                // out of the loop into the catch below.
                ProcessChunks(buffer.AsSpan(0, bufSize), localCancellationToken);
                Array.Clear(buffer, 0, bufSize);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to read chunks");
        }
        finally
        {
            if (buffer != null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // Reached after an exception. A cancelled token means the session was ended on purpose, so
        // no reconnect is started.
        if (!localCancellationToken.IsCancellationRequested)
        {
            ReconnectAsync();
        }
    }

    /// <summary>
    /// Splits one read chunk into frames: a type byte, a 2-byte payload length read with
    /// BitConverter, then the payload. One MessagePacket is queued per frame. For example, 13 bytes
    /// holding type 5, length 10 and 10 payload bytes yield one 10-byte packet and leave nothing. A
    /// remainder under 8 bytes, or shorter than its stated length, throws
    /// InvalidOperationException, so each chunk must hold whole frames.
    /// </summary>
    private void ProcessChunks(Span<byte> buffer, CancellationToken cancellationToken)
    {
        while (buffer.Length > 0 && !cancellationToken.IsCancellationRequested)
        {
            if (buffer.Length < 8)
            {
                throw new InvalidOperationException();
            }

            var messageTypeNumber = buffer[0];
            var packetLength = BitConverter.ToUInt16(buffer.Slice(1, 2));
            if (buffer.Length < 3 + packetLength)
            {
                throw new InvalidOperationException();
            }

            // The rented array may be longer than packetLength; the packet's Length records the
            // real size. The array passes to the queue and then to ProcessMessagePacketAsync,
            // which returns it to the pool.
            var packetBuffer = ArrayPool<byte>.Shared.Rent(packetLength);
            var packetSpan = buffer.Slice(3, packetLength);
            packetSpan.CopyTo(packetBuffer.AsSpan());
            m_messages.Enqueue(new(){ MessageTypeNumber = messageTypeNumber, Buffer = packetBuffer, Length = packetLength });
            // One Release per Enqueue keeps the semaphore count equal to the number of packets the
            // handling loop may take.
            m_messagesSemaphore.Release();
            buffer = buffer.Slice(3 + packetLength);
        }
    }

    /// <summary>
    /// Single consumer of m_messages. Packets are processed strictly one at a time, and each
    /// handler is awaited before the next packet, so a slow handler delays every later packet,
    /// pings included.
    /// </summary>
    private async Task HandlingMessagesProcessAsync()
    {
        if (Interlocked.Increment(ref m_isMessagesProcessing) != 1)
        {
            return;
        }

        try
        {
            var localCancellationToken = m_processingTokenSource!.Token;
            if (localCancellationToken.IsCancellationRequested)
            {
                return;
            }

            while (true)
            {
                if (localCancellationToken.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    // The 1-second timeout makes the loop re-check cancellation at least once a
                    // second. A successful wait that finds the queue empty, as after Disconnect
                    // clears it, simply loops again.
                    var waitResult = await m_messagesSemaphore.WaitAsync(1000, localCancellationToken).ConfigureAwait(false);
                    if (waitResult)
                    {
                        if (m_messages.TryDequeue(out var packet))
                        {
                            await ProcessMessagePacketAsync(packet).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait lands here; on the next pass the loop sees the
                    // cancelled token and leaves.
                    m_logger?.LogTrace("Handling network messages was cancelled");
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop continues with the next packet.
                    m_logger?.LogError(e, "Failed to process messages");
                }
            }
        }
        finally
        {
            // Reopens the guard so the loop started after the next successful connect can run.
            m_isMessagesProcessing = 0;
        }
    }

    /// <summary>
    /// One received frame: the wire type byte, a pooled buffer that may be longer than the payload,
    /// and the payload length.
    /// </summary>
    internal readonly struct MessagePacket
    {
        public int MessageTypeNumber { get; init; }
        public byte[] Buffer { get; init; }
        public int Length { get; init; }

        public Span<byte> AsSpan() => new(Buffer, 0, Length);
    }

    /// <summary>
    /// Routes a packet to its handler by type. The pooled buffer is returned in the finally on
    /// every path, once the awaited handler has finished.
    /// </summary>
    private async Task ProcessMessagePacketAsync(MessagePacket packet)
    {
        try
        {
            // The byte is cast without a range check; a value with no matching case falls to the
            // default branch and is logged.
            var messageTypeEnum = (TelephonyMessageType)packet.MessageTypeNumber;
            // Before authorization, only the server's SessionAuthorize and
            // SessionAuthorizeServerResponse are processed; a ping arriving that early, for
            // example, is logged and dropped.
            if (!m_isAuthorized
                && messageTypeEnum != TelephonyMessageType.SessionAuthorize
                && messageTypeEnum != TelephonyMessageType.SessionAuthorizeServerResponse)
            {
                m_logger?.LogError($"Failed to receive message '{messageTypeEnum}' but connection isn't authorized");

                return;
            }

            // Non-voice packets are always logged. Voice packets advance m_receivedVoiceDataCount
            // and are logged according to VOICE_DATA_LOG_INTERVAL.
            var shouldLogVoiceData = messageTypeEnum != TelephonyMessageType.VoiceData || ShouldLogVoiceData(ref m_receivedVoiceDataCount);
            if (shouldLogVoiceData)
            {
                m_logger?.LogDebug("Received command '{0}', packet.Length='{1}'.", messageTypeEnum, packet.Length);
            }

            switch (messageTypeEnum)
            {
                case TelephonyMessageType.VoiceData:
                    await ProcessVoiceDataMessageAsync(packet, shouldLogVoiceData).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.SessionPing:
                    // A ping only informs the pinger; no handler callback is made.
                    m_sessionPinger.PingReceived();
                    break;
                case TelephonyMessageType.SessionAuthorize:
                    await ProcessSessionAuthorizeMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.SessionAuthorizeServerResponse:
                    ProcessSessionAuthorizeServerResponse(packet);
                    break;
                case TelephonyMessageType.InviteResponse:
                    await ProcessInviteResponseMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.AcceptResponse:
                    await ProcessAcceptResponseMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.Cancel:
                    await ProcessCancelMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.Finish:
                    await ProcessFinishMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantInvite:
                    await ProcessParticipantInviteMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantAccept:
                    await ProcessParticipantAcceptMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantAddResponse:
                    await ProcessParticipantAddResponseMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantUpdate:
                    await ProcessParticipantUpdateMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.ParticipantUpdateState:
                    await ProcessParticipantUpdateStateMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.UsersStatusUpdate:
                    await ProcessUsersStatusUpdateMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.TransferResponse:
                    await ProcessTransferResponseMessageAsync(packet).ConfigureAwait(false);
                    break;
                case TelephonyMessageType.HistoryUpdate:
                    await ProcessHistoryUpdate(packet).ConfigureAwait(false);
                    break;
                default:
                    m_logger?.LogError($"There is no handler to process message '{messageTypeEnum}'");
                    break;
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to process message {packet.MessageTypeNumber}");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packet.Buffer);
        }
    }

    /// <summary>
    /// Shared by both InviteToCallAsync overloads. numberString is either a validated phone number
    /// or "#id", and RequestId is filled with callId.
    /// </summary>
    private async Task<bool> InternalInviteToCallAsync(long callId, long connectionId, string numberString)
    {
        try
        {
            var netParticipantAdd = new NetParticipantAdd();
            netParticipantAdd.RequestId = callId;
            netParticipantAdd.ConnectionInfo = new NetConnectionInfo
            {
                CallId = callId,
                ConnectionId = connectionId
            };
            netParticipantAdd.NumberString = numberString;

            var result = await SendMessageAsync(netParticipantAdd).ConfigureAwait(false);
            m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'PARTICIPANT ADD' by a number");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to invite a participant to the call");
        }

        return false;
    }

    /// <summary>
    /// Shared by both TransferCallAsync overloads. It has the same shape as the invite path but
    /// sends a Transfer message, again with RequestId set to callId.
    /// </summary>
    private async Task<bool> InternalTransferCallAsync(long callId, long connectionId, string numberString)
    {
        try
        {
            var netTransfer = new NetTransfer();
            netTransfer.RequestId = callId;
            netTransfer.ConnectionInfo = new NetConnectionInfo
            {
                CallId = callId,
                ConnectionId = connectionId
            };
            netTransfer.NumberString = numberString;

            var result = await SendMessageAsync(netTransfer).ConfigureAwait(false);
            m_logger?.LogDebug($"Call #{callId}/{connectionId}: sent command 'TRANSFER' to number '{numberString}'");

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{callId}/{connectionId}: failed to transfer the call");
        }

        return false;
    }

    /// <summary>
    /// Sends an Invite whose NumberString is a phone number or a "#id, #id" list. requestId goes
    /// into the message, and the InviteResponse handler logs a RequestId as the internal call
    /// number.
    /// </summary>
    private async Task<bool> InternalStartCallAsync(long requestId, string numberString, bool isConference)
    {
        try
        {
            var netInvite = new NetInvite();
            netInvite.RequestId = requestId;
            netInvite.NumberString = numberString;
            // ConferenceMode is a byte flag: 1 for a conference, 0 otherwise.
            netInvite.ConferenceMode = (byte)(isConference ? 1 : 0);

            var result = await SendMessageAsync(netInvite).ConfigureAwait(false);
            if (result)
            {
                m_logger?.LogDebug($"Sent command 'INVITE' by a number (internal call #{requestId})");
            }

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to start a new call request #{requestId}");
        }

        return false;
    }

    private async Task ProcessVoiceDataMessageAsync(MessagePacket packet, bool shouldLogVoiceData)
    {
        // NetVoiceData is disposable and is disposed when this method returns, after the voice
        // handler's task completes, so the handler must not keep using it afterwards.
        using var netVoiceData = DeserializeMessage<NetVoiceData>(packet);
        try
        {
            if (shouldLogVoiceData)
            {
                m_logger?.LogDebug("Call #{0}/{1}: received audio-data with {2} bytes",
                    netVoiceData?.ConnectionInfo.CallId,
                    netVoiceData?.ConnectionInfo.ConnectionId,
                    netVoiceData?.Data.Length);
            }

            if (m_telephonyVoicePacketHandler != null)
            {
                await m_telephonyVoicePacketHandler.ReceiveVoicePacketAsync(netVoiceData!).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netVoiceData?.ConnectionInfo.CallId}/{netVoiceData?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetVoiceData)}'");
        }
    }

    /// <summary>
    /// Atomically increments the counter passed by ref and reports whether it reached a multiple of
    /// VOICE_DATA_LOG_INTERVAL; with an interval of 4, counts 4, 8 and 12 return true. The ref
    /// parameter keeps sent and received counts separate.
    /// </summary>
    private static bool ShouldLogVoiceData(ref int voiceDataCount)
    {
        return Interlocked.Increment(ref voiceDataCount) % VOICE_DATA_LOG_INTERVAL == 0;
    }

    /// <summary>
    /// Answers the server's SessionAuthorize. The authenticator builds the reply from the request,
    /// the version and the host, and the reply is sent as SessionAuthorizeResponse, which
    /// SendMessageAsync allows before authorization. A null reply or a failed send starts a
    /// reconnect unless processing is already cancelled.
    /// </summary>
    private async Task ProcessSessionAuthorizeMessageAsync(MessagePacket packet)
    {
        var netSessionAuthorize = DeserializeMessage<NetSessionAuthorize>(packet);
        try
        {
            var result = false;
            var sessionAuthorizeResponse = m_sessionAuthenticator.ProcessSessionAuthorize(netSessionAuthorize, m_communicatorVersion, m_host);
            if (sessionAuthorizeResponse != null)
            {
                result = await SendMessageAsync(sessionAuthorizeResponse).ConfigureAwait(false);
                if (result)
                {
                    m_logger?.LogInformation($"Sent command 'SESSION AUTHORIZE RESPONSE' to GalteVan Telephony, (socket #{m_networkClient!.SocketId})");
                }

                // Logs the address list carried in the reply, at trace level.
                var ipAddresses = string.Join(',', sessionAuthorizeResponse.IpAddresses.Select(i => $"{i.Ip}:{i.Port}"));
                m_logger?.LogTrace("To ips [" + ipAddresses + "])");
            }

            if (!result && !m_processingTokenSource!.IsCancellationRequested)
            {
                m_logger?.LogInformation($"Session authorization was unsuccessful, will reconnect, (socket #{m_networkClient!.SocketId})");
                ReconnectAsync();
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to process 'NetSessionAuthorize'");
        }
    }

    /// <summary>
    /// Completes the handshake once the authenticator accepts the server's response.
    /// </summary>
    private void ProcessSessionAuthorizeServerResponse(MessagePacket packet)
    {
        var netSessionAuthorizeResponse = DeserializeMessage<NetSessionAuthorizeServerResponse>(packet);
        try
        {
            var authorizationResult = m_sessionAuthenticator.ProcessSessionAuthorizeResponse(netSessionAuthorizeResponse, m_host);
            // A rejected response restarts the whole connect cycle, unless processing is already
            // cancelled.
            if (!authorizationResult && !m_processingTokenSource!.IsCancellationRequested)
            {
                m_logger?.LogInformation($"Session authorization was unsuccessful, will reconnect, (socket #{m_networkClient!.SocketId})");
                ReconnectAsync();
            }
            else
            {
                // Clearing m_startedConnectionAt and stamping m_lastConnectionAt make the next
                // reconnect's delay count from this moment: a drop within 2 seconds waits, while a
                // later drop retries at once.
                m_startedConnectionAt = null;
                m_lastConnectionAt = DateTime.Now;
                m_isAuthorized = true;
                // Pinging starts only now, with timeouts taken from the server's response and this
                // session's token; ReconnectAsync calls StopPing before the next attempt.
                m_sessionPinger.StartPing(this, netSessionAuthorizeResponse.PingTimeout, netSessionAuthorizeResponse.PingReceiveTimeout, m_processingTokenSource!.Token);

                // The event fires only on an actual change to Connected.
                if (m_currentState != TelephonyState.Connected)
                {
                    m_currentState = TelephonyState.Connected;
                    TriggerStateChanged(TelephonyState.Connected);
                }
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to process 'NetSessionAuthorizeServerResponse'");
        }
    }

    /// <summary>
    /// Logs each participant's id, state and audio flag, then forwards the response to the call
    /// handler.
    /// </summary>
    private async Task ProcessInviteResponseMessageAsync(MessagePacket packet)
    {
        var netInviteResponse = DeserializeMessage<NetInviteResponse>(packet);
        try
        {
            m_logger?.LogDebug($"Call #{netInviteResponse.ConnectionInfo.CallId}/{netInviteResponse.ConnectionInfo.ConnectionId}:" +
                $" received command 'INVITE RESPONSE' with participants [{{{string.Join("}, {", netInviteResponse.Participants.Select(p => $"Id={p.Id}, State={p.State}, AudioOff={p.AudioOff}"))}}}]" +
                $"(internal call #{netInviteResponse.RequestId}) code: {netInviteResponse.Code}");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetInviteResponseAsync(netInviteResponse).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netInviteResponse?.ConnectionInfo.CallId}/{netInviteResponse?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetInviteResponse)}'");
        }
    }

    /// <summary>
    /// Every AcceptResponse is answered with a ConnectionType whose IsP2PMode is false, so the call
    /// goes through the server; the call handler is not called here.
    /// </summary>
    private async Task ProcessAcceptResponseMessageAsync(MessagePacket packet)
    {
        var netAcceptResponse = DeserializeMessage<NetAcceptResponse>(packet);
        var logMarker = $"Call #{netAcceptResponse?.ConnectionInfo.CallId}/{netAcceptResponse?.ConnectionInfo.ConnectionId}";
        try
        {
            m_logger?.LogDebug(logMarker + ": received command 'ACCEPT RESPONSE'");

            var connectionTypeMessage = new NetConnectionType();
            connectionTypeMessage.ConnectionInfo = netAcceptResponse!.ConnectionInfo;
            connectionTypeMessage.IsP2PMode = false;

            await SendMessageAsync(connectionTypeMessage).ConfigureAwait(false);
            m_logger?.LogDebug($"{logMarker}: sent command 'CONNECTION TYPE' via GalteVan Telephony, IsP2PMode={connectionTypeMessage.IsP2PMode}");
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, logMarker + ": failed to process 'NetAcceptResponse'");
        }
    }

    /// <summary>
    /// Logs the cancelled leg and hands the message to the call handler, if one is set.
    /// </summary>
    private async Task ProcessCancelMessageAsync(MessagePacket packet)
    {
        var netCancel = DeserializeMessage<NetCancel>(packet);
        try
        {
            m_logger?.LogInformation($"Call #{netCancel?.ConnectionInfo.CallId}/{netCancel?.ConnectionInfo.ConnectionId}: received command 'CANCEL'");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetCancelAsync(netCancel!).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to process '{nameof(NetCancel)}'");
        }
    }

    /// <summary>
    /// GetCloseResultText turns the close reason into log text; the call handler then receives the
    /// whole message.
    /// </summary>
    private async Task ProcessFinishMessageAsync(MessagePacket packet)
    {
        var netFinish = DeserializeMessage<NetFinish>(packet);
        try
        {
            m_logger?.LogInformation($"Call #{netFinish?.ConnectionInfo.CallId}/{netFinish?.ConnectionInfo.ConnectionId}:" +
                $" received command 'FINISH' with result '{GetCloseResultText(netFinish!.CloseResult)}'");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetFinishAsync(netFinish!).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to process '{nameof(NetFinish)}'");
        }
    }

    /// <summary>
    /// Acknowledges a participant invite with a ParticipantInviteResponse carrying the same
    /// ConnectionInfo. The call handler is notified only if that reply was sent.
    /// </summary>
    private async Task ProcessParticipantInviteMessageAsync(MessagePacket packet)
    {
        var netInvite = DeserializeMessage<NetParticipantInvite>(packet);
        var logMarker = $"Call #{netInvite?.ConnectionInfo.CallId}/{netInvite?.ConnectionInfo.ConnectionId}";
        try
        {
            m_logger?.LogDebug($"{logMarker}: received command 'PARTICIPANT INVITE'" +
                $" with participants [{{{string.Join("}, {", netInvite.Participants.Select(p => $"Id={p.Id}, State={p.State}, AudioOff={p.AudioOff}"))}}}]" +
                $" (connection #'{netInvite!.ConnectionInfo.ConnectionId}'");

            var netMessage = new NetParticipantInviteResponse
            {
                ConnectionInfo = netInvite.ConnectionInfo
            };

            var result = await SendMessageAsync(netMessage).ConfigureAwait(false);
            m_logger?.LogDebug($"{logMarker}: sent command 'PARTICIPANT INVITE RESPONSE'");
            if (result && m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetParticipantInviteAsync(netInvite).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"{logMarker}: failed to process '{nameof(NetParticipantInvite)}'");
        }
    }

    /// <summary>
    /// Only when ParticipantConnectionId differs from this leg's ConnectionId does it send a
    /// non-P2P ConnectionType and then notify the call handler. When the two ids match, nothing is
    /// sent and the handler is not called.
    /// </summary>
    private async Task ProcessParticipantAcceptMessageAsync(MessagePacket packet)
    {
        var netParticipantAccept = DeserializeMessage<NetParticipantAccept>(packet);
        var logMarker = $"Call #{netParticipantAccept?.ConnectionInfo.CallId}/{netParticipantAccept?.ConnectionInfo.ConnectionId}";
        try
        {
            m_logger?.LogInformation($"{logMarker}: received command 'PARTICIPANT ACCEPT' with participant connection id #{netParticipantAccept!.ParticipantConnectionId}");
            if (netParticipantAccept.ParticipantConnectionId != netParticipantAccept.ConnectionInfo.ConnectionId)
            {
                m_logger?.LogTrace("Interlocutor suggests p2p connection. It is rejected and switched to server connection");

                var connectionTypeMessage = new NetConnectionType();
                connectionTypeMessage.ConnectionInfo = netParticipantAccept.ConnectionInfo;
                connectionTypeMessage.IsP2PMode = false;

                await SendMessageAsync(connectionTypeMessage).ConfigureAwait(false);
                m_logger?.LogInformation($"{logMarker}: sent command 'CONNECTION TYPE' via GalteVan Telephony, IsP2PMode={connectionTypeMessage.IsP2PMode}");

                if (m_telephonyCallHandler != null)
                {
                    await m_telephonyCallHandler.HandleNetParticipantAcceptAsync(netParticipantAccept).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, logMarker + ": failed to process 'NetParticipantAccept'");
        }
    }

    /// <summary>
    /// Passed to the call handler without being logged first.
    /// </summary>
    private async Task ProcessParticipantAddResponseMessageAsync(MessagePacket packet)
    {
        var netParticipantAddResponse = DeserializeMessage<NetParticipantAddResponse>(packet);
        try
        {
            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetParticipantAddResponseAsync(netParticipantAddResponse!).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netParticipantAddResponse?.ConnectionInfo.CallId}/{netParticipantAddResponse?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetParticipantAddResponse)}'");
        }
    }

    /// <summary>
    /// Logs the participant's id, new state and audio flag, then forwards the update to the call
    /// handler.
    /// </summary>
    private async Task ProcessParticipantUpdateMessageAsync(MessagePacket packet)
    {
        var netParticipantUpdate = DeserializeMessage<NetParticipantUpdate>(packet);
        try
        {
            m_logger?.LogInformation($"Call #{netParticipantUpdate?.ConnectionInfo.CallId}/{netParticipantUpdate?.ConnectionInfo.ConnectionId}: " +
                $"received command 'PARTICIPANT UPDATE' participant #{netParticipantUpdate!.Participant.Id} " +
                $"new state '{netParticipantUpdate.Participant.State}', audio {(netParticipantUpdate.Participant.AudioOff ? "OFF" : "ON")}");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetParticipantUpdateAsync(netParticipantUpdate).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netParticipantUpdate?.ConnectionInfo.CallId}/{netParticipantUpdate?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetParticipantUpdate)}'");
        }
    }

    /// <summary>
    /// Like the participant update, but the message identifies the participant by connection id and
    /// carries the state and audio flag directly.
    /// </summary>
    private async Task ProcessParticipantUpdateStateMessageAsync(MessagePacket packet)
    {
        var netParticipantUpdateState = DeserializeMessage<NetParticipantUpdateState>(packet);
        try
        {
            m_logger?.LogInformation($"Call #{netParticipantUpdateState?.ConnectionInfo.CallId}/{netParticipantUpdateState?.ConnectionInfo.ConnectionId}: " +
                $"received command 'PARTICIPANT UPDATE STATE' participant connection id #{netParticipantUpdateState!.ParticipantConnectionId} " +
                $"new state '{netParticipantUpdateState.State}', audio {(netParticipantUpdateState.IsAudioOff ? "OFF" : "ON")}");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetParticipantUpdateStateAsync(netParticipantUpdateState).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netParticipantUpdateState?.ConnectionInfo.CallId}/{netParticipantUpdateState?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetParticipantUpdateState)}'");
        }
    }

    /// <summary>
    /// The handler is read into a local, so a Disconnect that nulls the field between the check and
    /// the call cannot produce a null call.
    /// </summary>
    private async Task ProcessHistoryUpdate(MessagePacket packet)
    {
        var message = DeserializeMessage<NetHistoryUpdate>(packet);
        try
        {
            var marker = $"Call #{message?.CallId}";
            m_logger?.LogInformation($"{marker}: received command 'HISTORY UPDATE'");

            var callHandler = m_telephonyCallHandler;
            if (callHandler != null)
            {
                await callHandler.HandleNetHistoryUpdateAsync(message).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{message?.CallId}: failed to process 'HISTORY UPDATE'");
        }
    }

    /// <summary>
    /// Routed to the message handler rather than the call handler, after logging whether it is a
    /// full update and the user and online counts.
    /// </summary>
    private async Task ProcessUsersStatusUpdateMessageAsync(MessagePacket packet)
    {
        var netUserStatusUpdate = DeserializeMessage<NetUsersStatusUpdate>(packet);
        try
        {
            m_logger?.LogDebug($"Received command 'USERS STATUS UPDATE' {(netUserStatusUpdate.IsFullUpdate ? "with" : "without")} full update, " +
                $"count {netUserStatusUpdate.UserCount}, online count {netUserStatusUpdate.OnlineUserCount}");

            if (m_telephonyMessageHandler != null)
            {
                await m_telephonyMessageHandler.HandleNetUsersStatusUpdateAsync(netUserStatusUpdate).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to process '{nameof(NetUsersStatusUpdate)}'");
        }
    }

    /// <summary>
    /// Forwarded to the call handler; on failure the call and connection ids are logged.
    /// </summary>
    private async Task ProcessTransferResponseMessageAsync(MessagePacket packet)
    {
        var netTransferResponse = DeserializeMessage<NetTransferResponse>(packet);
        try
        {
            m_logger?.LogDebug("Received command 'TRANSFER RESPONSE'");

            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleNetTransferResponseAsync(netTransferResponse!).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Call #{netTransferResponse?.ConnectionInfo.CallId}/{netTransferResponse?.ConnectionInfo.ConnectionId}: failed to process '{nameof(NetTransferResponse)}'");
        }
    }

    /// <summary>
    /// Tears down the current session and retries until an attempt connects and sends its authorize
    /// request, or until processing is cancelled. ConnectAsync calls it, and the read loop and
    /// authorization handlers call it without awaiting, so calls can overlap; the exchange below
    /// makes any extra call return at once.
    /// </summary>
    public async Task ReconnectAsync()
    {
        try
        {
            // Only one reconnection process should run at a time
            if (Interlocked.Exchange(ref m_isConnecting, 1) == 1)
            {
                return;
            }

            m_logger.LogDebug("Telephony protocol manager reconnecting");

            // Stopping the pinger
            m_sessionPinger.StopPing();
            // Cancelling ends the old session's read and handling loops and any send in flight
            // before the source is disposed.
            m_processingTokenSource?.Cancel();
            m_processingTokenSource?.Dispose();

            // The call handler hears about the lost connection only if the session had reached
            // Connected.
            if (m_currentState == TelephonyState.Connected)
            {
                await ProcessDisconnectionAsync().ConfigureAwait(false);
            }

            // Start next attempt
            m_currentState = TelephonyState.Connecting;
            TriggerStateChanged(m_currentState);
            m_isAuthorized = false;
            // New session scope linked to the lifetime source. If ConnectAsync was never called,
            // this line throws, and the outer catch logs the error.
            m_processingTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_connectionTokenSource!.Token);

            // Attempts to connect until the processing is cancelled (means Disconnect() has been called)
            while (!m_processingTokenSource.Token.IsCancellationRequested)
            {
                // Each attempt gets its own source, and the previous one is disposed, so
                // ResetCurrentConnectingAttempt cancels only the attempt in progress.
                m_currentConnectingAttemptTokenSource?.Dispose();
                m_currentConnectingAttemptTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_processingTokenSource!.Token);
                // ConnectDelayAsync catches its own cancellation, so the loop always goes on to
                // the connect step.
                await ConnectDelayAsync(m_currentConnectingAttemptTokenSource!.Token).ConfigureAwait(false);

                try
                {
                    // The attempt is cancelled by whichever comes first: the 20-second timeout, a
                    // reset of this attempt, or cancellation of the session or connection.
                    using var timeoutCancellationTokenSource = new CancellationTokenSource(CONNECTION_TIMEOUT_MS);
                    using var localCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                        m_currentConnectingAttemptTokenSource!.Token,
                        timeoutCancellationTokenSource.Token);
                    var connectResult = await ConnectAsync(localCancellationTokenSource.Token).ConfigureAwait(false);
                    if (connectResult)
                    {
                        // The flag is cleared before the loops start, so a failure they detect can
                        // begin a new reconnect.
                        m_isConnecting = 0;
                        // Read and process chunks (so-called frames)
                        _ = ReadingChunksProcessAsync();
                        // Handling of incoming messages
                        _ = HandlingMessagesProcessAsync();
                        return;
                    }
                }
                catch (Exception e)
                {
                    m_logger?.LogError(e, "Failed to connect to Galtevan Server");
                }
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Error connecting to telephony: " + e.Message);
        }

        // Reached when the loop ends by cancellation or after an exception; clearing the flag lets
        // a later call reconnect.
        m_isConnecting = 0;
    }

    /// <summary>
    /// Aborts the attempt in progress without ending the retry loop. Clearing m_startedConnectionAt
    /// means the next attempt's delay is recomputed; if the last connection was over 2 seconds ago,
    /// the next attempt starts at once. An ObjectDisposedException from an already disposed attempt
    /// source is ignored.
    /// </summary>
    public void ResetCurrentConnectingAttempt()
    {
        try
        {
            m_startedConnectionAt = null;
            m_currentConnectingAttemptTokenSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Error resetting current connecting attempt: " + e.Message);
        }
    }

    /// <summary>
    /// Back-off before each attempt. The first attempt of a run starts immediately, unless the
    /// previous connection was made under 2 seconds ago. Later attempts wait for the time elapsed
    /// since the run began, kept between 2,000 and 30,000 ms: 5 seconds in gives 5,000 ms, 1 second
    /// in gives 2,000, and 50 seconds in gives 30,000.
    /// </summary>
    private async Task ConnectDelayAsync(CancellationToken cancellationToken)
    {
        if (m_startedConnectionAt == null)
        {
            // A reconnect soon after a connection counts from that connection, so 0.5 s after
            // connecting the wait is the 2,000 ms minimum rather than none.
            if (m_lastConnectionAt != null && DateTime.Now - m_lastConnectionAt < TimeSpan.FromSeconds(2))
            {
                m_startedConnectionAt = m_lastConnectionAt;
            }
            else
            {
                m_startedConnectionAt = DateTime.Now;
                return;
            }
        }

        try
        {
            var maximumDelay = 30_000;
            var minimalDelay = 2_000;
            var realDelay = DateTime.Now - m_startedConnectionAt.Value;
            var delay = (int)Math.Min(maximumDelay, Math.Max(minimalDelay, realDelay.TotalMilliseconds));
            // Always true, given the 2,000 ms floor.
            if (delay > 0)
            {
                m_logger.LogDebug("Connection delay {0}", delay);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay just ends early; the caller continues to the connect step.
            m_logger?.LogTrace("Delay between attempts to connect to Galtevan Server was cancelled");
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to wait the delay between connection attempts");
        }
    }

    /// <summary>
    /// One attempt: replaces the network client, connects to m_host, asks the authenticator for a
    /// SessionAuthorize and sends it. true means only that the request went out; authorization
    /// finishes later in the handling loop. On failure it disposes the client and sets
    /// ConnectionCancelled if processing was cancelled, or Unavailable otherwise.
    /// </summary>
    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The previous client is disposed before it is replaced.
            m_networkClient?.Dispose();
            m_networkClient = new TelephonyNetworkClient(m_loggerFactory.CreateLogger<TelephonyNetworkClient>(), m_telephonyOptions);

            var connectResult = await m_networkClient.ConnectAsync(m_host!, cancellationToken).ConfigureAwait(false);
            if (connectResult)
            {
                var netSessionAuthorize = await m_sessionAuthenticator.GetNetSessionAuthorize(m_userId, m_communicatorVersion, cancellationToken).ConfigureAwait(false);
                // A null authorize message means access is denied. The state becomes AccessDenied,
                // raised only on change, and the attempt returns false, so the retry loop tries
                // again after the next delay.
                if (netSessionAuthorize == null)
                {
                    if (m_currentState != TelephonyState.AccessDenied)
                    {
                        m_currentState = TelephonyState.AccessDenied;
                        TriggerStateChanged(TelephonyState.AccessDenied);
                    }

                    return false;
                }

                // Allowed before authorization by the check in SendMessageAsync. It is sent over
                // the processing token, not this attempt's timeout token.
                var sendSessionAuthorizeResult = await SendMessageAsync(netSessionAuthorize).ConfigureAwait(false);
                if (sendSessionAuthorizeResult)
                {
                    m_logger?.LogInformation($"Sent command 'SESSION AUTHORIZE' to GalteVan Telephony (socket #{m_networkClient.SocketId})");
                }

                if (sendSessionAuthorizeResult)
                {
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout, an attempt reset and session cancellation all arrive here as
            // OperationCanceledException and share this timeout message.
            m_logger?.LogWarning($"Connection attempt to Galtevan Server timed out after {CONNECTION_TIMEOUT_MS} ms.");
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to connect to Galtevan Server");
        }

        m_networkClient?.Dispose();
        m_networkClient = null;
        // ConnectionCancelled is chosen when the whole session was cancelled, and Unavailable for
        // any other failure; each is raised only when the state actually changes.
        if (m_processingTokenSource.IsCancellationRequested && m_currentState != TelephonyState.ConnectionCancelled)
        {
            m_currentState = TelephonyState.ConnectionCancelled;
            TriggerStateChanged(TelephonyState.ConnectionCancelled);
            return false;
        }

        if (!m_processingTokenSource.IsCancellationRequested && m_currentState != TelephonyState.Unavailable)
        {
            m_currentState = TelephonyState.Unavailable;
            TriggerStateChanged(TelephonyState.Unavailable);
        }

        return false;
    }

    /// <summary>
    /// Lets the call handler react to losing a Connected session; its exceptions are logged so
    /// reconnecting continues.
    /// </summary>
    private async Task ProcessDisconnectionAsync()
    {
        try
        {
            if (m_telephonyCallHandler != null)
            {
                await m_telephonyCallHandler.HandleDisconnectionAsync().ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Error handling disconnection: {e.Message}, (socket #{m_networkClient!.SocketId})");
        }
    }

    /// <summary>
    /// Deserializes network message
    /// </summary>
    private T? DeserializeMessage<T>(MessagePacket packet)
        where T : INetMessage, new()
    {
        try
        {
            // Deserializes only the first packet.Length bytes of the pooled buffer. Any exception,
            // including a null serializer being dereferenced, is logged and default is returned,
            // which is null for class types.
            var serializer = m_messagesSerializerFactory.Get<T>();
            return serializer.Deserialize(packet.Buffer.AsSpan(0, packet.Length), out _);
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, $"Failed to deserialize packet with message type #{packet.MessageTypeNumber} with {packet.Length} bytes");
        }

        return default;
    }

    private string GetCloseResultText(EnTelephonyCloseResult close_result)
    {
        // Lower-case log text for each close reason; any value not listed gives "unknown".
        switch (close_result)
        {
            case EnTelephonyCloseResult.ByUser:
                return "by user";
            case EnTelephonyCloseResult.Offline:
                return "offline";
            case EnTelephonyCloseResult.NotAble:
                return "not able";
            case EnTelephonyCloseResult.Timeout:
                return "timeout";
            case EnTelephonyCloseResult.CalleeReject:
                return "callee reject";
            case EnTelephonyCloseResult.CallerReject:
                return "caller reject";
            case EnTelephonyCloseResult.ConnectionClose:
                return "connection close";
            case EnTelephonyCloseResult.Busy:
                return "busy";
            case EnTelephonyCloseResult.OutboundLimit:
                return "outbound limit";
            case EnTelephonyCloseResult.Error:
                return "error";
            case EnTelephonyCloseResult.NotFound:
                return "not found";
            case EnTelephonyCloseResult.Transferred:
                return "transferred";
            case EnTelephonyCloseResult.Decline:
                return "decline";
            case EnTelephonyCloseResult.Voicemail:
                return "voicemail";
        }

        return "unknown";
    }

    private string GetParticipantText(NetParticipantInfo participantInfo)
    {
        // Uses the display name if it is non-empty, otherwise the number, followed by
        // (#id/connectionId). An empty Name with Number "+100", Id 4 and ConnectionId 9 gives
        // "+100 (#4/9)".
        return $"{(!String.IsNullOrEmpty(participantInfo.Name) ? participantInfo.Name : participantInfo.Number)} (#{participantInfo.Id}/{participantInfo.ConnectionId})";
    }

    private void TriggerStateChanged(TelephonyState telephonyState)
    {
        // Subscribers are invoked synchronously. An exception from one is logged here instead of
        // reaching the caller, and subscribers after it in the invocation list are not called.
        try
        {
            m_logger.LogDebug("State changed in telephony protocol manager: {} to {}", m_currentState, telephonyState);
            StateChanged?.Invoke(telephonyState);
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to trigger state changed event in telephony protocol manager");
        }
    }
}
