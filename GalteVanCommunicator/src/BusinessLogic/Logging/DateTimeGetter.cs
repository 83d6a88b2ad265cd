/*
 * Returns the current local time for log entries via IDateTime.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Logging;

internal class DateTimeGetter : IDateTime
{
	public DateTime Now()
		=> DateTime.Now;
}
