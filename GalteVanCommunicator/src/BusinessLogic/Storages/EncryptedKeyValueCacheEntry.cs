/*
 * An immutable value with four numbers, all set once by the constructor: an IV index, a long
 * offset, and a decrypted and an encrypted size.
 */
namespace GalteVan.Communicator.BusinessLogic.Storages;

public readonly struct EncryptedKeyValueCacheEntry
{
    public readonly int IvIndex;
    public readonly long Offset;
    public readonly int DecryptedSize;
    public readonly int EncryptedSize;

    public EncryptedKeyValueCacheEntry(int ivIndex, long offset, int decryptedSize, int encryptedSize)
    {
        IvIndex = ivIndex;
        Offset = offset;
        DecryptedSize = decryptedSize;
        EncryptedSize = encryptedSize;
    }
}
