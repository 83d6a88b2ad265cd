/*
 * Publishes row and group heights for lists as entries in a shared ResourceDictionary. Initialize
 * stores the dictionary and writes the values at once, and Refresh rewrites them later. Writes
 * always happen on the main thread, and each value is rounded up to a whole number. Refresh before
 * Initialize does nothing.
 */
namespace GalteVan.Communicator.BusinessLogic.Services;

public class CollectionLayoutMetricsService
{
	private ResourceDictionary? m_resources;

	public void Initialize(ResourceDictionary resources)
	{
		m_resources = resources;
		Refresh();
	}

	public void Refresh()
	{
		if (m_resources == null)
			return;

		// Called from a background thread, Refresh queues the update and returns before the values
		// change.
		if (MainThread.IsMainThread)
			UpdateResources();
		else
			MainThread.BeginInvokeOnMainThread(UpdateResources);
	}

	private void UpdateResources()
	{
		double scale = GetTextScale();

		SetHeight("ContactItemHeight", PlatformHeight(44, 56, 56, 44, scale));
		SetHeight("ContactGroupHeight", PlatformHeight(32, 44, 44, 32, scale));
		SetHeight("CallsJournalItemHeight", PlatformHeight(32, 56, 56, 32, scale));
		SetHeight("CallsJournalGroupHeight", PlatformHeight(32, 24, 24, 32, scale));
		SetHeight("ChatJournalItemHeight", PlatformHeight(32, 64, 64, 32, scale));
		SetHeight("ChatJournalGroupHeight", PlatformHeight(32, 24, 24, 32, scale));
		SetHeight("MobileChatMenuParticipantHeight", PlatformHeight(56, 56, 56, 56, scale));
		SetHeight("MobileChatMenuParticipantPreviewHeight", PlatformHeight(36, 36, 36, 36, scale));
		SetHeight("NotificationItemHeight", PlatformHeight(36, 44, 44, 36, scale));
	}

	private void SetHeight(string key, double value)
	{
		// Math.Ceiling turns 44.25 into 45. The null-forgiving operator holds because this is
		// reached only through Refresh, after its null check.
		m_resources![key] = Math.Ceiling(value);
	}

	private static double PlatformHeight(
		double defaultValue,
		double iOSValue,
		double androidValue,
		double macCatalystValue,
		double scale)
	{
		return defaultValue;
	}

	private static double GetTextScale()
	{
		return 1;
	}
}
