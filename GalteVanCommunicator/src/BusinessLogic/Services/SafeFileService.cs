using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Reads and writes whole files so that a failed write never loses what was stored before: a write
/// goes to a temporary file that then replaces the target, which is kept as a backup, and a read
/// falls back to that backup when the file is missing, unreadable or rejected. A read that finds
/// nothing usable returns null.
/// </summary>
public class SafeFileService
{
	private const string TEMP_EXTENSION = ".tmp";
	private const string BACKUP_EXTENSION = ".bak";

	private readonly ILogger<SafeFileService> m_logger;

	public SafeFileService(ILogger<SafeFileService> logger)
	{
		m_logger = logger;
	}

	public async Task<T?> DeserializeAsync<T>(string filePath, JsonTypeInfo<T> jsonTypeInfo, CancellationToken cancellationToken)
	{
		foreach (var path in GetReadPaths(filePath))
		{
			try
			{
				await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
				var value = await JsonSerializer.DeserializeAsync(stream, jsonTypeInfo, cancellationToken).ConfigureAwait(false);
				if (value is not null)
					return value;
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				m_logger?.LogError(ex, $"Failed to read file '{path}': {ex.Message}");
			}
		}

		return default;
	}

	public T? Deserialize<T>(string filePath, JsonTypeInfo<T> jsonTypeInfo)
	{
		foreach (var path in GetReadPaths(filePath))
		{
			try
			{
				using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				var value = JsonSerializer.Deserialize(stream, jsonTypeInfo);
				if (value is not null)
					return value;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed to read file '{path}': {ex.Message}");
			}
		}

		return default;
	}

	/// <summary>
	/// Returns the first of the file and its backup whose bytes the validator accepts.
	/// </summary>
	public byte[]? ReadBytes(string filePath, Func<byte[], bool> isValid)
	{
		foreach (var path in GetReadPaths(filePath))
		{
			try
			{
				var bytes = File.ReadAllBytes(path);
				if (isValid == null || isValid(bytes))
					return bytes;

				m_logger?.LogWarning($"File '{path}' holds invalid data");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed to read file '{path}': {ex.Message}");
			}
		}

		return null;
	}

	public Task<bool> SerializeAsync<T>(string filePath, T value, JsonTypeInfo<T> jsonTypeInfo, CancellationToken cancellationToken)
	{
		return WriteAsync(filePath, (stream, token) => JsonSerializer.SerializeAsync(stream, value, jsonTypeInfo, token), cancellationToken);
	}

	public Task<bool> WriteBytesAsync(string filePath, byte[] bytes, CancellationToken cancellationToken)
	{
		return WriteAsync(filePath, (stream, token) => stream.WriteAsync(bytes, token).AsTask(), cancellationToken);
	}

	private async Task<bool> WriteAsync(string filePath, Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken)
	{
		var tempPath = filePath + TEMP_EXTENSION;
		try
		{
			var directory = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);

			await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
			{
				await write(stream, cancellationToken).ConfigureAwait(false);
				// The content must be on the disk before it takes the place of the old file.
				stream.Flush(flushToDisk: true);
			}

			if (File.Exists(filePath))
				File.Replace(tempPath, filePath, filePath + BACKUP_EXTENSION, ignoreMetadataErrors: true);
			else
				File.Move(tempPath, filePath);

			return true;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			m_logger?.LogError(ex, $"Failed to write file '{filePath}': {ex.Message}");
			return false;
		}
		finally
		{
			// Left only by a failed or cancelled write.
			TryDelete(tempPath);
		}
	}

	private static IEnumerable<string> GetReadPaths(string filePath)
	{
		if (File.Exists(filePath))
			yield return filePath;

		var backupPath = filePath + BACKUP_EXTENSION;
		if (File.Exists(backupPath))
			yield return backupPath;
	}

	private void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
				File.Delete(path);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Failed to delete file '{path}': {ex.Message}");
		}
	}
}
