using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// Header and record encryption of EncryptedArrayStorage: the header is encrypted with the
/// CryptoService's default IV, the records with the random IV kept in the header.
/// </summary>
public partial class EncryptedArrayStorage
{
    private unsafe void SetUserHash()
    {
        fixed (byte* userHash = m_header.UserHash)
            UserHash.CopyTo(new Span<byte>(userHash, UserHashLength));
    }

    private unsafe void GenerateIV()
    {
        fixed (byte* iv = m_header.IV)
            RandomNumberGenerator.Fill(new Span<byte>(iv, CryptoService.BLOCK_SIZE));
    }

    /// <summary>
    /// Encrypts the first length bytes in place; returns the encrypted length (padded to the block
    /// size), or 0 on failure.
    /// </summary>
    private unsafe int Encrypt(byte[] buffer, int length)
    {
        fixed (byte* iv = m_header.IV)
            return m_cryptoService.Encrypt(buffer.AsSpan(0, length), new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE), buffer, PaddingMode.Zeros);
    }

    /// <summary>
    /// Decrypts the first length bytes in place; returns the decrypted length, or 0 on failure.
    /// </summary>
    private unsafe int Decrypt(byte[] buffer, int length)
    {
        fixed (byte* iv = m_header.IV)
            return m_cryptoService.Decrypt(buffer.AsSpan(0, length), new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE), buffer, PaddingMode.Zeros);
    }

    /// <summary>
    /// Decrypts the header and accepts it only with this storage's signature, version and user
    /// hash, so another user's file, another version or a wrong key is refused.
    /// </summary>
    private unsafe bool ToHeader(ref EncryptedArrayStorageHeader header, Span<byte> buffer)
    {
        fixed (EncryptedArrayStorageHeader* headerPointer = &header)
        {
            if (m_cryptoService.Decrypt(buffer, new Span<byte>(headerPointer, HeaderSize), PaddingMode.Zeros) != HeaderSize)
            {
                m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Failed to decrypt");
                return false;
            }

            if (headerPointer->MagicNumber != HeaderMagicNumber)
            {
                m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect signature");
                return false;
            }

            if (headerPointer->Version != m_version)
            {
                m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Version is {headerPointer->Version} but must be {m_version}");
                return false;
            }

            if (!new ReadOnlySpan<byte>(headerPointer->UserHash, UserHashLength).SequenceEqual(UserHash))
            {
                m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect user hash");
                return false;
            }

            return true;
        }
    }
}
