/*
 * Turns incoming telephony network messages into actions on the call objects held by CallsService.
 * Most handlers build a CallInfo from the message's call and connection ids, look up the call, and
 * then finish it, change its participants, or only log when no call matches. Work that may take
 * time is handed to Jobs instead of being awaited, so most handlers return an already completed
 * task. Participant changes also go through the call's own QueueParticipantUpdate, wrapped in
 * debug logging before and after. Only the failure path of HandleNetInviteResponseAsync awaits a
 * call directly.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using Enums = GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using BaseCall = GalteVan.Communicator.BusinessLogic.Models.Calls.BaseCall;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class TelephonyCallHandlerService : ITelephonyCallHandler
{
	private readonly CallsJournalService m_callsJournalService;
	private readonly CallsService m_callsService;
	private readonly ILogger<TelephonyCallHandlerService> m_logger;
	/// <summary>
	/// Receives named, already started tasks, which lets each handler return without waiting for
	/// the call work to end.
	/// </summary>
	private readonly Jobs m_jobs;

	public TelephonyCallHandlerService(
		CallsJournalService callsJournalService,
		CallsService callsService,
		ILogger<TelephonyCallHandlerService> logger,
		Jobs jobs)
	{
		m_callsJournalService = callsJournalService;
		m_callsService = callsService;
		m_logger = logger;
		m_jobs = jobs;
	}

	/// <summary>
	/// Finishes the matching call whatever the cancel carries; an unknown call is only logged at
	/// debug level.
	/// </summary>
	public Task HandleNetCancelAsync(NetCancel model)
	{
		var call = m_callsService.GetCall(new CallInfo(model.ConnectionInfo.CallId, model.ConnectionInfo.ConnectionId));
		if (call == null)
		{
			m_logger?.LogDebug(
				"Call '{0}' not found.",
				model.ConnectionInfo);

			return Task.CompletedTask;
		}

		// FinishCallAsync starts here, and its outcome is left to Jobs, not to this handler.
		m_jobs.Add("FinishCallAsync", call.FinishCallAsync());

		return Task.CompletedTask;
	}

	public Task HandleNetFinishAsync(NetFinish message)
	{
		var callInfo = new CallInfo(message.ConnectionInfo.CallId, message.ConnectionInfo.ConnectionId);

		// A message for an unknown or already removed call is dropped with a debug log and
		// finishes nothing.
		var call = m_callsService.GetCall(callInfo);
		if (call == null)
		{
			m_logger?.LogDebug(
				"Call '#{0}': not found.",
				callInfo);

			return Task.CompletedTask;
		}

		// ByUser, NotFound, NotAble and Error end the call at once through a background job.
		// Every other close result goes through FinishWithDelay, which receives that result.
		if (message.CloseResult == Enums.EnTelephonyCloseResult.ByUser
			|| message.CloseResult == Enums.EnTelephonyCloseResult.NotFound
			|| message.CloseResult == Enums.EnTelephonyCloseResult.NotAble
			|| message.CloseResult == Enums.EnTelephonyCloseResult.Error)
		{
			m_jobs.Add("FinishCallAsync", call.FinishCallAsync());
		}
		else
		{
			call.FinishWithDelay(message.CloseResult);
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Goes through QueueParticipantUpdate, so an accept is ordered with the call's other
	/// participant events instead of racing them.
	/// </summary>
	public Task HandleNetParticipantAcceptAsync(NetParticipantAccept message)
	{
		return QueueParticipantUpdate(
			message.ConnectionInfo,
			nameof(NetParticipantAccept),
			call => ProcessParticipantAcceptedCallAsync(call, message));
	}

	/// <summary>
	/// Only logs the outcome; neither branch changes any call.
	/// </summary>
	public Task HandleNetParticipantAddResponseAsync(NetParticipantAddResponse message)
	{
		if (message.Code == Enums.NetResult.Ok)
		{
			m_logger?.LogInformation($"Call #{message?.ConnectionInfo.CallId}/{message?.ConnectionInfo.ConnectionId}:" +
				" received command 'PARTICIPANT ADD RESPONSE' success");
		}
		else
		{
			m_logger?.LogInformation($"Call #{message?.ConnectionInfo.CallId}/{message?.ConnectionInfo.ConnectionId}:" +
				$" received command 'PARTICIPANT ADD RESPONSE' failed with result '{message.CloseResult}'");
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Creates a new incoming call instead of looking one up. Each participant's accepted flag
	/// comes from its reported Active state, and ToArray builds the list before the job starts.
	/// </summary>
	public Task HandleNetParticipantInviteAsync(NetParticipantInvite message)
	{
		var callInfo = new CallInfo(message.ConnectionInfo.CallId, message.ConnectionInfo.ConnectionId);

		var participants = message.Participants
			.Select(p => MapToCallParticipant(p))
			.ToArray();

		m_jobs.Add("AddIncomingCallAsync", m_callsService.AddIncomingCallAsync(callInfo, participants));

		return Task.CompletedTask;
	}

	public Task HandleNetParticipantUpdateAsync(NetParticipantUpdate message)
	{
		return QueueParticipantUpdate(
			message.ConnectionInfo,
			nameof(NetParticipantUpdate),
			call => ProcessParticipantUpdateAsync(call, message));
	}

	/// <summary>
	/// A Closed participant is removed by connection id, id and number; any other state replaces
	/// the participant's record through UpdateParticipantAsync. Exceptions are logged and
	/// swallowed, so the queued update does not fault.
	/// </summary>
	private async Task ProcessParticipantUpdateAsync(BaseCall call, NetParticipantUpdate message)
	{
		try
		{
			if (message.Participant.State == Enums.NetConnState.Closed)
			{
				await call.RemoveParticipantAsync(
					message.Participant.ConnectionId,
					message.Participant.Id,
					message.Participant.Number)
					.ConfigureAwait(false);

				return;
			}

			var participant = MapToCallParticipant(message.Participant);
			await call.UpdateParticipantAsync(participant).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				$"Call #{message.ConnectionInfo.CallId}/{message.ConnectionInfo.ConnectionId}:" +
				$" Error handling '{nameof(NetParticipantUpdate)}': {exception.Message}");
		}
	}

	public Task HandleNetParticipantUpdateStateAsync(NetParticipantUpdateState message)
	{
		return QueueParticipantUpdate(
			message.ConnectionInfo,
			nameof(NetParticipantUpdateState),
			call => ProcessParticipantUpdateStateAsync(call, message));
	}

	/// <summary>
	/// The state message carries only a connection id, so a Closed state removes the participant
	/// with 0 and an empty string for the id and number. Otherwise Active maps to true and every
	/// other non-Closed state maps to false.
	/// </summary>
	private async Task ProcessParticipantUpdateStateAsync(BaseCall call, NetParticipantUpdateState message)
	{
		try
		{
			if (message.State == Enums.NetConnState.Closed)
			{
				await call.RemoveParticipantAsync(message.ParticipantConnectionId, 0, string.Empty)
					.ConfigureAwait(false);

				return;
			}

			await call.UpdateParticipantStateAsync(
				message.ParticipantConnectionId,
				message.State == Enums.NetConnState.Active,
				message.IsAudioOff)
				.ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				$"Call #{message.ConnectionInfo.CallId}/{message.ConnectionInfo.ConnectionId}: " +
				$"Error handling '{nameof(NetParticipantUpdateState)}': {exception.Message}");
		}
	}

	/// <summary>
	/// Apart from CallId in the error log, the message content is unused; the handler only starts a
	/// journal reload. The catch sees only exceptions thrown while starting LoadNewCallsAsync or
	/// adding it to Jobs, not later failures of the reload.
	/// </summary>
	public Task HandleNetHistoryUpdateAsync(NetHistoryUpdate message)
	{
		try
		{
			m_jobs.Add(nameof(HandleNetHistoryUpdateAsync), m_callsJournalService.LoadNewCallsAsync());
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				$"Call #{message.CallId}: Error handling '{nameof(NetHistoryUpdate)}': {exception.Message}");
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Shared by the three participant handlers; source names both the job and the log entries. The
	/// update runs whenever the call schedules it. The first log records the call state before the
	/// update, and the second records a snapshot after it. For example, ParticipantId 5,
	/// ConnectionId 12, IsAccepted true and IsAudioOff true print as "Id=5/12, accepted=True,
	/// audioOn=False".
	/// </summary>
	private Task QueueParticipantUpdate(
		Communicator.MediaNetwork.Telephony.NetMessages.NetConnectionInfo connectionInfo,
		string source,
		Func<BaseCall, Task> update)
	{
		var callInfo = new CallInfo(connectionInfo.CallId, connectionInfo.ConnectionId);
		var call = m_callsService.GetCall(callInfo);
		if (call == null)
		{
			m_logger?.LogDebug(
				"Call {Call}: not found for {Source}",
				callInfo,
				source);

			return Task.CompletedTask;
		}

		m_jobs.Add(
			source,
			call.QueueParticipantUpdate(async () =>
			{
				m_logger?.LogDebug(
					"[CallParticipantEvent] Call {Call}: source={Source}, state={State}",
					callInfo,
					source,
					call.State);

				await update(call).ConfigureAwait(false);

				m_logger?.LogDebug(
					"[CallParticipantsSnapshot] Call {Call}: source={Source}, state={State}, participants=[{Participants}]",
					callInfo,
					source,
					call.State,
					string.Join(", ", call.GetParticipants().Select(p =>
						$"Id={p.ParticipantId}/{p.ConnectionId}, accepted={p.IsAccepted}, audioOn={!p.IsAudioOff}")));
			}));

		return Task.CompletedTask;
	}

	/// <summary>
	/// An accept marks the participant active with audio on, by passing false for the audio-off
	/// flag.
	/// </summary>
	private async Task ProcessParticipantAcceptedCallAsync(BaseCall call, NetParticipantAccept message)
	{
		try
		{
			await call.UpdateParticipantStateAsync(message.ParticipantConnectionId, true, false).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception, $"Call #{call.CallInfo}: Error handling '{nameof(NetParticipantAccept)}': {exception.Message}");
		}
	}

	/// <summary>
	/// On Ok, binds the outgoing call registered under RequestId to the network ids; if that
	/// binding fails, nothing more happens. On any other code, the temporary call for RequestId is
	/// finished, if one exists.
	/// </summary>
	public async Task HandleNetInviteResponseAsync(NetInviteResponse message)
	{
		try
		{
			if (message.Code == Enums.NetResult.Ok)
			{
				var callInfo = new CallInfo(message.ConnectionInfo.CallId, message.ConnectionInfo.ConnectionId);
				var operationResult = m_callsService.SetCallInfoForOutgoingCall(message.RequestId, callInfo);
				if (operationResult.IsSuccess)
				{
					var outgoingCall = operationResult.Result;
					// Only when both ids are positive are the participants replaced. A zero or
					// negative id finishes the call with a delay instead, using the reported close
					// result.
					if (message.ConnectionInfo.CallId > 0 && message.ConnectionInfo.ConnectionId > 0)
					{
						var participants = message.Participants
							.Select(p => MapToCallParticipant(p, false));

						var result = outgoingCall.ReplaceParticipants(participants);
						if (!result.IsSuccess)
						{
							// When the participant list cannot be applied, the outgoing call is
							// finished in the background.
							m_jobs.Add(
								"FinishCallAsync",
								outgoingCall.FinishCallAsync());

							return;
						}
					}
					else
					{
						outgoingCall.FinishWithDelay(message.CloseResult);
					}
				}
			}
			else
			{
				m_logger?.LogInformation(
					$"NET handler: received command 'INVITE RESPONSE' with error #{message.Code}" +
					$" (internal call #\"{message.RequestId}\", conn #\"{message.ConnectionInfo.ConnectionId}\")");

				var outgoingCall = m_callsService.GetOutgoingTempCall(message.RequestId);
				if (outgoingCall != null)
				{
					// Awaited here, not handed to Jobs, so a failure in finishing reaches the
					// catch below.
					await outgoingCall.FinishCallAsync().ConfigureAwait(false);
				}
			}
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				$"Call #{message.ConnectionInfo.CallId}/{message.ConnectionInfo.ConnectionId}: Error handling '{nameof(NetInviteResponse)}': {exception.Message}");
		}
	}

	/// <summary>
	/// A successful transfer is only logged. A failed one cancels the transfer on the matching
	/// call.
	/// </summary>
	public Task HandleNetTransferResponseAsync(NetTransferResponse message)
	{
		try
		{
			if (message.Code == Enums.NetResult.Ok)
			{
				m_logger?.LogInformation($"Call #{message?.ConnectionInfo.CallId}/{message?.ConnectionInfo.ConnectionId}:" +
					" received command 'TRANSFER RESPONSE' success");
			}
			else
			{
				m_logger?.LogInformation($"Call #{message?.ConnectionInfo.CallId}/{message?.ConnectionInfo.ConnectionId}:" +
					$" received command 'TRANSFER RESPONSE' failed with result '{message.CloseResult}'");

				var callInfo = new CallInfo(message.ConnectionInfo.CallId, message.ConnectionInfo.ConnectionId);

				var call = m_callsService.GetCall(callInfo);
				if (call == null)
				{
					m_logger?.LogDebug(
						"Call #{0}: not found.",
						callInfo);

					return Task.CompletedTask;
				}

				call.CancelTransferring();
			}
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				$"Call #{message?.ConnectionInfo.CallId}/{message?.ConnectionInfo.ConnectionId}: " +
				$"Error handling '{nameof(NetTransferResponse)}': {exception.Message}");
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// When the connection is lost, every call is finished with a delay and the Error close result.
	/// The one exception is an incoming call still ringing, which is left untouched.
	/// </summary>
	public Task HandleDisconnectionAsync()
	{
		try
		{
			foreach (var call in m_callsService.GetCalls())
			{
				if (call is IncomingCall && call.State == CallState.RingingIn)
				{
					continue;
				}

				// An exception from one call stops the loop, so later calls are not finished; it
				// is then logged.
				call.FinishWithDelay(Enums.EnTelephonyCloseResult.Error);
			}
		}
		catch (Exception exception)
		{
			m_logger?.LogError(
				exception,
				"Error handling disconnection in telephony call handler service: " + exception.Message);
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Copies the network fields one to one. A given isAccepted overrides the reported state, and
	/// null falls back to whether the state is Active.
	/// </summary>
	private CallParticipant MapToCallParticipant(
		Communicator.MediaNetwork.Telephony.NetMessages.NetParticipantInfo netParticipant,
		bool? isAccepted = null)
	{
		var participant = new CallParticipant
		{
			ConnectionId = netParticipant.ConnectionId,
			IsAccepted = isAccepted ?? (netParticipant.State == Enums.NetConnState.Active),
			IsAudioOff = netParticipant.AudioOff,
			Name = netParticipant.Name,
			PhoneNumber = netParticipant.Number,
			ParticipantId = netParticipant.Id,
			IdExt = netParticipant.IdExt,
			InviteGroup = netParticipant.InviteGroup,
			ModuleId = netParticipant.ModuleId,
			ModuleIdExt = netParticipant.ModuleIdExt,
			NameExt = netParticipant.NameExt,
			Type = Enum.IsDefined(typeof(ParticipantType), (int)netParticipant.Type)
				? (ParticipantType)netParticipant.Type
				: ParticipantType.Regular,
			Url = netParticipant.Url,
			UrlExt = netParticipant.UrlExt
		};

		return participant;
	}
}
