/*
 * Holds one stopwatch for the whole process, started when the class is initialized.
 */
using System.Diagnostics;

namespace GalteVan.Communicator.BusinessLogic
{
	public static class GlobalStopwatch
	{
		public static Stopwatch Stopwatch { get; private set; } = Stopwatch.StartNew();
	}
}
