/*
 * Debounces string input. Each SetValue stores the latest value and restarts a one-shot timer, so
 * the action runs once, with the last value, only after the timeout in milliseconds passes with no
 * further call. The timer starts disarmed and never repeats. Errors from rescheduling or from the
 * action are logged and not rethrown.
 */
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Controls.Primitives
{
    public class Debouncer : IDisposable
    {
        private readonly ILogger m_logger;
        private readonly int m_timeout;
        private readonly Action<string> m_action;
        private string m_value;
        private Timer m_timer;

        public Debouncer(Action<string> action, ILogger logger, int timeout)
        {
            m_action = action;
            m_logger = logger;
            m_timeout = timeout;
            m_timer = new Timer(InvokeAction, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void SetValue(string value)
        {
            try
            {
                m_value = value;
                m_timer.Change(m_timeout, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error while setting value '{value}' for {nameof(Debouncer)}: {ex.Message}");
            }
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }

        private void InvokeAction(object state)
        {
            try
            {
                // This runs on a thread-pool timer thread, so any UI work inside the action must
                // be marshalled by the action itself.
                m_action?.Invoke(m_value);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error while invoking action by timer for {nameof(Debouncer)}: {ex.Message}");
            }
        }
    }
}
