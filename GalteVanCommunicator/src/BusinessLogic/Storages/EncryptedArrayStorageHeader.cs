using System.Runtime.InteropServices;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// The 128-byte header of an EncryptedArrayStorage file, stored encrypted after the plain prefix.
/// UserHash binds the file to one user; IV encrypts the records that follow.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 128)]
public unsafe struct EncryptedArrayStorageHeader
{
	[FieldOffset(0)] public ulong MagicNumber;
	[FieldOffset(8)] public ushort Version;
	[FieldOffset(12)] public int DataLength;
	[FieldOffset(16)] public int ItemsCount;
	[FieldOffset(32)] public fixed byte UserHash[32];
	[FieldOffset(64)] public fixed byte IV[16];
}
