/*
 * Counts capture discontinuities and logs the running total as a warning only when it has grown
 * since the last Log call.
 */
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

internal sealed class CaptureDiagnostics
{
	private long m_discontinuities;
	private long m_loggedDiscontinuities;

	public void RecordDiscontinuity()
	{
		m_discontinuities++;
	}

	public void Log(ILogger logger, string endpointId)
	{
		if (m_discontinuities == m_loggedDiscontinuities)
		{
			return;
		}

		logger?.LogWarning(
			"WASAPI capture endpoint={EndpointId} discontinuities={Count}",
			endpointId,
			m_discontinuities);
		// Marks this total as reported even when no logger was given.
		m_loggedDiscontinuities = m_discontinuities;
	}
}
