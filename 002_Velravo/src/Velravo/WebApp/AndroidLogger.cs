/*
 * Adapts the Microsoft.Extensions.Logging interface to Android's log. Each message is prefixed
 * with its category and written under the tag that the owning provider supplies. Each level is
 * mapped to the nearest Android priority.
 */
using Microsoft.Extensions.Logging;
using Android.Util;
using System;

namespace Velravo.WebApp
{
    /// <summary>Provides logging services as a Microsoft.Extensions.Logging.ILogger</summary>
    public class AndroidLogger : ILogger
    {
        private readonly AndroidLoggerProvider provider;        
        private readonly string categoryName;

        public AndroidLogger(AndroidLoggerProvider provider, string categoryName)
        {            
            this.provider = provider;
            this.categoryName = categoryName;
        }

        /// <summary>
        /// Scopes are not tracked, so scope state never appears in the output.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return null; // This may be not supported and return null
        }

        /// <summary>
        /// Every level except None counts as enabled, so this logger itself never filters out Trace
        /// or Debug.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // For category "Sync" and formatted text "done", the message is "Sync: done". An
            // exception adds a newline and its full ToString, including the stack trace.
            var message = categoryName + ": " + formatter(state, exception);
            if (exception is not null)
            {
               message += "\n" + exception; 
            }
 
            switch (logLevel)
            {
                case LogLevel.Trace:
                    Android.Util.Log.Verbose(provider.Tag, message);
                    break;
                case LogLevel.Debug:
                    Android.Util.Log.Debug(provider.Tag, message);
                    break;
                case LogLevel.Information:
                    Android.Util.Log.Info(provider.Tag, message);
                    break;
                case LogLevel.Warning:
                    Android.Util.Log.Warn(provider.Tag, message);
                    break;
                // Critical has no branch of its own and is written at Error priority.
                case LogLevel.Error:
                case LogLevel.Critical:
                    Android.Util.Log.Error(provider.Tag, message);
                    break;
                // Any value outside the named levels is dropped without output.
                default:
                    break;
            }
        }
    }
}
