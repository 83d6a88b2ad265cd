using System.Runtime.InteropServices;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// The 64-byte header of an EncryptedKeyValueStorage file, stored encrypted after the plain prefix.
/// UserHash binds the file to one user; IV encrypts the blobs.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 64)]
public unsafe struct EncryptedKeyValueStorageHeader
{
	[FieldOffset(0)] public ulong MagicNumber;
	[FieldOffset(8)] public ushort Version;
	[FieldOffset(16)] public fixed byte UserHash[32];
	[FieldOffset(48)] public fixed byte IV[16];
}
