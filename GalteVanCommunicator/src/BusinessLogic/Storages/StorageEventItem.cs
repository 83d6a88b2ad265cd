/*
 * Holds one event record and converts it to and from a flat byte layout: an int, two longs, nine
 * one-byte flags, five length-prefixed UTF-16 strings, and then the date as a file-time long.
 * GetBytes writes through Serializer and Fill reads the fields back in the same order, so the two
 * methods must change together.
 */
namespace GalteVan.Communicator.BusinessLogic.Storages;

public class StorageEventItem : IEncryptedArrayItem
{
	public int ModuleId { get; set; }
	public long RecordId { get; set; }
	public long Tid { get; set; }
	public bool IsDeleted { get; set; }
	public bool IsFavorite { get; set; }
	public bool IsTimeout { get; set; }
	public bool IsClosed { get; set; }
	public bool IsUnimportant { get; set; }
	public bool IsPriority { get; set; }
	public bool IsAuthor { get; set; }
	public bool IsResponsible { get; set; }
	public bool IsAssignPersonal { get; set; }
	public string Title { get; set; }
	public string Url { get; set; }
	public string Status { get; set; }
	public string Icon { get; set; }
	public string Color { get; set; }
	public DateTime Date { get; set; }

	public bool Fill(Span<byte> buffer)
	{
		var deserializer = new Deserializer(buffer);

		ModuleId = deserializer.GetInt();
		RecordId = deserializer.GetLong();
		Tid = deserializer.GetLong();
		IsDeleted = deserializer.GetBool();
		IsFavorite = deserializer.GetBool();
		IsTimeout = deserializer.GetBool();
		IsClosed = deserializer.GetBool();
		IsUnimportant = deserializer.GetBool();
		IsPriority = deserializer.GetBool();
		IsAuthor = deserializer.GetBool();
		IsResponsible = deserializer.GetBool();
		IsAssignPersonal = deserializer.GetBool();
		Title = deserializer.GetString();
		Url = deserializer.GetString();
		Status = deserializer.GetString();
		Icon = deserializer.GetString();
		Color = deserializer.GetString();

		// Backward compatibility
		if (deserializer.Index != buffer.Length)
			Date = deserializer.GetDateTime();
		else
			Date = DateTime.UtcNow;
		
		// The deserializer's validity is the only failure signal, so fields read before an error
		// may already be set.
		return deserializer.IsValid;
	}

	public int GetBytes(Span<byte> buffer)
	{
		var serializer = new Serializer(buffer);

		serializer.Write(ModuleId);
		serializer.Write(RecordId);
		serializer.Write(Tid);
		serializer.Write(IsDeleted);
		serializer.Write(IsFavorite);
		serializer.Write(IsTimeout);
		serializer.Write(IsClosed);
		serializer.Write(IsUnimportant);
		serializer.Write(IsPriority);
		serializer.Write(IsAuthor);
		serializer.Write(IsResponsible);
		serializer.Write(IsAssignPersonal);
		serializer.Write(Title);
		serializer.Write(Url);
		serializer.Write(Status);
		serializer.Write(Icon);
		serializer.Write(Color);
		serializer.Write(Date.ToFileTimeUtc());

		// Returns 0 when the buffer is too small, because an invalid Serializer reports Index as
		// 0.
		return serializer.Index;
	}

	public string GetDescriptionToLog()
	{
		return $"ModuleId:{ModuleId}, RecordId:{RecordId}";
	}

	public int GetSize()
	{
		// Fixed fields count as 33 bytes; each string adds a 4-byte prefix plus two bytes per
		// char, and the date adds 8. For example, a Title of "Hi" with the other strings null
		// gives 33 + 8 + 16 + 8 = 65. This size is never smaller than what GetBytes writes, so it
		// works as a buffer size.
		var size = 33;

		var titleLength = Title?.Length * 2 ?? 0;
		var urlLength = Url?.Length * 2 ?? 0;
		var statusLength = Status?.Length * 2 ?? 0;
		var iconLength = Icon?.Length * 2 ?? 0;
		var colorLength = Color?.Length * 2 ?? 0;

		size += 4 + titleLength;
		size += 4 + urlLength;
		size += 4 + statusLength;
		size += 4 + iconLength;
		size += 4 + colorLength;
		size += 8;

		return size;
	}
}
