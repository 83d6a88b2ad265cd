/*
 * Uploads crash reports kept as JSON text files in a crash directory, one file at a time, and
 * keeps a per-file count of failed attempts in a JSON map stored beside them. For each file,
 * ProcessCrashLogs reads a CrashModel and derives an MD5 hash from its fields. It then asks the
 * server whether that hash and build is wanted; if so, it writes a UTF-16 text report into a temp
 * folder under the crash directory's parent, zips it and posts it as multipart form data. Hashes
 * confirmed by the server go into a process-wide bag, so later checks for them skip the request. A
 * crash file is deleted when it is uploaded, when the server declines it, or after MAX_ATTEMPTS
 * failed runs; day-named log archives with no matching crash file are then removed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Per-run state, meaning the attempt map and the HttpClient, lives in ProcessCrashLogs locals;
/// only the uploaded-hash bag outlives a run.
/// </summary>
public class CrashDumpSenderService
{
	/// <summary>
	/// Pause after every processed file, including the last, so a run over n files waits n times
	/// five seconds plus request time.
	/// </summary>
	const int UPLOAD_DELAY_MS = 5000;

	const string CRASH_LOGS_BASE_ADDRESS = "https://updates.example";
	/// <summary>
	/// A count rises by one for each run in which that file's upload fails; once it reaches 5, the
	/// next run deletes the file unread, so at most five tries are made.
	/// </summary>
	const int MAX_ATTEMPTS = 5;
	/// <summary>
	/// The attempt map lives inside the crash directory and also ends in .txt, so GetCrashLogFiles
	/// must filter it out by suffix.
	/// </summary>
	const string ATTEMPT_FILENAME = "attempts.txt";
	const string PRODUCT_CODE = "TWX4COMX64";
	const string DMP_EXT = ".dmp";
	const string DAT_EXT = ".dat";
	const string ZIP_EXT = ".zip";

	readonly ApplicationTokens m_applicationTokens;
	readonly IApplicationInformation m_applicationInformation;
	readonly ILogger<CrashDumpSenderService> m_logger;
	readonly SafeFileService m_safeFileService;
	/// <summary>
	/// Static, so hashes added by any instance are seen by every instance and by static
	/// HasUploadedHash for the life of the process; nothing removes entries, and adding a duplicate
	/// stores another copy.
	/// </summary>
	static readonly ConcurrentBag<string> m_hashes = new();

	static readonly byte[] _encKey = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

	public CrashDumpSenderService(ApplicationTokens applicationTokens, IApplicationInformation applicationInformation,
		ILogger<CrashDumpSenderService> logger,  SafeFileService safeFileService)
	{
		m_applicationTokens = applicationTokens;
		m_applicationInformation = applicationInformation;
		m_logger = logger;
		m_safeFileService = safeFileService;
	}

	public void AddHash(string hash)
	{
		m_hashes.Add(hash);
	}

	/// <summary>
	/// Linear search over the bag; called before each server check, so a hash already seen in this
	/// process costs no request.
	/// </summary>
	public static bool HasUploadedHash(string hash)
	{
		return m_hashes.Contains(hash);
	}

	/// <summary>
	/// Catches every exception, cancellation included, so callers never see a failure; a cancel
	/// between files leaves the attempt map as last saved.
	/// </summary>
	public async Task ProcessCrashLogs(string logFilesDirectoryPath, string crashLogsDirectoryPath, CancellationToken cancellationToken)
	{
		try
		{
			// Forcing a yield without the captured context moves the remaining work, including the
			// synchronous file and directory calls, to a thread-pool thread when this is entered
			// on the UI thread.
			if (MainThread.IsMainThread)
			{
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
			}

			// Clears leftovers of an earlier run from the temp folder under the crash directory's
			// parent, where CreateArchiveToUploadAsync writes its .dat and .zip files.
			DeleteTempFolder(crashLogsDirectoryPath);

			// Loaded before listing files; an entry is removed only when a file of that name is
			// processed, so entries for files deleted elsewhere remain.
			var fileNameToAttemptCountMap = await GetFileNameToAttemptCountMapAsync(crashLogsDirectoryPath, cancellationToken).ConfigureAwait(false);
			var crashLogFiles = GetCrashLogFiles(crashLogsDirectoryPath);
			if (crashLogFiles.Count == 0)
			{
				// With no crash files left, every day archive without a _new suffix is eligible
				// for deletion.
				DeleteLogsArchivesIfNoCrashLogsRemain(crashLogsDirectoryPath, cancellationToken);
				m_logger.LogInformation("No crash files to process");
				return;
			}
			m_logger.LogDebug("Found {} crash files to process", crashLogFiles.Count);
			using var httpClient = CreateHttpClient();
			foreach (string crashLogFile in crashLogFiles)
			{
				string crashLogFileName = Path.GetFileName(crashLogFile);
				// TryGetValue leaves attemptCount at 0 for a name not in the map, so new files
				// start with zero attempts.
				fileNameToAttemptCountMap.TryGetValue(crashLogFileName, out int attemptCount);
				var newAttemptCount = await ProcessCrashLogFileAsync(
					httpClient,
					crashLogsDirectoryPath,
					crashLogFile,
					attemptCount,
					cancellationToken).ConfigureAwait(false);
				// Zero means the file was uploaded, declined or given up on and has been deleted;
				// the map is rewritten only if it held an entry, so a first-try success causes no
				// write.
				if (newAttemptCount == 0)
				{
					// success or we don't need to upload it anymore
					if (fileNameToAttemptCountMap.Remove(crashLogFileName))
					{
						await SaveFileNameToAttemptCountMapAsync(fileNameToAttemptCountMap, crashLogsDirectoryPath, cancellationToken).ConfigureAwait(false);
					}
				}
				else
				{
					// Any other value is the incremented count; saving after every file means a
					// crash or cancel mid-run loses at most the current file's update.
					fileNameToAttemptCountMap[crashLogFileName] = newAttemptCount;
					await SaveFileNameToAttemptCountMapAsync(fileNameToAttemptCountMap, crashLogsDirectoryPath, cancellationToken).ConfigureAwait(false);
				}

				// Cancellation during the delay throws OperationCanceledException, which ends the
				// loop and is logged as cancellation below.
				await Task.Delay(UPLOAD_DELAY_MS, cancellationToken).ConfigureAwait(false);
			}

			DeleteLogsArchivesIfNoCrashLogsRemain(crashLogsDirectoryPath, cancellationToken);
		}
		catch (OperationCanceledException)
		{
			m_logger.LogInformation("Dumps processing is canceled");
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to process crash files.");
		}
	}

	/// <summary>
	/// Returns the next attempt count: 0 once the file is deleted, otherwise attemptCount + 1 when
	/// the server check gives null, the archive or upload fails, or reading and hashing throw.
	/// Example: count 2 and a 500 from the check yields 3.
	/// </summary>
	private async Task<int> ProcessCrashLogFileAsync(
		HttpClient httpClient,
		string crashLogsDirectoryPath,
		string crashLogFile,
		int attemptCount,
		CancellationToken cancellationToken)
	{
		try
		{
			// Checked before the file is read, so a file that fails to parse on every run is still
			// removed once its count reaches the limit.
			if (attemptCount >= MAX_ATTEMPTS)
			{
				m_logger.LogError("Max attempts reached for crash file '" + crashLogFile + "'.");
				File.Delete(crashLogFile);
				return 0;
			}

			CrashModel crashModel;
			using (var fileStream = File.OpenRead(crashLogFile))
			{
				// Content that does not deserialize as CrashModel throws here and is counted as a
				// failed attempt by the catch below.
				crashModel = await JsonSerializer.DeserializeAsync(
					fileStream,
					AppJsonSerializerContext.GalteVan.CrashModel,
					cancellationToken).ConfigureAwait(false);
			}

			string crashLogFileName = Path.GetFileName(crashLogFile);
			// The hash depends only on model fields, not the file name, so once one file is
			// uploaded, another file for the same crash in this process is found locally and
			// deleted.
			string hash = GetFileHashString(crashModel);
			string? directoryPath = Path.GetDirectoryName(crashLogFile);

			// Tri-state: true to upload; false when the hash is known locally or the server
			// answers 304; null when the check itself failed.
			bool? isUploadRequired = await CheckIsUploadRequiredAsync(httpClient, hash, crashModel.AppBuild, crashLogFileName, cancellationToken).ConfigureAwait(false);
			if (isUploadRequired == true)
			{
				var fileToUploadPath = await CreateArchiveToUploadAsync(
					hash,
					crashLogsDirectoryPath,
					crashLogFileName,
					directoryPath,
					crashModel,
					cancellationToken).ConfigureAwait(false);

				if (await UploadCrashArchiveAsync(httpClient, hash, fileToUploadPath, cancellationToken).ConfigureAwait(false))
				{
					AddHash(hash);
					m_logger.LogInformation("Crash file has been uploaded successfully: " + hash + ", " + crashLogFile);
					// Both files are deleted only after a 200 response; after a failed post the
					// zip stays in temp until the next run clears the folder.
					File.Delete(crashLogFile);
					File.Delete(fileToUploadPath);
					return 0;
				}
			}
			else if (isUploadRequired is false)
			{
				// Declined crash files are deleted without any archive being built.
				File.Delete(crashLogFile);
				m_logger.LogDebug("Crash file was ignored: " + hash);
				return 0;
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to get hash for crash file '" + crashLogFile + "'.");
		}

		return attemptCount + 1;
	}

	/// <summary>
	/// Builds temp/PRODUCT_CODE.hash.zip holding one entry, returning its path; on any failure it
	/// removes partial files and returns null, and the following upload then fails and the attempt
	/// is counted.
	/// </summary>
	private async Task<string?> CreateArchiveToUploadAsync(string hash, string crashLogsDirectoryPath, string fileName, string? crashLogDirectoryPath, CrashModel crashModel, CancellationToken cancellationToken)
	{
		try
		{
			// The temp folder sits under the parent of the crash file's directory; for files
			// directly in crashLogsDirectoryPath this is the folder DeleteTempFolder clears at run
			// start.
			var tempDirectoryPath = Path.Combine(Path.GetDirectoryName(crashLogDirectoryPath), "temp");
			if (Directory.Exists(tempDirectoryPath) is false)
				Directory.CreateDirectory(tempDirectoryPath);

			// The report file has no extension: its name is the product code, a dot and the
			// 32-character hex hash.
			var datFullName = PRODUCT_CODE + "." + hash;
			var datFullPath = Path.Combine(tempDirectoryPath, datFullName);

			if (await CreateDatFileAsync(hash, crashLogsDirectoryPath, datFullPath, crashModel, cancellationToken).ConfigureAwait(false) is false)
			{
				File.Delete(datFullPath);
				return null;
			}

			string zipFileName = datFullName + ZIP_EXT;
			string zipFullPath = Path.Combine(tempDirectoryPath, zipFileName);

			bool zipCreated = await CreateZipAsync(datFullPath, zipFullPath, cancellationToken).ConfigureAwait(false);
			// The report is removed whether or not zipping succeeded, because only the zip is
			// uploaded.
			File.Delete(datFullPath);
			if (zipCreated is false)
			{
				File.Delete(zipFullPath);
				return null;
			}

			return zipFullPath;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to delete crash file: " + hash + ", " + fileName);
			return null;
		}
	}

	/// <summary>
	/// Only 200 and 304 count as answers; any other status, or an exception, returns null so the
	/// file is retried next run.
	/// </summary>
	private async Task<bool?> CheckIsUploadRequiredAsync(HttpClient httpClient, string hash, int build, string crashLogFileName, CancellationToken cancellationToken)
	{
		try
		{
			if (HasUploadedHash(hash))
			{
				m_logger.LogDebug("Crash file has been already uploaded, checked locally: " + hash);
				return false;
			}

			string url = GetCheckIsUploadRequiredUrl(hash, build);
			var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				m_logger.LogDebug("Crash file is required to upload: " + hash);
				return true;
			}

			if (response.StatusCode == HttpStatusCode.NotModified)
			{
				AddHash(hash);
				m_logger.LogDebug("Crash file has already been uploaded: " + hash);
				return false;
			}

			m_logger.LogWarning("Failed to check if crash file is required to upload: " + hash + ", " + crashLogFileName);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to check if crash file is required to upload: " + hash + ", " + crashLogFileName);
		}

		return null;
	}

	private static string GetCheckIsUploadRequiredUrl(string hash, int build)
	{
		// The check URL carries the build, so the server decides per hash and build; the upload
		// URL below carries only the hash.
		return $"{CRASH_LOGS_BASE_ADDRESS}/public/crashlogs/{PRODUCT_CODE}/{hash}/{build}";
	}

	private static string GetUploadUrl(string hash)
	{
		return $"{CRASH_LOGS_BASE_ADDRESS}/public/crashlogs/{PRODUCT_CODE}/{hash}";
	}

	/// <summary>
	/// Returns full paths of top-level *.txt files; a null, empty or missing directory gives an
	/// empty list, so callers treat it as nothing to do.
	/// </summary>
	private IReadOnlyList<string> GetCrashLogFiles(string crashLogsDirectoryPath)
	{
		try
		{
			if (string.IsNullOrEmpty(crashLogsDirectoryPath))
			{
				m_logger.LogError("Crash files directory path is empty");
				return Array.Empty<string>();
			}

			if (Directory.Exists(crashLogsDirectoryPath) is false)
			{
				m_logger.LogError("Crash files directory doesn't exists: " + crashLogsDirectoryPath);
				return Array.Empty<string>();
			}

			// Any file whose name ends with attempts.txt is skipped, not only the exact map file.
			return Directory.GetFiles(crashLogsDirectoryPath, "*.txt").Where(f => !f.EndsWith(ATTEMPT_FILENAME)).ToArray();
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to get crash files files.");
			return Array.Empty<string>();
		}
	}

	/// <summary>
	/// Writes a UTF-16 little-endian report: a fixed header, the exception type and message, an
	/// optional stack trace, optional log lines, then a blank line. Cancellation returns false
	/// without logging, and the caller then deletes the partial file.
	/// </summary>
	private async Task<bool> CreateDatFileAsync(string hash, string crashLogsDirectoryPath, string datFullPath, CrashModel crashModel, CancellationToken cancellationToken)
	{
		try
		{
			var filename = Path.GetFileName(datFullPath);
			var date = crashModel.AppDate;
			// Header lines are joined with explicit CRLF; the Version line shows the app date with
			// a two-digit day, so day 5 prints as 05, followed by CalendarHelper's month text and
			// the year.
			var header = $"Filename    : {filename}" +
						 $"\r\nTime        : {crashModel.CreatedAt:yyyy.MM.dd HH:mm}" +
						 "\r\nProgram     : GalteVan 4 Communicator" +
						 $"\r\nVersion     : {crashModel.AppVersion} ({$"{date.Day:D2} {CalendarHelper.GetShortMonth(date.Month)} {date.Year}"})" +
						 $"\r\nRevision    : {crashModel.AppBuild}" +
						 $"\r\nOS          : {crashModel.OsVersion}" +
						 $"\r\nCrashMD5    : {hash}";

			await using var fs = new FileStream(datFullPath, FileMode.Create);
			// The byte order mark is written by hand; StreamWriter emits its own preamble only at
			// stream position 0, so no second mark follows these two bytes.
			await fs.WriteAsync(new byte[] { 0xFF, 0xFE }, cancellationToken).ConfigureAwait(false);
			// Declared after fs, so it is disposed first and flushes its buffer before the file
			// stream closes.
			await using var sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
			await sw.WriteLineAsync(header.AsMemory(), cancellationToken).ConfigureAwait(false);
			await sw.WriteLineAsync(("Exception   : " + crashModel.ExceptionType).AsMemory(), cancellationToken).ConfigureAwait(false);
			await sw.WriteLineAsync(("Message     : " + crashModel.ExceptionMessage).AsMemory(), cancellationToken).ConfigureAwait(false);

			if (!string.IsNullOrEmpty(crashModel.ExceptionStackTrace))
			{
				await sw.WriteLineAsync(("Stack Trace : " + crashModel.ExceptionStackTrace).AsMemory(), cancellationToken).ConfigureAwait(false);
			}

			// A null or empty LogLines skips the whole Logs section.
			if (crashModel.LogLines is { Length: > 0 })
			{
				// Writes a line holding a single space, then the Logs label on its own line,
				// before the log lines themselves.
				await sw.WriteLineAsync(" ").ConfigureAwait(false);
				await sw.WriteAsync("Logs        : ".AsMemory(), cancellationToken).ConfigureAwait(false);
				await sw.WriteLineAsync().ConfigureAwait(false);
				foreach (string logLine in crashModel.LogLines)
				{
					await sw.WriteLineAsync(logLine.AsMemory(), cancellationToken).ConfigureAwait(false);
				}
			}

			await sw.WriteLineAsync().ConfigureAwait(false);
			await sw.FlushAsync().ConfigureAwait(false);

			return true;
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to create dat file '" + datFullPath + "'.");
		}

		return false;
	}

	/// <summary>
	/// The archive is disposed before zipStream, which completes the zip; the return inside the
	/// using block still runs that dispose first, and an exception from it is caught here and
	/// turned into false.
	/// </summary>
	private async Task<bool> CreateZipAsync(string datFullPath, string zipFullPath, CancellationToken cancellationToken)
	{
		try
		{
			await using var zipStream = new FileStream(zipFullPath, FileMode.Create);
			using (var archive = new System.IO.Compression.ZipArchive(zipStream, ZipArchiveMode.Create))
			{
				var file = Path.GetFileName(datFullPath);
				// The entry name is the report's file name without a directory, so the zip holds
				// one flat file.
				var entry = archive.CreateEntry(file, CompressionLevel.Optimal);
				await using var datStream = File.OpenRead(datFullPath);
				await datStream.CopyToAsync(entry.Open(), cancellationToken).ConfigureAwait(false);
				return true;
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to create zip file '" + zipFullPath + "'.");
		}

		return false;
	}

	/// <summary>
	/// Runs MD5 over the UTF-8 bytes of AppVersion, OsVersion and ExceptionType, then the stack
	/// trace (or the message when the trace is blank), then HashKey when non-empty, then AppBuild
	/// as 4 bytes; the 16-byte digest becomes 32 uppercase hex characters.
	/// </summary>
	public static string GetFileHashString(CrashModel crashModel)
	{
		using var md5 = MD5.Create();
		string result = String.Empty;

		string exceptionText = !string.IsNullOrWhiteSpace(crashModel.ExceptionStackTrace) ? crashModel.ExceptionStackTrace : crashModel.ExceptionMessage;

		// Exact byte count for the buffer; the trailing 4 is room for the int build. An empty or
		// null HashKey adds 0 here and is skipped below, keeping size and writes in step.
		int sizeValue =
			Encoding.UTF8.GetByteCount(crashModel.AppVersion) +
			Encoding.UTF8.GetByteCount(crashModel.OsVersion) +
			Encoding.UTF8.GetByteCount(crashModel.ExceptionType) +
			Encoding.UTF8.GetByteCount(exceptionText) +
			(crashModel.HashKey is null ? 0 : Encoding.UTF8.GetByteCount(crashModel.HashKey)) +
			4;

		// Rent may hand back a larger array, so only the first bytesWritten bytes are hashed and
		// any stale bytes after them are ignored.
		var hashInput = ArrayPool<byte>.Shared.Rent(sizeValue);
		// Sixteen bytes is exactly the length of an MD5 digest.
		var rented = ArrayPool<byte>.Shared.Rent(16);

		try
		{
			int bytesWritten = 0;
			bytesWritten += Encoding.UTF8.GetBytes(crashModel.AppVersion, 0, crashModel.AppVersion.Length, hashInput, bytesWritten);
			bytesWritten += Encoding.UTF8.GetBytes(crashModel.OsVersion, 0, crashModel.OsVersion.Length, hashInput, bytesWritten);
			bytesWritten += Encoding.UTF8.GetBytes(crashModel.ExceptionType, 0, crashModel.ExceptionType.Length, hashInput, bytesWritten);
			bytesWritten += Encoding.UTF8.GetBytes(exceptionText, 0, exceptionText.Length, hashInput, bytesWritten);
			if (crashModel.HashKey?.Length > 0)
			{
				bytesWritten += Encoding.UTF8.GetBytes(crashModel.HashKey, 0, crashModel.HashKey.Length, hashInput, bytesWritten);
			}

			// BitConverter writes in the machine's byte order; on little-endian hardware build
			// 1234 (0x4D2) becomes D2 04 00 00.
			System.BitConverter.TryWriteBytes(hashInput.AsSpan(bytesWritten, 4), crashModel.AppBuild);
			bytesWritten += 4;

			md5.TryComputeHash(hashInput.AsSpan(0, bytesWritten), rented.AsSpan(), out int hashLength);

			result = Convert.ToHexString(rented, 0, hashLength);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(hashInput);
			ArrayPool<byte>.Shared.Return(rented);
		}

		return result;
	}

	/// <summary>
	/// Posts the zip as a multipart form field named file, carrying its file name; only 200 counts
	/// as success, and any other status or exception returns false.
	/// </summary>
	private async Task<bool> UploadCrashArchiveAsync(HttpClient httpClient, string hash, string zipFilePath, CancellationToken cancellationToken)
	{
		try
		{
			string url = GetUploadUrl(hash);
			string boundary = "Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture);
			// StreamContent owns the FileStream, and disposing the multipart content at method
			// exit closes it before the caller deletes the zip.
			using var content = new MultipartFormDataContent(boundary) { { new StreamContent(new FileStream(zipFilePath, FileMode.Open)), "file", Path.GetFileName(zipFilePath) } };
			using var response = await httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				return true;
			}
			m_logger.LogError($"Unsuccessful crash file upload to {url}. Status: {response.StatusCode}");
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to upload crash file to updates: " + hash + ", " + zipFilePath);
		}

		return false;
	}

	/// <summary>
	/// Connects directly, with proxy use disabled; ProcessCrashLogs creates one client per run and
	/// disposes it when the run ends.
	/// </summary>
	private HttpClient CreateHttpClient()
	{
		var httpClient = new HttpClient(new HttpClientHandler
		{
			UseProxy = false
		});

		httpClient.SetGalteVanUserAgent(m_applicationInformation.Build);
		return httpClient;
	}

	/// <summary>
	/// Reads attempts.txt as a file-name-to-count map. If the service returns null while the file
	/// exists, the file is deleted so the next save starts fresh; any error gives an empty map, so
	/// every file restarts at zero. It is cancelled by the application stopping token, not the
	/// caller's token.
	/// </summary>
	private async Task<Dictionary<string, int>> GetFileNameToAttemptCountMapAsync(string folderPath, CancellationToken cancellationToken)
	{
		try
		{
			var attemptCountFilePath = Path.Combine(folderPath, ATTEMPT_FILENAME);
			var fileNameToAttemptCountMap = await m_safeFileService.DeserializeAsync<Dictionary<string, int>>(
				attemptCountFilePath,
				(JsonTypeInfo<Dictionary<string, int>>)AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(Dictionary<string, int>)),
				m_applicationTokens.Stopping);
			if (fileNameToAttemptCountMap is null && File.Exists(attemptCountFilePath))
				File.Delete(attemptCountFilePath);

			return fileNameToAttemptCountMap ?? new Dictionary<string, int>();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to get attempts count for crash files: " + folderPath);
		}

		return new Dictionary<string, int>();
	}

	/// <summary>
	/// Rewrites the whole map each time; errors are logged and swallowed, so counts from a failed
	/// save are lost and those files get extra tries.
	/// </summary>
	private async Task SaveFileNameToAttemptCountMapAsync(Dictionary<string, int> fileNameToAttemptCountMap, string folderPath, CancellationToken cancellationToken)
	{
		try
		{
			var attemptCountFilePath = Path.Combine(folderPath, ATTEMPT_FILENAME);
			await m_safeFileService.SerializeAsync(
				attemptCountFilePath, fileNameToAttemptCountMap,
				(JsonTypeInfo<Dictionary<string, int>>)AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(Dictionary<string, int>)),
				m_applicationTokens.Stopping);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to save attempts count for crash files.");
		}
	}

	private static async Task AppendFile(FileStream fs, FileInfo fileInfo, CancellationToken cancellationToken)
	{
		await fs.WriteAsync(BitConverter.GetBytes((uint) 0x50000), cancellationToken).ConfigureAwait(false);
		await fs.WriteAsync(BitConverter.GetBytes(fileInfo.Name.Length), cancellationToken).ConfigureAwait(false);

		var filenameBytes = System.Text.Encoding.Unicode.GetBytes(fileInfo.Name);
		Xor(filenameBytes, -1);

		await fs.WriteAsync(filenameBytes, cancellationToken).ConfigureAwait(false);
		await fs.WriteAsync(BitConverter.GetBytes((uint) fileInfo.Length), cancellationToken).ConfigureAwait(false);

		await using var dumpFileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		var buffer = new byte[_encKey.Length * 1048576];
		byte last = 0;
		int count;

		while ((count = await dumpFileStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
		{
			if (cancellationToken.IsCancellationRequested)
				break;

			last = Xor(buffer, count, last);
			await fs.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
		}
	}

	private static byte Xor(byte[] bytes, int count = -1, byte lastByte = 0)
	{
		return XorHelper.Xor(count != -1 ? new Span<byte>(bytes, 0, count) : bytes, _encKey, lastByte);
	}
	/// <summary>
	/// Uses the parent of the given directory; errors are only logged, so anything that cannot be
	/// deleted stays until a later run.
	/// </summary>
	private void DeleteTempFolder(string crashLogDirectoryPath)
	{
		try
		{
			var tempDirPath = Path.Combine(Path.GetDirectoryName(crashLogDirectoryPath), "temp");
			if (Directory.Exists(tempDirPath))
			{
				Directory.Delete(tempDirPath, true);
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to delete temp folder.");
		}
	}

	/// <summary>
	/// Keeps a logs archive only if some remaining crash file is dated that day by its file name,
	/// and never touches archives whose names end in _new. If any crash file name cannot be parsed,
	/// it returns before deleting anything.
	/// </summary>
	private void DeleteLogsArchivesIfNoCrashLogsRemain(string crashLogsDirectoryPath, CancellationToken cancellationToken)
	{
		try
		{
			var activeArchiveFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var crashFilePath in GetCrashLogFiles(crashLogsDirectoryPath))
			{
				if (cancellationToken.IsCancellationRequested)
					return;

				var crashFileName = Path.GetFileName(crashFilePath);
				if (!TryGetCrashDateFromFileName(crashFileName, out var crashDate))
				{
					m_logger.LogWarning("Failed to parse crash file name for crash archive cleanup: " + crashFilePath);
					return;
				}

				// The set compares case-insensitively, so archive names match regardless of the
				// case on disk.
				activeArchiveFiles.Add(Path.GetFileName(GetLogsArchivePath(crashLogsDirectoryPath, crashDate)));
			}

			foreach (var archiveFilePath in Directory.GetFiles(crashLogsDirectoryPath, "logs-*.zip", SearchOption.TopDirectoryOnly)
				.Where(path => !Path.GetFileNameWithoutExtension(path).EndsWith("_new", StringComparison.OrdinalIgnoreCase)))
			{
				if (cancellationToken.IsCancellationRequested)
					return;

				if (!activeArchiveFiles.Contains(Path.GetFileName(archiveFilePath)))
				{
					File.Delete(archiveFilePath);
				}
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger.LogError(ex, "Failed to delete crash archives.");
		}
	}

	/// <summary>
	/// Day granularity: crash files from different times on the same day map to one archive name.
	/// </summary>
	private static string GetLogsArchivePath(string crashLogsDirectoryPath, DateTime createdAt)
	{
		return Path.Combine(crashLogsDirectoryPath, $"logs-{createdAt:yyyy.MM.dd}.zip");
	}

	/// <summary>
	/// Accepts only names shaped managed-yyyyMMdd-HHmmss.txt, with prefix and extension matched
	/// case-insensitively; any other name or an impossible date or time returns false, with
	/// crashDate left at MinValue.
	/// </summary>
	private static bool TryGetCrashDateFromFileName(string fileName, out DateTime crashDate)
	{
		crashDate = DateTime.MinValue;
		if (string.IsNullOrWhiteSpace(fileName)
			|| !fileName.StartsWith("managed-", StringComparison.OrdinalIgnoreCase)
			|| !fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// Removes the prefix from the name without its extension, leaving only the date-time part
		// for the exact parse.
		var middlePart = Path.GetFileNameWithoutExtension(fileName)["managed-".Length..];
		return DateTime.TryParseExact(
			middlePart,
			"yyyyMMdd-HHmmss",
			CultureInfo.InvariantCulture,
			DateTimeStyles.None,
			out crashDate);
	}
}
