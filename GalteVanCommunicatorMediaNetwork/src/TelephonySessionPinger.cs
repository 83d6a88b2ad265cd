/*
 * Keeps a telephony session alive by sending a ping, waiting, and checking whether the server has
 * pinged recently. StartPing cancels any earlier loop, sets up a new linked cancellation source
 * and resets the last-received time. It then starts SendingPingProcessAsync on the thread pool.
 * PingReceived, called when a server ping arrives, moves the last-received time forward. A failed
 * send, a missed server ping or an unexpected error makes the loop ask the protocol manager to
 * reconnect. Stopping by cancellation never triggers a reconnect.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	public class TelephonySessionPinger
	{
		private readonly ILogger m_logger;
		private TelephonyProtocolManager m_protocolManager;
		private CancellationTokenSource m_cancellationTokenSource;
		private DateTime m_lastReceivedPingAt;
		private int m_pingTimeoutMs;
		private int m_pingReceiveTimeoutMs;

		public TelephonySessionPinger(ILogger<TelephonySessionPinger> logger)
		{
			m_logger = logger;
		}

		public Task StartPing(TelephonyProtocolManager protocolManager, uint pingTimeout, uint pingReceiveTimeout, CancellationToken cancellationToken)
		{
			// Cancelling first stops a loop that is still running, so only one loop keeps pinging.
			m_cancellationTokenSource?.Cancel();

			m_protocolManager = protocolManager;
			m_pingTimeoutMs = unchecked((int) pingTimeout);
			m_pingReceiveTimeoutMs = unchecked((int) pingReceiveTimeout);

			m_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// Starting the clock now gives the server a full window before the first timeout
			// check.
			m_lastReceivedPingAt = DateTime.Now;
			return Task.Run(SendingPingProcessAsync);
		}

		public void StopPing()
		{
			m_cancellationTokenSource?.Cancel();
		}

		public void PingReceived()
		{
			m_lastReceivedPingAt = DateTime.Now;
		}

		public async Task SendingPingProcessAsync()
		{
			bool mustReconnect = false;
			// The token is captured once, so a later StartPing that replaces the source does not
			// change this loop's token; the old loop sees its own cancelled token and stops.
			var localCancellationToken = m_cancellationTokenSource.Token;

			try
			{
				while (!localCancellationToken.IsCancellationRequested)
				{
					var sendingResult = await m_protocolManager.SendMessageAsync<NetSessionPing>(new NetSessionPing(), true).ConfigureAwait(false);
					if (!sendingResult)
					{
						m_logger?.LogInformation("Sending ping was unsuccessful, will reconnect.");
						mustReconnect = true;
						break;
					}

					await Task.Delay(m_pingTimeoutMs, localCancellationToken).ConfigureAwait(false);

					// The allowed gap is the receive timeout plus one send interval; for example,
					// 5000 and 10000 ms reconnect once the last server ping is more than 15 s old.
					if (!localCancellationToken.IsCancellationRequested && m_lastReceivedPingAt.AddMilliseconds(m_pingReceiveTimeoutMs + m_pingTimeoutMs) < DateTime.Now)
					{
						m_logger?.LogInformation($"No ping was received from the server within '{(DateTime.Now - m_lastReceivedPingAt).TotalSeconds}' seconds since {m_lastReceivedPingAt}. Will reconnect.");
						mustReconnect = true;
						break;
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation during Task.Delay lands here and leaves mustReconnect false.
				m_logger.LogDebug("Sending pings was cancelled");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error while sending pings to Galtevan Server: " + exception.Message);
				mustReconnect = true;
			}

			// Checking for cancellation again means StopPing or a caller's cancel never leads to a
			// reconnect.
			if (mustReconnect && !localCancellationToken.IsCancellationRequested)
			{
				m_protocolManager.ReconnectAsync();
			}
		}
	}
}
