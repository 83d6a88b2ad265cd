/*
 * Collects timing counters and glitch candidates from the WASAPI render path and the per-input
 * fill path, and logs them once per second on a timer plus once more when stopped. Reset must run
 * before Start, because Start logs the start timestamp that Reset captures and every elapsed time
 * is measured from it. BeginRender returns the timestamp that EndRender expects, and BeginFill
 * returns the one that RecordRead and EndFill expect. Source gaps and missed device deadlines
 * become click events in a queue capped at 32 entries, which each log pass drains. GC counts are
 * kept as baselines so each log reports deltas for its interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound.Platforms.Windows
{
    internal sealed class PlaybackDiagnostics
    {
        private readonly WasapiSoundPlayer m_player;
        private readonly ILogger m_logger;
        private Timer m_diagnosticTimer;
        /// <summary>
        /// Used as a boolean through Volatile: 1 lets timer ticks log, and 0 makes a tick return
        /// without logging.
        /// </summary>
        private int m_diagnosticsActive;
        private long m_diagnosticStartedTimestamp;
        /// <summary>
        /// Serialises timer ticks and the final log from Stop, so two reports never interleave or
        /// update the GC baselines at the same time.
        /// </summary>
        private readonly object m_diagnosticLogLock = new object();
        private long m_lastGcTimestamp;
        private long m_lastAllocatedBytes;
        private long m_lastGcPauseTicks;
        private int m_lastGc0;
        private int m_lastGc1;
        private int m_lastGc2;
        private long m_fillCount;
        private long m_noInputFills;
        private long m_emptySourceFills;
        private long m_emptyReads;
        private long m_partialReads;
        private long m_requestedBytes;
        private long m_readBytes;
        /// <summary>
        /// Set to long.MaxValue by Reset to mean "no read yet", and logged as 0 while it still
        /// holds that value.
        /// </summary>
        private long m_minQueuedBytes;
        private long m_maxQueuedBytes;
        private long m_maxReadTicks;
        private long m_maxFillTicks;
        private long m_lastShortReadTimestamp;
        private long m_lastShortRequestedBytes;
        private long m_lastShortReadBytes;
        private long m_lastShortQueuedBytes;
        private long m_lastRenderTimestamp;
        private long m_renderEvents;
        private long m_zeroPaddingEvents;
        private long m_zeroWritableEvents;
        private long m_maxEventGapTicks;
        private long m_maxEventWorkTicks;
        private long m_maxEventGapTimestamp;
        private long m_maxEventWorkTimestamp;
        private long m_lastPaddingFrames;
        /// <summary>
        /// Caps pending click events between log passes; events beyond this are counted in
        /// m_droppedClickEvents instead of queued.
        /// </summary>
        private const int ClickEventCapacity = 32;
        private readonly Queue<ClickEvent> m_clickEvents = new Queue<ClickEvent>(ClickEventCapacity);
        private long m_droppedClickEvents;
        private long m_sourceGaps;
        private long m_deadlineMisses;
        private long m_missingSourceBytes;
        private long m_deadlineMissTicks;
        private long m_prefillBytes;
        /// <summary>
        /// Stopwatch timestamp of the first short read in the open source gap; 0 means no gap is
        /// open.
        /// </summary>
        private long m_sourceGapStart;
        private long m_sourceGapBytes;
        /// <summary>
        /// Becomes true once the single input has delivered any bytes; gaps before that are still
        /// logged but not counted as gaps after audio.
        /// </summary>
        private bool m_sourceHadAudio;
        /// <summary>
        /// Frames left queued in the endpoint after the last submission; 0 disables the deadline
        /// computed in RenderStarted.
        /// </summary>
        private uint m_queuedAfterSubmission;
        /// <summary>
        /// Stopwatch timestamp by which the next submission should start; 0 means no deadline is
        /// being tracked.
        /// </summary>
        private long m_deviceDeadline;

        public PlaybackDiagnostics(WasapiSoundPlayer player, ILogger logger)
        {
            m_player = player;
            m_logger = logger;
        }

        /// <summary>Reset diagnostics to initial state.</summary>
        public void Reset()
        {
            // Zeroes every counter and takes fresh GC baselines, so the first log after a restart
            // covers only the new session; any exception is logged, not thrown.
            try
            {
                // Render events
                Interlocked.Exchange(ref m_renderEvents, 0);
                Interlocked.Exchange(ref m_zeroPaddingEvents, 0);
                Interlocked.Exchange(ref m_zeroWritableEvents, 0);
                Interlocked.Exchange(ref m_maxEventGapTicks, 0);
                Interlocked.Exchange(ref m_maxEventWorkTicks, 0);
                Interlocked.Exchange(ref m_maxEventGapTimestamp, 0);
                Interlocked.Exchange(ref m_maxEventWorkTimestamp, 0);
                Interlocked.Exchange(ref m_lastPaddingFrames, 0);
                m_lastRenderTimestamp = 0;
                lock (m_clickEvents)
                    m_clickEvents.Clear();
                m_droppedClickEvents = 0;
                m_sourceGaps = 0;
                m_deadlineMisses = 0;
                m_missingSourceBytes = 0;
                m_deadlineMissTicks = 0;
                m_prefillBytes = 0;
                m_sourceGapStart = 0;
                m_sourceGapBytes = 0;
                m_sourceHadAudio = false;
                m_queuedAfterSubmission = 0;
                m_deviceDeadline = 0;
                m_diagnosticStartedTimestamp = Stopwatch.GetTimestamp();
                m_lastGcTimestamp = m_diagnosticStartedTimestamp;
                m_lastAllocatedBytes = GC.GetTotalAllocatedBytes(precise: false);
                m_lastGcPauseTicks = GC.GetTotalPauseDuration().Ticks;
                m_lastGc0 = GC.CollectionCount(0);
                m_lastGc1 = GC.CollectionCount(1);
                m_lastGc2 = GC.CollectionCount(2);
                // Source metrics
                Interlocked.Exchange(ref m_fillCount, 0);
                Interlocked.Exchange(ref m_noInputFills, 0);
                Interlocked.Exchange(ref m_emptySourceFills, 0);
                Interlocked.Exchange(ref m_emptyReads, 0);
                Interlocked.Exchange(ref m_partialReads, 0);
                Interlocked.Exchange(ref m_requestedBytes, 0);
                Interlocked.Exchange(ref m_readBytes, 0);
                // Each read lowers this through Math.Min, so it has to start at the largest value
                // rather than 0.
                Interlocked.Exchange(ref m_minQueuedBytes, long.MaxValue);
                Interlocked.Exchange(ref m_maxQueuedBytes, 0);
                Interlocked.Exchange(ref m_maxReadTicks, 0);
                Interlocked.Exchange(ref m_maxFillTicks, 0);
                Interlocked.Exchange(ref m_lastShortReadTimestamp, 0);
                Interlocked.Exchange(ref m_lastShortRequestedBytes, 0);
                Interlocked.Exchange(ref m_lastShortReadBytes, 0);
                Interlocked.Exchange(ref m_lastShortQueuedBytes, 0);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to reset playback dignostics");
            }
        }

        /// <summary>Start diagnostics timer (1 seconds).</summary>
        public void Start(uint bufferFrames)
        {
            // Sets the flag before creating the timer so the first tick, one second later, is not
            // rejected by LogDiagnostics.
            Volatile.Write(ref m_diagnosticsActive, 1);
            m_diagnosticTimer = new Timer(state => ((PlaybackDiagnostics)state).LogDiagnostics("tick"), this, 1000, 1000);
            m_logger?.LogInformation(
                 "Win audio playback diagnostics start: clock_ms={ClockMs:F3}, pcm={Rate}Hz/{Channels}ch/{Bits}bit, endpoint_buffer_frames={Frames}, gc_server={ServerGc}, gc_latency_mode={GcLatencyMode}",
                 m_diagnosticStartedTimestamp * 1000.0 / Stopwatch.Frequency,
                 m_player.Options.SampleRate, m_player.Options.ChannelsCount, m_player.Options.BitsPerSample,
                 bufferFrames, GCSettings.IsServerGC, GCSettings.LatencyMode);
        }

        /// <summary>Stop and dispose diagnostics timer and log final state.</summary>
        public void Stop(string reason)
        {
            // Clearing the flag first means a tick that takes the log lock after this point
            // returns without logging, and exchanging the timer for null makes a second Stop
            // return without logging twice.
            try
            {
                Volatile.Write(ref m_diagnosticsActive, 0);
                var timer = Interlocked.Exchange(ref m_diagnosticTimer, null);
                if (timer == null)
                    return;
                timer.Dispose();
                // Closes a gap still open at stop so that its bytes reach the summary counters
                // before they are logged.
                FinishSourceGap();
                LogDiagnostics(reason);
                // Missing and prefill byte totals convert to ms as bytes × 1000 / (SampleRate ×
                // SampleSize); for example 960 bytes at 48000 Hz with SampleSize 4 gives 960000 /
                // 192000 = 5 ms.
                var activeMs = (Stopwatch.GetTimestamp() - m_diagnosticStartedTimestamp) * 1000.0 /
                    Stopwatch.Frequency;
                m_logger?.LogInformation(
                    "[AudioClick] summary: active_ms={ActiveMs:F1}, source_gaps_after_audio={SourceGaps}, missed_device_deadlines={Deadlines}, dropped_events={Dropped}, missing_pcm_ms={MissingMs:F3}, deadline_miss_ms={DeadlineMs:F3}, prefill_wait_ms={PrefillWaitMs:F3}",
                    activeMs, Interlocked.Read(ref m_sourceGaps), Interlocked.Read(ref m_deadlineMisses),
                    Interlocked.Read(ref m_droppedClickEvents),
                    Interlocked.Read(ref m_missingSourceBytes) * 1000.0 /
                    ((double)m_player.Options.SampleRate * m_player.Options.SampleSize),
                    Interlocked.Read(ref m_deadlineMissTicks) * 1000.0 / Stopwatch.Frequency,
                    Interlocked.Read(ref m_prefillBytes) * 1000.0 /
                    ((double)m_player.Options.SampleRate * m_player.Options.SampleSize));
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to stop playback dignostics");
            }
        }

        /// <summary>Record render started event.</summary>
        public void RenderStarted()
        {
            try
            {
                // Marks the stream start as the previous render time, so the first BeginRender
                // measures its gap from here.
                var nowStarted = Stopwatch.GetTimestamp();
                Interlocked.Exchange(ref m_lastRenderTimestamp, nowStarted);
                // Rebuilds the deadline from frames still queued: 480 frames at 48000 Hz is 10 ms,
                // which is Frequency / 100 ticks after nowStarted.
                m_deviceDeadline = m_queuedAfterSubmission == 0
                    ? 0
                    : nowStarted + (long)(m_queuedAfterSubmission * (double)Stopwatch.Frequency /
                        m_player.Options.SampleRate);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to render started playback dignostics");
            }
        }

        /// <summary>Record begin render event.</summary>
        public long BeginRender()
        {
            // Gap is the time since the previous render event or since RenderStarted; when there
            // is no earlier timestamp, no gap is measured.
            try
            {
                var nowStarted = Stopwatch.GetTimestamp();
                var last = Interlocked.Exchange(ref m_lastRenderTimestamp, nowStarted);
                Interlocked.Increment(ref m_renderEvents);
                if (last != 0 && UpdateMaximum(ref m_maxEventGapTicks, nowStarted - last))
                    Interlocked.Exchange(ref m_maxEventGapTimestamp, nowStarted);
                // Returned so that EndRender can measure the work time of this event.
                return nowStarted;
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to begin render playback dignostics");
            }
            return default;
        }

        /// <summary>Record endpoint padding.</summary>
        /// <param name="padding">Endpoint padding value.</param>
        public void RecordPadding(uint padding)
        {
            try
            {
                // Padding is the count of frames still queued in the endpoint, so 0 means the
                // device had nothing left to play at this event.
                Interlocked.Exchange(ref m_lastPaddingFrames, padding);
                if (padding == 0)
                    Interlocked.Increment(ref m_zeroPaddingEvents);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to record padding playback dignostics");
            }
        }

        /// <summary>Record submission of output data.</summary>
        public void RecordSubmission(long releaseStarted, uint queuedAfter, long paddingObserved)
        {
            // Compares this submission with the deadline set by the previous one, then sets the
            // next deadline from the frames now queued.
            try
            {
                var deadline = m_deviceDeadline;
                var late = releaseStarted - deadline;
                // A miss is counted only once rendering has begun, a deadline exists, and the
                // submission is more than 1 ms (Frequency / 1000 ticks) late.
                if (m_lastRenderTimestamp != 0 && deadline != 0 && late > Stopwatch.Frequency / 1000)
                {
                    Interlocked.Increment(ref m_deadlineMisses);
                    Interlocked.Add(ref m_deadlineMissTicks, late);
                    PublishClickEvent(new ClickEvent
                    {
                        Timestamp = releaseStarted,
                        DurationMs = late * 1000.0 / Stopwatch.Frequency,
                        IsDeviceDeadline = true
                    });
                }
                m_queuedAfterSubmission = queuedAfter;
                // paddingObserved is used as a Stopwatch timestamp: for example 960 frames at
                // 48000 Hz adds 20 ms of ticks to it.
                m_deviceDeadline = paddingObserved + (long)(queuedAfter * (double)Stopwatch.Frequency /
                    m_player.Options.SampleRate);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to record submission render playback dignostics");
            }
        }

        /// <summary>Clear device deadline.</summary>
        public void ForgetDeviceDeadline()
        {
            // With both values at 0, neither RecordSubmission nor RenderStarted checks or sets a
            // deadline until the next submission.
            m_deviceDeadline = 0;
            m_queuedAfterSubmission = 0;
        }
        /// <summary>Record zero writable events.</summary>
        public void RecordFullBuffer() => Interlocked.Increment(ref m_zeroWritableEvents);

        /// <summary>Record end of rendering.</summary>
        public void EndRender(long started)
        {
            // Records when the slowest event started, not when it ended.
            if (UpdateMaximum(ref m_maxEventWorkTicks, Stopwatch.GetTimestamp() - started))
                Interlocked.Exchange(ref m_maxEventWorkTimestamp, started);
        }

        /// <summary>Begin filling buffer.</summary>
        public long BeginFill()
        {
            var now = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref m_fillCount);
            return now;
        }

        /// <summary>Record read queue status e.g. bytes available and queue size.</summary>
        public void RecordRead(int queuedBytes, int requestedBytes, int readBytes, long started,
            bool singleInput, bool prefilling)
        {
            // Updates queue depth extremes, read latency and byte totals for one input read, then
            // feeds the gap tracker when only one input is active.
            try
            {
                var now = Stopwatch.GetTimestamp();
                // The lower minimum is written through Volatile but not compared atomically,
                // unlike the counters updated through Interlocked.
                Volatile.Write(ref m_minQueuedBytes, Math.Min(m_minQueuedBytes, queuedBytes));
                UpdateMaximum(ref m_maxQueuedBytes, queuedBytes);
                UpdateMaximum(ref m_maxReadTicks, now - started);
                Interlocked.Add(ref m_requestedBytes, requestedBytes);
                Interlocked.Add(ref m_readBytes, readBytes);
                // Prefill time counts the requested bytes, not the bytes actually read.
                if (prefilling)
                    Interlocked.Add(ref m_prefillBytes, requestedBytes);
                if (singleInput)
                {
                    // While prefilling, a shortfall is expected, so any open gap is closed instead
                    // of extended.
                    if (prefilling)
                        FinishSourceGap();
                    else
                        RecordSourceRead(requestedBytes, readBytes, now);
                }
                // Keeps a snapshot of only the latest short read, and classes it as empty (0
                // bytes) or partial.
                if (readBytes < requestedBytes)
                {
                    Interlocked.Exchange(ref m_lastShortReadTimestamp, now);
                    Interlocked.Exchange(ref m_lastShortRequestedBytes, requestedBytes);
                    Interlocked.Exchange(ref m_lastShortReadBytes, readBytes);
                    Interlocked.Exchange(ref m_lastShortQueuedBytes, queuedBytes);
                    if (readBytes == 0)
                        Interlocked.Increment(ref m_emptyReads);
                    else
                        Interlocked.Increment(ref m_partialReads);
                }
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to record read playback dignostics");
            }
        }

        /// <summary>End filling buffer.</summary>
        public void EndFill(long started, int activeInputs, int readBytes)
        {
            try
            {
                // Fills with no active input are counted apart from fills where inputs existed but
                // produced no bytes, so one fill increments at most one of these.
                if (activeInputs == 0)
                    Interlocked.Increment(ref m_noInputFills);
                else if (readBytes == 0)
                    Interlocked.Increment(ref m_emptySourceFills);
                UpdateMaximum(ref m_maxFillTicks, Stopwatch.GetTimestamp() - started);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to end fill playback dignostics");
            }
        }

        /// <summary>Record single input read and track source gaps.</summary>
        private void RecordSourceRead(int requested, int read, long now)
        {
            // A read with any bytes ends the open gap, and a shortfall opens a new one. For
            // example, reading 1920 of 3840 bytes closes the old gap and starts a new one of 1920
            // bytes; a following read of 0 of 3840 grows it to 5760 bytes, which is 30 ms at
            // 192000 bytes per second.
            if (read > 0)
            {
                FinishSourceGap();
                m_sourceHadAudio = true;
            }
            if (read < requested)
            {
                if (m_sourceGapStart == 0)
                    m_sourceGapStart = now;
                m_sourceGapBytes += requested - read;
            }
        }

        /// <summary>Close the current source gap and publish it as a click event.</summary>
        private void FinishSourceGap()
        {
            // Does nothing when no gap is open, so callers can call it freely.
            if (m_sourceGapStart == 0)
                return;
            if (m_sourceHadAudio)
            {
                // Only gaps after the source has played audio count toward the summary totals;
                // leading silence is published as an event with AfterAudio false.
                Interlocked.Increment(ref m_sourceGaps);
                Interlocked.Add(ref m_missingSourceBytes, m_sourceGapBytes);
            }
            PublishClickEvent(new ClickEvent
            {
                Timestamp = m_sourceGapStart,
                DurationMs = m_sourceGapBytes * 1000.0 / ((double)m_player.Options.SampleRate * m_player.Options.SampleSize),
                AfterAudio = m_sourceHadAudio
            });
            // Clearing both fields marks no gap as open.
            m_sourceGapStart = m_sourceGapBytes = 0;
        }

        /// <summary>Queue click event for logging.</summary>
        private void PublishClickEvent(ClickEvent value)
        {
            // TryEnter does not wait: if the log pass holds the queue, the event is dropped and
            // counted instead of stalling the caller.
            if (!Monitor.TryEnter(m_clickEvents))
            {
                Interlocked.Increment(ref m_droppedClickEvents);
                return;
            }
            try
            {
                // A full queue drops the new event rather than the oldest one.
                if (m_clickEvents.Count == ClickEventCapacity)
                {
                    Interlocked.Increment(ref m_droppedClickEvents);
                    return;
                }
                m_clickEvents.Enqueue(value);
            }
            finally
            {
                Monitor.Exit(m_clickEvents);
            }
        }

        /// <summary>Log queued click events as candidates.</summary>
        private void LogClickEvents()
        {
            // Dequeues one event at a time under the lock and logs it outside the lock, so
            // publishers are blocked only during each dequeue.
            while (true)
            {
                ClickEvent value;
                lock (m_clickEvents)
                {
                    if (!m_clickEvents.TryDequeue(out value))
                        break;
                }
                if (value.IsDeviceDeadline)
                    m_logger?.LogInformation(
                        "[AudioClick] candidate: kind=missed_device_deadline, elapsed_ms={ElapsedMs:F3}, late_ms={LateMs:F3}",
                        (value.Timestamp - m_diagnosticStartedTimestamp) * 1000.0 / Stopwatch.Frequency,
                        value.DurationMs);
                else
                    m_logger?.LogInformation(
                        "[AudioClick] candidate: kind=missing_pcm, elapsed_ms={ElapsedMs:F3}, missing_ms={MissingMs:F3}, after_audio={AfterAudio}, classification=unknown",
                        (value.Timestamp - m_diagnosticStartedTimestamp) * 1000.0 / Stopwatch.Frequency,
                        value.DurationMs, value.AfterAudio);
            }
        }

        /// <summary>Log diagnostics.</summary>
        private void LogDiagnostics(string reason)
        {
            lock (m_diagnosticLogLock)
            {
                // Only timer ticks are suppressed after Stop; the final log from Stop passes its
                // own reason and always runs.
                if (reason == "tick" && Volatile.Read(ref m_diagnosticsActive) == 0)
                    return;
                LogClickEvents();
                var now = Stopwatch.GetTimestamp();
                var ticks = 1000.0 / Stopwatch.Frequency;
                var pcmByteRate = (double)m_player.Options.SampleRate * m_player.Options.SampleSize;
                // Guards against a zero sample rate or sample size, in which case byte-based ms
                // values log as 0.
                var pcmByteMs = pcmByteRate == 0 ? 0 : 1000.0 / pcmByteRate;
                long queued = 0;
                int active = 0;
                // Sums bytes buffered in active inputs only; inactive inputs are left out of both
                // the count and queue_ms.
                foreach (var entry in m_player.GetAllInputs())
                {
                    if (entry.Item2.IsActive)
                    {
                        active++;
                        queued += entry.Item2.Buffer.Count;
                    }
                }
                var gc0 = GC.CollectionCount(0);
                var gc1 = GC.CollectionCount(1);
                var gc2 = GC.CollectionCount(2);
                var gcPause = GC.GetTotalPauseDuration().Ticks;
                var allocated = GC.GetTotalAllocatedBytes(precise: false);
                var gcSeconds = (double)(now - m_lastGcTimestamp) / Stopwatch.Frequency;
                var minimumQueue = Interlocked.Read(ref m_minQueuedBytes);
                m_logger?.LogInformation(
                    "Win audio playback {Reason}: clock_ms={ClockMs:F3}, elapsed_ms={ElapsedMs:F3}, render_events={RenderEvents}, zero_padding_events={ZeroPaddingEvents}, zero_writable_events={ZeroWritableEvents}, max_event_gap_ms={MaxEventGapMs:F3}, max_event_gap_clock_ms={MaxEventGapClockMs:F3}, max_event_work_ms={MaxEventWorkMs:F3}, max_event_work_clock_ms={MaxEventWorkClockMs:F3}, endpoint_padding_frames={PaddingFrames}, fills={Fills}, active_inputs={ActiveInputs}, no_input_fills={NoInputFills}, empty_source_fills={EmptySourceFills}, empty_reads={EmptyReads}, partial_reads={PartialReads}, requested_bytes={RequestedBytes}, read_bytes={ReadBytes}, queue_ms={QueueMs:F3}, min_source_queue_ms={MinQueueMs:F3}, max_source_queue_ms={MaxQueueMs:F3}, max_read_ms={MaxReadMs:F3}, max_fill_ms={MaxFillMs:F3}, last_short_clock_ms={LastShortClockMs:F3}, last_short_requested={LastShortRequested}, last_short_read={LastShortRead}, last_short_queue_ms={LastShortQueueMs:F3}",
                    reason, now * ticks, (now - m_diagnosticStartedTimestamp) * ticks,
                    Interlocked.Read(ref m_renderEvents), Interlocked.Read(ref m_zeroPaddingEvents),
                    Interlocked.Read(ref m_zeroWritableEvents),
                    Interlocked.Read(ref m_maxEventGapTicks) * ticks,
                    Interlocked.Read(ref m_maxEventGapTimestamp) * ticks,
                    Interlocked.Read(ref m_maxEventWorkTicks) * ticks,
                    Interlocked.Read(ref m_maxEventWorkTimestamp) * ticks,
                    Interlocked.Read(ref m_lastPaddingFrames), Interlocked.Read(ref m_fillCount),
                    active, Interlocked.Read(ref m_noInputFills),
                    Interlocked.Read(ref m_emptySourceFills), Interlocked.Read(ref m_emptyReads),
                    Interlocked.Read(ref m_partialReads), Interlocked.Read(ref m_requestedBytes),
                    Interlocked.Read(ref m_readBytes), queued * pcmByteMs,
                    minimumQueue == long.MaxValue ? 0 : minimumQueue * pcmByteMs,
                    Interlocked.Read(ref m_maxQueuedBytes) * pcmByteMs,
                    Interlocked.Read(ref m_maxReadTicks) * ticks, Interlocked.Read(ref m_maxFillTicks) * ticks,
                    Interlocked.Read(ref m_lastShortReadTimestamp) * ticks,
                    Interlocked.Read(ref m_lastShortRequestedBytes), Interlocked.Read(ref m_lastShortReadBytes),
                    Interlocked.Read(ref m_lastShortQueuedBytes) * pcmByteMs);
                // Pause duration comes in TimeSpan ticks of 100 ns, so dividing by 10000 gives ms;
                // the allocation rate divides the byte delta by the seconds since the previous
                // log.
                m_logger?.LogInformation(
                    "Win GC {Reason}: clock_ms={ClockMs:F3}, collections={Gc0}/{Gc1}/{Gc2}, collections_delta={Gc0Delta}/{Gc1Delta}/{Gc2Delta}, pause_delta_ms={GcPauseDeltaMs:F3}, allocated_delta_bytes={AllocatedDeltaBytes}, allocated_mb_per_sec={AllocatedMbPerSec:F3}",
                    reason, now * ticks, gc0, gc1, gc2, gc0 - m_lastGc0, gc1 - m_lastGc1, gc2 - m_lastGc2,
                    (gcPause - m_lastGcPauseTicks) / 10000.0, allocated - m_lastAllocatedBytes,
                    gcSeconds <= 0 ? 0 : (allocated - m_lastAllocatedBytes) / 1024.0 / 1024.0 / gcSeconds);
                // Baselines are updated after logging so the next report covers only the interval
                // since this one.
                m_lastGcTimestamp = now;
                m_lastAllocatedBytes = allocated;
                m_lastGcPauseTicks = gcPause;
                m_lastGc0 = gc0;
                m_lastGc1 = gc1;
                m_lastGc2 = gc2;
            }
        }

        /// <summary>
        /// A pending glitch candidate: Timestamp is a Stopwatch timestamp, DurationMs is the
        /// lateness or the missing audio, and IsDeviceDeadline selects which kind is logged.
        /// </summary>
        private struct ClickEvent
        {
            public long Timestamp;
            public double DurationMs;
            public bool IsDeviceDeadline;
            public bool AfterAudio;
        }

        /// <summary>
        /// Returns true only when value is above the stored maximum, so callers can record the
        /// timestamp of each new peak; equal values leave it unchanged.
        /// </summary>
        private static bool UpdateMaximum(ref long maximum, long value)
        {
            if (value <= maximum)
                return false;
            Volatile.Write(ref maximum, value);
            return true;
        }
    }
}
