/*
 * Saves a list of items to one file and reads them back. The file holds an optional plain prefix,
 * then a 128-byte header encrypted by CryptoService, then an encrypted payload in which each item
 * is a 4-byte length followed by its bytes. UpdateAsync builds a new header, serializes every item
 * into a pooled buffer, encrypts it and rewrites the whole file through TryCreateAsync.
 * ReadAllAsync checks the prefix and decodes the header through TryOpenFileAsync, then decrypts
 * the payload and rebuilds items of the requested type. Both public methods need a 32-byte
 * UserHash and hold m_fileAccessSemaphore while they run, because they share m_header; most
 * failures are logged and returned as false or null.
 */
using System.Buffers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.Storages;

public partial class EncryptedArrayStorage
{
    /// <summary>
    /// Number of bytes of the header struct that are encrypted on write and read back on open.
    /// </summary>
    private const int HeaderSize = 128;
    /// <summary>
    /// UpdateAsync and ReadAllAsync refuse to run unless UserHash has exactly this many bytes.
    /// </summary>
    private const int UserHashLength = 32;
    private const ulong HeaderMagicNumber = 17357386176853808775ul;

    private readonly string m_filePath;
    /// <summary>
    /// Written unencrypted at the start of the file when non-empty and compared byte for byte on
    /// open; null or empty means the file starts directly with the header.
    /// </summary>
    private readonly byte[] m_decryptedPrefix;
    private readonly ushort m_version;
    private readonly string m_nameToLog;
    private readonly CryptoService m_cryptoService;
    private readonly ILogger m_logger;
    private readonly int m_minFileSize;

    /// <summary>
    /// Count of 1: one read or update at a time may touch the file and m_header.
    /// </summary>
    private readonly SemaphoreSlim m_fileAccessSemaphore;

    /// <summary>
    /// Rebuilt by each update and overwritten from the file by each open, with the semaphore held
    /// in both cases.
    /// </summary>
    private EncryptedArrayStorageHeader m_header;

    public readonly byte[] UserHash;

    public EncryptedArrayStorage(string filePath, byte[] decryptedPrefix, ushort version, string nameToLog, byte[] userHash, CryptoService cryptoService, ILogger logger)
    {
        m_filePath = filePath;
        m_decryptedPrefix = decryptedPrefix;
        m_version = version;
        m_nameToLog = nameToLog;
        UserHash = userHash;
        m_cryptoService = cryptoService;
        m_logger = logger;
        // Smallest valid file is prefix plus header, e.g. a 16-byte prefix gives 144 bytes;
        // TryOpenFileAsync checks this only when a prefix is set.
        m_minFileSize = (decryptedPrefix?.Length ?? 0) + HeaderSize;
        m_fileAccessSemaphore = new(1, 1);
    }

    public async ValueTask<bool> UpdateAsync(IReadOnlyList<IEncryptedArrayItem> items, CancellationToken cancellationToken)
    {
        if (items == null)
        {
            m_logger.LogError("Failed to create " + m_nameToLog + ", items is null");
            return false;
        }

        // Checked before the semaphore is taken, so these early returns have nothing to release.
        if (UserHash == null || UserHash.Length != UserHashLength)
        {
            m_logger.LogError($"Failed to create {m_nameToLog} because current user hash length is {UserHash?.Length ?? 0} but must be {UserHashLength}");
            return false;
        }

        try
        {
            // The semaphore is taken before m_header is rebuilt, since a read and every update
            // use that one field.
            await m_fileAccessSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to update " + m_nameToLog + ". " + ex.Message);
            return false;
        }

        // ItemsCount is set here, and DataLength stays 0 unless items serialize, so an empty list
        // writes a header that reads back as an empty array.
        m_header = new EncryptedArrayStorageHeader
        {
            MagicNumber = HeaderMagicNumber,
            Version = m_version,
            DataLength = 0,
            ItemsCount = items.Count
        };

        // Called with the new header already in place and the semaphore held.
        SetUserHash();
        GenerateIV();

        byte[] buffer = null;
        int bufferLength = 0;
        int index = 0;

        try
        {
            if (items.Count > 0)
            {
                int totalLength = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    int size = items[i].GetSize();
                    if (size < 0)
                    {
                        m_logger.LogError($"Failed to update {m_nameToLog}. Incorrect item size {size} for item #{i} {items[i].GetDescriptionToLog()}");
                        return false;
                    }
                    // Each item needs a 4-byte length slot plus its own bytes, e.g. sizes 10 and 0
                    // give 14 + 4 = 18.
                    totalLength += 4 + size;
                }

                // Leaves one extra block beyond the plain data; the bytes written to disk are
                // later taken from this same buffer, up to the length Encrypt returns.
                buffer = ArrayPool<byte>.Shared.Rent(totalLength + CryptoService.BLOCK_SIZE);

                for (int i = 0; i < items.Count; i++)
                {
                    if (index >= buffer.Length)
                    {
                        m_logger.LogError($"Failed to update {m_nameToLog}. Total size for {items.Count} items is {totalLength} but {i} items serialized in {index} bytes");
                        return false;
                    }

                    // The item is written 4 bytes past index to leave room for its length; a
                    // negative return means it could not be serialized.
                    int itemLength = items[i].GetBytes(buffer.AsSpan(index + 4));
                    if (itemLength < 0)
                    {
                        m_logger.LogError($"Failed to update {m_nameToLog}. Failed to serialize item #{i} {items[i].GetDescriptionToLog()}");
                        return false;
                    }

                    // The slot is written for a zero-length item too, since pooled arrays are not
                    // cleared.
                    BitConverter.TryWriteBytes(buffer.AsSpan(index), itemLength);

                    // Advances by the length actually written, which can differ from what GetSize
                    // reported.
                    index += 4 + itemLength;
                }

                // Plain payload length, stored in the header so a read can ignore any extra bytes
                // that decryption leaves beyond it.
                m_header.DataLength = index;
                bufferLength = Encrypt(buffer, index);
            }

            try
            {
                // The returned stream already holds the prefix and header and is positioned after
                // them.
                await using var fileStream = await TryCreateAsync(cancellationToken).ConfigureAwait(false);
                if (fileStream == null)
                    return false;

                if (bufferLength > 0)
                    await fileStream.WriteAsync(buffer, 0, bufferLength).ConfigureAwait(false);

                await fileStream.FlushAsync().ConfigureAwait(false);

                return true;
            }
            catch (Exception exception)
            {
                m_logger.LogError(exception, "Failed to update " + m_nameToLog);
                return false;
            }
        }
        finally
        {
            if (buffer != null)
                ArrayPool<byte>.Shared.Return(buffer);
            // Runs on every path once the code reaches this try, including the early returns
            // inside the loops.
            m_fileAccessSemaphore.Release();
        }
    }

    public async ValueTask<IReadOnlyList<TItem>> ReadAllAsync<TItem>(CancellationToken cancellationToken) where TItem : IEncryptedArrayItem, new()
    {
        if (UserHash == null || UserHash.Length != UserHashLength)
        {
            m_logger.LogError($"Failed to open {m_nameToLog} because current user hash length is {UserHash?.Length ?? 0} but must be {UserHashLength}");
            return null;
        }

        try
        {
            await m_fileAccessSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to read " + m_nameToLog + ". " + ex.Message);
            return null;
        }

        try
        {
            // A missing file returns null, the same as a failure, not an empty list.
            if (!File.Exists(m_filePath))
                return null;

            FileStream fileStream;
            try
            {
                fileStream = new(m_filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
            }
            catch (Exception exception)
            {
                m_logger.LogError($"Failed to open {m_nameToLog} file {m_filePath}. {exception.Message}");
                return null;
            }

            // The buffer sizes and offsets below are int, so larger files cannot be handled.
            if (fileStream.Length > int.MaxValue)
            {
                m_logger.LogError($"Failed to open {m_nameToLog} file {m_filePath}. File size is {fileStream.Length} but maximum size is 2GB");
                return null;
            }

            byte[] buffer = null;
            int bufferLength = 0;
            try
            {
                await using (fileStream)
                {
                    if (!await TryOpenFileAsync(fileStream, cancellationToken).ConfigureAwait(false))
                        return null;

                    // Matches what UpdateAsync writes for an empty list.
                    if (m_header.ItemsCount == 0 || m_header.DataLength == 0)
                        return [];

                    // The payload starts after the prefix and the header, e.g. a 16-byte prefix
                    // puts it at offset 144.
                    int headerSize = HeaderSize + (m_decryptedPrefix?.Length ?? 0);
                    fileStream.Seek(headerSize, SeekOrigin.Begin);

                    // The rented array may be larger than requested, so bufferLength, not
                    // buffer.Length, limits what Decrypt sees.
                    buffer = ArrayPool<byte>.Shared.Rent((int)fileStream.Length - headerSize);
                    bufferLength = await fileStream.ReadAsync(buffer);
                }

                int decryptedBytes = Decrypt(buffer, bufferLength);
                if (decryptedBytes <= 0)
                {
                    m_logger.LogError($"Failed to open {m_nameToLog} file {m_filePath}. Failed to decrypt");
                    return null;
                }

                // Parsing is bounded by the smaller of the decrypted count and the recorded plain
                // length, so trailing padding is never read as an item.
                int dataLength = Math.Min(decryptedBytes, m_header.DataLength);
                var items = new TItem[m_header.ItemsCount];

                int offset = 0;
                for (int i = 0; i < m_header.ItemsCount; i++)
                {
                    int itemLength = BitConverter.ToInt32(buffer, offset);
                    offset += 4;
                    // A length that runs past the data stops parsing: with 3 items recorded and
                    // the second too long, only the first is returned.
                    if (offset + itemLength > dataLength)
                    {
                        if (i == 0)
                            return [];
                        return items.Take(i).ToArray();
                    }

                    // CreateItem gives default when Fill rejects the bytes, so the array can hold
                    // default entries.
                    TItem item = CreateItem<TItem>(buffer.AsSpan(offset, itemLength));
                    offset += itemLength;
                    items[i] = item;
                }

                return items;
            }
            finally
            {
                if (buffer != null)
                    ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (Exception exception)
        {
            m_logger.LogError(exception, "Failed to read " + m_nameToLog);
            return null;
        }
        finally
        {
            m_fileAccessSemaphore.Release();
        }
    }

    private TItem CreateItem<TItem>(Span<byte> data) where TItem : IEncryptedArrayItem, new()
    {
        var item = new TItem();
        if (item.Fill(data))
            return item;
        return default;
    }

    /// <summary>
    /// Reads and checks the prefix, then reads the encrypted header and decodes it into m_header
    /// through ToHeader; on any failure it disposes the stream itself and returns false.
    /// </summary>
    private async ValueTask<bool> TryOpenFileAsync(FileStream fileStream, CancellationToken cancellationToken)
    {
        // One buffer serves both the prefix check and the header read, so it is sized for the
        // larger of the two.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(m_decryptedPrefix?.Length ?? 0, HeaderSize));

        try
        {
            if (m_decryptedPrefix != null && m_decryptedPrefix.Length > 0)
            {
                // This size check runs only when a prefix exists; without a prefix, a short file
                // fails at the header read instead.
                if (fileStream.Length < m_minFileSize)
                {
                    m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. File is too short. {fileStream.Length} bytes");
                    await fileStream.DisposeAsync().ConfigureAwait(false);
                    return false;
                }

                int bytesRead = await fileStream.ReadAsync(buffer, 0, m_decryptedPrefix.Length, cancellationToken).ConfigureAwait(false);
                if (bytesRead != m_decryptedPrefix.Length)
                {
                    m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Failed to read the decrypted prefix");
                    await fileStream.DisposeAsync().ConfigureAwait(false);
                    return false;
                }

                if (!buffer.AsSpan(0, m_decryptedPrefix.Length).SequenceEqual(m_decryptedPrefix))
                {
                    m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Incorrect decrypted prefix");
                    await fileStream.DisposeAsync().ConfigureAwait(false);
                    return false;
                }
            }

            int headerReadCount = await fileStream.ReadAsync(buffer, 0, HeaderSize, cancellationToken).ConfigureAwait(false);

            if (headerReadCount != HeaderSize)
            {
                m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. Read only {headerReadCount} bites");
                await fileStream.DisposeAsync().ConfigureAwait(false);
                return false;
            }

            if (!ToHeader(ref m_header, buffer.AsSpan(0, HeaderSize)))
            {
                await fileStream.DisposeAsync().ConfigureAwait(false);
                return false;
            }
        }
        catch (Exception exception)
        {
            m_logger.LogError($"Failed to read {m_nameToLog} header from {m_filePath}. {exception.Message}");
            await fileStream.DisposeAsync().ConfigureAwait(false);
            return false;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return true;
    }

    /// <summary>
    /// Creates or truncates the file, writes the prefix and the encrypted header, and returns the
    /// open stream for the payload; on failure the stream is disposed and null is returned.
    /// </summary>
    private async ValueTask<FileStream> TryCreateAsync(CancellationToken cancellationToken)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(HeaderSize);

        FileStream fileStream = null;
        try
        {
            string directoryName = Path.GetDirectoryName(m_filePath);
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            // FileMode.Create empties an existing file, so every update rewrites it from the
            // start.
            fileStream = new(m_filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536, useAsync: false);

            if (m_decryptedPrefix != null && m_decryptedPrefix.Length > 0)
                await fileStream.WriteAsync(m_decryptedPrefix, cancellationToken).ConfigureAwait(false);

            int headerLength = ToHeaderBytes(ref m_header, buffer);
            if (headerLength <= 0)
            {
                m_logger.LogError($"Failed to create {m_nameToLog} file {m_filePath}. Failed to save the header");

                fileStream.Dispose();
                return null;
            }

            await fileStream.WriteAsync(buffer, 0, headerLength).ConfigureAwait(false);

            await fileStream.FlushAsync().ConfigureAwait(false);

            return fileStream;
        }
        catch(Exception exception)
        {
            m_logger.LogError(exception, "Failed to create " + m_nameToLog + " file " + m_filePath);
            fileStream?.Dispose();
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Uses the header's in-memory bytes as the encryption input, so the struct's layout must span
    /// HeaderSize bytes; returns Encrypt's written length, and TryCreateAsync treats a value that
    /// is not positive as failure.
    /// </summary>
    private unsafe int ToHeaderBytes(ref EncryptedArrayStorageHeader header, Span<byte> buffer)
    {
        // Pinned so its address stays fixed while the span points into it.
        fixed (EncryptedArrayStorageHeader* headerPointer = &header)
        {
            var ptr = new ReadOnlySpan<byte>(headerPointer, HeaderSize);
            return m_cryptoService.Encrypt(ptr, buffer, PaddingMode.Zeros);
        }
    }
}
