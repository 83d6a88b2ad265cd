using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
///     Provides file attachment management for chat messages, including downloading, caching, and preview retrieval.
/// </summary>
public class AttachmentService
{
    private const int MAX_COPY_COUNT = int.MaxValue - 1;
    private const int DOWNLOAD_CACHE_DURATION_DAYS = 7;

    private string m_tempFolder;
    private string m_sessionFolder;

    private readonly ApplicationTokens m_applicationTokens;
    private readonly ExplorerService m_explorerService;
    private readonly ILogger m_logger;
    private readonly SettingsService m_settingsService;
    private readonly FolderPickerService m_folderPickerService;
    private readonly GalteVanHttpClient m_galteVanHttpClient;

    // Caches previews in memory to avoid re-downloading on every display
    private readonly ConcurrentDictionary<long, byte[]> m_attachmentIdToPreviewMap;

    // Caches full file paths of downloaded attachments by attachment ID
    private readonly ConcurrentDictionary<long, string> m_attachmentIdToFilePathMap;

    /// <summary>
    ///     Initializes a new instance of the <see cref="AttachmentService" /> class.
    /// </summary>
    /// <param name="applicationTokens">Provides application-wide cancellation tokens.</param>
    /// <param name="explorerService">Service for opening files and folders in the operating system explorer.</param>
    /// <param name="logger">The logger instance used for recording events and errors.</param>
    /// <param name="settingsService">Service for accessing application settings.</param>
    /// <param name="folderPickerService">Service for selecting download folders.</param>
    /// <param name="galteVanHttpClient">HTTP client for downloading attachments from the server.</param>
    public AttachmentService(ApplicationTokens applicationTokens,
                             ExplorerService explorerService,
                             ILogger<AttachmentService> logger,
                             SettingsService settingsService,
                             FolderPickerService folderPickerService,
                             GalteVanHttpClient galteVanHttpClient)
    {
        m_applicationTokens = applicationTokens;
        m_explorerService = explorerService;
        m_logger = logger;
        m_settingsService = settingsService;
        m_folderPickerService = folderPickerService;
        m_galteVanHttpClient = galteVanHttpClient;

        m_attachmentIdToPreviewMap = [];
        m_attachmentIdToFilePathMap = [];
    }

    /// <summary>
    ///     Initializes temp and session directories, removes old download folders, 
    ///     builds attachment-to-path cache, and cleans up previous session temp files.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            m_tempFolder = Path.Combine(m_folderPickerService.GetDownloadsFolder(), "SendingFiles");
            // The timestamp uses the 12-hour "hh" format with no AM/PM marker, so a name does not
            // order sessions by time across noon; the name only has to differ from earlier
            // sessions.
            m_sessionFolder = Path.Combine(m_tempFolder, DateTime.Now.ToString("yyyyMMddhhmmssfff"));
            // ForceYielding makes the rest of the method run on a thread-pool thread, so the
            // directory scans and deletes below do not block the caller.
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

            // Order matters: stale folders are deleted before the cache is built, so the cache
            // never points into a folder that is about to be removed.
            RemoveOldDownloadedAttachmentFolders();
            InitializeCache();
            // Runs after m_sessionFolder is set, so every session folder except the current one is
            // deleted, including the one from the previous run.
            RemoveOldSessionFolders();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to initialize attachment service");
        }
    }

    /// <summary>
    ///     Downloads an attachment from the server by its ID and saves it to the downloads folder.
    ///     Returns the existing path if the attachment was already downloaded.
    /// </summary>
    /// <param name="attachmentId">The unique identifier of the attachment on the server.</param>
    /// <param name="fileName">The name of the file as it will be saved locally.</param>
    /// <returns>The full local file path, or <c>null</c> if the download failed.</returns>
    public async Task<string> DownloadAttachmentAsync(long attachmentId, string fileName)
    {
        try
        {
            // The cached path is used only if the file still exists; a file deleted by the user
            // falls through to a fresh download under a new path.
            if (m_attachmentIdToFilePathMap.TryGetValue(attachmentId, out string existingFilePath) && File.Exists(existingFilePath))
                return existingFilePath;

            string relativePath = $"/chat/download/{attachmentId}";
            // Null means every numbered copy name up to MAX_COPY_COUNT is taken, and the download
            // is abandoned.
            string filePath = GetFileOrCopyPath(attachmentId, fileName);

            if (filePath == null)
                return null;

            string directoryPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            // OpenWrite does not truncate, but the path from GetFileOrCopyPath does not exist yet,
            // so the stream always starts empty.
            using (FileStream tempFileStream = File.OpenWrite(filePath))
            {
                ActionResult downloadResult = await m_galteVanHttpClient.DownloadFileAsync(relativePath, tempFileStream, m_applicationTokens.Stopping).ConfigureAwait(false);
                // On a failed result the partly written file stays on disk and is not cached, so a
                // retry gets a new copy name.
                if (downloadResult.IsSuccess)
                {
                    // The path is cached only after a successful download, so a failed download
                    // never becomes a cache hit.
                    m_attachmentIdToFilePathMap[attachmentId] = filePath;
                    return filePath;
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error downloading attachment #{attachmentId} '{fileName}': {ex.Message}");
        }
        return null;
    }

    /// <summary>
    ///     Gets the local file path for an already-downloaded attachment by its ID.
    /// </summary>
    /// <param name="attachmentId">The attachment identifier.</param>
    /// <returns>The local file path, or <c>null</c> if the attachment has not been downloaded.</returns>
    public string GetFilePath(long attachmentId)
    {
        if (m_attachmentIdToFilePathMap.TryGetValue(attachmentId, out string fullFilePath))
            return fullFilePath;

        return null;
    }

    /// <summary>
    ///     Opens the download folder in the OS explorer and highlights the specified file.
    /// </summary>
    /// <param name="fileName">The file name to highlight in the explorer.</param>
    public void OpenDownloadFolder(string fileName)
    {
        m_explorerService.OpenFolderWithSelection(fileName);
    }

    /// <summary>
    ///     Copies a source stream into the current session's temp folder under a safe file name.
    ///     Used for attachments being sent with a chat message.
    /// </summary>
    /// <param name="sourceStream">The stream to copy from.</param>
    /// <param name="fileName">The file name to save under in the temp folder.</param>
    /// <returns>The full path of the copied file, or <c>null</c> on failure.</returns>
    public async Task<string> CopyToTempFolderAsync(Stream sourceStream, string fileName)
    {
        try
        {
            if (!Directory.Exists(m_sessionFolder))
                Directory.CreateDirectory(m_sessionFolder);

            // Only the sanitised name is used, so a name with path parts cannot point outside the
            // session folder. The same name used twice overwrites the earlier file, because of
            // FileMode.Create.
            string destinationPath = Path.Combine(m_sessionFolder, FileNameHelper.GetSafeFileName(fileName));

            using (var destStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await sourceStream.CopyToAsync(destStream, m_applicationTokens.Stopping).ConfigureAwait(false);
            }

            return destinationPath;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to copy file to temp directory: " + $"file {fileName}");
        }

        return null;
    }

    /// <summary>
    ///     Removes a file from the current session's temp folder.
    /// </summary>
    /// <param name="fullPath">The full path of the file to remove.</param>
    /// <returns><c>true</c> if the file was removed successfully; otherwise, <c>false</c>.</returns>
    public bool RemoveFromTempFolder(string fullPath)
    {
        try
        {
            // Only files under the current session folder are deleted; any other path returns
            // false and is left alone. The check compares text, ignoring case, and does not
            // normalise the path.
            if (fullPath.StartsWith(m_sessionFolder, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fullPath);
                return true;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to remove file from temp directory");
        }

        return false;
    }

    /// <summary>
    ///     Deletes all session-related folders in the temp directory.
    /// </summary>
    private void RemoveOldSessionFolders()
    {
        try
        {
            if (Directory.Exists(m_tempFolder))
            {
                string[] sessionFolderPaths = Directory.GetDirectories(m_tempFolder);
                foreach (string sessionFolderPath in sessionFolderPaths)
                {
                    try
                    {
                        // The current session folder is skipped, so files staged in this session
                        // survive the cleanup.
                        if (!sessionFolderPath.Equals(m_sessionFolder, StringComparison.OrdinalIgnoreCase))
                            Directory.Delete(sessionFolderPath, recursive: true);
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogError(ex, $"Failed to clear temp folder '{sessionFolderPath}'");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to clear temp folder of sending files");
        }
    }

    /// <summary>
    ///     Removes download folders older than the configured cache duration (7 days).
    /// </summary>
    private void RemoveOldDownloadedAttachmentFolders()
    {
        try
        {
            var downloadsFolder = new DirectoryInfo(m_folderPickerService.GetDownloadsFolder());
            if (downloadsFolder.Exists)
            {
                DirectoryInfo[] downloadedFolders = downloadsFolder.GetDirectories();
                foreach (DirectoryInfo folder in downloadedFolders)
                {
                    try
                    {
                        // Age is taken from the folder's creation time, not from the last access.
                        // For example, a folder created 8 days ago is deleted even if it was
                        // opened yesterday.
                        if (long.TryParse(folder.Name, out _) && folder.CreationTime.AddDays(DOWNLOAD_CACHE_DURATION_DAYS) < DateTime.Now)
                        {
                            folder.Delete(recursive: true);
                            // This is the only logger call in the file without a null check.
                            m_logger.LogDebug($"Downloaded attachment folder was deleted: {folder.Name}");
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogError(ex, $"Failed to clear temp folder '{folder}'");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to remove old downloaded attachment folders");
        }
    }

    /// <summary>
    ///     Builds the in-memory cache of attachment IDs to their local file paths by scanning the downloads folder.
    /// </summary>
    private void InitializeCache()
    {
        try
        {
            string downloadsFolder = m_folderPickerService.GetDownloadsFolder();
            if (Directory.Exists(downloadsFolder))
            {
                string[] attachmentFolderPaths = Directory.GetDirectories(downloadsFolder, "*", SearchOption.TopDirectoryOnly);
                foreach (string attachmentFolderPath in attachmentFolderPaths)
                {
                    string attachmentIdText = Path.GetFileName(attachmentFolderPath);
                    // Only top-level folders whose name parses as a long count as attachment
                    // folders; any other folder is ignored.
                    if (long.TryParse(attachmentIdText, out long attachmentId) && !m_attachmentIdToFilePathMap.ContainsKey(attachmentId))
                    {
                        string[] attachmentFilePaths = Directory.GetFiles(attachmentFolderPath);
                        if(attachmentFilePaths.Length > 0)
                        {
                            // Only the first file found is cached for each attachment ID; any
                            // other files in that folder are ignored.
                            string attachmentFileName = attachmentFilePaths[0];
                            m_attachmentIdToFilePathMap.TryAdd(attachmentId, attachmentFileName);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to initialize cache '" + $"{m_sessionFolder}'");
        }
    }

    /// <summary>
    ///     Retrieves a preview image (e.g., thumbnail) for the given attachment ID from the server.
    ///     Uses an in-memory cache to avoid repeated downloads.
    /// </summary>
    /// <param name="attachmentId">The attachment identifier.</param>
    /// <returns>The raw preview bytes, or <c>null</c> if unavailable.</returns>
    public async Task<byte[]> GetPreviewAsync(long attachmentId)
    {
        // A failed download is not cached, so the next call asks the server again.
        if (m_attachmentIdToPreviewMap.TryGetValue(attachmentId, out byte[] previewBytes))
            return previewBytes;

        using (var memoryStream = new MemoryStream())
        {
            ActionResult downloadResult = await m_galteVanHttpClient.DownloadChatAttachmentPreviewAsync(attachmentId, memoryStream, m_applicationTokens.Stopping).ConfigureAwait(false);
            if (downloadResult.IsSuccess)
            {
                previewBytes = memoryStream.ToArray();
                // GetOrAdd keeps whichever bytes were stored first when two calls race, so every
                // caller gets the same array.
                previewBytes = m_attachmentIdToPreviewMap.GetOrAdd(attachmentId, previewBytes);
                return previewBytes;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    ///     Clears the in-memory preview cache on logout.
    /// </summary>
    public void OnLogout()
    {
        // Only previews are cleared; cached file paths survive a logout.
        m_attachmentIdToPreviewMap.Clear();
    }

    /// <summary>
    ///     Returns a non-conflicting local file path for an attachment, appending a numeric suffix if needed.
    /// </summary>
    /// <param name="attachmentId">The attachment identifier.</param>
    /// <param name="fileName">The preferred local file name.</param>
    /// <returns>The full local file path, or <c>null</c> if the maximum copy count is exceeded.</returns>
    private string GetFileOrCopyPath(long attachmentId, string fileName)
    {
        string safeFileName = FileNameHelper.GetSafeFileName(fileName);
        string baseDownloadFolder = m_settingsService.ApplicationSettings.DownloadFolder;
        if (string.IsNullOrEmpty(baseDownloadFolder))
            baseDownloadFolder = m_folderPickerService.GetDownloadsFolder();

        if (!Directory.Exists(baseDownloadFolder))
            Directory.CreateDirectory(baseDownloadFolder);

        baseDownloadFolder = Path.Combine(baseDownloadFolder, attachmentId.ToString());
        string attachmentPath = Path.Combine(baseDownloadFolder, safeFileName);
        if (!File.Exists(attachmentPath))
            return attachmentPath;

        int copyCount;
        // Copy names follow the pattern "name(1).ext", "name(2).ext" and so on; the first free
        // number is used.
        for (copyCount = 1; copyCount < MAX_COPY_COUNT; copyCount++)
        {
            attachmentPath = Path.Combine(baseDownloadFolder, $"{Path.GetFileNameWithoutExtension(safeFileName)}({copyCount}){Path.GetExtension(safeFileName)}");
            if (!File.Exists(attachmentPath))
                break;
        }

        // The loop stops before MAX_COPY_COUNT on success, so reaching it means no free name was
        // found.
        if (copyCount >= MAX_COPY_COUNT)
        {
            m_logger.LogWarning("Can't save attachment because it has max count of copies in download folder");
            return null;
        }

        return attachmentPath;
    }
}
