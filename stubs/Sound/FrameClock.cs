// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the clock that paces the file
// microphone, the file speaker and the file ringtone player the way a sound card's quantum would.
// It calls its tick on a background thread once per period, scheduled against a Stopwatch so it
// does not drift: a late tick is followed at once by the ones that are due.
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound;

internal sealed class FrameClock
{
    private readonly object m_lock = new();
    private readonly TimeSpan m_period;
    private readonly Func<bool> m_onTick;
    private readonly string m_name;
    private readonly ILogger? m_logger;
    private Thread? m_thread;
    private ManualResetEventSlim? m_stop;

    /// <param name="period">Time between two ticks.</param>
    /// <param name="onTick">Called once per period; returning false ends the clock.</param>
    public FrameClock(TimeSpan period, Func<bool> onTick, string name, ILogger? logger)
    {
        m_period = period;
        m_onTick = onTick;
        m_name = name;
        m_logger = logger;
    }

    /// <summary>
    /// The first tick runs at once. Starting a running clock does nothing.
    /// </summary>
    public void Start()
    {
        lock (m_lock)
        {
            if (m_thread != null)
            {
                return;
            }

            m_stop = new ManualResetEventSlim(false);
            m_thread = new Thread(Run) { IsBackground = true, Name = m_name };
            m_thread.Start(m_stop);
        }
    }

    /// <summary>
    /// Returns once no tick runs any more, unless called from a tick.
    /// </summary>
    public void Stop()
    {
        Thread? thread;
        ManualResetEventSlim? stop;
        lock (m_lock)
        {
            thread = m_thread;
            stop = m_stop;
            m_thread = null;
            m_stop = null;
        }

        if (thread == null)
        {
            return;
        }

        stop!.Set();
        if (thread != Thread.CurrentThread)
        {
            thread.Join();
            stop.Dispose();
        }
    }

    private void Run(object? state)
    {
        var stop = (ManualResetEventSlim)state!;
        var stopwatch = Stopwatch.StartNew();
        long tick = 0;

        while (true)
        {
            var wait = m_period * tick - stopwatch.Elapsed;
            if (wait > TimeSpan.Zero ? stop.Wait(wait) : stop.IsSet)
            {
                return;
            }

            try
            {
                if (!m_onTick())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Error on a tick of {Name}", m_name);
            }

            tick++;
        }
    }
}
