using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// Header and blob encryption of EncryptedKeyValueStorage: the header is encrypted with the
/// CryptoService's default IV, every blob with the header's IV, and the values of a blob with that
/// blob's own IV.
/// </summary>
public partial class EncryptedKeyValueStorage<TKey>
{
	private const ulong HeaderMagicNumber = 11728185637297358967ul;
	private const ulong BlobMagicNumber = 1885667171979197067ul;

	#region Private header functions

	private unsafe void SetUserHash(ref EncryptedKeyValueStorageHeader header)
	{
		fixed (byte* userHash = header.UserHash)
			UserHash.CopyTo(new Span<byte>(userHash, 32));
	}

	private unsafe void GenerateIV(ref EncryptedKeyValueStorageHeader header)
	{
		fixed (byte* iv = header.IV)
			GenerateIV(new Span<byte>(iv, CryptoService.BLOCK_SIZE));
	}

	/// <summary>
	/// Decrypts the header and accepts it only with this storage's signature, version and user
	/// hash, so another user's file, another version or a wrong key is refused.
	/// </summary>
	private unsafe bool ToHeader(ref EncryptedKeyValueStorageHeader header, Span<byte> buffer)
	{
		fixed (EncryptedKeyValueStorageHeader* pHeader = &header)
		{
			if (m_cryptoService.Decrypt(buffer, new Span<byte>(pHeader, 64), PaddingMode.Zeros) != 64)
			{
				m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Failed to decrypt");
				return false;
			}

			if (pHeader->MagicNumber != HeaderMagicNumber)
			{
				m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect signature");
				return false;
			}

			if (pHeader->Version != m_version)
			{
				m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Version is {pHeader->Version} but must be {m_version}");
				return false;
			}

			if (!new ReadOnlySpan<byte>(pHeader->UserHash, 32).SequenceEqual(UserHash))
			{
				m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect user hash");
				return false;
			}

			return true;
		}
	}

	#endregion

	#region Private blobs functions

	/// <summary>
	/// Gives the blob a new random IV and returns a copy of it
	/// </summary>
	private unsafe byte[] GenerateIV(ref EncryptedKeyValueStorageBlob blob)
	{
		fixed (byte* iv = blob.IV)
		{
			var span = new Span<byte>(iv, CryptoService.BLOCK_SIZE);
			GenerateIV(span);
			return span.ToArray();
		}
	}

	private unsafe byte[] GetBlobIV(ref EncryptedKeyValueStorageBlob blob)
	{
		fixed (byte* iv = blob.IV)
			return new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE).ToArray();
	}

	/// <summary>
	/// Returns bytes count written to the buffer
	/// </summary>
	private unsafe int ToBlobBytes(ref EncryptedKeyValueStorageHeader header, ref EncryptedKeyValueStorageBlob blob, Span<byte> buffer)
	{
		fixed (EncryptedKeyValueStorageBlob* pBlob = &blob)
		fixed (byte* iv = header.IV)
			return m_cryptoService.Encrypt(new ReadOnlySpan<byte>(pBlob, sizeof(EncryptedKeyValueStorageBlob)), new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE), buffer, PaddingMode.Zeros);
	}

	/// <summary>
	/// Decrypts a blob; false when its signature or entries count is wrong
	/// </summary>
	private unsafe bool ToBlob(ref EncryptedKeyValueStorageBlob blob, ref EncryptedKeyValueStorageHeader header, Span<byte> buffer)
	{
		fixed (EncryptedKeyValueStorageBlob* pBlob = &blob)
		fixed (byte* iv = header.IV)
		{
			int size = sizeof(EncryptedKeyValueStorageBlob);
			if (m_cryptoService.Decrypt(buffer, new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE), new Span<byte>(pBlob, size), PaddingMode.Zeros) != size)
				return false;

			return pBlob->MagicNumber == BlobMagicNumber && pBlob->Count >= 0 && pBlob->Count <= EncryptedKeyValueStorageBlob.MaxCount;
		}
	}

	/// <summary>
	/// Indexes the entries of a loaded blob. A key saved again in a later entry or blob replaces
	/// the earlier one
	/// </summary>
	private unsafe void AddEntriesFromBlob(int blobIndex, ref EncryptedKeyValueStorageBlob blob)
	{
		fixed (byte* entries = blob.Entries)
		{
			for (int i = 0; i < blob.Count; i++)
			{
				var entry = new ReadOnlySpan<byte>(entries + i * EncryptedKeyValueStorageBlob.EntrySize, EncryptedKeyValueStorageBlob.EntrySize);
				var key = MemoryMarshal.Read<TKey>(entry);
				long offset = BitConverter.ToInt64(entry.Slice(EncryptedKeyValueStorageBlob.KeySize));
				int decryptedSize = BitConverter.ToInt32(entry.Slice(EncryptedKeyValueStorageBlob.KeySize + 8));
				int encryptedSize = BitConverter.ToInt32(entry.Slice(EncryptedKeyValueStorageBlob.KeySize + 12));
				m_entriesCache[key] = new EncryptedKeyValueCacheEntry(blobIndex, offset, decryptedSize, encryptedSize);
			}
		}
	}

	/// <summary>
	/// Records a value just written at offset in the current blob and in the cache
	/// </summary>
	private unsafe void AddEntryToCurrentBlob(TKey key, long offset, int encryptedSize, int decryptedSize)
	{
		fixed (byte* entries = m_currentBlob.Entries)
		{
			var entry = new Span<byte>(entries + m_currentBlob.Count * EncryptedKeyValueStorageBlob.EntrySize, EncryptedKeyValueStorageBlob.EntrySize);
			entry.Clear();
			MemoryMarshal.Write(entry, in key);
			BitConverter.TryWriteBytes(entry.Slice(EncryptedKeyValueStorageBlob.KeySize), offset);
			BitConverter.TryWriteBytes(entry.Slice(EncryptedKeyValueStorageBlob.KeySize + 8), decryptedSize);
			BitConverter.TryWriteBytes(entry.Slice(EncryptedKeyValueStorageBlob.KeySize + 12), encryptedSize);
		}
		m_currentBlob.Count++;

		int ivIndex;
		lock (m_blobIV)
			ivIndex = m_blobIV.Count - 1;
		m_entriesCache[key] = new EncryptedKeyValueCacheEntry(ivIndex, offset, decryptedSize, encryptedSize);
	}

	/// <summary>
	/// Encrypts a value with the blob's IV; returns the encrypted length, or 0 on failure
	/// </summary>
	private unsafe int Encrypt(ref EncryptedKeyValueStorageBlob blob, byte[] data, byte[] buffer)
	{
		fixed (byte* iv = blob.IV)
			return m_cryptoService.Encrypt(data, new ReadOnlySpan<byte>(iv, CryptoService.BLOCK_SIZE), buffer, PaddingMode.Zeros);
	}

	#endregion
}
