#if WINDOWS
using Microsoft.UI.Xaml;
#endif
using System.Runtime.ExceptionServices;
#if WINDOWS
using Application = Microsoft.UI.Xaml.Application;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Helpers;
using System.Collections.Concurrent;
using GalteVan.Communicator.BusinessLogic.Execution;
using DirectoryHelper = GalteVan.Communicator.BusinessLogic.Helpers.DirectoryHelper;
using GalteVan.Communicator.BusinessLogic.Models;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class CrashService
{
    private ApplicationLifetime? m_applicationLifetime;
    private readonly CrashDumpSenderService m_crashDumpSenderService;
    private readonly ILogger<CrashService> m_logger;
    private const int CRASH_LOG_LINES_COUNT = 100;
    private static int m_saveLogsRequestCount;
    private static IApplicationInformation m_applicationInformation = null!;
    private static ApplicationTokens m_applicationTokens = null!;
    private static Jobs m_jobs = null!;
    private static LoggerFileProvider m_loggerFileProvider = null!;
    private static readonly ConcurrentBag<string> m_hashes = [];

    public CrashService(IApplicationInformation applicationInformation, ApplicationTokens applicationTokens, CrashDumpSenderService crashDumpSenderService, Jobs jobs, LoggerFileProvider loggerFileProvider, ILogger<CrashService> logger)
    {
        m_applicationInformation = applicationInformation;
        m_applicationTokens = applicationTokens;
        m_crashDumpSenderService = crashDumpSenderService;
        m_jobs = jobs;
        m_loggerFileProvider = loggerFileProvider;
        m_logger = logger;
    }

    public static void SaveUnhandledException(object exceptionObject)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(m_crashlogPath))
                return;

            var now = DateTime.Now;
            var crashLogFileName = $"managed-{now:yyyyMMdd-HHmmss}.txt";
            var crashLogFilePath = Path.Combine(m_crashlogPath, crashLogFileName);

            CrashModel? exceptionInfo = null;

            var appBuild = m_applicationInformation?.Build ?? Microsoft.Maui.ApplicationModel.AppInfo.Current.Version.Build;
            var appVersion = $"{Microsoft.Maui.ApplicationModel.AppInfo.Current.Version.Major}.{appBuild}";
            var appDate = m_applicationInformation.BuildDate;

            string osVersion;
            if (Environment.OSVersion.Version.Build >= 22000)
                osVersion = $"Windows 11 ({Environment.OSVersion.Version})";
            else
                osVersion = $"Windows {Environment.OSVersion.Version}";
            var logLines = m_loggerFileProvider?.GetLastLines(CRASH_LOG_LINES_COUNT) ?? [];
            if (exceptionObject is Exception exception)
            {
                exceptionInfo = new CrashModel
                {
                    AppBuild = appBuild,
                    AppVersion = appVersion,
                    AppDate = appDate,
                    OsVersion = osVersion,
                    CreatedAt = now,
                    LogLines = logLines,
                    ExceptionType = exception.GetType().ToString(),
                    ExceptionMessage = exception.ToString(),
                    ExceptionStackTrace = exception.StackTrace,
                    HashKey = (exception as TestException)?.HashKey,
                };
            }
            else
            {
                exceptionInfo = new CrashModel
                {
                    AppBuild = appBuild,
                    AppVersion = appVersion,
                    AppDate = appDate,
                    OsVersion = osVersion,
                    CreatedAt = now,
                    LogLines = logLines,
                    ExceptionType = exceptionObject.GetType().ToString(),
                    ExceptionMessage = exceptionObject.ToString(),
                };
            }

            var hash = CrashDumpSenderService.GetFileHashString(exceptionInfo);
            var shouldSend = false;
            //  Not save exception if it already uploaded
            if (!CrashDumpSenderService.HasUploadedHash(hash) && !m_hashes.Contains(hash))
            {
                shouldSend = true;
                m_hashes.Add(hash);
            }

            if (shouldSend)
            {
                using var fileStream = new FileStream(crashLogFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                System.Text.Json.JsonSerializer.Serialize(fileStream, exceptionInfo, AppJsonSerializerContext.GalteVan.CrashModel);
                UILogger.LogDebug("Saved crash: " + hash + ", " + exceptionInfo.ExceptionType);
            }
            else
                UILogger.LogDebug("Ignored exception: " + hash + ", " + exceptionInfo.ExceptionType);
        }
        catch
        {
        }
    }

    public void Initialize(ApplicationLifetime applicationLifetime)
    {
        m_applicationLifetime = applicationLifetime;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => OnUnhandledException(args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            OnUnhandledException(args.Exception);
        };
        InitializeOnPlatform();
        m_logger.LogInformation($"Subscribed to unhandled exceptions (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
        m_jobs.Add(
                    $"{nameof(CrashService)}.{nameof(StartCrashLogProcessingAsync)}",
                    Task.Run(StartCrashLogProcessingAsync, m_applicationTokens.Stopping)
                );
    }

    private async Task StartCrashLogProcessingAsync()
    {
        try
        {
            await m_crashDumpSenderService
                .ProcessCrashLogs(LogReader.LogsDirectory, m_crashlogPath, m_applicationTokens.Stopping);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to start crash log processing");
        }
    }

    private static string? m_crashlogPath = GetCrashlogPath();


    private void InitializeOnPlatform()
    {
        if (m_crashlogPath == null)
        {
            m_logger.LogError("Failed to initialize crash collector path");
        }
        m_crashlogPath = GetCrashlogPath();
        SubscribeOnUnhandledException();
    }

    private void OnUnhandledExceptionOnPlatform(object exceptionObject)
    {
        SaveUnhandledException(exceptionObject);
    }

    private void OnUnhandledException(object exceptionObject)
    {
        try
        {
            if (exceptionObject is Exception exception)
                m_logger?.LogError(exception, "Unhandled exception");
            else
                m_logger?.LogError("Unhandled exception " + exceptionObject);
        }
        catch { }

        try
        {
            OnUnhandledExceptionOnPlatform(exceptionObject);
        }
        catch { }
    }

    private static void QueueLogsArchiveSave()
    {
        try
        {
            if (Interlocked.Increment(ref m_saveLogsRequestCount) > 1)
                return;

            m_jobs?.Add(
                    nameof(QueueLogsArchiveSave),
                    Task.Run(SaveLogsArchiveAsync)
                );
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to queue logs archive save");
        }
    }

    private static async Task SaveLogsArchiveAsync()
    {
        try
        {
            var logsDirectoryPath = LogReader.LogsDirectory;
            if (string.IsNullOrWhiteSpace(m_crashlogPath) || string.IsNullOrWhiteSpace(logsDirectoryPath))
                return;
            if (!Directory.Exists(logsDirectoryPath))
                return;

            var now = DateTime.Now;
            var archivePath = Path.Combine(m_crashlogPath, $"logs-{now:yyyy.MM.dd}.zip");
            var tempArchivePath = Path.Combine(m_crashlogPath, $"logs-{now:yyyy.MM.dd}_new.zip");
            var sourceLogPath = Path.Combine(logsDirectoryPath, $"{now:yyyy-MM-dd}.log");
            var cancellationToken = m_applicationTokens?.Stopping ?? CancellationToken.None;
            if (!File.Exists(sourceLogPath))
                return;

            if (File.Exists(tempArchivePath))
                File.Delete(tempArchivePath);

            var addedFilesCount = 0;
            await using (var zipStream = new FileStream(tempArchivePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                var entry = archive.CreateEntry(Path.GetFileName(sourceLogPath), CompressionLevel.Optimal);
                await using (var sourceStream = new FileStream(sourceLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true))
                await using (var entryStream = entry.Open())
                {
                    await sourceStream.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                    addedFilesCount++;
                    zipStream.Flush();
                }
            }
            if (addedFilesCount == 0)
            {
                File.Delete(tempArchivePath);
                return;
            }

            if (File.Exists(archivePath))
                File.Delete(archivePath);

            File.Move(tempArchivePath, archivePath);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to save logs archive");
        }
        finally
        {
            if (Interlocked.Exchange(ref m_saveLogsRequestCount, 0) > 1)
                QueueLogsArchiveSave();
        }
    }

    private static string? GetCrashlogPath()
    {
        try
        {
            var path = Path.Combine(DirectoryHelper.AppDataDirectory, "crashlogs");
            if (string.IsNullOrWhiteSpace(path))
                return null;

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }
        catch
        {
            return null;
        }
    }

    private static Exception? m_lastFirstChanceException;
    private void SubscribeOnUnhandledException()
    {
        AppDomain.CurrentDomain.FirstChanceException += (_, args) =>
        {
            m_lastFirstChanceException = args.Exception;
        };

#if WINDOWS
        Application.Current.UnhandledException += (_, args) =>
        {
            var exception = args.Exception;
            if (exception.StackTrace == null)
            {
                exception = m_lastFirstChanceException;
            }

            args.Handled = true;
            OnUnhandledException(exception);
        };
#endif
    }
}
