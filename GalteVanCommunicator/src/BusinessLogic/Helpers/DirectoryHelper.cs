/*
 * Computes process-wide paths once, in the static constructor: the binaries folder, the executable
 * path, a hash identifying that folder, and an app-data folder named by the hash, which it
 * creates. Each step swallows its own exceptions, so a failed step leaves its field null and later
 * steps that use that value fail and stay null too.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace GalteVan.Communicator.BusinessLogic.Helpers
{
    public static class DirectoryHelper
    {
        public static readonly string AppPath;
        public static readonly string AppDataDirectory;
        public static readonly string BinaryDirectory;
        public static readonly string Identity;

        static DirectoryHelper()
        {
            try
            {
                // Trimming the trailing separator keeps the hash below from depending on it.
                BinaryDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {}
            try
            {
                AppPath = Path.Combine(BinaryDirectory, AppDomain.CurrentDomain.FriendlyName + ".exe");
            }
            catch
            { }
            try
            {
                // Identity is the MD5 of the UTF-8 folder path as uppercase hex, so copies run
                // from different folders get separate app-data subfolders.
                Identity = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(BinaryDirectory)));
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuasaVo", "Communicator", Identity);
                Directory.CreateDirectory(AppDataDirectory);
            }
            catch
            {
            }   
        }
    }
}
