/*
 * Event data carrying a window's size and position, both settable by handlers.
 */
using System;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.Pages
{
	public class WindowPageOpeningEventArgs : EventArgs
	{
		public WindowSize Size { get; set; }
		public WindowPosition Position { get; set; }
	}
}
