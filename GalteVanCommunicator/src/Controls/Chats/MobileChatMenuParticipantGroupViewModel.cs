/*
 * Starts empty and passes the caller's synchronization object to RangeObservableCollection. It
 * adds no members of its own.
 */
using System;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Chats
{
	public class MobileChatMenuParticipantGroupViewModel : RangeObservableCollection<MobileChatMenuParticipantViewModel>
	{
		public MobileChatMenuParticipantGroupViewModel(object synchronizationRoot) : base(Array.Empty<MobileChatMenuParticipantViewModel>(), synchronizationRoot)
		{
		}
	}
}
