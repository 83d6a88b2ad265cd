namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// One record of an EncryptedArrayStorage: it sizes, writes and reads its own bytes.
/// </summary>
public interface IEncryptedArrayItem
{
	/// <summary>
	/// Upper bound of the bytes GetBytes writes; negative when the item cannot be stored.
	/// </summary>
	int GetSize();

	/// <summary>
	/// Writes the item and returns the bytes written; negative on failure.
	/// </summary>
	int GetBytes(Span<byte> buffer);

	/// <summary>
	/// Reads the item from the bytes GetBytes wrote; false when they are invalid.
	/// </summary>
	bool Fill(Span<byte> buffer);

	string GetDescriptionToLog();
}
