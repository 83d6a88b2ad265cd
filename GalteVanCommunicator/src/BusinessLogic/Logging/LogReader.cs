/*
 * Reads log files from a logs folder under the per-install app-data directory: it lists files
 * whose names are dates, loads one file's bytes while a writer may still hold it open, and decodes
 * bytes as UTF-8. Each method catches its own exceptions, logs them and returns an empty result
 * instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Helpers;


namespace GalteVan.Communicator.BusinessLogic.Logging
{
    public class LogReader : ILogReader
    {
        private readonly Encoding m_encoding;
        private readonly ILogger<LogReader> m_logger;

        public LogReader(ILogger<LogReader> logger)
        {
            m_encoding = Encoding.UTF8;
            m_logger = logger;
        }

        public string Directory => LogsDirectory;
        public static string LogsDirectory { get; } = Path.Combine(DirectoryHelper.AppDataDirectory, "logs");

        public IReadOnlyList<(string name, DateTime updated)> GetFiles()
        {
            try
            {
                // Only the top level is searched; TryParseFileName below rechecks the suffix and
                // length of each match.
                string[] filepaths = System.IO.Directory.GetFiles(Directory, "*.log", SearchOption.TopDirectoryOnly);
                // Names start with yyyy-MM-dd, so this ordinal, case-insensitive sort lists files
                // oldest first.
                Array.Sort(filepaths, (x, y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase));
                var result = new List<(string, DateTime)>(filepaths.Length);
                foreach (var path in filepaths)
                {
                    var filename = Path.GetFileName(path);

                    if (TryParseFileName(filename, out var date))
                        result.Add((filename, date));
                }
                return result;
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to get the list of log files");
                return Array.Empty<(string, DateTime)>();
            }
        }

        public async Task<byte[]> ReadFileAsync(string fileName)
        {
            try
            {
                var fullPath = Path.Combine(Directory, fileName);

                // A missing file returns an empty array, the same as a read failure, so callers
                // cannot tell the two apart.
                if (!File.Exists(fullPath))
                    return Array.Empty<byte>();

                // FileShare.ReadWrite allows opening a file the logger is still writing to.
                using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The buffer is sized from the length at open time, so data appended later is
                    // not read; if the file shrinks, ReadExactlyAsync throws and the catch returns
                    // an empty array.
                    var bytes = new byte[stream.Length];
                    await stream.ReadExactlyAsync(bytes);
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, $"Failed to read log file {fileName}");
                return Array.Empty<byte>();
            }
        }

        public string ToString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            try
            {
                // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing.
                return m_encoding.GetString(bytes);
            }
            catch(Exception ex)
            {
                m_logger.LogError(ex, $"Failed to convert {bytes.Length} to a string");
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only names of exactly 14 characters ending in lowercase ".log" whose first 10
        /// characters parse as yyyy-MM-dd, the shape yyyy-MM-dd.log; "app.log" fails the length
        /// check.
        /// </summary>
        private static bool TryParseFileName(string fileName, out DateTime result)
        {
            if (!fileName.EndsWith(".log"))
            {
                result = DateTime.MinValue;
                return false;
            }
            if(fileName.Length != 14)
            {
                result = DateTime.MinValue;
                return false;
            }

            return DateTime.TryParseExact(
                fileName.Substring(0, 10),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result);
        }
    }
}
