/*
 * A background thread watches one smart-card reader through PC/SC SCardGetStatusChange and keeps a
 * lock-guarded PresenceSnapshot, which callers copy with Snapshot or block on with WaitForUpdate.
 * Run owns its own context and resolved reader name. It feeds each successful status result to
 * Apply, each timeout to Confirm and each failure to MarkUnavailable, then retries. Every
 * observable change bumps the snapshot's Version and pulses waiters on the same lock, and a
 * snapshot reads as healthy only if the reader was confirmed recently.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalraTro
{
    // -- Presence monitor ------------------------------------------------------
    //
    // Background SCardGetStatusChange watcher exposing the reader's card state
    // (card present, ATR, Mute, EXCLUSIVE, INUSE). Read-only, never opens a
    // card handle. Independent PC/SC context so it cannot disturb an in-flight APDU.
    internal sealed class PresenceMonitor
    {
        /// <summary>
        /// The status call waits at most this long, so a quiet reader still produces a timeout
        /// about every second, and Confirm turns that into a fresh confirmation well inside
        /// HealthyWindowMs.
        /// </summary>
        private const uint PollTimeoutMs = 1000;
        /// <summary>
        /// Snapshot reports Healthy only if the last Apply or Confirm is younger than this. With
        /// the one-second poll, about three missed polls make the reader look stale even when no
        /// error was seen.
        /// </summary>
        private const int HealthyWindowMs = 3000;
        private const int RetryDelayMs = 2000;
        /// <summary>
        /// Repeated failures while already unhealthy are logged at most once per this many seconds,
        /// and the first failure after a healthy period is always logged.
        /// </summary>
        private const int ErrorLogIntervalSeconds = 60;

        /// <summary>
        /// Invoked on the monitor thread whenever no reader is held; a null or empty result, or an
        /// exception, counts as no reader.
        /// </summary>
        private readonly Func<string> _resolveReader;
        private readonly Action<string> _log;
        private Thread _thread;
        private volatile bool _stop;
        private readonly object _lock = new object();
        private readonly PresenceSnapshot _snap = new PresenceSnapshot();
        /// <summary>
        /// Time of the last successful status result or timeout, used only by Snapshot for the
        /// freshness check.
        /// </summary>
        private DateTime _confirmedUtc = DateTime.MinValue;
        /// <summary>
        /// Written outside the lock, in MarkUnavailable.
        /// </summary>
        private DateTime _lastErrorLogUtc = DateTime.MinValue;

        public PresenceMonitor(Func<string> resolveReader, Action<string> log)
        {
            _resolveReader = resolveReader;
            // A null log becomes a no-op, so later calls need no null checks.
            _log = log ?? (_ => { });
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start is ignored, and since the field is never cleared, a stopped
                // monitor cannot be started again.
                if (_thread != null) return;
                _thread = new Thread(Run) { IsBackground = true, Name = "PresenceMonitor" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            // The flag is set before pulsing so woken WaitForUpdate loops see it and exit. The
            // thread notices it only at its next loop check, up to a poll timeout plus any retry
            // sleep later.
            _stop = true;
            lock (_lock) Monitor.PulseAll(_lock);
        }

        public PresenceSnapshot Snapshot()
        {
            lock (_lock)
            {
                var snapshot = _snap.Clone();
                // Example: a stored Healthy of true with the last confirmation 3.5 s ago yields
                // Healthy false in the copy, while the stored flag is left unchanged.
                snapshot.Healthy = _snap.Healthy && (DateTime.UtcNow - _confirmedUtc).TotalMilliseconds < HealthyWindowMs;
                return snapshot;
            }
        }

        // Block until the observable snapshot changes or the timeout elapses.
        public bool WaitForUpdate(long sinceVersion, int timeoutMs)
        {
            // The deadline is computed once, so wakeups without a version change do not extend the
            // total wait.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock)
            {
                // Pass the Version from the last Snapshot to wait for the next change; Stop ends
                // the wait early.
                while (_snap.Version == sinceVersion && !_stop)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(_lock, left);
                }
                return _snap.Version != sinceVersion;
            }
        }

        // ---- Core (testable) -------------------------------------------------

        internal void Apply(string reader, uint eventState, byte[] atr, uint atrLength, DateTime nowUtc)
        {
            bool present = (eventState & PcscInterop.SCARD_STATE_PRESENT) != 0;
            bool empty = (eventState & PcscInterop.SCARD_STATE_EMPTY) != 0;
            bool unavailable = !(present || empty);
            int count = PcscInterop.EventCountOf(eventState);

            bool firstConnect;
            lock (_lock)
            {
                firstConnect = !_snap.Healthy;
                // A first connect or a reader name change counts as a change. EventCount and
                // RawState alone never do, so they update without waking waiters.
                bool changed = firstConnect || _snap.ReaderName != (reader ?? "");
                _snap.Healthy = true;
                _snap.ReaderName = reader ?? "";
                _snap.EventCount = count;
                _snap.RawState = eventState;
                _confirmedUtc = nowUtc;

                changed |= _snap.Unavailable != unavailable;
                if (unavailable)
                {
                    // Don't wipe the last known present/ATR across a transient
                    // UNAVAILABLE; just flag it.
                    _snap.Unavailable = true;
                }
                else
                {
                    _snap.Unavailable = false;
                    string atrHex = "";
                    if (present && atr != null)
                    {
                        // Only the first atrLength bytes are valid, capped at the buffer size; for
                        // example, atrLength 11 gives 22 hex characters.
                        int n = (int)Math.Min(atrLength, (uint)atr.Length);
                        var sb = new StringBuilder(n * 2);
                        for (int i = 0; i < n; i++) sb.Append(atr[i].ToString("X2"));
                        atrHex = sb.ToString();
                    }
                    bool mute = (eventState & PcscInterop.SCARD_STATE_MUTE) != 0;
                    bool exclusive = (eventState & PcscInterop.SCARD_STATE_EXCLUSIVE) != 0;
                    bool inUse = (eventState & PcscInterop.SCARD_STATE_INUSE) != 0;

                    if (present)
                    {
                        // Example: the ATR changing while Present stays true still increments
                        // PresenceSeq. A first connect also counts as an arrival.
                        if (!_snap.Present || firstConnect || _snap.Atr != atrHex)
                        {
                            // New card OR transparent swap (absent gap shorter than poll).
                            _snap.PresenceSeq++;
                            _snap.LastArrivalUtc = nowUtc;
                            changed = true;
                        }
                    }
                    // Refreshed on every present result, even when nothing else changed.
                    if (present) _snap.LastPresentUtc = nowUtc;

                    changed |= _snap.Present != present || _snap.Empty != empty || _snap.Mute != mute ||
                               _snap.Atr != atrHex || _snap.Exclusive != exclusive || _snap.InUse != inUse;
                    _snap.Present = present;
                    _snap.Empty = empty;
                    _snap.Mute = mute;
                    _snap.Exclusive = exclusive;
                    _snap.InUse = inUse;
                    _snap.Atr = atrHex;
                }

                // Waiters in WaitForUpdate wake only on this pulse, on Stop, or on their timeout.
                if (changed) { _snap.Version++; Monitor.PulseAll(_lock); }
            }
            // Logging runs outside the lock so a slow log sink cannot stall Snapshot or
            // WaitForUpdate callers.
            if (firstConnect)
                _log($"[CLI] PresenceMonitor: watching '{reader}' (present={present}, unavailable={unavailable}, events={count})");
        }

        /// <summary>
        /// A timeout means nothing changed, so only freshness advances; Version is not bumped and
        /// waiters stay asleep.
        /// </summary>
        internal void Confirm(DateTime nowUtc)
        {
            lock (_lock)
            {
                _confirmedUtc = nowUtc;
                // Keeps LastPresentUtc moving while a card sits in the reader without events.
                if (_snap.Present && !_snap.Unavailable) _snap.LastPresentUtc = nowUtc;
            }
        }

        /// <summary>
        /// Only the transition away from healthy bumps Version. An rc of 0 appends no PC/SC code to
        /// the message.
        /// </summary>
        internal void MarkUnavailable(string reason, int rc)
        {
            bool wasHealthy;
            lock (_lock)
            {
                wasHealthy = _snap.Healthy;
                if (wasHealthy)
                {
                    _snap.Healthy = false;
                    // Presence is unknown now; drop it rather than asserting a stale state.
                    _snap.Present = false;
                    _snap.Empty = false;
                    // An unhealthy snapshot therefore shows no presence flags, while ReaderName,
                    // Atr and PresenceSeq keep their last values.
                    _snap.Unavailable = false;
                    _snap.Version++;
                    Monitor.PulseAll(_lock);
                }
            }
            var now = DateTime.UtcNow;
            // Example: failing every 2 s while unhealthy logs once, then again after 60 s, rather
            // than 30 times.
            if (wasHealthy || (now - _lastErrorLogUtc).TotalSeconds >= ErrorLogIntervalSeconds)
            {
                _lastErrorLogUtc = now;
                string rcText = rc != 0 ? " (" + PcscInterop.FormatRc(rc) + ")" : "";
                _log("[CLI] PresenceMonitor: " + reason + rcText + " — presence-based read features fall back to plain polling until it recovers");
            }
        }

        // ---- Monitor thread --------------------------------------------------

        private void Run()
        {
            IntPtr hCtx = IntPtr.Zero;
            string reader = null;
            // Passing UNAWARE as the current state makes the next status call return at once with
            // the actual state.
            uint current = PcscInterop.SCARD_STATE_UNAWARE;
            var states = new PcscInterop.SCARD_READERSTATE[1];

            while (!_stop)
            {
                try
                {
                    if (hCtx == IntPtr.Zero)
                    {
                        int rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hCtx);
                        // On failure the context is cleared and retried after RetryDelayMs.
                        if (rc != PcscInterop.SCARD_S_SUCCESS) { hCtx = IntPtr.Zero; MarkUnavailable("Smart Card service not reachable", rc); Thread.Sleep(RetryDelayMs); continue; }
                    }
                    if (reader == null)
                    {
                        string resolved = null;
                        try { resolved = _resolveReader?.Invoke(); } catch { }
                        if (string.IsNullOrEmpty(resolved)) { MarkUnavailable("no RalriVik/ACS reader attached", 0); Thread.Sleep(RetryDelayMs); continue; }
                        // A newly resolved reader starts from UNAWARE so its state is reported
                        // immediately instead of after the next change.
                        reader = resolved; current = PcscInterop.SCARD_STATE_UNAWARE;
                    }

                    states[0].szReader = reader;
                    states[0].pvUserData = IntPtr.Zero;
                    states[0].dwCurrentState = current;
                    states[0].dwEventState = 0;
                    // A fresh 36-byte ATR buffer is supplied on every call, with cbAtr set to its
                    // size.
                    states[0].cbAtr = 36;
                    states[0].rgbAtr = new byte[36];

                    var t0 = DateTime.UtcNow;
                    int statusRc = PcscInterop.SCardGetStatusChange(hCtx, PollTimeoutMs, states, 1);
                    var t1 = DateTime.UtcNow;

                    if (statusRc == PcscInterop.SCARD_S_SUCCESS)
                    {
                        uint ev = states[0].dwEventState;
                        // UNKNOWN or IGNORE in the result means the reader is no longer known, so
                        // the name is dropped and resolved again.
                        if ((ev & (PcscInterop.SCARD_STATE_UNKNOWN | PcscInterop.SCARD_STATE_IGNORE)) != 0)
                        {
                            MarkUnavailable("reader '" + reader + "' is no longer listed", 0);
                            reader = null; Thread.Sleep(1000); continue;
                        }
                        Apply(reader, ev, states[0].rgbAtr, states[0].cbAtr, t1);
                        // Feeding the reported state back, minus CHANGED, makes the next call
                        // block until the state differs from it.
                        current = ev & ~PcscInterop.SCARD_STATE_CHANGED;
                        // Guard against an event-less tight spin if the driver returns early.
                        if ((t1 - t0).TotalMilliseconds < 10) Thread.Sleep(25);
                    }
                    else if (statusRc == PcscInterop.SCARD_E_TIMEOUT)
                    {
                        Confirm(t1);
                    }
                    else if (statusRc == PcscInterop.SCARD_E_UNKNOWN_READER || statusRc == PcscInterop.SCARD_E_READER_UNAVAILABLE || statusRc == PcscInterop.SCARD_E_NO_READERS_AVAILABLE)
                    {
                        MarkUnavailable("reader '" + reader + "' unavailable", statusRc);
                        // The context is kept and only the reader is resolved again.
                        reader = null; Thread.Sleep(1000);
                    }
                    else
                    {
                        MarkUnavailable("SCardGetStatusChange failed", statusRc);
                        // Any other error discards the context as well, so the next pass
                        // re-establishes both.
                        try { PcscInterop.SCardReleaseContext(hCtx); } catch { }
                        hCtx = IntPtr.Zero; reader = null; Thread.Sleep(RetryDelayMs);
                    }
                }
                catch (Exception ex)
                {
                    MarkUnavailable("monitor exception: " + ex.Message, 0);
                    try { if (hCtx != IntPtr.Zero) PcscInterop.SCardReleaseContext(hCtx); } catch { }
                    hCtx = IntPtr.Zero; reader = null; Thread.Sleep(RetryDelayMs);
                }
            }
            // The context is released once on exit, and the snapshot keeps its last values.
            if (hCtx != IntPtr.Zero) { try { PcscInterop.SCardReleaseContext(hCtx); } catch { } }
        }
    }
}
