/*
 * Static logging entry point for code without dependency injection: the first logger passed to
 * Init is kept and later calls to Init are ignored. Until then every log call does nothing.
 */
using Microsoft.Extensions.Logging;
using System;


namespace GalteVan.Communicator.BusinessLogic.Logging
{
    public static class UILogger
    {
        private static ILogger? m_instance;

        public static void Init(ILogger logger)
        {
            if (m_instance is null)
                m_instance = logger;
        }

        public static void LogDebug(string message)
        {
            m_instance?.LogDebug(message);
        }

        public static void LogInformation(string message)
        {
            m_instance?.LogInformation(message);
        }

        public static void LogError(string message)
        {
            m_instance?.LogError(message);
        }

        public static void LogError(Exception exception, string message)
        {
            m_instance?.LogError(exception, message);
        }
    }
}
