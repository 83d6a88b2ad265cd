/*
 * Keeps an encrypted, append-only file of byte values looked up by an unmanaged key, with an
 * in-memory index of where each value lies. The file holds an optional raw prefix, a 64-byte
 * encrypted header, and then 8192-byte blobs chained through NextOffset. Entry data is appended at
 * the end of the file and recorded in the current blob. OpenAsync or CreateAsync must succeed
 * first: it loads or writes the header and blobs, fills the IV list and entry cache, and starts a
 * background save job. Add only queues values, which that job writes one at a time; GetAsync reads
 * through the cache, and both hold one file semaphore.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// Storage that consists of header, so called blobs, and key-value pairs
/// </summary>
/// <remarks>
/// TKey must be 48 bytes or less. Custom max key size allows to avoid freeing ArrayPool
/// </remarks>
/// <param name="decryptedPrefix">Raw (not encrypted) file prefix</param>
public partial class EncryptedKeyValueStorage<TKey> : IDisposable where TKey : unmanaged
{
	public readonly byte[] UserHash;

	private readonly string m_filePath;
	private readonly byte[] m_decryptedPrefix;
	private readonly ushort m_version;
	private readonly string m_nameToLog;
	private readonly CryptoService m_cryptoService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;

	/// <summary>
	/// Minimal size of a normal file that contains header, blob, and entries
	/// </summary>
	/// <remarks>
	/// File may contain headers, blobs, and entries up to total size
	/// </remarks>
	private readonly int m_minFileSize;
	/// <summary>
	/// Marshalled byte size of TKey, as computed by Marshal.SizeOf; the constructor rejects keys
	/// larger than the blob's key slot.
	/// </summary>
	private readonly int m_keyLength;

	/// <summary>
	/// One IV per loaded or created blob, kept in file order, so an entry's IvIndex is the position
	/// of its blob in the chain. It is locked because reads and blob creation run on different
	/// tasks.
	/// </summary>
	private readonly List<byte[]> m_blobIV;
	/// <summary>
	/// Maps each known key to its data offset, sizes and IV index. GetAsync can only find keys that
	/// are in this cache.
	/// </summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<TKey, EncryptedKeyValueCacheEntry> m_entriesCache;
	private readonly System.Collections.Concurrent.ConcurrentQueue<(TKey, byte[])> m_newEntriesQueue;
	/// <summary>
	/// Counts queued entries: each Add releases it once, and the save loop waits once per entry it
	/// dequeues.
	/// </summary>
	private readonly SemaphoreSlim m_newEntriesSemaphore;
	/// <summary>
	/// Allows one holder at a time, because reads and writes both move the position of the single
	/// shared FileStream.
	/// </summary>
	private readonly SemaphoreSlim m_fileAccessSemaphore;
	private readonly CancellationTokenSource m_stopToken;
	private FileStream m_fileStream;
	private EncryptedKeyValueStorageHeader m_header;
	/// <summary>
	/// Blob that receives new entries; it is rewritten in place at m_currentBlobOffset after every
	/// saved entry.
	/// </summary>
	private EncryptedKeyValueStorageBlob m_currentBlob;
	private long m_currentBlobOffset;
	private int m_isDisposed;

	public EncryptedKeyValueStorage(string filePath, byte[] decryptedPrefix, ushort version, string nameToLog, byte[] userHash, Jobs jobs, CryptoService cryptoService, ILogger logger)
	{
		m_filePath = filePath;
		m_decryptedPrefix = decryptedPrefix;
		m_version = version;
		m_nameToLog = nameToLog;
		UserHash = userHash;
		m_cryptoService = cryptoService;
		m_jobs = jobs;
		m_logger = logger;
		// Prefix, one 64-byte header and one 8192-byte blob; for example, an 8-byte prefix gives 8
		// + 64 + 8192 = 8264 bytes.
		m_minFileSize = (decryptedPrefix?.Length ?? 0) + 64 + 8192;
		m_keyLength = Marshal.SizeOf<TKey>();

		m_blobIV = new List<byte[]>(10);
		m_entriesCache = new System.Collections.Concurrent.ConcurrentDictionary<TKey, EncryptedKeyValueCacheEntry>(concurrencyLevel: 2, capacity: 1000);
		m_newEntriesQueue = new System.Collections.Concurrent.ConcurrentQueue<(TKey, byte[])>();
		m_newEntriesSemaphore = new SemaphoreSlim(0);
		m_fileAccessSemaphore = new SemaphoreSlim(1, 1);
		m_stopToken = new CancellationTokenSource();

		if (m_keyLength > EncryptedKeyValueStorageBlob.KeySize)
			throw new NotSupportedException($"Incorrect key type {typeof(TKey).FullName}. Length is {m_keyLength} bytes but must not exceed {EncryptedKeyValueStorageBlob.KeySize}");

		m_isDisposed = 0;
	}

	#region Public functions

	/// <summary>
	/// Opens storage binary file. Preloads header and blobs
	/// </summary>
	public async ValueTask<bool> OpenAsync(CancellationToken cancellationToken)
	{
		// Both OpenAsync and CreateAsync refuse to run unless the user hash is exactly 32 bytes.
		if (UserHash?.Length != 32)
		{
			m_logger.LogError($"Failed to open {m_nameToLog} because current user hash length is {UserHash?.Length ?? 0} but must be {32}");
			return false;
		}

		// If Dispose has already cancelled the stop token, the wait throws and opening reports
		// false.
		try { await m_fileAccessSemaphore.WaitAsync(m_stopToken.Token).ConfigureAwait(false); }
		catch (Exception) { return false; }

		try
		{
			if (m_fileStream != null)
			{
				m_logger.LogError($"Failed to open the same {m_nameToLog} twice");
				return false;
			}

			// A missing file returns false without logging anything.
			if (!File.Exists(m_filePath))
				return false;

			FileStream fileStream;

			try
			{
				// FileShare.Read lets other handles read the file but not write to it while this
				// stream is open.
				fileStream = new FileStream(m_filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096 * 16, useAsync: true);
			}
			catch (Exception e)
			{
				m_logger.LogError($"Failed to open {m_nameToLog} file {m_filePath}. {e.Message}");
				return false;
			}

			// TryOpenFileAsync disposes the stream on any failure, so the field is set only after
			// a successful load.
			if (!await TryOpenFileAsync(fileStream, cancellationToken).ConfigureAwait(false))
				return false;

			m_fileStream = fileStream;

			// The save job starts only once the stream is stored, because the job reads
			// m_fileStream.
			TryContinuousSave();

			return true;
		}
		finally
		{
			m_fileAccessSemaphore.Release();
		}
	}

	/// <summary>
	/// Creates empty binary file. Allows to add new items later
	/// </summary>
	public async ValueTask<bool> CreateAsync(CancellationToken cancellationToken)
	{
		if (UserHash?.Length != 32)
		{
			m_logger.LogError($"Failed to create {m_nameToLog} because current user hash length is {UserHash?.Length ?? 0} but must be {32}");
			return false;
		}

		try { await m_fileAccessSemaphore.WaitAsync(m_stopToken.Token).ConfigureAwait(false); }
		catch (Exception) { return false; }

		try
		{
			if (m_fileStream != null)
			{
				m_logger.LogError($"Failed to open the same {m_nameToLog} twice");
				return false;
			}

			// TryCreateAsync returns null on failure, so the field stays null and a later open or
			// create is still allowed.
			m_fileStream = await TryCreateAsync(cancellationToken).ConfigureAwait(false);

			if (m_fileStream != null)
				TryContinuousSave();

			// Returns false when creation failed and m_fileStream stayed null.
			return m_fileStream != null;
		}
		finally
		{
			m_fileAccessSemaphore.Release();
		}
	}

	/// <summary>
	/// Returns value of the key-value pair
	/// </summary>
	public async ValueTask<byte[]> GetAsync(TKey key)
	{
		// The cache is checked before the semaphore is taken, so an unknown key returns null
		// without waiting.
		if (!m_entriesCache.TryGetValue(key, out var entry))
			return null;

		try { await m_fileAccessSemaphore.WaitAsync(m_stopToken.Token).ConfigureAwait(false); }
		catch (Exception) { return null; }

		try
		{
			return await ReadEntryAsync(m_fileStream, key, entry).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			if (e is ObjectDisposedException or OperationCanceledException or IOException)
				m_logger.LogInformation($"Stopped saving {m_nameToLog}");
			else
				m_logger.LogError(e, $"Failed to save {m_nameToLog}");
			return null;
		}
		finally
		{
			try { m_fileAccessSemaphore.Release(); }
			catch (Exception) { }
		}
	}

	/// <summary>
	/// Enqueues key-value pair to save
	/// </summary>
	/// <remarks>
	/// Accepts all allocated data
	/// </remarks>
	public void Add(TKey key, byte[] data)
	{
		// The array is queued by reference, not copied. The release that follows lets the save
		// loop take exactly one item.
		m_newEntriesQueue.Enqueue((key, data));
		m_newEntriesSemaphore.Release();
	}

	#endregion

	#region IDisposable

	public void Dispose()
	{
		// Interlocked.Exchange makes the cleanup run only once, even if Dispose is called
		// concurrently.
		if (Interlocked.Exchange(ref m_isDisposed, 1) == 0)
		{
			// Cancelling first ends the save loop's waits. Waiting up to 500 ms for the file
			// semaphore gives a write in progress time to release it before the stream is closed.
			try { m_stopToken.Cancel(); } catch (Exception) { }
			try { m_fileAccessSemaphore.Wait(500); } catch (Exception) { }
			try { m_fileStream?.Dispose(); } catch (Exception) { }
			try { m_newEntriesSemaphore.Wait(500); } catch (Exception) { }
			try { m_newEntriesSemaphore?.Dispose(); } catch (Exception) { }
			try { m_fileAccessSemaphore?.Dispose(); } catch (Exception) { }
			try { m_stopToken.Dispose(); } catch (Exception) { }
			try { m_blobIV.Clear(); } catch (Exception) { }
			try { m_entriesCache.Clear(); } catch (Exception) { }
			try { m_newEntriesQueue.Clear(); } catch (Exception) { }
		}
	}

	#endregion

	#region Private read functions

	/// <summary>
	/// Opens binary file. Reads header and blobs
	/// </summary>
	private async ValueTask<bool> TryOpenFileAsync(FileStream fileStream, CancellationToken cancellationToken)
	{
		// A 65536-byte pooled buffer holds the prefix, the header and each 8192-byte blob in turn.
		var arrayBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(4096 * 16);

		var decryptedPrefixReadCount = 0;

		try
		{
			if (m_decryptedPrefix != null && m_decryptedPrefix.Length > 0)
			{
				// The minimum-size check runs only when a raw prefix is configured.
				if (fileStream.Length < m_minFileSize)
				{
					m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. File is too short. {fileStream.Length} bytes");
					await fileStream.DisposeAsync().ConfigureAwait(false);
					return false;
				}

				// The raw prefix must be read completely and match byte for byte before the header
				// is read.
				decryptedPrefixReadCount = await fileStream.ReadAsync(arrayBuffer, 0, m_decryptedPrefix.Length, cancellationToken).ConfigureAwait(false);
				if (decryptedPrefixReadCount != m_decryptedPrefix.Length)
				{
					m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Failed to read the decrypted prefix");
					await fileStream.DisposeAsync().ConfigureAwait(false);
					return false;
				}

				var prefix = arrayBuffer.AsSpan(0, m_decryptedPrefix.Length);
				if ( !prefix.SequenceEqual(m_decryptedPrefix) )
				{
					m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect decrypted prefix");
					await fileStream.DisposeAsync().ConfigureAwait(false);
					return false;
				}
			}

			// The 64-byte encrypted header follows the prefix directly. A short read counts as
			// failure.
			var headerReadCount = await fileStream.ReadAsync(arrayBuffer, 0, 64, cancellationToken).ConfigureAwait(false);
			if (headerReadCount != 64)
			{
				m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Read only {headerReadCount} bites");
				await fileStream.DisposeAsync().ConfigureAwait(false);
				return false;
			}

			// ToHeader decodes the header into m_header; on false the stream is disposed here.
			if (!ToHeader(ref m_header, arrayBuffer.AsSpan(0, 64)))
			{
				await fileStream.DisposeAsync().ConfigureAwait(false);
				return false;
			}

			// The first blob starts right after the prefix and header; for example, an 8-byte
			// prefix puts it at offset 72.
			var blobOffset = (long)(decryptedPrefixReadCount + headerReadCount);
			var blobIndex = 0;
			var blob = new EncryptedKeyValueStorageBlob();
			var nextBlob = new EncryptedKeyValueStorageBlob();
			// Offset of the last blob read whole; that blob becomes the current one.
			var currentBlobOffset = blobOffset;
			var lastBlobOffset = 0L;
			while (true)
			{
				// Blob offsets must strictly increase, so a NextOffset that points back or to
				// itself ends the walk instead of looping forever.
				if (blobOffset <= lastBlobOffset)
					break;
				lastBlobOffset = blobOffset;

				if (fileStream.Position != blobOffset)
					fileStream.Seek(blobOffset, SeekOrigin.Begin);

				if (await fileStream.ReadAsync(arrayBuffer, 0, 8192, cancellationToken).ConfigureAwait(false) != 8192)
				{
					m_logger.LogError($"Failed to read {m_nameToLog} blob #{blobIndex} from {m_filePath}");
					await fileStream.DisposeAsync().ConfigureAwait(false);
					return false;
				}

				// An invalid first blob fails the open. An invalid later blob only ends the chain,
				// and the last valid blob stays current.
				if (!ToBlob(ref nextBlob, ref m_header, arrayBuffer.AsSpan(0, 8192)))
				{
					m_logger.LogError($"Failed to read {m_nameToLog} blob #{blobIndex} from {m_filePath}. Incorrect signature");
					if (blobIndex != 0)
						break;
					await fileStream.DisposeAsync().ConfigureAwait(false);
					return false;
				}

				blob = nextBlob;
				currentBlobOffset = blobOffset;

				// The IV is added before the blob's entries are indexed, so blobIndex equals that
				// IV's position in m_blobIV.
				lock (m_blobIV)
					m_blobIV.Add(GetBlobIV(ref blob));

				AddEntriesFromBlob(blobIndex, ref blob);

				blobIndex++;

				if (blob.NextOffset > 0)
					blobOffset = blob.NextOffset;
				else
					break;
			}

			if (blobIndex == 0)
				return false;

			// The last valid blob becomes the current one, and new entries go into its remaining
			// slots.
			m_currentBlob = blob;
			m_currentBlobOffset = currentBlobOffset;
		}
		catch (Exception e)
		{
			m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. {e.Message}");
			await fileStream.DisposeAsync().ConfigureAwait(false);
			return false;
		}
		finally
		{
			System.Buffers.ArrayPool<byte>.Shared.Return(arrayBuffer);
		}

		return true;
	}

	/// <summary>
	/// Saves the header and the first blob
	/// </summary>
	private async ValueTask<FileStream> TryCreateAsync(CancellationToken stopToken)
	{
		var arrayBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(4096 * 16);
		FileStream fileStream = null;

		try
		{
			// A relative path with no directory part yields an empty directory name here.
			var directory = Path.GetDirectoryName(m_filePath);
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			// FileMode.Create truncates any existing file at this path.
			fileStream = new FileStream(m_filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096 * 16, useAsync: false);

			if (m_decryptedPrefix != null && m_decryptedPrefix.Length > 0)
				await fileStream.WriteAsync(m_decryptedPrefix, stopToken).ConfigureAwait(false);

			// SetUserHash and GenerateIV fill the rest of the header before ToHeaderBytes encrypts
			// the whole header.
			m_header = new EncryptedKeyValueStorageHeader
			{
				MagicNumber = HeaderMagicNumber,
				Version = m_version
			};
			SetUserHash(ref m_header);
			GenerateIV(ref m_header);

			var headerByteCount = ToHeaderBytes(ref m_header, arrayBuffer);
			if (headerByteCount <= 0)
			{
				m_logger.LogError($"Failed to create {m_nameToLog} file {m_filePath}. Failed to save the header");
				fileStream.Dispose();
				return null;
			}

			await fileStream.WriteAsync(arrayBuffer, 0, headerByteCount).ConfigureAwait(false);

			// m_blobIV is still empty at this point, so CreateNewBlobAsync treats this blob as the
			// first one and does not rewrite a previous blob.
			if (!await CreateNewBlobAsync(fileStream, arrayBuffer).ConfigureAwait(false))
			{
				fileStream.Dispose();
				return null;
			}

			await fileStream.FlushAsync().ConfigureAwait(false);

			return fileStream;
		}
		catch (Exception e)
		{
			m_logger.LogError(e, $"Failed to create {m_nameToLog} file {m_filePath}");
			fileStream?.Dispose();
			return null;
		}
		finally
		{
			System.Buffers.ArrayPool<byte>.Shared.Return(arrayBuffer);
		}
	}
	#endregion

	#region Private save functions

	private void TryContinuousSave()
	{
		// The save loop is registered as a background job and runs until the stop token is
		// cancelled.
		if (m_fileStream != null)
			m_jobs.Add($"Encrypted key-value storage", ContinuousSaveAsync());
	}

	/// <summary>
	/// Continuously waits for new entries and saves them to the file
	/// </summary>
	private async Task ContinuousSaveAsync()
	{
		// One pooled buffer is reused for encrypting every entry and rewriting blobs, as long as
		// the loop runs.
		var bufferArray = System.Buffers.ArrayPool<byte>.Shared.Rent(4096 * 16);
		try
		{
			while (!m_stopToken.IsCancellationRequested)
			{
				// Each completed wait matches one Add.
				try { await m_newEntriesSemaphore.WaitAsync(m_stopToken.Token).ConfigureAwait(false); }
				catch (Exception)
				{
					m_logger.LogDebug($"Stopped saving {m_nameToLog}");
					return;
				}

				// Null or empty values take their signal but are dropped without being written.
				if (!m_newEntriesQueue.TryDequeue(out var newEntry) || newEntry.Item2 == null || newEntry.Item2.Length <= 0)
					continue;

				// The stream is read into a local once, and the save loop ends if no stream is
				// stored.
				var fileStream = m_fileStream;
				if (fileStream == null)
					return;

				try { await m_fileAccessSemaphore.WaitAsync(m_stopToken.Token).ConfigureAwait(false); }
				catch (Exception) { return; }

				try
				{
					await SaveEntryAsync(fileStream, newEntry, bufferArray).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					// A stopped or disposed storage ends the loop; other save failures are logged
					// and later entries are still written.
					if (e is ObjectDisposedException or OperationCanceledException)
					{
						m_logger.LogInformation($"Stopped saving {m_nameToLog}");
						return;
					}
					m_logger.LogError(e, $"Failed to save an entry in {m_nameToLog}");
				}
				finally
				{
					try { m_fileAccessSemaphore.Release(); }
					catch (Exception) { }
				}
			}
		}
		catch (Exception e)
		{
			if (e is ObjectDisposedException or OperationCanceledException or IOException)
				m_logger.LogInformation($"Stopped saving {m_nameToLog}");
			else
				m_logger.LogError(e, $"Failed to save {m_nameToLog}");
			return;
		}
		finally
		{
			System.Buffers.ArrayPool<byte>.Shared.Return(bufferArray);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private async ValueTask<byte[]> ReadEntryAsync(FileStream fileStream, TKey key, EncryptedKeyValueCacheEntry entryDescription)
	{
		if (fileStream == null)
			return null;

		var encryptedBufferArray = System.Buffers.ArrayPool<byte>.Shared.Rent(entryDescription.EncryptedSize);
		var decryptedBufferArray = System.Buffers.ArrayPool<byte>.Shared.Rent(entryDescription.EncryptedSize);
		try
		{
			// Seeking moves the shared stream position, which is why callers hold the file
			// semaphore.
			fileStream.Seek(entryDescription.Offset, SeekOrigin.Begin);

			var readCount = await fileStream.ReadAsync(encryptedBufferArray, 0, entryDescription.EncryptedSize).ConfigureAwait(false);
			if (readCount != entryDescription.EncryptedSize)
				return null;

			byte[] iv;
			lock (m_blobIV)
			{
				// An IvIndex beyond the loaded blobs makes the read return null instead of
				// throwing.
				if (entryDescription.IvIndex >= m_blobIV.Count)
					return null;

				iv = m_blobIV[entryDescription.IvIndex];
			}

			// With zero padding, decryption returns as many bytes as it received. For example, if
			// a 20-byte value was stored as 32 encrypted bytes, 32 come back and only the first 20
			// (DecryptedSize) are returned.
			int decryptedSize = m_cryptoService.Decrypt(new ReadOnlySpan<byte>(encryptedBufferArray, 0, entryDescription.EncryptedSize), iv, decryptedBufferArray, PaddingMode.Zeros);
			if (decryptedSize != entryDescription.EncryptedSize)
			{
				m_logger.LogError($"Failed to read {m_nameToLog} entry #{key.ToString()}");
				return null;
			}

			return decryptedBufferArray.Take(entryDescription.DecryptedSize).ToArray();
		}
		finally
		{
			System.Buffers.ArrayPool<byte>.Shared.Return(encryptedBufferArray);
			System.Buffers.ArrayPool<byte>.Shared.Return(decryptedBufferArray);
		}
	}

	/// <summary>
	/// Saves entry in blob if there are free entries. Creates a new blob if all entries are used
	/// </summary>
	private async ValueTask SaveEntryAsync(FileStream fileStream, (TKey, byte[]) newEntry, byte[] bufferArray)
	{
		byte[] customArray = null;
		try
		{
			// When the current blob has no free slot, a new blob is appended and linked first. If
			// that fails, the entry is dropped.
			if (m_currentBlob.Count >= EncryptedKeyValueStorageBlob.MaxCount)
			{
				if (!await CreateNewBlobAsync(fileStream, bufferArray).ConfigureAwait(false))
					return;
			}

			// The entry's offset is the file length before appending, which is where its encrypted
			// bytes begin.
			var offset = fileStream.Length;
			fileStream.Seek(0, SeekOrigin.End);

			var reusableBuffer = bufferArray;

			// Values longer than the 65536-byte shared buffer get their own pooled buffer, which
			// is returned in the finally block.
			if (newEntry.Item2.Length > bufferArray.Length)
				reusableBuffer = customArray = System.Buffers.ArrayPool<byte>.Shared.Rent(newEntry.Item2.Length);

			// Encrypt returns the number of encrypted bytes in reusableBuffer; a result of zero or
			// less means failure and nothing is written.
			var encryptedDataLength = Encrypt(ref m_currentBlob, newEntry.Item2, reusableBuffer);
			if (encryptedDataLength <= 0)
			{
				m_logger.LogError($"Failed to save an entry in {m_nameToLog}");
				return;
			}

			await fileStream.WriteAsync(reusableBuffer, 0, encryptedDataLength).ConfigureAwait(false);

			// The data is written before the blob records it. The blob is then rewritten in place,
			// so on disk it never points past written bytes.
			AddEntryToCurrentBlob(newEntry.Item1, offset, encryptedDataLength, newEntry.Item2.Length);
			await SaveCurrentBlobAsync(bufferArray).ConfigureAwait(false);

			await fileStream.FlushAsync().ConfigureAwait(false);
		}
		finally
		{
			if (customArray != null)
				System.Buffers.ArrayPool<byte>.Shared.Return(customArray);
		}
	}

	#endregion

	#region Private header functions

	/// <summary>
	/// Returns bytes count written to the buffer
	/// </summary>
	unsafe private int ToHeaderBytes(ref EncryptedKeyValueStorageHeader header, Span<byte> buffer)
	{
		unsafe
		{
			// The header struct is pinned and its 64 bytes are read in place, then encrypted into
			// the buffer. The return value is the encrypted length.
			fixed (EncryptedKeyValueStorageHeader* pHeader = &header)
			{
				var ptr = new ReadOnlySpan<byte>(pHeader, 64);

				return m_cryptoService.Encrypt(ptr, buffer, PaddingMode.Zeros);
			}
		}
	}

	private void GenerateIV(Span<byte> buffer)
	{
		// Fills the span with cryptographically random bytes.
		RandomNumberGenerator.Fill(buffer);
	}

	#endregion

	#region Private blobs functions

	private async ValueTask<bool> SaveCurrentBlobAsync(byte[] arrayBuffer)
	{
		// Writes through m_fileStream, not a parameter, so it has no effect while that field is
		// still null.
		var fileStream = m_fileStream;
		if (fileStream == null)
			return false;

		try
		{
			fileStream.Seek(m_currentBlobOffset, SeekOrigin.Begin);

			var byteCount = ToBlobBytes(ref m_header, ref m_currentBlob, arrayBuffer);
			if (byteCount <= 0)
			{
				m_logger.LogError($"Failed to save a new blob in {m_nameToLog}");
				return false;
			}

			await fileStream.WriteAsync(arrayBuffer, 0, byteCount).ConfigureAwait(false);
		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Creates a new blob and saves it. Also saves previous blob if file has more than 1 blob
	/// </summary>
	private async ValueTask<bool> CreateNewBlobAsync(FileStream fileStream, byte[] arrayBuffer)
	{
		// With no IVs loaded yet, there is no previous blob to link.
		bool isFirstBlob;
		lock (m_blobIV)
			isFirstBlob = m_blobIV.Count <= 0;

		var newBlob = new EncryptedKeyValueStorageBlob
		{
			MagicNumber = BlobMagicNumber,
			NextOffset = 0,
			Count = 0
		};
		byte[] blobIV = GenerateIV(ref newBlob);

		var newBlobBytes = ToBlobBytes(ref m_header, ref newBlob, arrayBuffer);
		if (newBlobBytes <= 0)
		{
			m_logger.LogError($"Failed to save a new blob in {m_nameToLog}");
			return false;
		}

		// The new blob goes at the current end of the file, and that offset becomes the previous
		// blob's NextOffset.
		var newBlobOffset = fileStream.Length;
		fileStream.Seek(0, SeekOrigin.End);

		await fileStream.WriteAsync(arrayBuffer, 0, newBlobBytes).ConfigureAwait(false);

		// Linking rewrites the previous blob with its NextOffset after the new blob is already on
		// disk, so the chain never points at missing bytes.
		if (!isFirstBlob)
		{
			m_currentBlob.NextOffset = newBlobOffset;
			if (!await SaveCurrentBlobAsync(arrayBuffer).ConfigureAwait(false))
				return false;
		}

		// The new blob's IV is added last, keeping IV positions aligned with the blob order in the
		// file.
		m_currentBlob = newBlob;
		m_currentBlobOffset = newBlobOffset;
		lock (m_blobIV)
			m_blobIV.Add(blobIV);

		return true;
	}

	#endregion
}
