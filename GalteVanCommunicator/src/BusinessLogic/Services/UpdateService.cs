using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class UpdateService
{
    private ApplicationLifetime m_applicationLifetime;
    private readonly ApplicationTokens m_applicationTokens;
    private readonly IApplicationInformation m_applicationInformation;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;

    private static readonly string[] m_packageNames = ["twx4comx64.png", "twx4comx64dll.png"];
    private static readonly byte[] m_packageMd5KeySuffix = Encoding.ASCII.GetBytes("QuasaVo");

    private const string PACKAGE_MAIN_NAME = "twx4comx64.png";
    private const string PACKAGE_DLL_NAME = "twx4comx64dll.png";
    private const string PACKAGE_LIST_FILE_NAME = "packages.txt";

    private const string PACKAGE_INFO_URL = "https://download.updates.example/cdn/files/twx4com/cdn.txt";
    private const string PACKAGE_DOWNLOAD_URL = "https://download.updates.example/cdn/files/twx4com/{0}/{1}";

    private const int PNG_PREFIX_LENGTH = 689;
    private const int HTTPCLIENT_TIMEOUT_SECONDS = 1800;

    private string m_updatesPath;
    private volatile int m_downloadingFlag;

    public bool IsDownloading => m_downloadingFlag != 0;

    public event Action UpdateDownloaded;

    public UpdateService(
        ApplicationTokens applicationTokens,
        IApplicationInformation applicationInformation,
        Jobs jobs,
        ILogger<UpdateService> logger)
    {
        m_applicationTokens = applicationTokens;
        m_applicationInformation = applicationInformation;
        m_jobs = jobs;
        m_logger = logger;

        Initialize();
    }

    public void CheckUpdates(ApplicationLifetime applicationLifetime)
    {
        m_applicationLifetime = applicationLifetime;
        CheckUpdatesOnPlatform();

        m_logger?.LogInformation("Initialized updates checking");
    }

    private void Initialize()
    {
        m_updatesPath = Path.Combine(DirectoryHelper.AppDataDirectory, "updates");
        m_downloadingFlag = 0;
    }

    private void CheckUpdatesOnPlatform()
    {
        if (CheckDownloadedPackages(out string packagesPath, out string updatesPath, out int lastDownloadedBuild))
        {
            RunUpdates(packagesPath, updatesPath, lastDownloadedBuild);
            return;
        }

#if WINDOWS
        // The Windows SDK's own version: an app built on an old one updates at once.
        if (IsOldSdk())
        {
            DownloadUpdatesAsync(null).Wait();
            if (CheckDownloadedPackages(out packagesPath, out updatesPath, out lastDownloadedBuild))
            {
                RunUpdates(packagesPath, updatesPath, lastDownloadedBuild);
            }
        }
#endif
    }

    public bool HasDownloadedUpdate()
    {
        return GetLastUpdateAndClearOld(out _, out _);
    }

    public bool CheckDownloadedPackages(out string packagesPath, out string updatesPath, out int lastDownloadedBuild)
    {
        try
        {
            if (!GetLastUpdateAndClearOld(out packagesPath, out lastDownloadedBuild) || packagesPath is null)
            {
                m_logger?.LogInformation("No new builds found on the disk");
                updatesPath = null;
                return false;
            }

            updatesPath = Path.Combine(packagesPath, "temp");
            if (Directory.Exists(updatesPath))
            {
                Directory.Delete(updatesPath, true);
            }
            Directory.CreateDirectory(updatesPath);

            bool updated = false;
            foreach (string packageName in m_packageNames)
            {
                string packagePath = Path.Combine(packagesPath, packageName);
                if (File.Exists(packagePath))
                {
                    string packageNameKey = packageName[..^4]; //remove the .png extension
                    if (!ExtractFile(packageNameKey, packagePath, updatesPath))
                    {
                        m_logger?.LogError("Found " + packageName + " on the disk but failed to unzipped");
                        updatesPath = null;
                        return false;
                    }

                    m_logger?.LogInformation("Found " + packageName + " on the disk. Unzipped");
                    updated = true;
                }
            }

            return updated;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to check downloaded updates");

            packagesPath = null;
            updatesPath = null;
            lastDownloadedBuild = 0;
            return false;
        }
    }

    public async Task<bool> DownloadUpdatesAsync(Action<UpdateDownloadingState> stateChanged)
    {
        if (Interlocked.Exchange(ref m_downloadingFlag, 1) != 0)
        {
            m_logger?.LogDebug("Skipping Windows update check: another check or download is in progress");
            return false;
        }

        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        try
        {
            m_logger?.LogInformation("Checking Windows updates. CurrentBuild={CurrentBuild}", m_applicationInformation.Build);

            HttpClientHandler httpClientHandler = new()
            {
                UseProxy = false
            };

            using var httpClient = new HttpClient(httpClientHandler);
            httpClient.SetGalteVanUserAgent(m_applicationInformation.Build);
            httpClient.Timeout = TimeSpan.FromSeconds(HTTPCLIENT_TIMEOUT_SECONDS);

            IReadOnlyList<UpdatePackageInfo> packages = await GetPackageInfoAsync(httpClient).ConfigureAwait(false);
            if (packages == null || packages.Count == 0)
            {
                m_logger?.LogWarning("Windows update check returned no usable package information");
                stateChanged?.Invoke(UpdateDownloadingState.NoUpdates);
                return true;
            }

            int build = GetBuildNumber(packages);
            if (build <= 0)
            {
                m_logger?.LogError("Failed to check for updates. Unknown build number");
                stateChanged?.Invoke(UpdateDownloadingState.NoUpdates);
                return true;
            }

            List<UpdatePackageInfo> requiredPackages = packages
                .Where(p => IsRequiredPackage(build, in p))
                .ToList();

            if (requiredPackages.Count == 0)
            {
                m_logger?.LogInformation("No Windows update packages required. ServerBuild={ServerBuild}, CurrentBuild={CurrentBuild}",
                    build, m_applicationInformation.Build);
                return true;
            }

            string packagePath = Path.Combine(m_updatesPath, build.ToString());
            if (File.Exists(Path.Combine(packagePath, PACKAGE_LIST_FILE_NAME)) && HasAllPackagesDownloaded(packagePath, requiredPackages))
            {
                m_logger?.LogInformation("Windows update already downloaded. Build={Build}, PackagePath={PackagePath}", build, packagePath);
                stateChanged?.Invoke(UpdateDownloadingState.Downloaded);
                return true;
            }

            string temporaryPackagePath = packagePath + ".downloading";
            m_logger?.LogInformation("Preparing Windows update download. Build={Build}, PackageCount={PackageCount}, PackagePath={PackagePath}",
                build, requiredPackages.Count, temporaryPackagePath);

            Directory.CreateDirectory(temporaryPackagePath);
            CopyExistingPackages(packagePath, temporaryPackagePath, requiredPackages);

            stateChanged?.Invoke(UpdateDownloadingState.Downloading);

            string packagesText = string.Join("\n", requiredPackages.Select(i => $"{i.Name}|{i.Version}|{i.Size}"));
            File.WriteAllText(Path.Combine(temporaryPackagePath, PACKAGE_LIST_FILE_NAME), packagesText);

            List<Task> downloadTasks = new(m_packageNames.Length);
            foreach (UpdatePackageInfo package in requiredPackages)
            {
                if (!IsPackageDownloaded(temporaryPackagePath, in package))
                {
                    downloadTasks.Add(DownloadAsync(httpClient, build, package, temporaryPackagePath));
                }
            }
            if (downloadTasks.Count > 0)
            {
                await Task.WhenAll(downloadTasks).ConfigureAwait(false);
            }

            if (!HasAllPackagesDownloaded(temporaryPackagePath, requiredPackages))
            {
                m_logger?.LogWarning("Windows update download is incomplete. Build={Build}, PackagePath={PackagePath}", build, temporaryPackagePath);
                stateChanged?.Invoke(UpdateDownloadingState.Failed);
                return true;
            }

            if (Directory.Exists(packagePath))
            {
                Directory.Delete(packagePath, true);
            }
            Directory.Move(temporaryPackagePath, packagePath);

            m_logger?.LogInformation("Windows update ready for installation. Build={Build}, PackagePath={PackagePath}", build, packagePath);
            UpdateDownloaded?.Invoke();
            stateChanged?.Invoke(UpdateDownloadingState.Downloaded);
            return true;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to check for updates");
            stateChanged?.Invoke(UpdateDownloadingState.Failed);
            return true;
        }
        finally
        {
            m_downloadingFlag = 0;
        }
    }

    private bool ExtractFile(string packageName, string filePath, string destination)
    {
        try
        {
            byte[] packageContent = File.ReadAllBytes(filePath);
            if (packageContent.Length <= PNG_PREFIX_LENGTH)
            {
                return false;
            }

            int nameByteLength = Encoding.Unicode.GetByteCount(packageName);
            byte[] packageKey = new byte[nameByteLength + m_packageMd5KeySuffix.Length];
            Encoding.Unicode.GetBytes(packageName.AsSpan(), packageKey);
            m_packageMd5KeySuffix.AsSpan().CopyTo(packageKey.AsSpan(nameByteLength));
            packageKey = MD5.HashData(packageKey);

            //encrypted part follows the png prefix
            XorHelper.UnXor(packageContent.AsSpan(PNG_PREFIX_LENGTH), packageKey);

            using var archive = new ZipArchive(new MemoryStream(packageContent, PNG_PREFIX_LENGTH, packageContent.Length - PNG_PREFIX_LENGTH, false),
                ZipArchiveMode.Read);
            archive.ExtractToDirectory(destination, true);

            return true;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to extract package " + packageName);
            return false;
        }
    }

    private async Task<IReadOnlyList<UpdatePackageInfo>> GetPackageInfoAsync(HttpClient httpClient)
    {
        try
        {
            using var response = await httpClient.GetAsync(PACKAGE_INFO_URL, m_applicationTokens.Stopping).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                m_logger?.LogError($"Failed to check for updates. [{(int)response.StatusCode}]");
                return null;
            }

            string content = await response.Content.ReadAsStringAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content))
            {
                m_logger?.LogError("Failed to check for updates. Empty response.");
                return null;
            }

            IReadOnlyList<UpdatePackageInfo> packages = ParsePackages(content);
            if (packages == null || packages.Count == 0)
            {
                return null;
            }

            string packagesText = string.Join("; ", packages.Select(i => $"{i.Name}|{i.Version}|{i.Size}"));
            m_logger?.LogInformation("Checking updates: " + packagesText);

            return packages;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to request Windows update package information");
            return null;
        }
    }

    private int GetBuildNumber(IReadOnlyList<UpdatePackageInfo> packages)
    {
        foreach (UpdatePackageInfo package in packages)
        {
            if (package.Name.Equals(PACKAGE_MAIN_NAME, StringComparison.OrdinalIgnoreCase))
            {
                return package.Version;
            } 
        }

        return -1;
    }

    private bool IsRequiredPackage(int build, in UpdatePackageInfo package)
    {
        if (package.Name == PACKAGE_MAIN_NAME)
        {
            try
            {
                if (package.Version <= m_applicationInformation.Build)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed to check current version of {package.Name}");
                return false;
            }
        }
        else if (package.Name == PACKAGE_DLL_NAME)
        {
            try
            {
                string mauiPath = Path.Combine(DirectoryHelper.BinaryDirectory, "Microsoft.Maui.dll");
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(mauiPath);
                if (package.Version == versionInfo.FilePrivatePart && !IsOldSdk())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Failed to check current version of {package.Name}");
                return false;
            }
        }
        else
        {
            return false;
        }

        return true;
    }

    private void CopyExistingPackages(string sourcePackagePath, string destinationPackagePath, IReadOnlyList<UpdatePackageInfo> packages)
    {
        if (!Directory.Exists(sourcePackagePath))
        {
            return;
        }

        foreach (UpdatePackageInfo package in packages)
        {
            if (!IsPackageDownloaded(sourcePackagePath, in package))
            {
                continue;
            }

            string sourceFile = Path.Combine(sourcePackagePath, package.Name);
            string destinationFile = Path.Combine(destinationPackagePath, package.Name);
            if (!IsPackageDownloaded(destinationPackagePath, in package))
            {
                File.Copy(sourceFile, destinationFile, true);
            }
        }
    }

    private bool HasAllPackagesDownloaded(string packagePath, IReadOnlyList<UpdatePackageInfo> packages)
    {
        foreach (UpdatePackageInfo package in packages)
        {
            if (!IsPackageDownloaded(packagePath, in package))
            {
                return false;
            }
        }

        return true;
    }

    private bool IsPackageDownloaded(string packagePath, in UpdatePackageInfo package)
    {
        string fullFileName = Path.Combine(packagePath, package.Name);
        if (!File.Exists(fullFileName))
        {
            return false;
        }

        long fileLength = new FileInfo(fullFileName).Length;
        long requiredLength = package.Size + PNG_PREFIX_LENGTH;
        return fileLength == requiredLength;
    }

    private async Task DownloadAsync(HttpClient httpClient, int mainBuild, UpdatePackageInfo package, string packagePath)
    {
        m_logger?.LogInformation($"Downloading {package.Name} build {package.Version}");

        string requestUri = string.Format(PACKAGE_DOWNLOAD_URL, mainBuild, package.Name);
        using var response = await httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead,
            m_applicationTokens.Stopping).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            m_logger?.LogError("Failed to download {PackageName} build {Build}. StatusCode={StatusCode}",
                package.Name, package.Version, (int)response.StatusCode);
            return;
        }

        string destinationFile = Path.Combine(packagePath, package.Name);
        string tempFile = destinationFile + ".tmp";
        try
        {
            using var fileStream = new FileStream(
                tempFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                useAsync: true);

            await response.Content.CopyToAsync(fileStream, m_applicationTokens.Stopping).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to save " + tempFile);
            return;
        }

        File.Move(tempFile, destinationFile, true);
        m_logger?.LogInformation($"Downloaded {package.Name} build {package.Version}");
    }

    private bool GetLastUpdateAndClearOld(out string packagesPath, out int lastDownloadedBuild)
    {
        if (!Directory.Exists(m_updatesPath))
        {
            packagesPath = null;
            lastDownloadedBuild = 0;
            return false;
        }

        string[] directories = Directory.GetDirectories(m_updatesPath, "*", SearchOption.TopDirectoryOnly);
        Array.Sort(directories);

        int currentBuild = m_applicationInformation.Build;
        int lastCompleteBuild = currentBuild;
        string lastCompletePath = null;

        foreach (string directory in directories)
        {
            string directoryName = Path.GetFileName(directory);
            if (directoryName.EndsWith(".downloading", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!int.TryParse(directoryName, out int buildNumber) || buildNumber <= 0)
            {
                Directory.Delete(directory, true);
                continue;
            }

            if (buildNumber <= currentBuild)
            {
                Directory.Delete(directory, true);
                continue;
            }

            string packageListPath = Path.Combine(directory, PACKAGE_LIST_FILE_NAME);
            if (!File.Exists(packageListPath))
            {
                // No package list means the download was interrupted.
                // Keep all build directories clean of incomplete updates.
                Directory.Delete(directory, true);
                continue;
            }

            try
            {
                string text = File.ReadAllText(packageListPath);
                IReadOnlyList<UpdatePackageInfo> packages = ParsePackages(text);
                if (packages == null || packages.Count == 0)
                {
                    m_logger?.LogError($"Failed to updated. Failed to parse packages from '{packageListPath}'");
                    Directory.Delete(directory, true);
                    continue;
                }

                if (!HasAllPackagesDownloaded(directory, packages))
                {
                    m_logger?.LogWarning("Incomplete update packages in {PackagePath}", directory);
                    Directory.Delete(directory, true);
                    continue;
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to read " + packageListPath);
                try
                {
                    Directory.Delete(directory, true);
                }
                catch
                {
                }
                continue;
            }

            if (lastCompletePath is not null)
            {
                Directory.Delete(lastCompletePath, true);
            }

            lastCompleteBuild = buildNumber;
            lastCompletePath = directory;
        }

        packagesPath = lastCompletePath;
        lastDownloadedBuild = lastCompleteBuild;
        return lastCompleteBuild > m_applicationInformation.Build && lastCompletePath is not null;
    }

    private void RunScript(string scriptPath)
    {
        try
        {
            ProcessStartInfo processStartInfo = new()
            {
                FileName = scriptPath,
                CreateNoWindow = true
            };

            Process process = new()
            {
                StartInfo = processStartInfo
            };

            process.Start();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to run update.bat");
        }
    }

    private bool IsOldSdk()
    {
        string sdkPath = Path.Combine(DirectoryHelper.BinaryDirectory, "Microsoft.Windows.SDK.NET.dll");
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(sdkPath);
        if (versionInfo.FileMajorPart == 10 && versionInfo.FileMinorPart == 0 &&
            versionInfo.FileBuildPart == 19041 && versionInfo.FilePrivatePart < 43)
        {
            return true;
        }

        return false;
    }

    public void RunUpdates(string packagesPath, string updatesTempPath, int lastDownloadedBuild)
    {
        try
        {
            if (!GetLastUpdateAndClearOld(out string _, out int currentLastDownloadedBuild))
            {
                m_logger?.LogWarning("No complete update packages found before installation");
                return;
            }

            if (currentLastDownloadedBuild != lastDownloadedBuild || !Directory.Exists(updatesTempPath))
            {
                if (!CheckDownloadedPackages(out packagesPath, out updatesTempPath, out lastDownloadedBuild))
                {
                    return;
                }
            }

            m_logger?.LogInformation($"Found previously downloaded build {lastDownloadedBuild}. Trying to update");

            StringBuilder scriptBuilder = new(1024);
            scriptBuilder.AppendLine("chcp 65001 >nul");
            scriptBuilder.AppendLine("timeout 2");
            scriptBuilder.Append("move \"").Append(updatesTempPath).Append("\\*.*\" \"").Append(DirectoryHelper.BinaryDirectory).AppendLine("\"");
            scriptBuilder.Append("start /d \"").Append(DirectoryHelper.BinaryDirectory).AppendLine("\" GalteVan.Communicator.exe");
            scriptBuilder.Append("rmdir /s /q \"").Append(packagesPath).AppendLine("\"");

            string scriptPath = Path.Combine(m_updatesPath, "update.bat");
            File.WriteAllText(scriptPath, scriptBuilder.ToString());

#if WINDOWS
            RunScript(scriptPath);

            m_applicationLifetime?.StopAsync(500).Wait(1000);
            System.Environment.Exit(0);
#else
            m_logger?.LogWarning("The update script and the restart are Windows-only: {ScriptPath} is not run", scriptPath);
#endif
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to move updates to application directory");
        }
    }

    private IReadOnlyList<UpdatePackageInfo> ParsePackages(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            m_logger?.LogError("Failed to check for updates. Empty response.");
            return null;
        }
        try
        {
            string[] lines = content.Split(['\n'], StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
            List<UpdatePackageInfo> result = new(lines.Length);
            foreach (string line in lines)
            {
                string[] values = line.Split('|', StringSplitOptions.TrimEntries);
                if (values.Length == 3 && int.TryParse(values[1], out int build) && int.TryParse(values[2], out int size))
                {
                    result.Add(new UpdatePackageInfo(values[0], build, size));
                }
            }

            if (result.Count == 0)
            {
                m_logger?.LogError("Failed to parse packages: " + content.Replace("\n", "\\n"));
                return null;
            }

            return result;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to parse packages: " + content.Replace("\n", "\\n"));
            return null;
        }
    }
}
