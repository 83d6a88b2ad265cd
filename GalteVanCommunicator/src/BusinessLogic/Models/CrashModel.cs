/*
 * Gathers crash details in one object: app version, build and date, OS version, creation time, log
 * lines, the exception's type, message and stack trace, and a hash key.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class CrashModel
    {
        public string AppVersion { get; init; }
        public int AppBuild { get; init; }
        public DateTime AppDate { get; init; }
        public string OsVersion { get; init; }
        public DateTime CreatedAt { get; init; }
        public string[] LogLines { get; init; }
        public string ExceptionType { get; init; }
        public string ExceptionMessage { get; init; }
        public string ExceptionStackTrace { get; init; }
        public string HashKey { get; init; }
    }
}
