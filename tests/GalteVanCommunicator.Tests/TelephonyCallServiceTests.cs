using System.Text.RegularExpressions;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// The protocol manager writes only to an authorized TLS session (its network client and authorized flag are
/// private, and the server certificate must be trusted), so the calls are watched where the real manager names
/// each message it is asked to send and refuses, being unconnected.
/// </summary>
public class TelephonyCallServiceTests
{
    private readonly RefusedMessages m_refused = new();
    private readonly TelephonyCallService m_service;

    public TelephonyCallServiceTests()
    {
        var options = new TelephonyOptions(16384, 6, 443);
        var manager = new TelephonyProtocolManager(new NetMessagesSerializerFactory(NullLoggerFactory.Instance), m_refused,
            NullLoggerFactory.Instance, new TelephonySessionAuthenticator(NullLogger<TelephonySessionAuthenticator>.Instance, null!, options),
            new TelephonySessionPinger(NullLogger<TelephonySessionPinger>.Instance), options);
        m_service = new TelephonyCallService(manager, NullLogger<TelephonyCallService>.Instance);
    }

    [Fact]
    public async Task CallActionsBecomeTheirMessages()
    {
        var call = new CallInfo(11, 1001);

        var start = await m_service.StartCallAsync(1, [5, 7]);
        await m_service.AcceptIncomingCallAsync(call);
        await m_service.SendDtmfKeyAsync(call, '5');
        await m_service.FinishCallAsync(call, true, CallState.Active);

        Assert.False(start.IsSuccess);
        Assert.Equal(["Invite", "Accept", "ParticipantDtmf", "Reject"], m_refused.Types);
    }

    [Fact]
    public async Task HangUpBeforeTheServerNumberedTheCallSendsNothing()
    {
        await m_service.FinishCallAsync(default, false, CallState.Dialing);

        Assert.Empty(m_refused.Types);
    }

    private sealed class RefusedMessages : ILogger<TelephonyProtocolManager>
    {
        public List<string> Types { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var match = Regex.Match(formatter(state, exception), "^Failed to send message '(\\w+)', connection isn't authorized");
            if (match.Success)
                Types.Add(match.Groups[1].Value);
        }
    }
}
