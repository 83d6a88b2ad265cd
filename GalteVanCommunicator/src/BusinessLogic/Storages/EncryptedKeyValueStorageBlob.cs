using System.Runtime.InteropServices;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// One 8192-byte index block of an EncryptedKeyValueStorage file: a 64-byte head (signature, offset
/// of the next blob, entries used, IV of its values) and 127 entries of 64 bytes, each a key of up
/// to 48 bytes, the value's offset, decrypted size and encrypted size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8192)]
public unsafe struct EncryptedKeyValueStorageBlob
{
	public const int MaxCount = 127;
	public const int EntrySize = 64;
	public const int KeySize = 48;

	[FieldOffset(0)] public ulong MagicNumber;
	[FieldOffset(8)] public long NextOffset;
	[FieldOffset(16)] public int Count;
	[FieldOffset(32)] public fixed byte IV[16];
	[FieldOffset(64)] public fixed byte Entries[MaxCount * EntrySize];
}
