// Stand-in for the WinUI host's UI thread (DispatcherQueue and its DispatcherQueueSynchronizationContext): one "main"
// thread that runs queued work in order, as MAUI's IDispatcher/IDispatcherProvider and MainThread need it, with delayed
// work and timers whose ticks run on that thread.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace GalteVan.Communicator.Host;

/// <summary>
/// The host's main thread: a queue of work run on one thread, its synchronization context and MAUI's dispatcher for it.
/// </summary>
public sealed class HostDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> m_queue = new();
    private readonly Thread m_thread;
    private readonly TaskCompletionSource m_exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public HostDispatcher()
    {
        m_thread = new Thread(Run) { Name = "Main", IsBackground = true };
        m_thread.Start();
    }

    /// <summary>Work that threw on the main thread (WinUI would raise Application.UnhandledException), written to the console.</summary>
    public ConcurrentQueue<Exception> UnhandledExceptions { get; } = new();

    /// <summary>Completes when the main thread's loop has ended.</summary>
    public Task Exited => m_exited.Task;

    public bool IsDispatchRequired => Thread.CurrentThread != m_thread;

    public bool Dispatch(Action action)
    {
        try
        {
            m_queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            // The loop has ended: like a shut-down DispatcherQueue, the work is refused.
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return !m_queue.IsAddingCompleted;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    /// <summary>Like DispatcherQueue.GetForCurrentThread: the dispatcher on the main thread, none on other threads.</summary>
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Dispatch(() =>
        {
            try { d(state); }
            finally { done.Set(); }
        });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Ends the loop once the work queued so far has run, and waits for it unless called on the main thread.</summary>
    public void Shutdown()
    {
        m_queue.CompleteAdding();
        if (IsDispatchRequired)
        {
            m_thread.Join();
        }
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in m_queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                UnhandledExceptions.Enqueue(exception);
                Console.Error.WriteLine($"host: unhandled exception on the main thread: {exception}");
            }
        }
        m_exited.TrySetResult();
    }

    /// <summary>A DispatcherQueueTimer stand-in: ticks from a thread-pool timer, raised on the main thread.</summary>
    private sealed class HostDispatcherTimer : IDispatcherTimer
    {
        private readonly HostDispatcher m_dispatcher;
        private TimeSpan m_interval;
        private Timer? m_timer;

        public HostDispatcherTimer(HostDispatcher dispatcher) => m_dispatcher = dispatcher;

        public event EventHandler? Tick;

        public TimeSpan Interval
        {
            get => m_interval;
            set
            {
                m_interval = value;
                m_timer?.Change(value, IsRepeating ? value : Timeout.InfiniteTimeSpan);
            }
        }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => m_timer != null;

        public void Start()
        {
            Stop();
            Timer? timer = null;
            timer = new Timer(_ => m_dispatcher.Dispatch(() => OnTick(timer!)));
            m_timer = timer;
            timer.Change(m_interval, IsRepeating ? m_interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            m_timer?.Dispose();
            m_timer = null;
        }

        private void OnTick(Timer timer)
        {
            // A tick queued before Stop (or a restart) is dropped, as a stopped timer raises none.
            if (timer != m_timer)
            {
                return;
            }
            if (!IsRepeating)
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
