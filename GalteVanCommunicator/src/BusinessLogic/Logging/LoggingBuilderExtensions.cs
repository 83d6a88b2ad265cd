/*
 * Registers the file logging services and the log reader on a logging builder's service
 * collection, returning the same builder for chaining.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


namespace GalteVan.Communicator.BusinessLogic.Logging
{
    public static class LoggingBuilderExtensions
    {
        /// <summary>
        /// Добаляет сохранение в файл
        /// </summary>
        public static ILoggingBuilder AddFiles(this ILoggingBuilder builder)
        {
            builder.Services.AddSingleton<IDateTime, DateTimeGetter>();
            // One shared options instance sets a 5000 ms write timeout.
            builder.Services.AddSingleton(new CustomLoggerOptions() { WriteTimeoutMs = 5000 });
            builder.Services.AddSingleton<LogFilesCleaner>();
            builder.Services.AddSingleton<LogFileWriter>();
            // Resolving the interface through the concrete registration makes both names return
            // one singleton instead of two; the same holds for the provider below, whose
            // ILoggerProvider registration is what the logging factory picks up.
            builder.Services.AddSingleton<ILogFileWriter>(services => services.GetService<LogFileWriter>());
            builder.Services.AddSingleton<LoggerFileProvider>();
            builder.Services.AddSingleton<ILoggerProvider>(services => services.GetService<LoggerFileProvider>());

            return builder;
        }

        public static ILoggingBuilder AddLogReader(this ILoggingBuilder builder)
        {
            builder.Services.AddSingleton<ILogReader, LogReader>();

            return builder;
        }
    }
}
