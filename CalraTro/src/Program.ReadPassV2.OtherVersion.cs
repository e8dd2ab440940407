/*
 * Runs one read_pass poll from start to finish and keeps the state that later polls depend on.
 * First it honours any hold left by earlier polls: a parked item, or a removal hold after a
 * successful read. It can then wait for a card through the presence monitor, take the reader
 * semaphore, wait out stale work from earlier polls, and run the exchange on a background task
 * under a watchdog that can abort it. After the single reply, it drains the task, cleans up the
 * reader and records presence outcomes. Those outcomes feed the parked, removal-hold and LTPK
 * self-heal state that the next poll reads before it touches the reader.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalraTro
{
    internal partial class Program
    {
        /// <summary>
        /// Sends at most one response per call through the local Reply. The finally blocks send a
        /// fallback error if nothing else answered, unless the pass was superseded, which marks it
        /// answered on purpose.
        /// </summary>
        private static void HandleReadPassV2(int requestedTimeout)
        {
            // Example: a requested timeout below V2_GOOGLE_WATCHDOG_MS is raised to that floor; a
            // larger request is used unchanged.
            int timeout = Math.Max(requestedTimeout, V2_GOOGLE_WATCHDOG_MS); // Google protocol time needs a sane floor; Apple is bounded by its card-level failure confirmation
            var cycle = new ReadCycle();
            // The poll deadline is measured from when the cycle was created, not from when the
            // semaphore is acquired. Later steps only ever move it later.
            DateTime fallbackDeadlineUtc = cycle.ReceivedUtc.AddMilliseconds(timeout);
            // Publishing the cycle makes any older pass still running see PassSuperseded() as
            // true, so it stops answering.
            _currentCycle = cycle;
            // Cleared for this pass; it is set only when the watchdog aborts the read, and
            // WaitWhileSamePresence treats it as an abort signal.
            _readPassAborted = false;
            // The watchdog bound runs one second past the deadline and is moved each time fallbackDeadlineUtc grows
            // (card arrival, detection, Google retry), so it always follows the current deadline.
            _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);    // responsive arming bound; tightened to budget+1s at detection
            bool responded = false;
            ReadPassInternalResult result = null;
            PresenceMonitor presence = null;

            // Answers the poll once; later answers for the same pass are dropped.
            void Reply(object payload)
            {
                // The flag is also set directly by superseded exits, so a later Reply from the
                // fallbacks becomes a no-op.
                if (responded) return;
                responded = true;
                SendResponse(payload);
            }

            // Callers must assign result first, since it is dereferenced without a null check.
            // Success returns the read's own payload. Failure prefers ErrorData, then builds an
            // error object whose code and message default to no_pass and "No mobile wallet pass
            // detected".
            object ResultPayload()
            {
                if (result.IsSuccess) return result.ResponseData;
                return result.ErrorData ?? new { status = "error", error = result.ErrorCode ?? "no_pass", message = result.ErrorMessage ?? "No mobile wallet pass detected" };
            }

            // A newer pass took over or the bridge is shutting down: stay quiet. Its callers mark
            // the pass answered, so the fallback replies in the finally blocks send nothing either.
            bool PassSuperseded() => !_running || !ReferenceEquals(_currentCycle, cycle);

            try
            {
                presence = EnsurePresenceMonitor();
                // Returns without replying; the outer finally sees responded set and sends
                // nothing.
                if (PassSuperseded()) { responded = true; return; }

                // Parked item: wait for it to leave before touching the reader again.
                bool parkedRecheck = false;
                if (_parked.Parked)
                {
                    // Waits until the earlier of the scheduled recheck or the poll deadline.
                    // Example: recheck due in 2 s and deadline in 5 s gives a 2 s wait.
                    DateTime recheckUntil = _parkedRecheckUtc < fallbackDeadlineUtc ? _parkedRecheckUtc : fallbackDeadlineUtc;
                    PresenceWait parkedWait = WaitWhileSamePresence(presence, cycle, _parked.PresenceId, _parked.Atr, recheckUntil);
                    // A changed or no longer observable slot ends the parked state, and this pass
                    // reads normally.
                    if (parkedWait == PresenceWait.Changed || parkedWait == PresenceWait.Unavailable)
                    {
                        Console.Error.WriteLine($"[CLI] Parked item {(parkedWait == PresenceWait.Changed ? "removed or replaced" : "no longer observable")} after {(DateTime.UtcNow - _parked.SinceUtc).TotalSeconds:F0}s — resuming reads");
                        _parked.Clear();
                    }
                    else
                    {
                        // TimedOut while the deadline has already passed means the wait ended
                        // because the poll ran out, not because a recheck was due, so the poll
                        // gets a timeout.
                        if (parkedWait == PresenceWait.Aborted || DateTime.UtcNow >= fallbackDeadlineUtc)
                        {
                            result = ReadPassInternalResult.Error("timeout", "parked item still on the reader");
                            Reply(ResultPayload());
                            return;
                        }
                        // A recheck is due: schedule the next one and let this pass make one read
                        // attempt despite the parked item.
                        _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                        parkedRecheck = true;
                        Console.Error.WriteLine($"[CLI] Parked item still on the reader after {(DateTime.UtcNow - _parked.SinceUtc).TotalSeconds:F0}s — one read attempt to re-check");
                    }
                }

                // Removal hold after a successful read: the same item is not read again until it leaves or the hold expires.
                if (_awaitRemovalActive)
                {
                    DateTime holdUntil = _awaitRemovalUntilUtc < fallbackDeadlineUtc ? _awaitRemovalUntilUtc : fallbackDeadlineUtc;
                    PresenceWait removal = DateTime.UtcNow < holdUntil
                        ? WaitWhileSamePresence(presence, cycle, _awaitRemovalPresenceId, _awaitRemovalAtr, holdUntil)
                        : PresenceWait.TimedOut;
                    // && binds tighter than ||. A timeout answer goes out on abort, or when the
                    // wait ended only because the poll deadline came before the hold's end. A
                    // timeout after the hold itself expired falls through and reads the same item
                    // again.
                    if (removal == PresenceWait.Aborted || removal == PresenceWait.TimedOut && DateTime.UtcNow < _awaitRemovalUntilUtc)
                    {
                        result = ReadPassInternalResult.Error("timeout", "read card still on the reader");
                        Reply(ResultPayload());
                        return;
                    }
                    if (removal == PresenceWait.TimedOut)
                    {
                        LogDebug("[CLI] Card/phone read 5s ago is still on the reader — reading it again (the app decides what a repeat tap means)");
                    }
                    // Changed, Unavailable and an expired hold all clear the hold and continue to
                    // the read.
                    _awaitRemovalActive = false;
                }

                PresenceSnapshot snapshot = null;
                // The gate applies only when the reader is found to poll for cards. Otherwise
                // snapshot stays null and the ungated branch runs below.
                if (_presenceGate) CheckReaderPollingV2(presence);
                if (_presenceGate && _readerPollsForGate)
                {
                    // Present marks the pass as gated. Unobservable falls through ungated, so the
                    // exchange itself waits for the card. TimedOut, Aborted and Unreachable end
                    // the poll with a timeout.
                    var wait0 = WaitForCardV2(presence, cycle, fallbackDeadlineUtc, out snapshot);
                    if (wait0 == CardWait.Unreachable)
                    {
                        // Unreachable is treated like a timeout after the observation is recorded.
                        ObserveUnreachableItemV2(snapshot);
                        snapshot = null; // the stale arrival must not seed the read below
                    }
                    if (wait0 == CardWait.TimedOut || wait0 == CardWait.Aborted || wait0 == CardWait.Unreachable)
                    {
                        result = ReadPassInternalResult.Error("timeout", wait0 == CardWait.Aborted ? "Operation aborted" : $"No card detected within {timeout}ms");
                        Reply(ResultPayload());
                        return;
                    }
                    // Throttled to once per 60 s using _ungatedLogUtc, which is shared across
                    // polls.
                    if (wait0 == CardWait.Unobservable && (DateTime.UtcNow - _ungatedLogUtc).TotalSeconds >= 60.0)
                    {
                        _ungatedLogUtc = DateTime.UtcNow;
                        Console.Error.WriteLine("[CLI] WARNING: Presence gate: PC/SC presence not observable — this poll lets the VAS DLL wait for the card (logged at most once a minute)");
                    }
                    if (wait0 == CardWait.Present)
                    {
                        // cycle.Gated selects the monitor-driven exchange after the semaphore.
                        // CardArrivalUtc and Atr come from the captured snapshot.
                        cycle.Gated = true;
                        cycle.CardArrivalUtc = snapshot.LastArrivalUtc;
                        cycle.Atr = snapshot.Atr;
                        // the budget runs from card arrival
                        DateTime extended = DateTime.UtcNow.AddMilliseconds(V2_TRANSACTION_BUDGET_MS);
                        // Extends only. Example: the deadline is 1 s away and the budget is 3 s,
                        // so the deadline becomes now plus 3 s. A later deadline is kept.
                        if (extended > fallbackDeadlineUtc) fallbackDeadlineUtc = extended;
                        _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                    }
                }

                // Time left after any presence waits; below 100 ms there is no room for a read, so
                // the poll answers timeout before taking the semaphore.
                int remainingMs = (int)(fallbackDeadlineUtc - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs < 100)
                {
                    result = ReadPassInternalResult.Error("timeout", "poll budget spent waiting");
                    Reply(ResultPayload());
                    return;
                }
                // The semaphore wait is bounded by the time left. On failure nothing was acquired,
                // so this early return skips the inner finally and its Release.
                if (!_readerSemaphore.Wait(Math.Min(V2_SEMAPHORE_WAIT_MS, remainingMs)))
                { Reply(new { status = "error", error = "reader_busy", message = "Reader is busy with another operation", retry_after_ms = V2_SUCCESS_DRAIN_MS }); return; }

                PresenceSnapshot s0 = null, sEnd = null;
                Task<ReadPassInternalResult> readTask = null; // assigned below; visible to the post-response teardown wait
                // Each early exit inside the try sets finish, which decides how CleanupAfterReadV2
                // tears down in the finally. Other is left only when no exit set it.
                var finish = CleanupKind.Other;
                string protocolType = null;
                // Cleared when a previous or this pass's read task may still hold the reader.
                // Cleanup, feedback and LTPK self-heal then skip touching it.
                bool readerFree = true; // false while an earlier read task may still be using the reader
                try
                {
                    // The abort flag and supersession are checked again because the semaphore wait
                    // may have lasted a while.
                    if (cycle.IsAborted) { result = ReadPassInternalResult.Error("timeout", "Operation aborted"); finish = CleanupKind.Gentle; Reply(ResultPayload()); return; }
                    if (PassSuperseded()) { finish = CleanupKind.Gentle; responded = true; return; }
                    // Either flag may have been set by another pass's bookkeeping while this one
                    // waited for the semaphore. The parked case still allows the one recheck
                    // attempt granted above.
                    if (_parked.Parked && !parkedRecheck || _awaitRemovalActive)
                    {
                        // This item was already seen as parked; the poll only found it still there.
                        result = ReadPassInternalResult.Error("timeout", _awaitRemovalActive ? "read card still on the reader" : "parked item still on the reader");
                        finish = CleanupKind.Gentle;
                        Reply(ResultPayload());
                        return;
                    }
                    // Returns false only when an earlier read task still holds the reader. That
                    // pass then answers timeout without touching the reader, with Timeout cleanup
                    // and readerFree false.
                    if (!AwaitStaleReadWorkV2(fallbackDeadlineUtc))
                    { result = ReadPassInternalResult.Error("timeout", "previous read still running"); finish = CleanupKind.Timeout; readerFree = false; Reply(ResultPayload()); return; }

                    if (cycle.Gated)
                    {
                        // A different item now on the reader replaces the one the presence wait captured.
                        var live = presence?.Snapshot();
                        // Only a healthy, present, non-mute slot with a non-empty ATR can replace
                        // the captured arrival.
                        if (live != null && live.Healthy && live.Present && !live.Unavailable && !live.Mute && live.Atr.Length > 0)
                        {
                            // A new presence sequence or a different normalized ATR means another
                            // item arrived during the semaphore wait, so arrival time and ATR
                            // follow the live item.
                            if (live.PresenceSeq != snapshot.PresenceSeq || ReaderLogic.NormalizeHex(live.Atr) != ReaderLogic.NormalizeHex(snapshot.Atr))
                            {
                                snapshot = live;
                                cycle.CardArrivalUtc = live.LastArrivalUtc;
                                cycle.Atr = live.Atr;
                            }
                        }
                        s0 = snapshot;
                        var now = DateTime.UtcNow;
                        DateTime pollEnd = cycle.ReceivedUtc.AddMilliseconds(timeout);
                        // Detection is capped at the original poll end. Example: timeout 5000 ms
                        // and the semaphore freed 6000 ms after receipt, so detection counts as
                        // receipt plus 5000 ms, and the budget runs from there.
                        cycle.CardDetectedUtc = now < pollEnd ? now : pollEnd;
                        DateTime stretched = cycle.CardDetectedUtc.AddMilliseconds(V2_TRANSACTION_BUDGET_MS);
                        if (stretched > fallbackDeadlineUtc) fallbackDeadlineUtc = stretched;
                        _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                        cycle.WaitOpenedUtc = now;
                        // Copying ATR and sequence into locals fixes the values the task sees,
                        // even if snapshot is reassigned later.
                        var gatedAtr = snapshot.Atr;
                        var gatedSeq = snapshot.PresenceSeq;
                        readTask = Task.Run(() => ExchangeWithMonitorV2(cycle, presence, gatedAtr, gatedSeq));
                    }
                    else
                    {
                        // Legacy path: settle after any teardown.
                        PlayPendingFeedbackSynchronous();
                        SafeResetLed();
                        // Waits up to V2_SETTLE_START_MS for a transient Unavailable state to
                        // clear. The result may be null when no monitor exists.
                        s0 = SettledSnapshot(presence, V2_SETTLE_START_MS);
                        string fastPathAtr = null, knownAndroidAtr = null;
                        if (s0 != null && s0.Healthy && s0.Present) cycle.CardArrivalUtc = s0.LastArrivalUtc;
                        // Both shortcuts set CardDetectedUtc at once, so the transaction budget
                        // starts now instead of waiting for late arming.
                        if (s0 != null && ReaderLogic.TakesStorageFastPath(StateOf(s0), s0.Mute, s0.Atr))
                        {
                            fastPathAtr = s0.Atr;
                            cycle.CardDetectedUtc = DateTime.UtcNow;
                        }
                        else if (s0 != null && _googleCollectorId != 0 && _knownAndroid.Matches(StateOf(s0), s0.PresenceSeq, s0.Atr))
                        {
                            // Known phone returns: go to the already-provisioned Google path directly.
                            knownAndroidAtr = s0.Atr;
                            cycle.CardDetectedUtc = DateTime.UtcNow;
                        }
                        cycle.WaitOpenedUtc = DateTime.UtcNow;
                        readTask = Task.Run(() => ExchangeWithCardV2(cycle, fastPathAtr, knownAndroidAtr));
                    }

                    // The watchdog runs in 100 ms slices. Each slice recomputes the deadline
                    // because the read task can set CardDetectedUtc or GoogleRetryUntilUtc while
                    // it runs.
                    while (!SafeWait(readTask, 100)) // poll in short sleep slices instead of blocking
                    {
                        // Late arming: if the monitor saw a card after the wait opened, the cycle adopts it.
                        if (cycle.CardDetectedUtc == DateTime.MinValue && presence != null)
                        {
                            var live = presence.Snapshot();
                            // Only arrivals at or after WaitOpenedUtc count, so an item seen
                            // before this pass cannot start its budget early.
                            if (live.Healthy && live.Present && live.LastArrivalUtc >= cycle.WaitOpenedUtc) cycle.CardDetectedUtc = live.LastArrivalUtc;
                        }
                        var passDeadlineUtc = ReaderLogic.ComputeReadDeadline(fallbackDeadlineUtc, cycle.CardDetectedUtc, V2_TRANSACTION_BUDGET_MS, cycle.GoogleRetryUntilUtc);
                        _readPassExpectedEndUtc = passDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                        if (DateTime.UtcNow >= passDeadlineUtc || cycle.IsAborted) break; // watchdog: effective deadline reached
                    }
                    if (!readTask.IsCompleted)
                    {
                        // DeadlineHit is passed to parked detection. _readPassAborted stops
                        // presence waits, and both VAS instances get Abort with exceptions
                        // swallowed.
                        cycle.DeadlineHit = true;
                        LogDebug(cycle.CardDetectedUtc != DateTime.MinValue
                            ? $"[CLI] HandleReadPass: transaction budget ({V2_TRANSACTION_BUDGET_MS}ms after card detection{(cycle.GoogleRetryUntilUtc != DateTime.MinValue ? ", extended for the Google retry" : "")}) spent - aborting VAS"
                            : $"[CLI] HandleReadPass TIMEOUT after {timeout}ms - no card detected");
                        _readPassAborted = true;
                        cycle.Abort.Set();
                        try { _appleVas?.Abort(); } catch { }
                        try { _googleVas?.Abort(); } catch { }
                        // A real result may land right after the budget is spent: recover it.
                        if (SafeWait(readTask, V2_LATE_RESULT_WAIT_MS))
                        {
                            var lateResult = ReadTaskResult(readTask);
                            // ShouldAcceptLateResult decides which late results replace the
                            // timeout. Results it rejects leave result null, and the timeout below
                            // is used.
                            if (lateResult != null && ReaderLogic.ShouldAcceptLateResult(lateResult.IsSuccess, lateResult.ErrorCode, lateResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(lateResult.IsSuccess
                                    ? "[CLI] HandleReadPass: RECOVERED late scan result during abort — sending it instead of timeout"
                                    : $"[CLI] HandleReadPass: late result during abort ({lateResult.ErrorCode}: {lateResult.ErrorMessage}) — sending it instead of timeout");
                                result = lateResult;
                            }
                        }
                        else
                        {
                            Console.Error.WriteLine("[CLI] WARNING: Background read task did not finish within 1000ms after abort — answering now; the reader stays locked until it finishes (≤3000ms more)");
                        }
                        if (result == null) result = ReadPassInternalResult.Error("timeout", $"No card detected within {timeout}ms");
                    }
                    else
                    {
                        // ReadTaskResult maps a null result to no_pass and a faulted task to
                        // read_pass_error.
                        result = ReadTaskResult(readTask);
                    }

                    // Snapshot at pass end (bookkeeping fallback only).
                    sEnd = presence?.Snapshot();
                    // Fills only fields still unset: arrival time when still MinValue, and ATR
                    // when empty.
                    if (sEnd != null && sEnd.Healthy && sEnd.Present)
                    {
                        if (cycle.CardArrivalUtc == DateTime.MinValue) cycle.CardArrivalUtc = sEnd.LastArrivalUtc;
                        if (cycle.Atr.Length == 0) cycle.Atr = sEnd.Atr;
                    }
                    // The cleanup kind and protocolType come from the outcome and are used later
                    // by CleanupAfterReadV2 in the finally.
                    finish = ReaderLogic.CleanupKindFor(result.IsSuccess, result.IsUserIntervention, result.ErrorCode, result.ErrorMessage, out protocolType);
                    if (result.IsSuccess)
                    {
                        // A success that needed user intervention is still returned to the caller.
                        // It sends no reader feedback, leaves the consecutive protocol-failure
                        // counters as they are, and does not arm a removal hold.
                        bool sendFeedback = !result.IsUserIntervention;
                        NoteReaderInteraction(sendFeedback);
                        _parked.Clear();
                        if (sendFeedback)
                        {
                            _consecutiveAppleProtocolFailures = 0;
                            _consecutiveGoogleProtocolFailures = 0;
                        }
                        Reply(result.ResponseData);
                    }
                    else
                    {
                        string ec = result.ErrorCode ?? "";
                        string em = result.ErrorMessage ?? "";

                        // Error payload order: the read's own ErrorData, then its code with
                        // "Unknown error" when the message is empty, then the no_pass default when
                        // the code is empty.
                        Reply(result.ErrorData ?? (!string.IsNullOrEmpty(ec)
                            ? (object)new { status = "error", error = ec, message = (em.Length > 0 ? em : "Unknown error") }
                            : new { status = "error", error = "no_pass", message = "No mobile wallet pass detected" }));
                    }
                }
                finally
                {
                    // Answering before the drain below keeps its wait of up to 3000 ms off the
                    // response path.
                    if (!responded) Reply(new { status = "error", error = "read_pass_error", message = "read_pass ended without a result" });

                    // Drain the background task before any teardown: the next cycle must only start on a dead reader.
                    if (readTask != null && !readTask.IsCompleted && !SafeWait(readTask, 3000))
                    {
                        Console.Error.WriteLine("[CLI] WARNING: read task still running 3000ms after its response — no Disconnect/recreation under it; the next poll waits for it before touching the reader");
                        _staleReadTask = readTask;
                        _staleReadSinceUtc = DateTime.UtcNow;
                        readerFree = false;
                    }
                    // A stale task left by an earlier poll, if still blocking, also keeps this
                    // pass off the reader.
                    if (StaleReadHoldsReaderV2()) readerFree = false;

                    try
                    {
                        // Cleanup and bookkeeping are wrapped separately so a failure in one still
                        // lets the other run and the semaphore be released.
                        CleanupAfterReadV2(finish, protocolType, s0, presence, readerFree);
                    }
                    catch (Exception te) { Console.Error.WriteLine($"[CLI] Post-read cleanup EXCEPTION: {te.Message}"); }
                    if (readerFree) PlayPendingFeedbackSynchronous();

                    try
                    {
                        AfterReadPresenceBookkeepingV2(presence, cycle, result, s0, sEnd, readerFree);
                    }
                    catch (Exception pe) { Console.Error.WriteLine($"[CLI] Post-read presence bookkeeping EXCEPTION: {pe.Message}"); }
                    // Paired with the successful Wait above. This is the only Release, and it runs
                    // on every path that acquired the semaphore.
                    _readerSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleReadPassV2 EXCEPTION: {ex.Message}");
                // Answers with the exception message unless an earlier Reply already answered.
                Reply(new { status = "error", error = "read_pass_error", message = ex.Message });
            }
            finally
            {
                if (!responded) Reply(new { status = "error", error = "read_pass_error", message = "read_pass ended without a result" });
                LogReadTimings(cycle, result);
                // The reset happens only when a VAS exchange ran this pass, meaning an Apple code
                // was recorded or GoogleMs was set to a non-negative value.
                if (cycle.AppleCode.HasValue || cycle.GoogleMs >= 0) _pollingCheckUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Blocks on Result, so call it only on a completed task or when blocking is acceptable.
        /// Only the first inner exception's message is reported.
        /// </summary>
        private static ReadPassInternalResult ReadTaskResult(Task<ReadPassInternalResult> readTask)
        {
            try { return readTask.Result ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected"); }
            catch (AggregateException ae)
            {
                var inner = ae.InnerExceptions.Count > 0 ? ae.InnerExceptions[0] : ae;
                Console.Error.WriteLine($"[CLI] HandleReadPass exception: {inner.Message}");
                return ReadPassInternalResult.Error("read_pass_error", inner.Message);
            }
        }

        /// <summary>
        /// Returns true when the reader may be used. Returns false only when the earlier read task
        /// is still running and has not yet passed the give-up window.
        /// </summary>
        private static bool AwaitStaleReadWorkV2(DateTime cycleDeadlineUtc)
        {
            // Reads the shared fields once, so all checks and waits below use the same task
            // references.
            var staleRead = _staleReadTask;
            Task lastApple = _lastAppleTask, lastGoogle = _lastGoogleTask;
            bool readBusy = staleRead != null && !staleRead.IsCompleted;
            bool appleBusy = lastApple != null && !lastApple.IsCompleted;
            bool googleBusy = lastGoogle != null && !lastGoogle.IsCompleted;
            // A finished stale task is dropped here so later polls skip this barrier.
            if (!readBusy) _staleReadTask = null;
            if (!readBusy && !appleBusy && !googleBusy) return true;

            // Layered barrier: abort any still-live VAS call once more and wait a bounded window that ends at
            // the cycle's response deadline.
            var start = DateTime.UtcNow;
            int budget = ReaderLogic.StaleBarrierBudgetMs(readBusy, start, cycleDeadlineUtc, V2_STALE_READ_WAIT_MS, V2_PREREAD_BARRIER_MS, 200);
            // One budget is shared by the three waits, which run in order. Example: with a budget
            // of 600 ms and a stale read that takes 450 ms, the remaining waits share what is left
            // of the 600 ms.
            int Left() => Math.Max(0, budget - (int)(DateTime.UtcNow - start).TotalMilliseconds);
            Console.Error.WriteLine($"[CLI] Previous read still busy (readTask={(readBusy ? "running" : "done")}, apple={(appleBusy ? "running" : "done")}, google={(googleBusy ? "running" : "done")}) — aborting again and waiting ≤{budget}ms before touching the reader");
            if (appleBusy) { try { _appleVas?.Abort(); } catch { } }
            if (googleBusy) { try { _googleVas?.Abort(); } catch { } }
            if (readBusy) readBusy = !SafeWait(staleRead, Left());
            if (appleBusy) appleBusy = !SafeWait(lastApple, Left());
            if (googleBusy) googleBusy = !SafeWait(lastGoogle, Left());

            // Once the read task is done, leftover VAS work does not block the read; it is only
            // reported, or replaced when VasToReplaceAfterBarrier names an instance.
            if (!readBusy)
            {
                _staleReadTask = null;
                // A VAS instance still running past the replacement bar is replaced before this read.
                if (appleBusy || googleBusy)
                {
                    int spent = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                    string replaceVas = ReaderLogic.VasToReplaceAfterBarrier(appleBusy, googleBusy, spent, 1000);
                    string which = $"apple={(appleBusy ? "running" : "done")}, google={(googleBusy ? "running" : "done")}";
                    if (replaceVas == null)
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: VAS GetData still running after the barrier ({which}) — starting the read anyway");
                    }
                    else
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: VAS GetData still running after the barrier ({which}), {spent}ms after its Abort — replacing the {replaceVas} VAS instance before this read");
                        ReplaceStuckVasInstancesV2(replaceVas);
                    }
                }
                return true;
            }
            // Bounded give-up: a read task stuck beyond the give-up window no longer blocks the reader.
            if (!ReaderLogic.StaleReadStillBlocks(true, _staleReadSinceUtc, DateTime.UtcNow, V2_STALE_READ_GIVE_UP_MS))
            {
                Console.Error.WriteLine($"[CLI] WARNING: read task from an earlier poll still running after {(DateTime.UtcNow - _staleReadSinceUtc).TotalSeconds:F0}s — no longer waiting for it");
                _staleReadTask = null;
                return true;
            }
            Console.Error.WriteLine("[CLI] WARNING: read task from the previous poll is still running — answering timeout without touching the reader");
            return false;
        }

        private static void ReplaceStuckVasInstancesV2(string vasType)
        {
            // Instances are recreated first; the task fields are then cleared so stale references
            // do not point at the replaced instances.
            ForceVasRecreation(vasType, 0);
            // Stale tasks must not shadow the fresh instances on later polls.
            if (vasType != "google") { _lastAppleTask = null; _appleGetDataTask = null; }
            if (vasType != "apple") { _lastGoogleTask = null; _googleGetDataTask = null; }
        }

        /// <summary>
        /// True while the recorded stale task is unfinished and still inside the give-up window.
        /// </summary>
        private static bool StaleReadHoldsReaderV2()
        {
            var stale = _staleReadTask;
            return ReaderLogic.StaleReadStillBlocks(
                stale != null && !stale.IsCompleted, _staleReadSinceUtc, DateTime.UtcNow, V2_STALE_READ_GIVE_UP_MS);
        }

        // ==================== V2 PRESENCE HELPER METHODS ====================

        /// <summary>
        /// Lazily starts the PC/SC presence monitor (v2 read_pass only; legacy keeps it disabled).
        /// Observation only - the monitor never connects to or touches the card.
        /// </summary>
        private static PresenceMonitor EnsurePresenceMonitor()
        {
            // Returns null under legacy timing, so every caller must handle a null monitor.
            if (_legacyTiming) return null;
            var existing = _presence;
            // The lock-free read serves the common case. The lock and second null check make
            // concurrent first calls share one started monitor.
            if (existing != null) return existing;
            lock (_presenceInitLock)
            {
                if (_presence == null)
                {
                    var monitor = new PresenceMonitor(() => ResolvePiccReaderName(), line => Console.Error.WriteLine(line));
                    monitor.Start();
                    _presence = monitor;
                    Console.Error.WriteLine($"[CLI] PresenceMonitor started (passive SCardGetStatusChange on the PICC reader; it never connects to the card)");
                }
                return _presence;
            }
        }

        /// <summary>Returns SlotState from monitor snapshot.
        /// </summary>
        private static SlotState StateOf(PresenceSnapshot s) => s != null ? ReaderLogic.SlotStateOf(s.Healthy, s.Unavailable, s.Present, s.Empty) : SlotState.Unknown;

        /// <summary>Brief settle: returns a snapshot once it is not a transient Unavailable (card sighted /
        /// removed) or the window closes.</summary>
        private static PresenceSnapshot SettledSnapshot(PresenceMonitor monitor, int maxWaitMs)
        {
            // Returns null only when there is no monitor. After the window it returns the last
            // snapshot, even if it is still Unavailable.
            if (monitor == null) return null;
            DateTime until = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
            var s = monitor.Snapshot();
            while (s.Healthy && s.Unavailable && DateTime.UtcNow < until) { Thread.Sleep(20); s = monitor.Snapshot(); }
            return s;
        }

        /// <summary>
        /// The results of WaitWhileSamePresence: Changed means a different item or an empty slot,
        /// Unavailable means an unhealthy or missing monitor, and Aborted covers cycle, pass or
        /// shutdown aborts.
        /// </summary>
        private enum PresenceWait { Changed, TimedOut, Unavailable, Aborted }
        /// <summary>Blocks until the monitor reports a card OTHER than presenceId/atr, the deadline passes,
        /// the monitor becomes unhealthy, or the cycle is aborted - without any APDU to the card - using
        /// status-change edges (no busy polling).</summary>
        private static PresenceWait WaitWhileSamePresence(PresenceMonitor monitor, ReadCycle cycle, int presenceId, string atr, DateTime untilUtc)
        {
            // The checks run in order: abort, health, change, then deadline, so an abort wins over
            // a change seen in the same snapshot.
            if (monitor == null) return PresenceWait.Unavailable;
            while (true)
            {
                if (cycle.IsAborted || _readPassAborted || !_running) return PresenceWait.Aborted;
                var s = monitor.Snapshot();
                if (!s.Healthy) return PresenceWait.Unavailable;
                if (ReaderLogic.PresenceChanged(presenceId, atr, s.Present, s.Empty, s.PresenceSeq, s.Atr)) return PresenceWait.Changed;
                int left = (int)(untilUtc - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return PresenceWait.TimedOut;
                // Waits at most 250 ms per slice, so abort flags are checked again at least that
                // often.
                monitor.WaitForUpdate(s.Version, Math.Min(left, 250));
            }
        }

        /// <summary>Classifies the Apple VAS result of a cycle: not run, aborted, could not connect, or reached the card.</summary>
        private static AppleOutcome AppleOutcomeOf(ReadCycle cycle)
        {
            // Any other code, including success, counts as reaching the card.
            if (cycle == null || !cycle.AppleCode.HasValue) return AppleOutcome.NotRun;
            switch (cycle.AppleCode.Value)
            {
                case CSAppleVasAPI.CSAppleVas.ErrorCode.VasAborted:
                    return AppleOutcome.Aborted;
                case CSAppleVasAPI.CSAppleVas.ErrorCode.VasNoCard:
                case CSAppleVasAPI.CSAppleVas.ErrorCode.VasCardNotConnected:
                    return AppleOutcome.CouldNotConnect;
                default:
                    return AppleOutcome.ReachedCard;
            }
        }

        /// <summary>Post-read presence bookkeeping: arms the removal hold after a successful read on an
        /// unchanged slot, tracks failed reads of an item left on the reader (parked detection), and on
        /// quiet reads feeds the LTPK self-heal.
        /// </summary>
        private static void AfterReadPresenceBookkeepingV2(PresenceMonitor monitor, ReadCycle cycle, ReadPassInternalResult result, PresenceSnapshot s0, PresenceSnapshot sEnd, bool readerQuiet)
        {
            if (monitor == null || result == null) return;
            // The settled snapshot here is non-null because the monitor was checked above. Start
            // and end slot states use StateOf, so a missing s0 becomes Unknown.
            var settled = SettledSnapshot(monitor, V2_SETTLE_AFTER_MS); SlotState sNow = StateOf(settled), sStart = StateOf(s0);
            int seq0 = s0 != null ? s0.PresenceSeq : -1;
            bool success = result.IsSuccess && !result.IsUserIntervention;
            // A missing or unhealthy end snapshot becomes -1 and is passed to
            // ShouldArmRemovalHold.
            int seqEnd = sEnd != null && sEnd.Healthy ? sEnd.PresenceSeq : -1;
            if (ReaderLogic.ShouldArmRemovalHold(success, sNow, settled.PresenceSeq, seqEnd))
            {
                // The hold key is the settled sequence and ATR. HandleReadPassV2 compares them on
                // the next poll and releases the hold after V2_REMOVAL_HOLD_MS.
                _awaitRemovalActive = true;
                _awaitRemovalPresenceId = settled.PresenceSeq;
                _awaitRemovalAtr = settled.Atr;
                _awaitRemovalUntilUtc = DateTime.UtcNow.AddMilliseconds(V2_REMOVAL_HOLD_MS);
            }
            else if (success)
            {
                LogDebug($"[CLI] No removal hold: the read item {(sNow == SlotState.Empty ? "has already been lifted" : sNow == SlotState.Unknown ? "is not observable right now" : "was replaced")}");
            }
            // PARKED detection: failed, unlifted read attempts accumulate across polls.
            if (!result.IsSuccess)
            {
                var outcome = AppleOutcomeOf(cycle);
                // The decision combines start and settled slot states, sequences and ATRs with the
                // error code and the cycle flags, including DeadlineHit from the watchdog.
                if (ReaderLogic.IsFailedConnectObservation(
                        sStart, seq0, s0 != null ? s0.Atr : null, sNow, settled.PresenceSeq, settled.Atr,
                        result.ErrorCode, cycle.SuppressedReadFailure, cycle.GoogleReachedCard, outcome, cycle.DeadlineHit))
                {
                    // A true return sets the recheck time and a pending report. Later polls then
                    // wait for removal instead of reading.
                    if (_parked.ObserveFailure(settled.PresenceSeq, settled.Atr, DateTime.UtcNow, settled.LastArrivalUtc))
                    {
                        _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                        _parkedReportPending = true;
                        Console.Error.WriteLine($"[CLI] WARNING: card_parked — a card or phone (ATR: {settled.Atr}) has sat on the reader for {(DateTime.UtcNow - settled.LastArrivalUtc).TotalSeconds:F0}s through {_parked.Streak} read attempts that could not reach it; waiting for it to be removed instead of reconnecting");
                    }
                    else if (!_parked.Parked) LogDebug($"[CLI] Read attempt could not reach the item on the reader ({result.ErrorCode}), streak {_parked.Streak}/3, on the reader {(DateTime.UtcNow - settled.LastArrivalUtc).TotalSeconds:F0}s (parked needs ≥10s)");
                }
                else if (outcome == AppleOutcome.ReachedCard || cycle.GoogleReachedCard) _parked.ObserveHealthy();
            }

            // LTPK self-heal is fed only by quiet reads.
            if (!readerQuiet) return;
            // While armed, each quiet read is scored. A true from Observe starts the rewrite and
            // skips the pending check below.
            if (_ltpkSelfHeal.Armed)
            {
                GoogleOutcome googleOutcome = ReaderLogic.GoogleOutcomeOf(cycle.GoogleReachedCard, cycle.Path, success, result.ErrorCode, result.ErrorMessage);
                // Counts as held still only by comparing start and settled states and sequences;
                // the log marks moved or unobservable phones as not counted.
                bool heldStill = ReaderLogic.PhoneStayedInField(sStart, seq0, sNow, settled.PresenceSeq);
                if (_ltpkSelfHeal.Observe(googleOutcome, heldStill))
                {
                    RunLtpkSelfHeal();
                    return;
                }
                if (googleOutcome == GoogleOutcome.DecryptError && _ltpkSelfHeal.Armed)
                {
                    Console.Error.WriteLine($"[CLI] LTPK self-heal: Google {result.ErrorMessage} {_ltpkSelfHeal.Streak}/3 after a skipped secure-element write ({(heldStill ? "phone held still" : "phone moved or not observable — not counted")})");
                    return;
                }
            }
            else if (_ltpkRewrite.Pending)
            {
                ContinueLtpkSelfHeal();
            }
        }

        private static void RunLtpkSelfHeal()
        {
            Console.Error.WriteLine("[CLI] WARNING: LTPK self-heal — Google Smart Tap failed to decrypt (VasDecryptError, or VasNoError without records) on 3 reads in a row with the phone held still, after set_ltpk skipped the secure-element write on the strength of ltpk_provisioning.json; invalidating the record and rewriting the LTPK (once per process)");
            // Without LTPK bytes in memory nothing is invalidated or started, so the rewrite is
            // not begun.
            if (_googleStoredLtpkBytes == null)
            {
                Console.Error.WriteLine("[CLI] WARNING: LTPK self-heal: no LTPK in memory — nothing to write");
                return;
            }
            // The order matters: the record is invalidated and the hardware flag cleared before
            // Begin, so ContinueLtpkSelfHeal performs the first write attempt right away.
            InvalidateLtpkProvisioning("LTPK self-heal");
            ForceVasRecreation("google", 1000);
            _googleLtpkWrittenToHardware = false;
            _ltpkRewrite.Begin();
            ContinueLtpkSelfHeal();
        }

        private static void ContinueLtpkSelfHeal()
        {
            // Returns when no rewrite is pending or the LTPK bytes are gone. Otherwise, if the
            // hardware flag is already set, it goes straight to completion.
            if (!_ltpkRewrite.Pending || _googleStoredLtpkBytes == null) return;
            if (!_googleLtpkWrittenToHardware)
            {
                // If no attempt was taken, a fresh instance is requested through GetGoogleVas.
                // When the write flag is still false afterward, that instance is aborted, disposed
                // and dropped.
                bool attemptTaken = _ltpkRewrite.TakeAttemptSinceReview();
                if (_googleVas != null) ForceVasRecreation("google", 1000);
                if (!attemptTaken)
                {
                    GetGoogleVas();
                    _ltpkRewrite.TakeAttemptSinceReview();
                    if (!_googleLtpkWrittenToHardware)
                    {
                        try { _googleVas?.Abort(); } catch { }
                        try { _googleVas?.Dispose(); } catch { }
                        _googleVas = null;
                    }
                }
                if (!_googleLtpkWrittenToHardware)
                {
                    // Failed() reports whether the attempt limit was reached. Either way the flag
                    // stays false and this poll stops here.
                    bool gaveUp = _ltpkRewrite.Failed();
                    Console.Error.WriteLine(gaveUp
                        ? $"[CLI] WARNING: LTPK self-heal: secure-element write FAILED ({_ltpkRewrite.Attempts}/3) — giving up; no further LTPK writes until the next set_ltpk, which writes it (the record stays invalidated)"
                        : $"[CLI] WARNING: LTPK self-heal: secure-element write FAILED ({_ltpkRewrite.Attempts}/3) — retrying on the next poll");
                    return;
                }
            }
            _ltpkRewrite.Succeeded();
            string readerName = ReaderLogic.ReaderNameToPersist(ResolvePiccReaderName(), null);
            string unitId = ReaderIdentity.ResolveUnitId();
            // Not saved when no reader name resolves to persist. A null unit id is stored as an
            // empty string, and the LTPK is recorded only as its SHA-256 hex.
            bool saved = readerName != null && SaveLtpkProvisioning(new LtpkProvisioningRecord
            {
                ReaderName = readerName,
                CollectorId = _googleStoredCollectorIdForLtpk,
                LtpkVersion = _googleStoredLtpkVersion,
                LtpkSha256 = ReaderLogic.Sha256Hex(_googleStoredLtpkBytes),
                ReaderUnitId = unitId ?? ""
            });
            Console.Error.WriteLine($"[CLI] LTPK self-heal: secure-element write done for collectorId={_googleStoredCollectorIdForLtpk} version={_googleStoredLtpkVersion} on unit '{unitId ?? "unknown"}' ({(saved ? "provisioning record rewritten" : "provisioning record not saved")})");
            Thread.Sleep(300);
        }

        // ==================== END PRESENCE HELPER METHODS ====================
    }
}
